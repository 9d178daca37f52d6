/*
 * Runs one maintenance operation as a transaction over IMaintenancePlatform. Each step's status
 * and message is collected as evidence on a MaintenanceResult, and every path ends through Finish,
 * which stamps the exit code, status, bounded cause, final platform state and UTC time. Install,
 * repair and uninstall share Mutate: a preflight stop, staged rollback, SDK removal, then either
 * install or task deletion; once MutationStarted is set, failures and exceptions go through
 * RollBack. A successful install leaves rollback state staged; a later FinalizeInstall run
 * re-verifies readiness and only then clears it, or reloads staging and rolls back. Diagnose only
 * checks.
 */
namespace PRIBETIX.Maint;

/// <summary>The reusable privileged transaction engine. Platform effects stay behind IMaintenancePlatform.</summary>
public sealed class MaintenanceService
{
    private readonly IMaintenancePlatform platform;

    public MaintenanceService(IMaintenancePlatform platform) =>
        this.platform = platform;

    public MaintenanceResult Execute(
        MaintenanceOperation operation,
        bool requireSignedWorker,
        bool requireRunningProductOnFinalize = true)
    {
        // Created before the try so the catch can read MutationStarted and finish this same result
        // object.
        MaintenanceResult result = MaintenanceResult.Create(operation);
        try
        {
            // The two flags passed to Mutate are install and acceptHealthyInstalledState.
            // InstallSdk may stop early on an already healthy system, Repair always removes and
            // reinstalls, and UninstallSdk removes the SDK and deletes tasks.
            return operation switch
            {
                MaintenanceOperation.InstallSdk => Mutate(result, requireSignedWorker, true, true),
                MaintenanceOperation.Repair => Mutate(result, requireSignedWorker, true, false),
                MaintenanceOperation.UninstallSdk => Mutate(result, requireSignedWorker, false, false),
                MaintenanceOperation.FinalizeInstall =>
                    FinalizeInstall(result, requireSignedWorker, requireRunningProductOnFinalize),
                MaintenanceOperation.Diagnose => Diagnose(result, requireSignedWorker),
                _ => Finish(result, MaintenanceExitCode.InvalidArguments, "invalid-arguments", "Unsupported operation.")
            };
        }
        catch (Exception exception)
        {
            // An exception after MutationStarted is set is treated like a failed step and rolled
            // back, ending as rollback-complete or rollback-failed. An exception before that point
            // only records unexpected-failure.
            return result.MutationStarted
                ? RollBack(result, "Unexpected failure: " + MaintenanceResult.Bound(exception.Message),
                    false)
                : Finish(result, MaintenanceExitCode.UnexpectedFailure, "unexpected-failure",
                    MaintenanceResult.Bound(exception.Message));
        }
    }

    /// <summary>
    /// Order: preflight stops PRIBETIX, rollback state is staged, the SDK is removed and verified
    /// absent, then it is installed or the tasks are deleted. Only InstallSdk accepts an already
    /// healthy state; Repair always replaces the SDK.
    /// </summary>
    private MaintenanceResult Mutate(
        MaintenanceResult result,
        bool requireSignedWorker,
        bool install,
        bool acceptHealthyInstalledState)
    {
        result.Phase = "preflight";
        // A non-null result means preflight has already finished the run; nothing has been staged
        // yet, so returning directly is enough.
        MaintenanceResult? preflightFailure = Preflight(result, requireSignedWorker, install);
        if (preflightFailure is not null) return preflightFailure;

        result.Phase = "stage-rollback";
        MaintenanceStepResult stage = platform.StageRollback();
        Add(result, stage);
        // Tasks stopped by preflight are restored and staging is cleared, and the run then reports
        // the staging failure.
        if (!stage.Succeeded) return RestoreBeforeMutation(result, stage,
            "Rollback state could not be staged.");
        // This is the last point where cancellation is honoured without a rollback: tasks are
        // restored and staging is cleared instead.
        if (platform.CancellationRequested) return CancelBeforeMutation(result);

        if (acceptHealthyInstalledState)
        {
            result.Phase = "verify-installed-existing";
            MaintenanceStepResult installed = platform.VerifyInstalled();
            Add(result, installed);
            // All three checks must pass to skip replacement. If any one fails, its evidence stays
            // recorded and control falls through to a full remove and reinstall.
            if (installed.Succeeded && platform.AmsiProviderRegistered())
            {
                MaintenanceStepResult ready = platform.VerifyPribetixReadiness(false);
                Add(result, ready);
                if (ready.Succeeded)
                {
                    result.Phase = "restore-tasks-existing";
                    // Preflight stopped the tasks, so they are restored even on this path, which
                    // leaves the SDK untouched.
                    MaintenanceStepResult tasks = platform.RestoreTasks(true);
                    Add(result, tasks);
                    return tasks.Succeeded
                        ? Finish(result, MaintenanceExitCode.Success, "success",
                            "The copied WSDK and installed drivers are already verified healthy; native replacement was not required.")
                        : Failure(result, tasks,
                            "The existing WSDK state is healthy, but PRIBETIX task restoration failed.");
                }
            }
        }

        result.Phase = "remove-sdk";
        // Set before RemoveSdk is called, so an exception thrown inside it reaches the rollback
        // branch of Execute's catch.
        result.MutationStarted = true;
        MaintenanceStepResult remove = platform.RemoveSdk();
        Add(result, remove);
        // A removal that needs a restart is not rolled back. Install keeps staging and asks for a
        // restart, while uninstall finishes task deletion first; any other failure rolls back.
        if (!remove.Succeeded)
            return remove.Status == MaintenanceStepStatus.RebootRequired
                ? RebootRequired(result, install, remove.Message)
                : RollBack(result, remove.Message, false, remove);

        result.Phase = "verify-removed";
        // Removal must be confirmed before installing, so installation never starts while this
        // check fails.
        MaintenanceStepResult removed = platform.VerifyRemoved(false);
        Add(result, removed);
        if (!removed.Succeeded)
            return removed.Status == MaintenanceStepStatus.RebootRequired
                ? RebootRequired(result, install, removed.Message)
                : RollBack(result, removed.Message, false, removed);
        // After removal, cancellation is honoured only by rolling back, and the run then reports
        // canceled rather than rollback-complete.
        if (platform.CancellationRequested) return RollBack(result,
            "Cancellation requested after SDK removal.", true);

        return install ? InstallAndVerify(result) : RemoveTasksAndVerify(result);
    }

    private MaintenanceResult InstallAndVerify(MaintenanceResult result)
    {
        result.Phase = "install-sdk";
        MaintenanceStepResult install = platform.InstallSdk();
        Add(result, install);
        // Every failure from here on rolls back. A step reporting RebootRequired still rolls back,
        // but finishes as reboot-required because RollBack checks the source step's status.
        if (!install.Succeeded) return RollBack(result, install.Message, false, install);
        if (platform.CancellationRequested) return RollBack(result,
            "Cancellation requested after SDK installation.", true);

        result.Phase = "verify-installed";
        MaintenanceStepResult installed = platform.VerifyInstalled();
        Add(result, installed);
        if (!installed.Succeeded) return RollBack(result, installed.Message, false, installed);
        // Readiness is checked only after VerifyInstalled succeeds; a failed install verification
        // rolls back without reaching it.
        MaintenanceStepResult ready = platform.VerifyPribetixReadiness(false);
        Add(result, ready);
        if (!ready.Succeeded) return RollBack(result, ready.Message, false, ready);

        result.Phase = "restore-tasks";
        MaintenanceStepResult tasks = platform.RestoreTasks(true);
        Add(result, tasks);
        if (!tasks.Succeeded) return RollBack(result,
            "Task restoration failed: " + tasks.Message, false, tasks);
        // Success here does not clear rollback staging. A separate FinalizeInstall run commits it,
        // so FinalizeInstall can still roll back to the staged state if its checks fail.
        return Finish(result, MaintenanceExitCode.Success, "success",
            "WSDK installation and readiness are verified; final PRIBETIX process readiness remains to be committed.");
    }

    private MaintenanceResult RemoveTasksAndVerify(MaintenanceResult result)
    {
        result.Phase = "delete-tasks";
        MaintenanceStepResult tasks = platform.DeleteTasks();
        Add(result, tasks);
        // Tasks are deleted only after the SDK removal has been verified, and the fully
        // uninstalled state is checked only after that.
        if (!tasks.Succeeded) return RollBack(result, tasks.Message, false, tasks);
        result.Phase = "verify-uninstalled";
        MaintenanceStepResult removed = platform.VerifyRemoved(true);
        Add(result, removed);
        if (!removed.Succeeded)
            return removed.Status == MaintenanceStepStatus.RebootRequired
                ? CompleteUninstallForReboot(result, removed.Message)
                : RollBack(result, removed.Message, false, removed);
        result.Phase = "commit";
        // Clearing staging is the commit; if the commit fails, the uninstall is rolled back.
        MaintenanceStepResult commit = platform.ClearRollbackState();
        Add(result, commit);
        return commit.Succeeded ? Finish(result, MaintenanceExitCode.Success, "success",
            "WSDK, driver service, installed driver, and PRIBETIX tasks are verified absent.")
            : RollBack(result, "Rollback cleanup failed: " + commit.Message, false, commit);
    }

    private MaintenanceResult RebootRequired(
        MaintenanceResult result,
        bool install,
        string cause)
    {
        // For install, rollback state stays staged for the rerun after restart. Uninstall instead
        // completes and commits before reporting the reboot.
        return install
            ? Finish(result, MaintenanceExitCode.RebootRequired, "reboot-required",
                cause + " Rollback state is preserved; restart Windows and run the operation again.")
            : CompleteUninstallForReboot(result, cause);
    }

    /// <summary>
    /// Treats an uninstall that is blocked only by a pending restart as done: tasks are deleted,
    /// staging is cleared and the result is reboot-required. A failure in either step is reported
    /// through Failure and does not roll back.
    /// </summary>
    private MaintenanceResult CompleteUninstallForReboot(
        MaintenanceResult result,
        string cause)
    {
        result.Phase = "delete-tasks-before-reboot";
        MaintenanceStepResult tasks = platform.DeleteTasks();
        Add(result, tasks);
        if (!tasks.Succeeded) return Failure(result, tasks,
            cause + " PRIBETIX task removal failed before restart.");

        result.Phase = "commit-before-reboot";
        MaintenanceStepResult commit = platform.ClearRollbackState();
        Add(result, commit);
        return commit.Succeeded
            ? Finish(result, MaintenanceExitCode.RebootRequired, "reboot-required",
                cause + " PRIBETIX tasks were removed; restart Windows to complete driver removal.")
            : Failure(result, commit, cause + " Rollback cleanup failed before restart.");
    }

    private MaintenanceResult FinalizeInstall(
        MaintenanceResult result,
        bool requireSignedWorker,
        bool requireRunningProduct)
    {
        result.Phase = "finalize-validate";
        // The checks run in order and stop at the first failure, whose step is handed to the
        // finalize rollback.
        Func<MaintenanceStepResult>[] checks =
        [
            () => platform.ValidateWorkerAndPayload(requireSignedWorker),
            platform.VerifyInstalled,
            () => platform.VerifyPribetixReadiness(requireRunningProduct)
        ];
        foreach (Func<MaintenanceStepResult> check in checks)
        {
            MaintenanceStepResult step = check();
            Add(result, step);
            if (!step.Succeeded) return RollBackAfterFinalizeFailure(result, step);
        }

        result.Phase = "commit";
        // Commit happens only after every check passes; a failed commit is reported through
        // Failure and does not roll back.
        MaintenanceStepResult commit = platform.ClearRollbackState();
        Add(result, commit);
        return commit.Succeeded
            ? Finish(result, MaintenanceExitCode.Success, "success", "PRIBETIX and WSDK readiness are verified and the replacement is committed.")
            : Failure(result, commit, "Readiness passed but rollback staging could not be committed.");
    }

    private MaintenanceResult Diagnose(MaintenanceResult result, bool requireSignedWorker)
    {
        result.Phase = "diagnose";
        Func<MaintenanceStepResult>[] checks =
        [
            () => platform.ValidateWorkerAndPayload(requireSignedWorker),
            platform.VerifyInstalled,
            () => platform.VerifyPribetixReadiness(false)
        ];
        foreach (Func<MaintenanceStepResult> check in checks)
        {
            MaintenanceStepResult step = check();
            Add(result, step);
            // Diagnose never stages or rolls back; the failing step's status picks the exit code
            // through Failure.
            if (!step.Succeeded) return Failure(result, step,
                "Diagnosis found an unhealthy PRIBETIX/WSDK state.");
        }
        return Finish(result, MaintenanceExitCode.Success, "success",
            "PRIBETIX payload, WSDK, drivers, registry, and readiness checks passed.");
    }

    private MaintenanceResult? Preflight(
        MaintenanceResult result,
        bool requireSignedWorker,
        bool validatePayload)
    {
        // Uninstall skips validation entirely unless a signed worker is required; install always
        // validates the payload it is about to use.
        if (validatePayload || requireSignedWorker)
        {
            MaintenanceStepResult validation = platform.ValidateWorkerAndPayload(requireSignedWorker);
            Add(result, validation);
            if (!validation.Succeeded) return Failure(result, validation,
                "Worker or payload validation failed before mutation.");
        }
        // Cancellation here leaves nothing to undo, because StopAndSnapshot has not run yet.
        if (platform.CancellationRequested)
            return Finish(result, MaintenanceExitCode.Canceled, "canceled", "Cancellation requested before shutdown.");
        MaintenanceStepResult stop = platform.StopAndSnapshot();
        Add(result, stop);
        // Null tells the caller to continue; any non-null result is an already finished failure.
        return stop.Succeeded ? null : Failure(result, stop,
            "PRIBETIX consumers or tasks could not be stopped and verified.");
    }

    /// <summary>
    /// PRIBETIX is stopped and staging reloaded before rollback. If either fails, the run ends with no
    /// rollback at all.
    /// </summary>
    private MaintenanceResult RollBackAfterFinalizeFailure(
        MaintenanceResult result,
        MaintenanceStepResult failure)
    {
        result.Phase = "finalize-rollback";
        // Stopping and then staging follows the same order Mutate uses before it changes anything.
        MaintenanceStepResult stop = platform.StopAndSnapshot();
        Add(result, stop);
        if (!stop.Succeeded)
            return Failure(result, stop, "Finalization failed and PRIBETIX could not be stopped. " + failure.Message);
        MaintenanceStepResult stage = platform.StageRollback();
        Add(result, stage);
        if (!stage.Succeeded)
            return Failure(result, stage, "Finalization failed and rollback state could not be loaded. " + failure.Message);
        // Finalization itself made no change, so the flag is set here; any later exception caught
        // in Execute must then also roll back.
        result.MutationStarted = true;
        return RollBack(result, "Finalization failed: " + failure.Message, false, failure);
    }

    private MaintenanceResult CancelBeforeMutation(MaintenanceResult result)
    {
        result.Phase = "cancel-before-mutation";
        // Preflight stopped the tasks, so they are put back before staging is cleared; either
        // failure is reported without a rollback.
        MaintenanceStepResult restore = platform.RestoreTasks(false);
        Add(result, restore);
        if (!restore.Succeeded) return Failure(result, restore,
            "Cancellation was requested but task state could not be restored.");
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        return clear.Succeeded ? Finish(result, MaintenanceExitCode.Canceled, "canceled",
            "Cancellation requested before WSDK mutation; task state was restored.")
            : Failure(result, clear, "Cancellation was requested but rollback staging could not be cleared.");
    }

    private MaintenanceResult RestoreBeforeMutation(
        MaintenanceResult result,
        MaintenanceStepResult failure,
        string cause)
    {
        MaintenanceStepResult restore = platform.RestoreTasks(false);
        Add(result, restore);
        if (!restore.Succeeded) return Failure(result, restore, cause + " Task restoration also failed.");
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        // On success the reported cause is the original staging failure, not the cleanup steps.
        return clear.Succeeded ? Failure(result, failure, cause)
            : Failure(result, clear, cause + " Rollback cleanup also failed.");
    }

    /// <summary>
    /// Ends a mutated run by calling platform.Rollback once and choosing the outcome in order:
    /// rollback failure first, then cancellation, then a RebootRequired source step, otherwise
    /// rollback-complete. Example: InstallSdk returns RebootRequired and the rollback works, so the
    /// run finishes as reboot-required with RebootRequired set to true.
    /// </summary>
    private MaintenanceResult RollBack(
        MaintenanceResult result,
        string cause,
        bool canceled,
        MaintenanceStepResult? source = null)
    {
        result.Phase = "rollback";
        // RollbackAttempted and RollbackSucceeded stay on the result even when the exit code is
        // Canceled or RebootRequired.
        result.RollbackAttempted = true;
        MaintenanceStepResult rollback = platform.Rollback();
        Add(result, rollback);
        result.RollbackSucceeded = rollback.Succeeded;
        if (!rollback.Succeeded)
            return Finish(result, MaintenanceExitCode.RollbackFailed, "rollback-failed",
                cause + " Rollback failed: " + rollback.Message);
        if (canceled)
            return Finish(result, MaintenanceExitCode.Canceled, "canceled",
                cause + " The prior verified state was restored.");
        return source?.Status == MaintenanceStepStatus.RebootRequired
            ? Finish(result, MaintenanceExitCode.RebootRequired, "reboot-required",
                cause + " The prior state was restored but Windows requires a reboot.")
            : Finish(result, MaintenanceExitCode.RollbackComplete, "rollback-complete",
                cause + " The prior verified state was restored.");
    }

    /// <summary>
    /// Appends the step's own message to the cause and derives the exit code and status text from
    /// the step's status.
    /// </summary>
    private MaintenanceResult Failure(
        MaintenanceResult result,
        MaintenanceStepResult step,
        string cause) => Finish(result, ExitCodeFor(step), StatusFor(step),
        cause + " " + step.Message);

    private MaintenanceResult Finish(
        MaintenanceResult result,
        int exitCode,
        string status,
        string cause)
    {
        result.ExitCode = exitCode;
        result.Status = status;
        result.Cause = MaintenanceResult.Bound(cause);
        // Derived from the exit code alone, so every path that ends with RebootRequired sets it,
        // including Failure with a reboot-status step.
        result.RebootRequired = exitCode == MaintenanceExitCode.RebootRequired;
        // The platform is asked to describe its state at the end of every path, including failures
        // and caught exceptions.
        result.FinalState = MaintenanceResult.Bound(platform.DescribeState());
        result.TimestampUtc = DateTime.UtcNow.ToString("O");
        return result;
    }

    private static void Add(MaintenanceResult result, MaintenanceStepResult step) =>
        result.AddEvidence(step.Status + ": " + step.Message);

    /// <summary>
    /// Any status other than NativeFailure or RebootRequired, including a successful one, maps to
    /// VerificationFailure.
    /// </summary>
    private static int ExitCodeFor(MaintenanceStepResult step) => step.Status switch
    {
        MaintenanceStepStatus.NativeFailure => MaintenanceExitCode.NativeOperationFailure,
        MaintenanceStepStatus.RebootRequired => MaintenanceExitCode.RebootRequired,
        _ => MaintenanceExitCode.VerificationFailure
    };

    private static string StatusFor(MaintenanceStepResult step) => step.Status switch
    {
        MaintenanceStepStatus.NativeFailure => "native-operation-failure",
        MaintenanceStepStatus.RebootRequired => "reboot-required",
        _ => "verification-failure"
    };
}
