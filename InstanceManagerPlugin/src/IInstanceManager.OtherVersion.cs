/*
 * Declares what an instance manager offers: tracking and looking up instances, listing deployable
 * applications, creating and updating instances, driving the start/stop lifecycle, managing port
 * usage and saving state. The lifecycle calls accept different instance types. Stop and start take
 * IAMPInstanceBase, the local variants take AMPInstanceBase, and restart takes LocalAMPInstance.
 */
using ModuleShared;

namespace InstanceManagerPlugin;

public interface IInstanceManager
{
    void AddInstance(AMPInstanceBase instance);
    IEnumerable<AMPInstanceBase> Instances { get; }

    IAMPInstanceInfo GetInstance(Guid Id);
    /// <summary>
    /// Each tuple pairs a manifest with one deploy option, that option's type information and a
    /// description; callers supply pipeline variables and a minimum version string.
    /// </summary>
    IEnumerable<(ApplicationManifest Manifest, string DeployOption, DeployOptionTypeInfo DeployOptionType, string Description)> GetDeployableApplications(IDictionary<string, string> pipelineVariables, string minVersion);
    
    #region Instance Lifecycle
    Task StopInstanceAsync(IAMPInstanceBase instance);
    Task StartInstanceAsync(IAMPInstanceBase instance, string? tid);
    /// <summary>
    /// Unlike StartInstanceAsync, this reports its outcome as an ActionResult, and the task id may
    /// be omitted.
    /// </summary>
    Task<ActionResult> LocalStartInstanceAsync(AMPInstanceBase instance, string? tid = null);
    Task<bool> InstanceIsRunning(AMPInstanceBase instance);
    Task<bool> RestartInstanceAsync(LocalAMPInstance instance, string? taskId);
    #endregion

    ActionResult LiveEditPort(Guid instanceId, EditPortOption edit);
    IEnumerable<PortUsage> AllPortUsages { get; }
    ActionResult MarkMissingPortsAsAllocatable();
    IPlatformInfo PlatformInfo { get; }
    string SaveAllInstances();

    #region Extensibility - Profiles
    void AddInstanceProfile(ApplicationManifest manifest, string profileName, string description);
    #endregion

    Task<ActionResult> CreateInstanceAsync(CreateInstanceRequest request);
    /// <summary>
    /// The return is nullable, so callers must handle a missing file-system entry.
    /// </summary>
    FileSystemEntry? Files(Guid instanceId);

    ActionResult UpdateInstance(Guid instanceId, string requestedUpdateVersion, UpdateOptions options, QuickStartOption? qso);
}
