namespace PRIBETIX.Maint;

public sealed class MaintenanceService
{
    private readonly IMaintenancePlatform platform;

    public MaintenanceService(IMaintenancePlatform platform)
    {
        this.platform = platform;
    }

    /// <summary>
    /// Exceptions after mutation has started are rolled back; earlier ones only report exit code
    /// 23.
    /// </summary>
    public MaintenanceResult Execute(MaintenanceOperation operation,
        bool requireSignedWorker, bool requireRunningProductOnFinalize = true)
    {
        var result = MaintenanceResult.Create(operation);
        try
        {
            return operation switch
            {
                MaintenanceOperation.InstallSdk =>
                    Mutate(result, requireSignedWorker, install: true, acceptHealthyInstalledState: true),
                MaintenanceOperation.Repair =>
                    Mutate(result, requireSignedWorker, install: true, acceptHealthyInstalledState: false),
                MaintenanceOperation.UninstallSdk =>
                    Mutate(result, requireSignedWorker, install: false, acceptHealthyInstalledState: false),
                MaintenanceOperation.FinalizeInstall =>
                    FinalizeInstall(result, requireSignedWorker, requireRunningProductOnFinalize),
                MaintenanceOperation.Diagnose =>
                    Diagnose(result, requireSignedWorker),
                _ => Finish(result, 20, "invalid-arguments", "Unsupported operation.")
            };
        }
        catch (Exception ex)
        {
            return result.MutationStarted
                ? RollBack(result, "Unexpected failure: " +
                    MaintenanceResult.Bound(ex.Message), false)
                : Finish(result, 23, "unexpected-failure",
                    MaintenanceResult.Bound(ex.Message));
        }
    }

    /// <summary>
    /// Order matters: validate and stop the product, stage rollback, then remove before installing,
    /// so every mutation has a staged state to return to.
    /// </summary>
    private MaintenanceResult Mutate(MaintenanceResult result, bool requireSignedWorker,
        bool install, bool acceptHealthyInstalledState)
    {
        result.Phase = "preflight";
        MaintenanceResult? preflight =
            Preflight(result, requireSignedWorker, validatePayload: install);
        if (preflight is not null) return preflight;

        result.Phase = "stage-rollback";
        MaintenanceStepResult stage = platform.StageRollback();
        Add(result, stage);
        if (!stage.Succeeded)
            return RestoreBeforeMutation(result, stage, "Rollback state could not be staged.");

        // Cancellation here still precedes any SDK change, so only tasks are restored and staging
        // cleared, with no rollback.
        if (platform.CancellationRequested) return CancelBeforeMutation(result);

        // Install accepts a healthy existing WSDK and only restores tasks; Repair always replaces
        // it.
        if (acceptHealthyInstalledState)
        {
            result.Phase = "verify-installed-existing";
            MaintenanceStepResult existing = platform.VerifyInstalled();
            Add(result, existing);
            if (existing.Succeeded)
            {
                MaintenanceStepResult existingProduct = platform.VerifyPribetixReadiness(false);
                Add(result, existingProduct);
                if (existingProduct.Succeeded)
                {
                    result.Phase = "restore-tasks-existing";
                    MaintenanceStepResult existingTasks = platform.RestoreTasks(true);
                    Add(result, existingTasks);
                    if (!existingTasks.Succeeded)
                        return Failure(result, existingTasks,
                            "The existing WSDK state is healthy, but PRIBETIX task restoration failed.");
                    return Finish(result, 0, "success",
                        "The copied WSDK and installed drivers are already verified healthy; native replacement was not required.");
                }
            }
        }

        result.Phase = "remove-sdk";
        // Set before the first mutating call so that any later exception triggers a rollback.
        result.MutationStarted = true;
        MaintenanceStepResult removal = platform.RemoveSdk();
        Add(result, removal);
        if (!removal.Succeeded)
        {
            // A removal that needs a reboot is not rolled back; install keeps rollback state for a
            // rerun, uninstall completes task removal.
            if (removal.Status == MaintenanceStepStatus.RebootRequired)
                return RebootRequired(result, install, removal.Message);
            return RollBack(result, removal.Message, false, removal);
        }

        result.Phase = "verify-removed";
        MaintenanceStepResult removed = platform.VerifyRemoved(false);
        Add(result, removed);
        if (!removed.Succeeded)
        {
            if (removed.Status == MaintenanceStepStatus.RebootRequired)
                return RebootRequired(result, install, removed.Message);
            return RollBack(result, removed.Message, false, removed);
        }

        if (platform.CancellationRequested)
            return RollBack(result, "Cancellation requested after SDK removal.", true);

        // Rollback state is kept after a successful install; only FinalizeInstall or uninstall
        // clears it.
        return install ? InstallAndVerify(result) : RemoveTasksAndVerify(result);
    }

    private MaintenanceResult InstallAndVerify(MaintenanceResult result)
    {
        result.Phase = "install-sdk";
        MaintenanceStepResult install = platform.InstallSdk();
        Add(result, install);
        if (!install.Succeeded) return RollBack(result, install.Message, false, install);
        if (platform.CancellationRequested)
            return RollBack(result, "Cancellation requested after SDK installation.", true);

        result.Phase = "verify-installed";
        MaintenanceStepResult installed = platform.VerifyInstalled();
        Add(result, installed);
        if (!installed.Succeeded) return RollBack(result, installed.Message, false, installed);
        MaintenanceStepResult product = platform.VerifyPribetixReadiness(false);
        Add(result, product);
        if (!product.Succeeded) return RollBack(result, product.Message, false, product);

        result.Phase = "restore-tasks";
        MaintenanceStepResult tasks = platform.RestoreTasks(true);
        Add(result, tasks);
        if (!tasks.Succeeded)
            return RollBack(result, "Task restoration failed: " + tasks.Message,
                false, tasks);
        // Exit 0 here does not commit; FinalizeInstall must still verify readiness and clear
        // rollback staging.
        return Finish(result, 0, "success",
            "WSDK installation and readiness are verified; final PRIBETIX process readiness remains to be committed.");
    }

    private MaintenanceResult RemoveTasksAndVerify(MaintenanceResult result)
    {
        result.Phase = "delete-tasks";
        MaintenanceStepResult tasks = platform.DeleteTasks();
        Add(result, tasks);
        if (!tasks.Succeeded) return RollBack(result, tasks.Message, false, tasks);

        result.Phase = "verify-uninstalled";
        MaintenanceStepResult removed = platform.VerifyRemoved(true);
        Add(result, removed);
        if (!removed.Succeeded)
        {
            if (removed.Status == MaintenanceStepStatus.RebootRequired)
                return CompleteUninstallForReboot(result, removed.Message);
            return RollBack(result, removed.Message, false, removed);
        }

        result.Phase = "commit";
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        if (!clear.Succeeded)
            return RollBack(result, "Rollback cleanup failed: " + clear.Message,
                false, clear);
        return Finish(result, 0, "success",
            "WSDK, driver service, installed driver, and PRIBETIX tasks are verified absent.");
    }

    /// <summary>
    /// Only uninstall can finish with a pending reboot, because removal is already its goal.
    /// </summary>
    private MaintenanceResult RebootRequired(MaintenanceResult result, bool install,
        string cause)
    {
        if (!install) return CompleteUninstallForReboot(result, cause);
        return Finish(result, 3010, "reboot-required",
            cause + " Rollback state is preserved; restart Windows and run the operation again.");
    }

    private MaintenanceResult CompleteUninstallForReboot(MaintenanceResult result,
        string cause)
    {
        result.Phase = "delete-tasks-before-reboot";
        MaintenanceStepResult tasks = platform.DeleteTasks();
        Add(result, tasks);
        if (!tasks.Succeeded)
            return Failure(result, tasks, cause + " PRIBETIX task removal failed before restart.");
        result.Phase = "commit-before-reboot";
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        if (!clear.Succeeded)
            return Failure(result, clear,
                cause + " Rollback cleanup failed before restart.");
        return Finish(result, 3010, "reboot-required",
            cause + " PRIBETIX tasks were removed; restart Windows to complete driver removal.");
    }

    /// <summary>
    /// A failed finalize check stops the product and reloads staged rollback state before rolling
    /// back, since the product may be running again at this point.
    /// </summary>
    private MaintenanceResult FinalizeInstall(MaintenanceResult result,
        bool requireSignedWorker, bool requireRunningProduct)
    {
        result.Phase = "finalize-validate";
        foreach (var step in new Func<MaintenanceStepResult>[]
                 {
                     () => platform.ValidateWorkerAndPayload(requireSignedWorker),
                     platform.VerifyInstalled,
                     () => platform.VerifyPribetixReadiness(requireRunningProduct)
                 })
        {
            MaintenanceStepResult step2 = step();
            Add(result, step2);
            if (!step2.Succeeded)
                return RollBackAfterFinalizeFailure(result, step2);
        }

        result.Phase = "commit";
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        if (!clear.Succeeded)
            return Failure(result, clear, "Readiness passed but rollback staging could not be committed.");
        return Finish(result, 0, "success",
            "PRIBETIX and WSDK readiness are verified and the replacement is committed.");
    }

    private MaintenanceResult Diagnose(MaintenanceResult result, bool requireSignedWorker)
    {
        result.Phase = "diagnose";
        foreach (var step in new Func<MaintenanceStepResult>[]
                 {
                     () => platform.ValidateWorkerAndPayload(requireSignedWorker),
                     platform.VerifyInstalled,
                     () => platform.VerifyPribetixReadiness(false)
                 })
        {
            MaintenanceStepResult step2 = step();
            Add(result, step2);
            if (!step2.Succeeded)
                return Failure(result, step2, "Diagnosis found an unhealthy PRIBETIX/WSDK state.");
        }

        return Finish(result, 0, "success",
            "PRIBETIX payload, WSDK, drivers, registry, and readiness checks passed.");
    }

    private MaintenanceResult? Preflight(MaintenanceResult result, bool requireSignedWorker,
        bool validatePayload)
    {
        // Uninstall skips payload validation unless a signed worker is required.
        if (validatePayload || requireSignedWorker)
        {
            MaintenanceStepResult payload =
                platform.ValidateWorkerAndPayload(requireSignedWorker);
            Add(result, payload);
            if (!payload.Succeeded)
                return Failure(result, payload, "Worker or payload validation failed before mutation.");
        }
        if (platform.CancellationRequested)
            return Finish(result, 24, "canceled", "Cancellation requested before shutdown.");
        MaintenanceStepResult stop = platform.StopAndSnapshot();
        Add(result, stop);
        return stop.Succeeded
            ? null
            : Failure(result, stop, "PRIBETIX consumers or tasks could not be stopped and verified.");
    }

    private MaintenanceResult RollBackAfterFinalizeFailure(MaintenanceResult result,
        MaintenanceStepResult failure)
    {
        result.Phase = "finalize-rollback";
        MaintenanceStepResult stop = platform.StopAndSnapshot();
        Add(result, stop);
        if (!stop.Succeeded)
            return Failure(result, stop,
                "Finalization failed and PRIBETIX could not be stopped. " + failure.Message);
        MaintenanceStepResult load = platform.StageRollback();
        Add(result, load);
        if (!load.Succeeded)
            return Failure(result, load,
                "Finalization failed and rollback state could not be loaded. " + failure.Message);
        // Marked as mutation so an exception during the following rollback is still reported as a
        // rollback failure.
        result.MutationStarted = true;
        return RollBack(result, "Finalization failed: " + failure.Message, false, failure);
    }

    private MaintenanceResult CancelBeforeMutation(MaintenanceResult result)
    {
        result.Phase = "cancel-before-mutation";
        MaintenanceStepResult tasks = platform.RestoreTasks(false);
        Add(result, tasks);
        if (!tasks.Succeeded)
            return Failure(result, tasks, "Cancellation was requested but task state could not be restored.");
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        if (!clear.Succeeded)
            return Failure(result, clear,
                "Cancellation was requested but rollback staging could not be cleared.");
        return Finish(result, 24, "canceled",
            "Cancellation requested before WSDK mutation; task state was restored.");
    }

    /// <summary>
    /// Used when staging fails: tasks stopped by preflight are restored and partial staging is
    /// cleared, but the exit code reflects the staging failure.
    /// </summary>
    private MaintenanceResult RestoreBeforeMutation(MaintenanceResult result,
        MaintenanceStepResult failure, string cause)
    {
        MaintenanceStepResult tasks = platform.RestoreTasks(false);
        Add(result, tasks);
        if (!tasks.Succeeded)
            return Failure(result, tasks, cause + " Task restoration also failed.");
        MaintenanceStepResult clear = platform.ClearRollbackState();
        Add(result, clear);
        if (!clear.Succeeded)
            return Failure(result, clear, cause + " Rollback cleanup also failed.");
        return Failure(result, failure, cause);
    }

    private MaintenanceResult RollBack(MaintenanceResult result, string cause,
        bool canceled, MaintenanceStepResult? source = null)
    {
        result.Phase = "rollback";
        result.RollbackAttempted = true;
        MaintenanceStepResult rollback = platform.Rollback();
        Add(result, rollback);
        result.RollbackSucceeded = rollback.Succeeded;
        if (!rollback.Succeeded)
            return Finish(result, 26, "rollback-failed",
                cause + " Rollback failed: " + rollback.Message);
        if (canceled)
            return Finish(result, 24, "canceled",
                cause + " The prior verified state was restored.");
        // A reboot-required cause keeps 3010 even when rollback succeeds.
        return source?.Status == MaintenanceStepStatus.RebootRequired
            ? Finish(result, 3010, "reboot-required",
                cause + " The prior state was restored but Windows requires a reboot.")
            : Finish(result, 25, "rollback-complete",
                cause + " The prior verified state was restored.");
    }

    private MaintenanceResult Failure(MaintenanceResult result,
        MaintenanceStepResult step, string cause) =>
        Finish(result, ExitCodeFor(step), StatusFor(step), cause + " " + step.Message);

    private MaintenanceResult Finish(MaintenanceResult result, int exitCode, string status,
        string cause)
    {
        result.ExitCode = exitCode;
        result.Status = status;
        result.Cause = MaintenanceResult.Bound(cause);
        // Reboot is reported solely from exit code 3010, so every reboot path must use that code.
        result.RebootRequired = exitCode == 3010;
        result.FinalState = MaintenanceResult.Bound(platform.DescribeState());
        result.TimestampUtc = DateTime.UtcNow.ToString("O");
        return result;
    }

    private static void Add(MaintenanceResult result, MaintenanceStepResult step) =>
        result.AddEvidence(step.Status + ": " + step.Message);

    private static int ExitCodeFor(MaintenanceStepResult step) =>
        step.Status switch
        {
            MaintenanceStepStatus.NativeFailure => 21,
            MaintenanceStepStatus.RebootRequired => 3010,
            _ => 22
        };

    private static string StatusFor(MaintenanceStepResult step) =>
        step.Status switch
        {
            MaintenanceStepStatus.NativeFailure => "native-operation-failure",
            MaintenanceStepStatus.RebootRequired => "reboot-required",
            _ => "verification-failure"
        };
}
