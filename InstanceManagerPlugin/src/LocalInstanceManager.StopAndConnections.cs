using System.Diagnostics;
using System.Net;
using ModuleShared;
using static ModuleShared.Utilities;

namespace InstanceManagerPlugin;

public sealed partial class LocalInstanceManager : IInstanceManager, IDisposable
{
    public enum IMAuditEvents
    {
        CreateInstance,
    }

    public enum InstanceStartMode
    {
        Direct,
        Screen,
        Tmux,
        NoHup
    }

    /// <summary>
    /// Stops an instance safely and forcefully, if necessary.
    /// </summary>
    /// <param name="instance"></param>
    /// <returns></returns>
    private async Task<bool> StopInstanceSafelyAsync(LocalAMPInstance instance)
    {
        // If not running as a daemon, we should already have a reference to the process...
        // If running as a daemon, we need to consult the AMPService
        if (instance.Daemon)
        {
            // Daemon stops go only through AMPService.exe, so on other platforms a daemon instance
            // can't be stopped here.
            if (OS != SupportedOS.Windows)
                return false;

            // Invoke the AMP service using service management to shut the instance down gracefully...
            var serviceManager = new ProcessStartInfo
            {
                FileName = Path.Combine(instance.Path, "AMPService.exe"),
                WorkingDirectory = instance.Path,
                Arguments = $"-silent -name={instance.InstanceName} -stop",
                Verb = instance.IsDaemonUserManaged ? "" : "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            if (!File.Exists(serviceManager.FileName))
                return false;

            log.Info($"Waiting for instance to stop...");
            await AMPProcess.Start(serviceManager, waitForInputIdle: false).WaitForExitAsync();

            // The cached process handle is cleared after every stop path so a later start doesn't
            // reuse a dead handle.
            instance.KnownProcess = null;
            
            return true;
        }

        var process = GetProcess(instance);
        log.Info("Requesting soft-stop...");

        if (OS == SupportedOS.Windows)
        {
            // Windows errors here are swallowed so the wait and the forced stop still run.
            try
            {
                SendWindowsIPCShutdown(instance);
                process?.CloseMainWindow();
                process?.Close();
            }
            catch
            {
            }
        }
        else if (process is not null)
        {
            // SIGINT is the soft request. The remaining arguments run it without output handling.
            await RunUtilityAsync(UnixUtils.Kill, $"-SIGINT {process.Id}", instance.Path, null, false, null, -1, false, _ => { });
        }
        else
        {
            // Soft-stop can't be requested without a process handle.
            log.Info($"Couldn't get a PID for {instance.InstanceName}! Something went wrong, you'll need to kill the process manually.");
            return false;
        }

        log.Info("Waiting for instance to stop...");

        var softStopStopwatch = Stopwatch.StartNew();
        // Windows Terminal can replace the original process on Windows 11, so we
        // need to get the process again so we have a fresh reference.
        if (OperatingSystem.IsWindows())
            process = GetProcess(instance);

        // Polls in steps of SoftStopPollIntervalMs until the instance stops, the budget runs out
        // or no handle is left. With no handle it falls through and is not force-stopped.
        while (instance.Running && softStopStopwatch.Elapsed < SoftStopBudget && process is not null)
        {
            await AMPProcess.WaitForExitAsync(process, SoftStopPollIntervalMs);
        }

        if (instance.Running && process is not null)
        {
            log.Info($"Soft-stop request was ignored after {SoftStopBudgetSeconds} seconds, force stopping...");
            try
            {
                if (OperatingSystem.IsLinux())
                {
                    var tmuxSessionName = "AMP_" + instance.InstanceName;
                    // The instance might have respawned (for example, a failed update restored the previous version which restarts the instance) into a new tmux session
                    // which we don't have a handle to. Make sure to destroy the session first, which will kill any child processes too.
                    await RunUtilityAsync(UnixUtils.Tmux, $"kill-session -t \"{tmuxSessionName}\"", "", hideExecutableName: true);
                    // Also try to kill the process anyway in case it somehow still hangs around
                    await RunUtilityAsync(UnixUtils.Kill, $"-SIGTERM {process.Id}", instance.Path);
                    // Waits up to 10 seconds for SIGTERM to work before escalating to SIGKILL.
                    await AMPProcess.WaitForExitAsync(process, 10_000);
                    if (instance.Running)
                    {
                        log.Warning("SIGTERM failed after 10 seconds, killing process...");
                        await RunUtilityAsync(UnixUtils.Kill, $"-SIGKILL {process.Id}", instance.Path);
                    }
                }
                else
                {
                    process.Kill();
                }
            }
            catch
            {
            }
            
            // Runs even when the kill threw, so the final running check still waits up to 10
            // seconds for exit.
            process.WaitForExit(10_000);
        }
        else
        {
            log.Info("Instance stopped without needing to be forced.");
        }

        instance.KnownProcess = null;

        // Checks the live state rather than trusting the signals sent, so a stop that was ignored
        // reports false.
        var running = InstanceIsRunning(instance);
        if (running)
            log.Error($"Instance {instance.InstanceName} is still running after a forced stop.");

        return !running;
    }

    /// <summary>
    /// Tries to edit the port usages for a given instance and have the user interface
    /// maintain them properly.
    /// </summary>
    /// <param name="instanceId">The instance ID to edit</param>
    /// <param name="ApplicationIP">The new application IP address (optional)</param>
    /// <param name="portMappings">The port mappings to set</param>
    /// <param name="AdvertisedAddress">If specified, the new value to use for Core.AMP.AdvertisedAddress</param>
    /// <param name="AdvertisedAddressIncludesPort">If specified, the new value to use for Core.AMP.AdvertisedAddressIncludesPort</param>
    internal async Task<ActionResult> EditInstanceConnections(
            Guid instanceId, string? ApplicationIP, Dictionary<string, int> portMappings, string? AdvertisedAddress,
            bool? AdvertisedAddressIncludesPort, bool mustStop = false)
    {
        var instance = Instances.FirstOrDefault(i => i.InstanceID == instanceId) as LocalAMPInstance;

        if (instance is null)
            return ActionResult.FailureReason("No such local instance");

        if (instance.Busy)
            return ActionResult.FailureReason($"Instance {instance.InstanceName} is busy and cannot be reconfigured at this time.");

        // Validate IP Address
        if (!IPAddress.TryParse(ApplicationIP ?? "0.0.0.0", out var AppIP))
            return ActionResult.FailureReason($"Application IP is not valid");

        var prospective = instance.GetProspectivePortUsage(portMappings).ToList();

        // Another instance clashes only if its address collides with the new bind address, a port
        // block overlaps and the protocols overlap. The instance's own usages are excluded, so
        // re-saving unchanged ports passes.
        // Usages on port 0 are skipped because they name no fixed port.
        var dupUsage = AllPortUsages
            .FirstOrDefault(u =>
                u.PortNumber != 0 && // ignore PortNumber-0 usages: ephemeral/inheritance-less consumers
                u.ByInstance.InstanceID != instance.InstanceID &&
                AppIP.CollidesWith(u.AssociatedAddress) &&
                prospective.Any(p => PortBlocksOverlap(p, u) && PortProtocolsOverlap(p.Protocol, u.Protocol)));
        if (dupUsage is not null)
            return ActionResult.FailureReason($"Specified port {dupUsage.PortNumber} is already in use by {dupUsage.ByInstance.InstanceName} ({dupUsage.Description}) on {dupUsage.AssociatedAddress}");

        // Instance-internal overlap validation. Without this, two linked ports whose blocks
        // ([low..high]) overlap - e.g. user picks GamePort=25575 and GotvPort=25580, where
        // GotvLinkedOffset=11 expands to [25580..25590] - write to the instance config and
        // break game communication silently (DataPort=25580 collides with GotvPort=25580).
        for (int i = 0; i < prospective.Count; i++)
        {
            for (int j = i + 1; j < prospective.Count; j++)
            {
                var a = prospective[i];
                var b = prospective[j];
                // Two entries with the same usage key are one port, not a clash. Comparing each
                // pair once with j > i keeps the check at n(n-1)/2 tests.
                if (PortUsageKey(a) == PortUsageKey(b))
                    continue;
                if (!PortBlocksOverlap(a, b))
                    continue;
                if (!PortProtocolsOverlap(a.Protocol, b.Protocol))
                    continue;
                return ActionResult.FailureReason(
                    $"Port {a.PortNumber} ({a.Description}) conflicts with port {b.PortNumber} ({b.Description}) on this instance. " +
                    "Adjust the port so its linked ports don't overlap another.");
            }
        }

        // Ports, address and advertised settings are written only after every check passes, so a
        // rejected edit changes nothing.
        instance.SetPortUsage(portMappings, ApplicationIP);
        instance.ApplicationIP = ApplicationIP;

        if (AdvertisedAddress != null)
            instance.DeploymentArgs["Core.AMP.AdvertisedAddress"] = AdvertisedAddress;
        if (AdvertisedAddressIncludesPort != null)
            instance.DeploymentArgs["Core.AMP.AdvertisedAddressIncludesPort"] = AdvertisedAddressIncludesPort.Value ? "true" : "false";

        var t = tasks.CreateTask("Reconfigure instance", instance.InstanceName);

        try
        {
            // When mustStop is false the reconfigure is allowed to run without stopping the
            // instance first.
            var result = await ReconfigureInstance(instance, t, !mustStop);

            if (result.Status)
                t.End(TaskState.Completed, "Instance reconfigured successfully");
            else
                t.End(TaskState.Failed, result.Reason);

            // The task is returned both on success and on failure, so callers read the outcome
            // from its state.
            return t;
        }
        catch (Exception ex)
        {
            log.Error("An exception occurred while reconfiguring an instance");
            log.WriteException(ex);
            t.End(TaskState.Failed, ex.Message);
        }

        return t;
    }
}
