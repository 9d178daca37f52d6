namespace PRIBETIX.Maint
{
	/// <summary>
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

	public enum MaintenanceStepStatus
	{
		Success,
		NativeFailure,
		VerificationFailure,
		RebootRequired
	}

	/// <summary>
	/// Failure codes use 20-26, apart from the Windows reboot-required code.
	/// </summary>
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
		/// <summary>
		/// 3010 matches the standard Windows reboot-required code, which deployment tools commonly
		/// treat as success rather than failure.
		/// </summary>
		public const int RebootRequired = 3010;
	}
}
