namespace PRIBETIX.Maint;

/// <summary>
/// Requested maintenance action. Diagnose is the only one whose name does not suggest a change.
/// Values are listed in pipeline order, from install through finalization, removal, diagnosis
/// and repair.
/// </summary>
public enum MaintenanceOperation
{
    InstallSdk,
    FinalizeInstall,
    UninstallSdk,
    Diagnose,
    Repair
}
