/*
 * RemoteAMPInstance mirrors an instance that a remote instance manager reports: it is built from
 * an InstanceSummary and kept current by comparing it with later snapshots. The local lifecycle
 * operations do nothing, and port usage comes from the manager's API. The URL is built lazily from
 * the browsable host, with loopback or wildcard hosts swapped for the manager's remote host, and
 * then cached. SetRemoteManager must run before Host, URL, GetPortUsage or SourceInstanceManager
 * are used, because they all read mgr.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Text.RegularExpressions;
using ModuleShared;

namespace InstanceManagerPlugin;

internal class RemoteAMPInstance: AMPInstanceBase {
	RemoteInstanceManager mgr;
	/// <summary>
	/// These caches fill on first access, and nothing here resets them. Later changes to
	/// BrowsableHost, Protocol or Port therefore don't change URL.
	/// </summary>
	string? CachedHost;
	string? CachedURL;

	public void SetRemoteManager(RemoteInstanceManager mgr) => this.mgr = mgr;

	public override void InstallDaemon() { }
	public override void Refresh() { }
	public override void SaveChanges() { }
	/// <summary>
	/// Running is stored locally and is written by the factory and the two update methods.
	/// </summary>
	public override bool Running { get; set; }
	public override void UninstallDaemon() { }
	public override IInstanceManager SourceInstanceManager => mgr;

	private string UpdateHost() {
		string[] localHosts = ["localhost", "0.0.0.0", "127.0.0.1", "::", "[::1]"];
		// Loopback and wildcard addresses only mean something on the remote machine, so the host
		// of the manager's remote address stands in for them.
		CachedHost = localHosts.Contains(BrowsableHost) ? mgr.remoteHost.Host : BrowsableHost;
		return CachedHost;
	}
	private string Host => CachedHost ?? UpdateHost();
	private string UpdateURL() {
		var host = Host.Contains(':') && !Host.StartsWith('[') ? "[" + Host + "]" : Host;
		CachedURL = $"{Protocol}://{host}:{Port}/";
		return CachedURL;
	}
	public override string URL => CachedURL ?? UpdateURL();
	/// <summary>
	/// Port usage is looked up remotely, keyed by the string form of InstanceID.
	/// </summary>
	public override IEnumerable<PortUsage> GetPortUsage() => mgr.API.ADSModule.GetInstanceNetworkInfo(InstanceID.ToString()).UnwrapTask();

	/// <summary>
	/// Only Running is compared here. The field is always overwritten, and the result is true only
	/// when its value flipped.
	/// </summary>
	internal bool UpdateStatusIfDifferentFrom(InstanceStatus status) {
		bool Changed = !(Running == status.Running);
		Running = status.Running;
		return Changed;
	}
	/// <summary>
	/// Seven fields are compared, and all seven are copied if any one differs. Port, Protocol and
	/// endpoints are left alone, so the cached URL stays valid.
	/// </summary>
	internal bool UpdateIfDifferentFrom(AMPInstanceBase instance) {
		var Different = (
		   !(Running == instance.Running) ||
		   !(AMPVersion == instance.AMPVersion) ||
		   !(Suspended == instance.Suspended) ||
		   !(AppState == instance.AppState) ||
		   !(ReleaseStream == instance.ReleaseStream) ||
		   !(FriendlyName == instance.FriendlyName) ||
		   !(ApplicationIP == instance.ApplicationIP)
		);
		if (Different) {
			Running = instance.Running;
			AMPVersion = instance.AMPVersion;
			Suspended = instance.Suspended;
			AppState = instance.AppState;
			ReleaseStream = instance.ReleaseStream;
			FriendlyName = instance.FriendlyName;
			ApplicationIP = instance.ApplicationIP;
		}
		return Different;
	}

	public override IEnumerable<EndpointInfo> ApplicationEndpoints { get; set; }
	/// <summary>
	/// The factory leaves mgr unset, so SetRemoteManager must follow.
	/// </summary>
	public static RemoteAMPInstance FromInstanceSummary(InstanceSummary instanceSummary) => new() {
		AMPVersion = instanceSummary.AMPVersion,
		ApplicationEndpoints = instanceSummary.ApplicationEndpoints,
		ApplicationIP = instanceSummary.ApplicationIP,
		AppState = instanceSummary.AppState,
		ContainerCPUs = instanceSummary.ContainerCPUs,
		ContainerMemoryMB = instanceSummary.ContainerMemoryMB,
		ContainerMemoryPolicy = instanceSummary.ContainerMemoryPolicy,
		ContainerSwapMB = instanceSummary.ContainerSwapMB,
		CustomMountBinds = instanceSummary.CustomMountBinds,
		Daemon = instanceSummary.Daemon,
		DaemonAutostart = instanceSummary.DaemonAutostart,
		DeploymentArgs = instanceSummary.DeploymentArgs,
		Description = instanceSummary.Description,
		DiskUsageMB = instanceSummary.DiskUsageMB,
		DisplayImageSource = instanceSummary.DisplayImageSource,
		ExcludeFromFirewall = instanceSummary.ExcludeFromFirewall,
		ExtraContainerPackages = instanceSummary.ExtraContainerPackages,
		FriendlyName = instanceSummary.FriendlyName,
		Group = instanceSummary.Group,
		InstanceID = instanceSummary.InstanceID,
		InstanceName = instanceSummary.InstanceName,
		IP = instanceSummary.IP,
		IsContainerInstance = instanceSummary.IsContainerInstance,
		IsHTTPS = instanceSummary.IsHTTPS,
		IsMultiIPAware = instanceSummary.IsMultiIPAware,
		ManagementMode = instanceSummary.ManagementMode,
		Metrics = instanceSummary.Metrics,
		Module = instanceSummary.Module,
		ModuleDisplayName = instanceSummary.ModuleDisplayName,
		Order = instanceSummary.Order,
		Port = instanceSummary.Port,
		ReleaseStream = instanceSummary.ReleaseStream,
		Running = instanceSummary.Running,
		SpecificDockerImage = instanceSummary.SpecificDockerImage,
		Suspended = instanceSummary.Suspended,
		Tags = instanceSummary.Tags,
		TargetID = instanceSummary.TargetID,
		UseHostModeNetwork = instanceSummary.UseHostModeNetwork,
		WelcomeMessage = instanceSummary.WelcomeMessage
	};
}
