using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using ModuleShared;
using Newtonsoft.Json;

namespace InstanceManagerPlugin;

/// <summary>
/// One installed copy of the server, run for one application: where it lives, the address and ports
/// it takes, the release it runs and the arguments it was deployed with.
/// </summary>
public abstract partial class AMPInstanceBase : INotifyPropertyChanged
{
    [GeneratedRegex(@"^[a-z][\w-_]*$", RegexOptions.IgnoreCase)]
    internal static partial Regex InstanceNameRules();

    public Guid InstanceID { get; set; } = Guid.NewGuid();
    public string InstanceName { get; set; }
    public string FriendlyName { get; set; }
    public string Module { get; set; }
    /// <summary>The address and port of the instance's own web server.</summary>
    public string IP { get; set; } = "0.0.0.0";
    public int Port { get; set; }
    public string Path { get; set; }
    /// <summary>The address the application (the game server) binds to.</summary>
    public string ApplicationIP { get; set; } = "0.0.0.0";
    [JsonIgnore] public IPAddress ApplicationIPAddress => IPAddress.TryParse(ApplicationIP, out var address) ? address : IPAddress.Any;

    public Version AMPVersion { get; set; }
    public string AMPBuild { get; set; }
    public AMPReleaseStreams ReleaseStream { get; set; }
    public bool MatchVersion { get; set; }
    public bool Suspended { get; set; }
    public bool Daemon { get; set; }
    /// <summary>The provisioning arguments the instance was (re)configured with, by setting node.</summary>
    public Dictionary<string, string> DeploymentArgs { get; set; } = [];
    /// <summary>Ports opened by hand (custom firewall rules).</summary>
    public List<PortUsage> CustomPorts { get; set; } = [];

    public bool IsContainerInstance { get; set; }
    public bool ForceDocker { get; set; }
    public bool UseHostModeNetwork { get; set; }
    public float ContainerCPUs { get; set; }
    public int ContainerMemoryMB { get; set; }
    public int ContainerSwapMB { get; set; }
    public ContainerMemoryPolicy ContainerMemoryPolicy { get; set; }

    /// <summary>What a new instance is created with; the licence is cleared once it is configured.</summary>
    public string OverlayPath { get; set; }
    public string ProvisionLicence { get; set; }
    public string ProvisionUsername { get; set; }
    public bool? AutoConfigure { get; set; }
    public string User { get; set; }
    public string MetricsPublishingHMAC { get; set; }

    [JsonIgnore] public virtual bool Running => SourceInstanceManager?.InstanceIsRunning(this) == true;
    [JsonIgnore] public abstract IInstanceManager SourceInstanceManager { get; }
    [JsonIgnore] public abstract IEnumerable<EndpointInfo> ApplicationEndpoints { get; set; }

    public abstract void InstallDaemon();
    public abstract void UninstallDaemon();
    public abstract void Refresh();
    public abstract void SaveChanges();

    public event PropertyChangedEventHandler PropertyChanged;
    protected void FirePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The provisioning settings of the instance's module.</summary>
    public IEnumerable<ProvisionSettingInfo> GetAllProvisionArgs() => SourceInstanceManager?.GetProvisionArguments(Module) ?? [];

    /// <summary>The ports the instance would use with these port settings (by node): its web port and its application's ports.</summary>
    public IEnumerable<PortUsage> GetProspectivePortUsage(Dictionary<string, int> portMappings)
    {
        var provision = GetAllProvisionArgs().ToDictionary(p => p.Node);
        foreach (var (node, port) in portMappings)
        {
            bool web = node == "Core.Webserver.Port";
            string type = provision.GetValueOrDefault(node)?.Type ?? "";
            yield return new PortUsage
            {
                PortNumber = port, ProvisionNodeName = node, ByInstance = this, Verified = true, Range = 1,
                Description = web ? "Web server" : provision.GetValueOrDefault(node)?.Name ?? node,
                Protocol = web || type == "TCPPort" ? PortProtocol.TCP : type == "UDPPort" ? PortProtocol.UDP : PortProtocol.Both,
                AssociatedAddress = web ? (IPAddress.TryParse(IP, out var ip) ? ip : IPAddress.Any) : ApplicationIPAddress
            };
        }
    }

    /// <summary>Sets the web port and the application's port settings, and the application's address when one is given.</summary>
    public void SetPortUsage(Dictionary<string, int> portMappings, string applicationIP)
    {
        foreach (var (node, port) in portMappings)
        {
            if (node == "Core.Webserver.Port") Port = port;
            else DeploymentArgs[node] = port.ToString();
        }
        if (applicationIP != null) ApplicationIP = applicationIP;
    }

    /// <summary>The ports the instance uses now: the web port, the port settings of its deployment, and its custom ports.</summary>
    public IEnumerable<PortUsage> GetPortUsage()
    {
        var ports = GetAllProvisionArgs().Where(p => p.Type?.EndsWith("Port") == true && DeploymentArgs.ContainsKey(p.Node))
            .ToDictionary(p => p.Node, p => int.Parse(DeploymentArgs[p.Node]));
        ports["Core.Webserver.Port"] = Port;
        return GetProspectivePortUsage(ports).Concat(CustomPorts.Select(c => { var usage = c.Clone(); usage.ByInstance = this; usage.AssociatedAddress = ApplicationIPAddress; return usage; }));
    }
}
