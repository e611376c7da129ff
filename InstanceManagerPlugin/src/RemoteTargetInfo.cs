using ModuleShared;
using System;
using System.Collections.Generic;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Remote IPlatformInfo implementation that exposes the same props as MachinePlatformInfo, but
    /// it's designed for deserialization, and work on modules. Also provides static method
    /// FromPlatformInfo to create a new instance from a MachinePlatformInfo.
    /// </summary>
    [Serializable()]
    public class RemotePlatformInfo : IPlatformInfo
    {
        /// <summary>
        /// Defaults to ProcessorInfo.Empty so a freshly constructed or partially deserialized
        /// instance never exposes a null processor description.
        /// </summary>
        public ProcessorInfo CPUInfo { get; set; } = ProcessorInfo.Empty;
        public int InstalledRAMMB { get; set; }
        public SupportedOS OS { get; set; }
        public string PlatformName { get; set; } = String.Empty;
        public Architecture SystemType { get; set; }
        public VirtualizationType Virtualization { get; set; }
        public bool DockerNetworkIsHostMode { get; set; }
        /// <summary>
        /// Always <c>0</c> in Local context - see the actual instance passed to engines.
        /// </summary>
        public long GetFreeDiskSpaceMB(string baseDirectory = null) => 0;
        /// <summary>
        /// Always <c>0</c> in Local context - see the actual instance passed to engines.
        /// </summary>
        public int GetFreeRAMMB() => 0;
        /// <summary>
        /// Always <c>0</c> in Local context - see the actual instance passed to engines.
        /// </summary>
        public int GetLoadAvg() => 0;
        /// <summary>
        /// Always <c>0</c> in Local context - see the actual instance passed to engines.
        /// </summary>
        public int GetThreadQueueLength() => 0;
        /// <summary>
        /// Always <c>false</c> in Local context
        /// </summary>
        public bool HasMemoryLimit => false;

        /// <summary>
        /// One shared instance for every caller; its settable properties are public, so a change
        /// made through it is seen everywhere it is used.
        /// </summary>
        public static RemotePlatformInfo Empty { get; } = new RemotePlatformInfo();
        
        /// <summary>
        /// Copies only the static description; the live queries are not carried over, so the copy
        /// always reports zero load and free resources. A null origin throws
        /// NullReferenceException.
        /// </summary>
        public static RemotePlatformInfo FromPlatformInfo(IPlatformInfo origin)
        {
            return new RemotePlatformInfo()
            {
                CPUInfo = origin.CPUInfo,
                InstalledRAMMB = origin.InstalledRAMMB,
                OS = origin.OS,
                PlatformName = origin.PlatformName,
                SystemType = origin.SystemType,
                Virtualization = origin.Virtualization,
                DockerNetworkIsHostMode = origin.DockerNetworkIsHostMode,
            };
        }
    }
    /// <summary>
    /// Deserialization-friendly version of an TargetInfo (with all arguments) suitable for module use.
    /// (otherwise unavailable types are replaced with inherited interfaces types).
    /// </summary>
    [Serializable()]
    public class RemoteTargetInfo
    {
        /// <summary>
        /// No default, so this stays null unless set or deserialized, unlike the two lists below.
        /// </summary>
        public RemotePlatformInfo PlatformInfo { get; set; }
        /// <summary>
        /// Empty-array defaults let callers enumerate without a null check when the payload omits
        /// these lists.
        /// </summary>
        public IEnumerable<string> IPAddressList { get; set; } = Array.Empty<string>();
        public IEnumerable<DatastoreSummary> Datastores { get; set; } = Array.Empty<DatastoreSummary>();
        public bool DeploysInContainers { get; set; }
    }

    /// <summary>
    /// Stores the identifier and display name of a datastore.
    /// </summary>
    [Serializable()]
    public class DatastoreSummary
    {
        public int Id { get; set; }
        /// <summary>
        /// Defaults to empty so a summary built without a name never holds null.
        /// </summary>
        public string FriendlyName { get; set; } = string.Empty;
    }

    /// <summary>An instance as a remote controller lists it (ADSModule.GetInstances); nothing here reads its members.</summary>
    public class InstanceSummary
    {
    }
}
