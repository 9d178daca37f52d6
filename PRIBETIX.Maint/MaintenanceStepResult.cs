/*
 * Pairs a step status with a message and offers one factory per status. Succeeded is true only for
 * Success, so RebootRequired and both failure kinds count as not succeeded.
 */
namespace PRIBETIX.Maint;

public sealed record MaintenanceStepResult(MaintenanceStepStatus Status, string Message)
{
    public bool Succeeded => Status == MaintenanceStepStatus.Success;
    public static MaintenanceStepResult Success(string message) => new(MaintenanceStepStatus.Success, message);
    public static MaintenanceStepResult NativeFailure(string message) => new(MaintenanceStepStatus.NativeFailure, message);
    public static MaintenanceStepResult VerificationFailure(string message) => new(MaintenanceStepStatus.VerificationFailure, message);
    public static MaintenanceStepResult RebootRequired(string message) => new(MaintenanceStepStatus.RebootRequired, message);
}
