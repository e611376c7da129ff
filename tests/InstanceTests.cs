/*
 * Creates real instances of the built server through the instance manager plugin, from a release
 * built once by a script and served by a local release server. Serve sets process-wide environment
 * variables and the static VersionManifest.ManifestURL. ManagerFromPlugin initialises a fresh
 * plugin and asks its feature manager for LocalInstanceManager. Spec builds the instance
 * descriptions. Each test uses its own temporary data folder, but the environment it sets stays
 * for the rest of the process. The tests cover validation, relaying an API call over the WebSocket
 * stream, configuration changes, upgrade, port mapping, and instances run as containers.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using InstanceManagerPlugin;
using ModuleShared;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Instances of the built server, from a release made by stubs/servers/make-release.sh and served by the release stand-in.</summary>
[Collection("server")]
public class InstanceTests
{
    /// <summary>
    /// Given to each instance through DeploymentArgs and used by LoginTo; CliTests types it twice
    /// at the password prompts.
    /// </summary>
    internal const string Password = "Tangerine-Velvet-Orbit-92";
    /// <summary>
    /// Lazy builds the release once on first use and shares it with CliTests. If the script exits
    /// non-zero, whichever test first reads Value fails.
    /// </summary>
    internal static readonly Lazy<string> Release = new(() =>
    {
        string folder = Directory.CreateTempSubdirectory("release").FullName;
        using var make = Process.Start("bash", [Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/servers/make-release.sh")), folder]);
        make.WaitForExit();
        Assert.Equal(0, make.ExitCode);
        return folder;
    });

    /// <summary>
    /// Records nothing and returns no entries; it exists only to satisfy the plugin constructor.
    /// </summary>
    private class Audit : IAuditLog
    {
        public void AddAuditLogEntry(Enum eventType, string message) { }
        public void AddAuditLogEntry(string category, string user, Enum eventType, string message) { }
        public IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? before, int count) => [];
    }

    /// <summary>
    /// The environment variables and ManifestURL it sets are never reset, so they carry into later
    /// tests in the same process; the caller disposes the returned release server.
    /// </summary>
    private static StandIn Serve(string data)
    {
        var releases = new StandIn("release-server.py", Release.Value);
        Environment.SetEnvironmentVariable("AMP_DATA", data);
        Environment.SetEnvironmentVariable("AMP_BASEPATH", AppContext.BaseDirectory);
        VersionManifest.ManifestURL = $"http://127.0.0.1:{releases.Port}/manifest/{{0}}.json";
        return releases;
    }

    private static async Task<LocalInstanceManager> ManagerFromPlugin()
    {
        var features = new SylaLor.FeatureManager();
        var plugin = new PluginMain(Utilities.DefaultLogger, new Audit(), new SylaLor.PlatformInfo(), new UnkeptTasks(), features, null, null);
        // InitAsync returns null when initialisation succeeds.
        Assert.Null(await plugin.InitAsync());
        return features.RequestFeature<LocalInstanceManager>();
    }

    /// <summary>
    /// Hands out new RunningTask objects but keeps none, so GetTaskByID always returns null.
    /// </summary>
    private sealed class UnkeptTasks : IRunningTasksManager
    {
        public RunningTask CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false) => new(this) { Name = Name };
        public ActionResult DismissAll(Guid userId, bool otherUsers = false) => ActionResult.Success;
        public RunningTask GetTaskByID(Guid Id) => null;
        public void PushTaskUpdates(RunningTask Task, bool RateLimit = false) { }
        public void RemoveTask(RunningTask Task) { }
    }

    /// <summary>
    /// The OS assigns a port to the listener, which is read and then released; the port is free
    /// only at that moment.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// ?? replaces only null, so passing "" gives an empty licence, while omitting it gives a
    /// random GUID.
    /// </summary>
    private static LocalAMPInstance Spec(string name, int port, string licence = null) => new()
    {
        InstanceName = name, FriendlyName = name, Module = "CubeWorldModule", IP = "127.0.0.1", Port = port,
        ProvisionLicence = licence ?? Guid.NewGuid().ToString(), ProvisionUsername = "admin", DeploymentArgs = new() { ["Core.Login.Password"] = Password }
    };

    /// <summary>
    /// Retries up to 50 times, 100 ms apart, while the connection is refused. It returns the
    /// sessionID of the first reply, or null if that reply has none, and null after all retries
    /// fail. Other exceptions pass straight to the caller.
    /// </summary>
    internal static async Task<string> LoginTo(int port)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Accept", "application/json");
        for (int i = 0; i < 50; i++)
        {
            try
            {
                // The body is built as a string; Password contains no characters that need JSON
                // escaping.
                var reply = await http.PostAsync($"http://127.0.0.1:{port}/API/Core/Login", new StringContent($"{{\"username\":\"admin\",\"password\":\"{Password}\",\"token\":\"\",\"rememberMe\":false}}", Encoding.UTF8, "application/json"));
                return (string)JObject.Parse(await reply.Content.ReadAsStringAsync())["sessionID"];
            }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        return null;
    }

    [Fact]
    public async Task PluginManagerCreatesStartsRelaysUpgradesAndRemovesAnInstance()
    {
        string data = Directory.CreateTempSubdirectory("ampdata").FullName;
        using var releases = Serve(data);
        LocalInstanceManager manager = await ManagerFromPlugin();
        int port = FreePort();
        AMPInstanceBase instance;

        await using (var server = new Server())
        {
            // The server loads the plugin with the same manifest URL, and the WebSocket relay
            // below runs through it.
            await server.StartAsync("+Core.AMP.LoadPlugins", "[\"InstanceManagerPlugin\"]", "+Core.AMP.VersionManifestURL", VersionManifest.ManifestURL);
            // Checks run in this order: an invalid name, then an empty licence, then a valid
            // create, then a second name on the same IP and port, which is refused.
            Assert.StartsWith("The specified instance name '1st' is invalid.", (await manager.CreateInstance(Spec("1st", port))).Reason);
            Assert.Equal("No licence was specified.", (await manager.CreateInstance(Spec("Cube", port, ""))).Reason);
            Assert.True((await manager.CreateInstance(Spec("Cube", port))).Status);
            Assert.StartsWith("The IP address and port combination is already in use", (await manager.CreateInstance(Spec("Other", port))).Reason);
            instance = Assert.Single(manager.Instances);
            Assert.True(instance.Running);
            // The manifest URL is copied into the new instance's AMPConfig.conf.
            Assert.Contains("AMP.VersionManifestURL=" + VersionManifest.ManifestURL, File.ReadAllText(Path.Combine(instance.Path, "AMPConfig.conf")));
            string session = await LoginTo(port);
            Assert.NotNull(session);

            using var socket = new ClientWebSocket();
            // The stream path carries the instance ID and a session obtained by logging into the
            // instance directly.
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/stream/{instance.InstanceID}/{session}"), default);
            await socket.SendAsync(Encoding.UTF8.GetBytes("{\"Module\":\"Core\",\"Method\":\"GetModuleInfo\",\"Params\":{},\"MessageId\":3}"), WebSocketMessageType.Text, true, default);
            var buffer = new byte[65536];
            JObject reply;
            // Frames without __MESSAGEID are skipped until the reply arrives; each receive has its
            // own 5-second cancellation.
            do reply = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, (await socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token)).Count));
            while (reply["__MESSAGEID"] == null);
            // The reply names this instance, showing the call was relayed to it.
            Assert.Equal(instance.InstanceID.ToString(), (string)reply["InstanceId"]);
        }

        // An unknown setting is refused without stopping the instance or adding to DeploymentArgs,
        // whereas a known one is written to AMPConfig.conf.
        Assert.False((await manager.ApplyInstanceConfiguration(instance.InstanceID, new() { ["Core.Bogus.Field"] = "1" })).Status);
        Assert.True(instance.Running);
        Assert.False(instance.DeploymentArgs.ContainsKey("Core.Bogus.Field"));
        Assert.True((await manager.ApplyInstanceConfiguration(instance.InstanceID, new() { ["Core.AMP.FriendlyName"] = "Renamed" })).Status);
        Assert.Contains("AMP.FriendlyName=Renamed", File.ReadAllText(Path.Combine(instance.Path, "AMPConfig.conf")));

        Assert.True(await manager.StopInstance(instance.InstanceID));
        Assert.False(instance.Running);
        var upgraded = await manager.UpgradeInstance(instance.InstanceID);
        // The upgrade runs on a stopped instance, and Reason is shown if it fails.
        Assert.True(upgraded.Status, upgraded.Reason);
        Assert.True((await manager.StartInstance(instance.InstanceID)).Status);
        Assert.NotNull(await LoginTo(port));
        Assert.True(await manager.RemoveInstance(instance.InstanceID));
        Assert.False(Directory.Exists(instance.Path));
        // A new manager reading the same AMP_DATA finds no instances, so the removal was saved.
        Assert.Empty((await ManagerFromPlugin()).Instances);
    }

    [Fact]
    public async Task ATakenPortFailsTheCreateAndModulePortsReachTheModuleSettings()
    {
        string data = Directory.CreateTempSubdirectory("ampdata").FullName;
        using var releases = Serve(data);
        LocalInstanceManager manager = await ManagerFromPlugin();

        // The release server already holds releases.Port, so creation fails with the OS's bind
        // error and no instance is left behind.
        var taken = await manager.CreateInstance(Spec("Taken", releases.Port));
        Assert.False(taken.Status);
        Assert.Contains("address already in use", taken.Reason);
        Assert.Empty(manager.Instances);

        LocalAMPInstance five = Spec("Five", FreePort());
        five.Module = "FiveMModule";
        five.DeploymentArgs = null;
        Assert.True((await manager.CreateInstance(five)).Status);
        int gamePort = FreePort();
        // The node's leading FiveMModule names the file, and the rest becomes the
        // ServerSettings.Port key written into FiveMModule.ini.
        await manager.UpdateInstancePortMappings(five.InstanceID, new() { ["FiveMModule.ServerSettings.Port"] = gamePort }, mustStop: true);
        Assert.Contains($"ServerSettings.Port={gamePort}", File.ReadAllText(Path.Combine(five.Path, "FiveMModule.ini")));
        Assert.True(await manager.RemoveInstance(five.InstanceID));
    }

    [Fact]
    public async Task ContainerInstanceRunsThroughTheContainerManager()
    {
        string data = Directory.CreateTempSubdirectory("ampdata").FullName;
        using var releases = Serve(data);
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/commands"));
        // The commands folder is put first on PATH, so its docker command is used; the StartsWith
        // check keeps a repeat run from adding it twice.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        LocalInstanceManager manager = await ManagerFromPlugin();
        int port = FreePort();
        LocalAMPInstance spec = Spec("Boxed", port);
        spec.IsContainerInstance = true;

        var refused = new RunningTask();
        // "many" is not a CPU count, so the create fails and marks both the supplied task and the
        // manager's CurrentStage as Failed. The key is then removed before the real create.
        spec.DeploymentArgs["$$ContainerCPUs"] = "many";
        Assert.False((await manager.CreateInstance(spec, WithTask: refused)).Status);
        Assert.Equal(TaskState.Failed, refused.State);
        Assert.Equal(CreateInstanceStage.Failed, manager.CurrentStage);
        spec.DeploymentArgs.Remove("$$ContainerCPUs");

        Assert.True((await manager.CreateInstance(spec)).Status);
        // The container name is "AMP_" plus the instance name.
        Assert.Contains("AMP_Boxed", Utilities.GetUtilityOutput(Path.Combine(stubs, "docker"), "ps --format {{.Names}}"));
        Assert.NotNull(await LoginTo(port));
        Guid? ended = null;
        // The handler keeps the ID of the instance whose process ended.
        manager.InstanceProcessEnded += (_, e) => ended = e.Instance.InstanceID;
        Utilities.GetUtilityOutput(Path.Combine(stubs, "docker"), "stop AMP_Boxed");
        manager.RefreshRunningDockerInstances();
        // The container was stopped outside the manager, and RefreshRunningDockerInstances must
        // raise InstanceProcessEnded for it before returning.
        Assert.Equal(spec.InstanceID, ended);
        Assert.True((await manager.StartInstance(spec.InstanceID)).Status);
        Assert.NotNull(await LoginTo(port));
        Assert.True(await manager.StopInstance(spec.InstanceID));
        // StopInstance also stops the container, so it no longer appears in the list.
        Assert.DoesNotContain("AMP_Boxed", Utilities.GetUtilityOutput(Path.Combine(stubs, "docker"), "ps --format {{.Names}}"));
        Assert.True(await manager.RemoveInstance(spec.InstanceID));
    }
}
