/*
 * Defines the contract for managing application instances: creating, cloning, configuring,
 * starting, stopping, suspending, upgrading and removing them, addressed either by instance Guid
 * or by an AMPInstanceBase object. It also exposes the tracked instance list, platform info,
 * available IP addresses and port usage, and lets callers edit firewall rules and port mappings.
 * Alongside creation it exposes CurrentInstance, CurrentStage (a CreateInstanceStage) and a
 * CreateInstanceStateChanged event. PostCreateAppActions is the type of the AfterProvision choice
 * passed to CreateInstance.
 */
using AMPAPI;
using ModuleShared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InstanceManagerPlugin
{
    public interface IInstanceManager
    {
        /// <summary>
        /// Task defaults to null and RebuildConfiguration to false, so callers may pass only the
        /// instance id and arguments.
        /// </summary>
        Task<ActionResult> ApplyInstanceConfiguration(Guid InstanceId, Dictionary<string, string> Args, RunningTask Task = null, bool RebuildConfiguration = false);
        Task<ActionResult> ReconfigureInstance(AMPInstanceBase instanceToReconfigure, RunningTask Task = null, bool SaveOnly = false);
        /// <summary>
        /// Add/Delete/Edit a custom port
        /// </summary>
        /// <param name="PortNumber">Port number</param>
        /// <param name="Range">Port range</param>
        /// <param name="Protocol">Protocol: TCP or UDP</param>
        /// <param name="Description">Port description</param>
        /// <param name="Open">Open (true) or closed (false) port</param>
        Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open);
        Task<ActionResult> CreateInstance(AMPInstanceBase Spec, PostCreateAppActions AfterProvision = PostCreateAppActions.DoNothing, RunningTask WithTask = null, bool SkipCache = false);
        event EventHandler<CreateInstanceStateChangedEventArgs> CreateInstanceStateChanged;
        AMPInstanceBase CurrentInstance { get; }
        CreateInstanceStage CurrentStage { get; }
        IEnumerable<ProvisionSettingInfo> GetProvisionArguments(string ModuleName);
        bool InstanceIsRunning(AMPInstanceBase Spec);
        IReadOnlyList<AMPInstanceBase> Instances { get; }
        IPlatformInfo Platform { get; }
        Task<bool> RemoveInstance(Guid instanceId);
        Task<ActionResult> StartInstance(Guid instanceId);
        Task<bool> StopInstance(Guid instanceId);
        Task<ActionResult> UpgradeInstance(Guid instanceId, bool restartIfWasRunning = false, RunningTask withTask = null, bool skipCache = false);
        Task SetSuspendInstance(Guid instanceId, bool Suspended, string SuspendReason = null);
        Task<ActionResult> CloneInstance(AMPInstanceBase instance, string newFriendlyName, string licenceKey, string newInstanceUsername, string newInstancePassword);
        IEnumerable<string> AvailableIPAddresses { get; }
        IEnumerable<PortUsage> AllPortUsages { get; }
        /// <summary>
        /// advertisedAddressIncludesPort is a nullable bool, so callers can leave it unset rather
        /// than choosing true or false.
        /// </summary>
        Task<ActionResult> UpdateInstancePortMappings(Guid instanceId, Dictionary<string, int> portMappings, string applicationIP = null, bool mustStop = false, string advertisedAddress = null, bool? advertisedAddressIncludesPort = null);
        Task<IEnumerable<EndpointInfo>> GetApplicationEndpoints(Guid instanceId);
        /// <summary>
        /// Both MakeInstanceRequest overloads take the same request data and differ only in naming
        /// the target by Guid or by instance object.
        /// </summary>
        Task<JSONRawResponse> MakeInstanceRequest(Guid InstanceId, string Args, string RemoteEndPoint, Microsoft.AspNetCore.Http.IHeaderDictionary RequestHeaders, JObject Body);
        Task<JSONRawResponse> MakeInstanceRequest(AMPInstanceBase Instance, string Args, string RemoteEndPoint, Microsoft.AspNetCore.Http.IHeaderDictionary RequestHeaders, JObject Body);
    }

    /// <summary>
    /// DoNothing is 0, and the other members take 1 through 5 in declaration order.
    /// </summary>
    [Flags]
    public enum PostCreateAppActions
    {
        [EnumDisplayName("Do Nothing", "", "")]
        DoNothing,
        [EnumDisplayName("Update Once", "", "")]
        UpdateOnce,
        [EnumDisplayName("Update Always", "", "")]
        UpdateAlways,
        [EnumDisplayName("Update and Start Once", "", "")]
        UpdateAndStartOnce,
        [EnumDisplayName("Update and Start Always", "", "")]
        UpdateAndStartAlways,
        [EnumDisplayName("Start Always", "", "")]
        StartAlways
    }
}
