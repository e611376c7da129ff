/*
 * Keeps the manager's live list of local instances, read from instances.json under DataPath when
 * constructed and written back after each change, and carries out the instance jobs on that list.
 * Each job looks its instance up through Find, which also picks up instances added to the saved
 * file since it was read. A job then launches a process or container, stops it, reruns the server
 * program with command-line settings, or forwards API calls to the instance's web server.
 * Reconfiguring, upgrading and applying settings share one pattern: note whether the instance ran,
 * stop it, do the work with Busy set, save, and start it again only if it had been running.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Http;
using ModuleShared;
using ModuleShared.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SylaLor.Authentication;

namespace InstanceManagerPlugin;

/// <summary>
/// The manager's state, its settings and the instance jobs that the other parts call: starting,
/// stopping, configuring through the server's own command line, and the saved instance list.
/// </summary>
public sealed partial class LocalInstanceManager : IInstanceAuthInfoProvider
{
	private readonly ILogger log;
	private readonly IAuditLog audit;
	private readonly IRunningTasksManager tasks;
	private readonly IAMPInstanceInfo instinfo;
	/// <summary>
	/// The one list every job reads and changes; Instances hands out this same object, and each
	/// change is followed by SaveLocalInstances so the file matches it.
	/// </summary>
	private readonly List<LocalAMPInstance> _LocalInstances;
	/// <summary>
	/// A single client reused for every forwarded API call and released in Dispose.
	/// </summary>
	private readonly HttpClient cl = new();
	/// <summary>
	/// Created with one slot, so only one caller can hold it at a time.
	/// </summary>
	private readonly SemaphoreSlim NoConcurrentVersionChecks = new(1, 1);
	private readonly List<string> RunningDockerInstances = [];
	/// <summary>
	/// Backing field of CurrentStage; writing it directly skips the CreateInstanceStateChanged
	/// event.
	/// </summary>
	private CreateInstanceStage currentStage;

	public LocalInstanceManager(ILogger log, IAuditLog audit, IPlatformInfo platform, IRunningTasksManager tasks, IFeatureManager features, IAuthenticationProvider auth, IAMPInstanceInfo instance)
	{
		this.log = log;
		this.audit = audit;
		this.tasks = tasks;
		instinfo = instance;
		Platform = platform;
		OS = platform.OS;
		VersionsStorePath = Path.Combine(DataPath, "Versions");
		// Docker is preferred when both are found; the path stays null when neither is found.
		containerManagerPath = Utilities.GetEnvPathContaining("docker") ?? Utilities.GetEnvPathContaining("podman");
		// Decided only by the user name, so it is always false on Windows.
		RunningAsRoot = !OperatingSystem.IsWindows() && Environment.UserName == "root";
		// Read last, after DataPath-based settings are set, so the loaded instances can point at a
		// fully set up manager.
		_LocalInstances = ReadInstanceList();
	}

	/// <summary>The saved instance list (instances.json), its instances managed by this manager.</summary>
	private List<LocalAMPInstance> ReadInstanceList()
	{
		string list = Path.Combine(DataPath, "instances.json");
		// A missing file, or JSON that deserializes to null, gives an empty list; malformed JSON
		// throws out of the constructor.
		var instances = File.Exists(list) ? JsonConvert.DeserializeObject<List<LocalAMPInstance>>(File.ReadAllText(list)) ?? [] : [];
		// Every loaded instance, including those re-read by Find, gets its back-reference to this
		// manager.
		instances.ForEach(i => i.ReferenceInstanceManager = this);
		return instances;
	}

	/// <summary>Where instances, the instance list and the download cache live: AMP_DATA, else ~/.ampdata.</summary>
	public static string DataPath => Environment.GetEnvironmentVariable("AMP_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ampdata");

	public IPlatformInfo Platform { get; }
	public SupportedOS OS { get; }
	/// <summary>Daemons are installed through AMPService.exe, which exists on Windows only.</summary>
	public SupportedOS DaemonOSSupport { get; } = SupportedOS.Windows;
	/// <summary>
	/// Not a copy: later adds and removes on the list show through it.
	/// </summary>
	public IReadOnlyList<AMPInstanceBase> Instances => _LocalInstances;
	public IEnumerable<string> AvailableIPAddresses => SelectionSources.IPSelectionSourcev6().Keys;
	/// <summary>
	/// Materialized with ToList, so each read is a snapshot of every instance's port usage at that
	/// moment.
	/// </summary>
	public IEnumerable<PortUsage> AllPortUsages => Instances.SelectMany(i => i.GetPortUsage()).ToList();

	public bool UseOverlays { get; set; }
	public bool UseDockerHostNetMode { get; set; } = true;
	public bool DryRun { get; set; }
	public bool PrintDownloadProgressToConsole { get; set; }
	public bool RunningAsRoot { get; set; }
	public string containerManagerPath { get; set; }
	public string NetworkServiceAccountName { get; set; } = "NETWORK SERVICE";
	public string DefaultAdvertisedAddress { get; set; }
	public string VersionsStorePath { get; set; }
	public string OverlayPath { get; set; }
	public string OverlayCommonFile { get; set; } = "common.zip";
	public string OverlayModuleFile { get; set; } = "{0}.zip";
	public string OverlayMetaURL { get; set; }
	public AMPReleaseStreams DefaultReleaseStream { get; set; } = AMPReleaseStreams.Mainline;
	/// <summary>The image container instances run in.</summary>
	public string ContainerImage { get; set; } = "ampinstance";
	public int SoftStopBudgetSeconds { get; set; } = 30;
	/// <summary>
	/// With the default of 30 this is 30 seconds; the container stop timeout and
	/// WaitForInstanceToExit use the same budget as 30000 ms.
	/// </summary>
	public TimeSpan SoftStopBudget => TimeSpan.FromSeconds(SoftStopBudgetSeconds);
	public int SoftStopPollIntervalMs { get; set; } = 500;

	public event EventHandler<InstanceEventArgs> BeforeCreateInstance;
	public event EventHandler<InstanceEventArgs> AfterCreateInstance;
	public event EventHandler<InstanceEventArgs> InstanceStarted;
	public event EventHandler<InstanceEventArgs> InstanceProcessEnded;
	public event EventHandler<CreateInstanceStateChangedEventArgs> CreateInstanceStateChanged;

	public AMPInstanceBase CurrentInstance { get; set; }

	public CreateInstanceStage CurrentStage
	{
		get => currentStage;
		// Raises the event on every assignment, even when the new stage equals the old one, so
		// CurrentInstance should be set before the stage.
		set
		{
			CreateInstanceStage previous = currentStage;
			currentStage = value;
			CreateInstanceStateChanged?.Invoke(this, new CreateInstanceStateChangedEventArgs(previous, value, CurrentInstance));
		}
	}

	/// <summary>Reads Versions as "1.2.3.4" text as well as objects with Major, Minor, Build and Revision.</summary>
	public class VersionObjectConverter : JsonConverter<Version>
	{
		public override Version ReadJson(JsonReader reader, Type objectType, Version existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return null;
			if (reader.TokenType == JsonToken.String) return Version.Parse((string)reader.Value);
			JObject parts = JObject.Load(reader);
			int Part(string name) => Math.Max(0, parts.Value<int?>(name) ?? 0);
			return new Version(Part("Major"), Part("Minor"), Part("Build"), Part("Revision"));
		}

		/// <summary>
		/// Writes the dotted text, or null, so anything written reads back through the string
		/// branch.
		/// </summary>
		public override void WriteJson(JsonWriter writer, Version value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
	}

	/// <summary>
	/// Delegates to CreateLocalInstance with the same arguments and defaults.
	/// </summary>
	public Task<ActionResult> CreateInstance(AMPInstanceBase Spec, PostCreateAppActions AfterProvision = PostCreateAppActions.DoNothing, RunningTask WithTask = null, bool SkipCache = false) =>
		CreateLocalInstance(Spec, AfterProvision, WithTask, SkipCache);

	/// <summary>
	/// For example an instance named Alpha lands in DataPath/instances/Alpha.
	/// </summary>
	private string GetDefaultPath(AMPInstanceBase instance) => Path.Combine(DataPath, "instances", instance.InstanceName);

	/// <summary>The server's program: a single-file build, named as the build names it on each system.</summary>
	private static string GetAMPBinary(AMPInstanceBase instance) => OperatingSystem.IsWindows() ? "SylaLor.exe" : "SylaLor";

	/// <summary>
	/// Null, empty or unparsable text falls back to IPAddress.Any, so an instance without a valid
	/// IP is treated as bound to every address.
	/// </summary>
	private static IPAddress BindAddress(string ip) => IPAddress.TryParse(ip, out var address) ? address : IPAddress.Any;

	private bool InstanceBindingValid(AMPInstanceBase instance, out AMPInstanceBase conflict)
	{
		// Instances with the same id are skipped so an instance never conflicts with itself; a
		// clash needs the same port and addresses that CollidesWith reports as colliding.
		conflict = Instances.FirstOrDefault(i => i.InstanceID != instance.InstanceID && i.Port == instance.Port && BindAddress(i.IP).CollidesWith(BindAddress(instance.IP)));
		return conflict == null;
	}

	private static bool PortIsFree(int port)
	{
		try
		{
			// Briefly binds the port on every IPv4 address and releases it at once; a
			// SocketException from Start means something already holds it.
			var listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			listener.Stop();
			return true;
		}
		catch (SocketException)
		{
			return false;
		}
	}

	/// <summary>Gives the instance the first web port from 8081 up that no instance uses and nothing on the machine listens on.</summary>
	private ActionResult AutoconfigureInstance(LocalAMPInstance instance)
	{
		// Checks 8081 through 9080 in order; FirstOrDefault gives 0 when none qualifies, and since
		// 0 lies outside that range it can only mean no port was found.
		int port = Enumerable.Range(8081, 1000).FirstOrDefault(p => !Instances.Any(i => i.Port == p) && PortIsFree(p));
		if (port == 0)
			return ActionResult.FailureReason("No free port could be found for the instance.");
		instance.Port = port;
		return ActionResult.Success;
	}

	/// <summary>
	/// These four settings come from the instance itself and override any deployment argument with
	/// the same node in ConfigureAMP.
	/// </summary>
	private static Dictionary<string, string> BuildBaseDeployArgs(LocalAMPInstance instance) => new()
	{
		["Core.AMP.AppModule"] = instance.Module,
		["Core.Webserver.IPBinding"] = instance.IP,
		["Core.Webserver.Port"] = instance.Port.ToString(),
		["Core.AMP.VersionManifestURL"] = VersionManifest.ManifestURL
	};

	private void AddCreatedInstance(LocalAMPInstance instance)
	{
		_LocalInstances.Add(instance);
		// Saved at once, without refreshing the other instances first.
		SaveLocalInstances(false);
	}

	public void SaveLocalInstances(bool refresh)
	{
		// With refresh set, each instance updates itself before being written.
		if (refresh) _LocalInstances.ForEach(i => i.Refresh());
		// Creates the data folder if absent, so the first save on a new machine can write the
		// file.
		Directory.CreateDirectory(DataPath);
		// Wait makes the save synchronous, so the file is written when this returns; a failing
		// save surfaces here as an AggregateException.
		Utilities.SaveFileWithBackup(Path.Combine(DataPath, "instances.json"), JsonConvert.SerializeObject(_LocalInstances, Formatting.Indented)).Wait();
	}

	/// <summary>Takes the newest release of the instance's stream (for this platform) as the version it should run.</summary>
	private async Task UpdateInstanceVersion(AMPInstanceBase instance)
	{
		VersionManifest manifest = await GetManifest();
		// The stream is looked up by the name of the instance's ReleaseStream, then the first
		// version whose Platform equals this platform's SystemType name is taken.
		ReleaseVersion latest = manifest?.Streams.GetValueOrDefault(instance.ReleaseStream.ToString())?.Versions.FirstOrDefault(v => v.Platform == Platform.SystemType.ToString());
		// No manifest, no such stream or no release for this platform leaves the instance's
		// version and build unchanged.
		if (latest == null) return;
		instance.AMPVersion = latest.Version;
		instance.AMPBuild = latest.LatestBuild;
	}

	private ProcessStartInfo InstanceStartInfo(LocalAMPInstance instance, IEnumerable<string> args)
	{
		string binary = Path.Combine(instance.Path, GetAMPBinary(instance));
		// The instance runs on its own, away from the manager's console: elsewhere than Windows its
		// output goes to console.log in its folder.
		var info = OperatingSystem.IsWindows() ? new ProcessStartInfo(binary)
			: new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "exec \"$0\" \"$@\" >> console.log 2>&1 < /dev/null", binary } };
		// The shell wrapper's relative console.log resolves against this folder, which is where
		// RunOutput in ConfigureAMP reads it.
		info.WorkingDirectory = instance.Path;
		// Required for ArgumentList and the Environment edit below to take effect.
		info.UseShellExecute = false;
		// Through the shell, the binary is $0 and these become "$@", each passed on as one
		// argument without word splitting.
		foreach (string arg in args) info.ArgumentList.Add(arg);
		// The instance finds its web root and plugins beside its own program, not the manager's.
		info.Environment.Remove("AMP_BASEPATH");
		return info;
	}

	/// <summary>
	/// Configures an instance through the server's command line: "+Node value" for each argument and
	/// "-setpass" for the first user's password. The configuring run is stopped once its web server has started.
	/// </summary>
	private async Task<ActionResult> ConfigureAMP(LocalAMPInstance instance, Dictionary<string, string> baseArgs, Dictionary<string, string> deployArgs)
	{
		List<string> args = [];
		// Base arguments come first and deployment arguments only for nodes the base lacks; a
		// deployment value for Core.Webserver.Port, say 9000, is ignored in favour of
		// instance.Port.
		foreach (var (node, value) in baseArgs.Concat(deployArgs.Where(a => !baseArgs.ContainsKey(a.Key))))
		{
			// The password travels as Base64 of its UTF-8 bytes, so "abc" is passed as "YWJj"; the
			// value must not be null here, since GetBytes throws on null.
			if (node == "Core.Login.Password")
				args.AddRange(["-setpass", Convert.ToBase64String(Encoding.UTF8.GetBytes(value))]);
			else if ((node.StartsWith("Core.") || node.StartsWith(instance.Module + ".")) && value != null)
				args.AddRange(["+" + node, value]);
		}
		log.Info($"Configuring instance {instance.InstanceName}...");
		string consoleLog = Path.Combine(instance.Path, "console.log");
		// The log's length before this run; RunOutput starts reading there, so earlier runs'
		// output cannot satisfy the check below, and a missing file starts at 0.
		long logStart = File.Exists(consoleLog) ? new FileInfo(consoleLog).Length : 0;
		string RunOutput()
		{
			if (!File.Exists(consoleLog)) return "";
			// ReadWrite sharing lets this read while the running process keeps the log open and
			// appends to it.
			using var output = new FileStream(consoleLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			output.Seek(logStart, SeekOrigin.Begin);
			return new StreamReader(output).ReadToEnd();
		}
		Process process = Process.Start(InstanceStartInfo(instance, args));
		// Recorded so that GetProcess and WaitForInstanceToExit see this configuring run.
		instance.KnownProcess = process;
		// The run is ready once its own web server says it has started; another program answering
		// on the port is not this run.
		for (int i = 0; i < 600 && !process.HasExited && !RunOutput().Contains("Webserver started on"); i++)
			await Task.Delay(100);
		// Only a non-zero exit fails; a run that exits with 0 before the marker counts as success.
		// The message adds the first "Unhandled exception." line, and Trim drops the trailing
		// space when there is none.
		if (process.HasExited && process.ExitCode != 0)
			return ActionResult.FailureReason($"The instance's configuration run failed with exit code {process.ExitCode}. {RunOutput().Split('\n').FirstOrDefault(l => l.StartsWith("Unhandled exception."))}".Trim());
		// Sends SIGINT and returns without waiting for the process to end; ReconfigureInstance
		// waits afterwards through WaitForInstanceToExit.
		await Utilities.RunUtilityAsync(Utilities.UnixUtils.Kill, $"-SIGINT {process.Id}", instance.Path);
		return ActionResult.Success;
	}

	private async Task WaitForInstanceToExit(LocalAMPInstance instance)
	{
		if (instance.KnownProcess != null)
			await AMPProcess.WaitForExitAsync(instance.KnownProcess, SoftStopBudgetSeconds * 1000);
		// Cleared whether or not the process ended within the budget.
		instance.KnownProcess = null;
	}

	/// <summary>Daemons are Windows services run through AMPService.exe, installed from the instance folder.</summary>
	internal ActionResult InstallDaemon(LocalAMPInstance instance, bool uninstall = false)
	{
		string service = Path.Combine(instance.Path, "AMPService.exe");
		// DaemonOSSupport holds Windows only, so every other OS fails here, as does a Windows
		// instance folder without AMPService.exe.
		if (!DaemonOSSupport.HasFlag(OS) || !File.Exists(service))
			return ActionResult.FailureReason("Daemon creation is not supported on the current platform.");
		using Process process = AMPProcess.Start(new ProcessStartInfo(service, $"-silent -name={instance.InstanceName} {(uninstall ? "-uninstall" : "-install")}") { WorkingDirectory = instance.Path, UseShellExecute = true, Verb = "runas" }, false);
		process.WaitForExit();
		// Blocks until the service tool exits; only exit code 0 counts as success.
		return process.ExitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"AMPService exited with code {process.ExitCode}.");
	}

	/// <summary>The running process of the instance: the one this manager started, else one running the instance's program.</summary>
	private Process GetProcess(AMPInstanceBase instance)
	{
		// The process this manager started is reused only while it has not exited.
		if (instance is LocalAMPInstance { KnownProcess: { HasExited: false } known })
			return known;
		// Otherwise processes are matched by the full path of the instance's binary; a null Path
		// makes the binary resolve against the current directory.
		string binary = Path.GetFullPath(Path.Combine(instance.Path ?? "", GetAMPBinary(instance)));
		foreach (Process process in Process.GetProcesses())
		{
			try
			{
				// MainModule throws for processes that cannot be inspected or have already exited;
				// the empty catch skips those and the search goes on.
				if (process.MainModule?.FileName == binary) return process;
			}
			catch
			{
			}
		}
		return null;
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static void SendWindowsIPCShutdown(LocalAMPInstance instance)
	{
		using var pipe = new NamedPipeClientStream(".", $"AMP_{instance.InstanceID}", PipeDirection.Out);
		// Throws a TimeoutException when the instance's pipe does not accept a connection within
		// one second.
		pipe.Connect(1000);
		pipe.Write("shutdown\n"u8);
	}

	/// <summary>
	/// Inclusive ranges, with a Range below 1 counted as one port; 27015 with range 3 covers 27015
	/// to 27017 and so overlaps 27017 with range 1, since 27015 &lt;= 27017 and 27017 &lt;= 27017.
	/// </summary>
	private static bool PortBlocksOverlap(PortUsage a, PortUsage b) =>
		a.PortNumber <= b.PortNumber + Math.Max(1, b.Range) - 1 && b.PortNumber <= a.PortNumber + Math.Max(1, a.Range) - 1;

	/// <summary>
	/// Both overlaps either single protocol as well as itself.
	/// </summary>
	private static bool PortProtocolsOverlap(PortProtocol a, PortProtocol b) => a == b || a == PortProtocol.Both || b == PortProtocol.Both;

	/// <summary>
	/// Uses the provision node name when one is set, else the port number and protocol joined by a
	/// slash.
	/// </summary>
	private static string PortUsageKey(PortUsage usage) => usage.ProvisionNodeName ?? $"{usage.PortNumber}/{usage.Protocol}";

	/// <summary>The instance with this id; one made since the list was read (by ampinstmgr, say) is read from the saved list.</summary>
	private LocalAMPInstance Find(Guid instanceId)
	{
		LocalAMPInstance found = _LocalInstances.FirstOrDefault(i => i.InstanceID == instanceId);
		// The saved file is re-read only on a miss, and a match is appended to the live list so
		// later lookups find it at once; an unknown id re-reads the file on every call.
		if (found == null && ReadInstanceList().FirstOrDefault(i => i.InstanceID == instanceId) is { } made)
			_LocalInstances.Add(found = made);
		return found;
	}

	public async Task<ActionResult> StartInstance(Guid instanceId)
	{
		LocalAMPInstance instance = Find(instanceId);
		// Checks run in order: unknown, then suspended, then already running.
		if (instance == null) return ActionResult.FailureReason("No such instance.");
		if (instance.Suspended) return ActionResult.FailureReason($"Instance {instance.InstanceName} is suspended.");
		if (InstanceIsRunning(instance)) return ActionResult.FailureReason($"Instance {instance.InstanceName} is already running.");
		if (instance.IsContainerInstance)
		{
			// Host networking shares every port; otherwise only the web port is published, mapped
			// to the same number.
			string network = instance.UseHostModeNetwork ? "--network host" : $"-p {instance.Port}:{instance.Port}";
			// The container manager runs on a thread-pool thread so this method does not block
			// while waiting for it.
			int code = await Task.Run(() =>
			{
				using Process docker = Process.Start(new ProcessStartInfo(containerManagerPath, $"run -d --rm --name AMP_{instance.InstanceName} {network} -v \"{instance.Path}:/AMP\" -w /AMP {ContainerImage} ./{GetAMPBinary(instance)}") { UseShellExecute = false });
				docker.WaitForExit();
				return docker.ExitCode;
			});
			// A non-zero exit fails the start before any log entry or event.
			if (code != 0) return ActionResult.FailureReason($"The container manager could not start the instance (exit code {code}).");
			// Refreshed so InstanceIsRunning sees the new container.
			RefreshRunningDockerInstances(true);
		}
		else
		{
			// Launched with no extra arguments; nothing waits for its web server before the event
			// below.
			instance.KnownProcess = Process.Start(InstanceStartInfo(instance, []));
		}
		log.Info($"Started instance {instance.InstanceName}.");
		InstanceStarted?.Invoke(this, new InstanceEventArgs(instance));
		return ActionResult.Success;
	}

	public async Task<bool> StopInstance(Guid instanceId)
	{
		LocalAMPInstance instance = Find(instanceId);
		// An unknown or stopped instance gives false and raises no event.
		if (instance == null || !InstanceIsRunning(instance)) return false;
		bool stopped;
		if (instance.IsContainerInstance)
		{
			// Any output from the stop command within the budget counts as stopped, and the
			// refreshed list must then no longer show the instance as running.
			stopped = Utilities.GetUtilityOutput(containerManagerPath, $"stop AMP_{instance.InstanceName}", timeout: SoftStopBudgetSeconds * 1000) != null;
			RefreshRunningDockerInstances(true);
			stopped &= !InstanceIsRunning(instance);
		}
		else
		{
			stopped = await StopInstanceSafelyAsync(instance);
		}
		// Listeners hear of the end only when the stop succeeded.
		if (stopped) InstanceProcessEnded?.Invoke(this, new InstanceEventArgs(instance));
		return stopped;
	}

	public async Task<bool> RemoveInstance(Guid instanceId)
	{
		LocalAMPInstance instance = Find(instanceId);
		if (instance == null) return false;
		// A running instance that cannot be stopped is left untouched and false is returned.
		if (InstanceIsRunning(instance) && !await StopInstance(instanceId)) return false;
		// The result of uninstalling the daemon is not checked; removal goes on regardless.
		if (instance.Daemon) InstallDaemon(instance, true);
		// Shared instances keep their folder; only the list entry goes.
		if (!instance.IsSharedInstance && Directory.Exists(instance.Path))
			Directory.Delete(instance.Path, true);
		_LocalInstances.Remove(instance);
		SaveLocalInstances(false);
		log.Info($"Removed instance {instance.InstanceName}.");
		return true;
	}

	public async Task<ActionResult> UpgradeInstance(Guid instanceId, bool restartIfWasRunning = false, RunningTask withTask = null, bool skipCache = false)
	{
		LocalAMPInstance instance = Find(instanceId);
		if (instance == null) return ActionResult.FailureReason("No such instance.");
		bool wasRunning = InstanceIsRunning(instance);
		// Fails before any download when a running instance cannot be stopped.
		if (wasRunning && !await StopInstance(instanceId))
			return ActionResult.FailureReason($"Instance {instance.InstanceName} could not be stopped for the upgrade.");
		instance.Busy = true;
		// A task is created only when the caller passes none.
		RunningTask task = withTask ?? tasks.CreateTask("Upgrading Instance", instance.FriendlyName);
		ActionResult result = await DownloadAndUnpack(instance, skipCache);
		instance.Busy = false;
		// A failed download ends the task as failed and does not restart the instance, even if it
		// was running.
		if (!result.Status)
		{
			task.End(TaskState.Failed, result.Reason);
			return result;
		}
		SaveLocalInstances(false);
		task.End(TaskState.Completed);
		// Restarted only when it ran before and the caller asked for a restart.
		if (wasRunning && restartIfWasRunning) return await StartInstance(instanceId);
		return ActionResult.Success;
	}

	public async Task SetSuspendInstance(Guid instanceId, bool Suspended, string SuspendReason = null)
	{
		LocalAMPInstance instance = Find(instanceId);
		if (instance == null) return;
		// Set before stopping, so StartInstance refuses the instance from this point; whether the
		// stop succeeds is not checked.
		instance.Suspended = Suspended;
		if (Suspended && InstanceIsRunning(instance)) await StopInstance(instanceId);
		log.Info($"Instance {instance.InstanceName} {(Suspended ? "suspended" : "resumed")}{(string.IsNullOrEmpty(SuspendReason) ? "" : ": " + SuspendReason)}.");
		SaveLocalInstances(false);
	}

	/// <summary>Creates a new instance of the same module and deployment, with a copy of the original's data.</summary>
	public async Task<ActionResult> CloneInstance(AMPInstanceBase instance, string newFriendlyName, string licenceKey, string newInstanceUsername, string newInstancePassword)
	{
		if (instance is not LocalAMPInstance original) return ActionResult.FailureReason("Only local instances can be cloned.");
		// Keeps only letters, digits, underscores and hyphens, so "My Server #2" becomes
		// "MyServer2"; a null friendly name gives an empty name.
		string name = new string((newFriendlyName ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
		// The original's deployment arguments are copied into a new dictionary, with only the
		// password replaced.
		var clone = new LocalAMPInstance
		{
			InstanceName = name, FriendlyName = newFriendlyName, Module = original.Module, IP = original.IP, ApplicationIP = original.ApplicationIP,
			ReleaseStream = original.ReleaseStream, IsContainerInstance = original.IsContainerInstance, AutoConfigure = true, ProvisionLicence = licenceKey,
			ProvisionUsername = newInstanceUsername, DeploymentArgs = new(original.DeploymentArgs) { ["Core.Login.Password"] = newInstancePassword }
		};
		ActionResult created = await CreateInstance(clone);
		if (!created.Status) return created;
		bool running = InstanceIsRunning(clone);
		// A clone that creation left running is stopped so files are copied into an idle folder.
		if (running) await StopInstance(clone.InstanceID);
		// Configuration, log, secret.key and datastore.dat files are skipped, so the clone keeps
		// its own settings, logs, key and data store.
		foreach (string file in Directory.EnumerateFiles(original.Path, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".conf") && !f.EndsWith(".log") && !f.EndsWith("secret.key") && !f.EndsWith("datastore.dat")))
		{
			string target = Path.Combine(clone.Path, Path.GetRelativePath(original.Path, file));
			// Files the creation already wrote are kept rather than overwritten.
			if (File.Exists(target)) continue;
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		return running ? await StartInstance(clone.InstanceID) : ActionResult.Success;
	}

	public async Task<ActionResult> ApplyInstanceConfiguration(Guid InstanceId, Dictionary<string, string> Args, RunningTask Task = null, bool RebuildConfiguration = false)
	{
		LocalAMPInstance instance = Find(InstanceId);
		if (instance == null) return ActionResult.FailureReason("No such instance.");
		// The old value of each node being set, null where the node was absent; the rollback below
		// removes nodes recorded as null.
		var previous = Args.Keys.ToDictionary(node => node, node => instance.DeploymentArgs.GetValueOrDefault(node));
		bool wasRunning = InstanceIsRunning(instance);
		// Applied in place before reconfiguring; ReconfigureInstance saves them, and the rollback
		// below restores and saves again on failure.
		foreach (var (node, value) in Args) instance.DeploymentArgs[node] = value;
		ActionResult result = await ReconfigureInstance(instance, Task, false);
		if (result.Status) return result;
		// A refused configuration leaves the instance as it was: its previous values, and running if it ran.
		foreach (var (node, value) in previous)
			if (value == null) instance.DeploymentArgs.Remove(node);
			else instance.DeploymentArgs[node] = value;
		SaveLocalInstances(false);
		// Restarts the instance if the failed attempt left it stopped after it had been running.
		if (wasRunning && !InstanceIsRunning(instance)) await StartInstance(InstanceId);
		return result;
	}

	/// <summary>Saves the instance; unless only saving, also runs its configuration again (stopping it meanwhile).</summary>
	public async Task<ActionResult> ReconfigureInstance(AMPInstanceBase instanceToReconfigure, RunningTask Task = null, bool SaveOnly = false)
	{
		if (instanceToReconfigure is not LocalAMPInstance instance) return ActionResult.FailureReason("Only local instances can be reconfigured.");
		// Always saved first, even when reconfiguration follows.
		SaveLocalInstances(false);
		if (SaveOnly) return ActionResult.Success;
		bool wasRunning = InstanceIsRunning(instance);
		if (wasRunning && !await StopInstance(instance.InstanceID))
			return ActionResult.FailureReason($"Instance {instance.InstanceName} could not be stopped to be reconfigured.");
		instance.Busy = true;
		ActionResult result = await ConfigureAMP(instance, BuildBaseDeployArgs(instance), instance.DeploymentArgs);
		// Waits for the SIGINT-stopped configuring run to end, so a restart does not overlap it in
		// the same folder and port.
		await WaitForInstanceToExit(instance);
		instance.Busy = false;
		// Restarted only when configuration succeeded and the instance had been running.
		if (result.Status && wasRunning) result = await StartInstance(instance.InstanceID);
		return result;
	}

	/// <summary>
	/// Delegates to EditInstanceConnections, whose parameters come in a different order.
	/// </summary>
	public Task<ActionResult> UpdateInstancePortMappings(Guid instanceId, Dictionary<string, int> portMappings, string applicationIP = null, bool mustStop = false, string advertisedAddress = null, bool? advertisedAddressIncludesPort = null) =>
		EditInstanceConnections(instanceId, applicationIP, portMappings, advertisedAddress, advertisedAddressIncludesPort, mustStop);

	/// <summary>Opens (records) or closes a custom port of an instance, refusing one that another instance already uses.</summary>
	public Task<ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, PortProtocol Protocol, string Description, bool Open)
	{
		LocalAMPInstance instance = Find(instanceId);
		if (instance == null) return Task.FromResult(ActionResult.FailureReason("No such instance."));
		// A Range below 1 is stored as 1; rules made here are marked user-defined and verified.
		var rule = new PortUsage { PortNumber = PortNumber, Range = Math.Max(1, Range), Protocol = Protocol, Description = Description, IsUserDefined = true, Verified = true };
		if (Open)
		{
			// Checks every instance's ports, this one's included; a clash needs overlapping port
			// blocks, overlapping protocols and colliding addresses.
			PortUsage clash = AllPortUsages.FirstOrDefault(u => PortBlocksOverlap(u, rule) && PortProtocolsOverlap(u.Protocol, Protocol) && u.AssociatedAddress.CollidesWith(instance.ApplicationIPAddress));
			if (clash != null)
				return Task.FromResult(ActionResult.FailureReason($"Port {PortNumber} is already in use by {clash.ByInstance?.InstanceName} ({clash.Description})."));
			instance.CustomPorts.Add(rule);
		}
		else if (instance.CustomPorts.RemoveAll(p => p.PortNumber == PortNumber && p.Protocol == Protocol) == 0)
		{
			return Task.FromResult(ActionResult.FailureReason($"Instance {instance.InstanceName} has no custom rule for port {PortNumber} {Protocol}."));
		}
		SaveLocalInstances(false);
		return Task.FromResult(ActionResult.Success);
	}

	/// <summary>The provisioning settings of a module, read from the module's assembly in the server's Plugins folder.</summary>
	public IEnumerable<ProvisionSettingInfo> GetProvisionArguments(string ModuleName)
	{
		// Looks in the server's base path first, then in each instance folder, for
		// Plugins/<Module>/<Module>.dll; the first file that exists wins.
		string path = new[] { SylaLor.Shared.BasePath }.Concat(_LocalInstances.Select(i => i.Path)).Select(folder => Path.Combine(folder ?? "", "Plugins", ModuleName ?? "", ModuleName + ".dll")).FirstOrDefault(File.Exists);
		if (path == null) return [];
		// An assembly already loaded under the module's name is reused instead of loading the file
		// again.
		Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == ModuleName) ?? Assembly.LoadFrom(path);
		// Walks non-abstract SettingStore subclasses, their fields whose type derives from
		// SettingSectionStore, and the fields of those types carrying ProvisionSettingAttribute;
		// each node is Module.SectionField.SettingField, for example Mod.Sec.Field.
		return assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SettingStore)) && !t.IsAbstract)
			.SelectMany(store => store.GetFields().Where(f => f.FieldType.IsSubclassOf(typeof(SettingSectionStore)))
				.SelectMany(section => section.FieldType.GetFields().Select(field => (field, attribute: field.GetCustomAttribute<ProvisionSettingAttribute>()))
					.Where(f => f.attribute != null)
					.Select(f => new ProvisionSettingInfo
					{
						Name = f.attribute.Name, Node = $"{ModuleName}.{section.Name}.{f.field.Name}", Type = f.attribute.Type,
						Description = f.attribute.Description, Category = f.attribute.Category, DefaultValue = f.attribute.DefaultValue
					})))
			.ToList();
	}

	/// <summary>The panel's own address and the application's ports.</summary>
	public Task<IEnumerable<EndpointInfo>> GetApplicationEndpoints(Guid instanceId)
	{
		LocalAMPInstance instance = Find(instanceId);
		if (instance == null) return Task.FromResult<IEnumerable<EndpointInfo>>([]);
		// An instance bound to every address is shown under the machine's host name.
		string host = BindAddress(instance.IP).Equals(IPAddress.Any) ? Dns.GetHostName() : instance.IP;
		IEnumerable<EndpointInfo> endpoints = instance.GetPortUsage().Select(u => new EndpointInfo
		{
			DisplayName = u.Description,
			Endpoint = $"{(u.AssociatedAddress == null || u.AssociatedAddress.Equals(IPAddress.Any) ? host : u.AssociatedAddress.ToString())}:{u.PortNumber}",
			Uri = u.ProvisionNodeName == "Core.Webserver.Port" ? $"http://{host}:{u.PortNumber}/" : null
		}).ToList();
		return Task.FromResult(endpoints);
	}

	public Task<JSONRawResponse> MakeInstanceRequest(Guid InstanceId, string Args, string RemoteEndPoint, IHeaderDictionary RequestHeaders, JObject Body) =>
		MakeInstanceRequest(Find(InstanceId), Args, RemoteEndPoint, RequestHeaders, Body);

	/// <summary>Passes an API call ("Module/Method") on to the instance's web server and returns its answer as it came.</summary>
	public async Task<JSONRawResponse> MakeInstanceRequest(AMPInstanceBase Instance, string Args, string RemoteEndPoint, IHeaderDictionary RequestHeaders, JObject Body)
	{
		// Answers with an error body without sending anything.
		if (Instance == null) return new JSONRawResponse { JSON = JsonConvert.SerializeObject(new ErrorResponse("Invalid Instance", "No such instance.")) };
		// An instance bound to every address is reached through loopback.
		string host = BindAddress(Instance.IP).Equals(IPAddress.Any) ? "127.0.0.1" : Instance.IP;
		// Args becomes the API path as given, and every call is a POST with a JSON body, empty
		// when Body is null.
		using var request = new HttpRequestMessage(HttpMethod.Post, $"http://{host}:{Instance.Port}/API/{Args}")
		{
			Content = new StringContent((Body ?? new JObject()).ToString(), Encoding.UTF8, "application/json")
		};
		request.Headers.Add("Accept", "application/json");
		// The caller's Authorization header is passed on only when present, added without format
		// validation so unusual values do not throw.
		if (RequestHeaders?.Authorization.Count > 0) request.Headers.TryAddWithoutValidation("Authorization", RequestHeaders.Authorization.ToString());
		if (!string.IsNullOrEmpty(RemoteEndPoint)) request.Headers.Add("X-Forwarded-For", RemoteEndPoint);
		using HttpResponseMessage response = await cl.SendAsync(request);
		// The body is returned whatever the status code; only transport failures throw.
		return new JSONRawResponse { JSON = await response.Content.ReadAsStringAsync() };
	}

	public Uri InstanceWebsocketUrl(Guid instanceId, string sessionId)
	{
		LocalAMPInstance instance = Find(instanceId);
		if (instance == null) return null;
		// Uses the same host choice as MakeInstanceRequest.
		string host = BindAddress(instance.IP).Equals(IPAddress.Any) ? "127.0.0.1" : instance.IP;
		return new Uri($"ws://{host}:{instance.Port}/stream/{sessionId}");
	}

	/// <summary>
	/// True for known ids, including ones found only by re-reading the saved list.
	/// </summary>
	public bool InstanceIsRegisteredADSTarget(Guid? instanceId) => instanceId != null && Find(instanceId.Value) != null;

	public bool InstanceIsSuspended(Guid instanceId, ref Guid parentId)
	{
		// Unknown or unsuspended instances return false and leave parentId unchanged.
		if (Find(instanceId) is not { Suspended: true }) return false;
		// A suspended local instance is reported as its own parent.
		parentId = instanceId;
		return true;
	}

	public void Dispose()
	{
		// Releases the shared HTTP client and the version-check semaphore; neither can be used
		// afterwards.
		cl.Dispose();
		NoConcurrentVersionChecks.Dispose();
	}
}
