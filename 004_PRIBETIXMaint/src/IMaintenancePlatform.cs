using System;

namespace PRIBETIX.Maint
{
	/// <summary>
	/// Disposable, so callers should dispose the platform only after every step and any rollback
	/// have finished.
	/// </summary>
	public interface IMaintenancePlatform : IDisposable
	{
		bool CancellationRequested { get; }
		MaintenanceStepResult ValidateWorkerAndPayload(bool requireSignedWorker);
		MaintenanceStepResult StopAndSnapshot();
		MaintenanceStepResult StageRollback();
		MaintenanceStepResult RemoveSdk();
		MaintenanceStepResult VerifyRemoved(bool requireTasksAbsent);
		MaintenanceStepResult InstallSdk();
		MaintenanceStepResult VerifyInstalled();
		bool AmsiProviderRegistered();
		MaintenanceStepResult VerifyPribetixReadiness(bool requireRunningProduct);
		MaintenanceStepResult DeleteTasks();
		MaintenanceStepResult RestoreTasks(bool pointToInstallDirectory = false);
		MaintenanceStepResult ClearRollbackState();
		MaintenanceStepResult Rollback();
		string DescribeState();
	}
}
