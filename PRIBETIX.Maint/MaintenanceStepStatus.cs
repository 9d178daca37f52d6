/*
 * Outcome of one maintenance step, from success to required reboot.
 */
namespace PRIBETIX.Maint;

public enum MaintenanceStepStatus
{
    Success,
    NativeFailure,
    VerificationFailure,
    RebootRequired
}
