namespace PRIBETIX.Maint;

/// <summary>
/// Requested maintenance action. Diagnose is the only one whose name does not suggest a change.
/// </summary>
public enum MaintenanceOperation
{
    InstallSdk,
    FinalizeInstall,
    UninstallSdk,
    Diagnose,
    Repair
}
