/*
 * Fixed process exit codes for maintenance runs: zero is success, failures take 20 through 26, and
 * 3010 marks a required reboot.
 */
namespace PRIBETIX.Maint;

public static class MaintenanceExitCode
{
    public const int Success = 0;
    public const int InvalidArguments = 20;
    public const int NativeOperationFailure = 21;
    public const int VerificationFailure = 22;
    public const int UnexpectedFailure = 23;
    public const int Canceled = 24;
    public const int RollbackComplete = 25;
    public const int RollbackFailed = 26;
    public const int RebootRequired = 3010;
}
