using System;

namespace PRIBETIX.Maint
{
	/// <summary>
	/// Operations the maintenance flow runs one step at a time. Each step reports its own status, so
	/// the caller can choose between continuing, rolling back or stopping.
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
		/// <summary>
		/// When requireRunningProduct is false, readiness can be checked while the product is stopped.
		/// </summary>
		MaintenanceStepResult VerifyPribetixReadiness(bool requireRunningProduct);
		MaintenanceStepResult DeleteTasks();
		/// <summary>
		/// By default tasks are restored as they were. Passing true points them at the install
		/// directory instead.
		/// </summary>
		MaintenanceStepResult RestoreTasks(bool pointToInstallDirectory = false);
		MaintenanceStepResult ClearRollbackState();
		MaintenanceStepResult Rollback();
		string DescribeState();
	}
}
