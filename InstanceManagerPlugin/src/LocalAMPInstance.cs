/*
 * Local instance record that hands daemon install and uninstall, saving and endpoint lookup to the
 * LocalInstanceManager in ReferenceInstanceManager. JsonIgnore members such as Busy, KnownProcess
 * and that manager link are left out of serialized instance data.
 */
using System;
using System.Collections.Generic;
using ModuleShared;
using Newtonsoft.Json;
using System.Diagnostics;

namespace InstanceManagerPlugin
{
    public class LocalAMPInstance : AMPInstanceBase
    {
        public bool IsSharedInstance { get; set; }
        public bool IsDaemonUserManaged { get; set; }
        public bool HasOverlayApplied { get; set; }
        public string OverlayURL { get; set; }
        public bool MustUpdate { get; set; }
        [JsonIgnore] public bool Busy { get; set; }
        [JsonIgnore] public bool ForceUpdates { get; set; }
        [JsonIgnore] internal LocalInstanceManager ReferenceInstanceManager { get; set; }

        public override void InstallDaemon()
        {
            ReferenceInstanceManager.InstallDaemon(this, false);
        }

        public override void UninstallDaemon()
        {
            // Uninstalling calls the same manager method as installing, with true as the second
            // argument.
            ReferenceInstanceManager.InstallDaemon(this, true);
        }

        public override void Refresh()
        {
            // Only raises change notifications so bound views re-read these values; no state is
            // reloaded.
            FirePropertyChanged(nameof(Daemon));
            FirePropertyChanged(nameof(Running));
            FirePropertyChanged(nameof(AMPVersion));
        }

        public override void SaveChanges()
        {
            // With no manager attached, saving does nothing.
            ReferenceInstanceManager?.SaveLocalInstances(false);
        }

        /// <summary>
        /// The AMP process handle known by instance manager
        /// </summary>
        [JsonIgnore]
        public Process KnownProcess { get; set; }

        [JsonIgnore]
        public override IInstanceManager SourceInstanceManager => ReferenceInstanceManager;

        [JsonIgnore]
        public string ResolvedPath => ReferenceInstanceManager?.Platform.OS == SupportedOS.Linux ? Utilities.ResolveSymbolicLinks(Path) : Path;

        [JsonIgnore]
        public override IEnumerable<EndpointInfo> ApplicationEndpoints
        {
            // Waits on the manager's endpoint lookup; a missing manager or null result gives an
            // empty sequence.
            get => SourceInstanceManager?.GetApplicationEndpoints(InstanceID).UnwrapTask() ?? Array.Empty<EndpointInfo>();
            set => throw new Exception("Local instances cannot have their ApplicationEndpoints set this way.");
        }
    }
}
