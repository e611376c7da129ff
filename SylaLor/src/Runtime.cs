/*
 * Supplies the runtime services that the web API relies on: a log that writes to the console and a
 * file and also pushes console and chat lines to websocket sessions, facts about the platform and
 * the instance, a feature registry, a bounded message backlog, a list of running tasks, file
 * transfer into the app's folder, an audit log in the data store, and a licence check. Data flows
 * along one chain: RunningTasksManager reports every task change through PluginMessagePusher.
 * PluginMessagePusher keeps the message for polling clients and broadcasts it through ApiService.
 * The remaining classes are data shapes for API answers.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CaldaNix.LicencingClient;
using Newtonsoft.Json;
using SylaLor.WebServer;
using Unity;
using static CaldaNix.LicencingClient.Licencing;

namespace SylaLor;

/// <summary>The server's log: the console, and a log file in the working folder.</summary>
public class Logger(string logFile = null) : ModuleShared.ILogger
{
    /// <summary>
    /// Serializes the console write and the file append, so lines from different threads come out
    /// whole and in the same order in both places.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Static and async-local, so a context set by SetContext flows with the current async call
    /// chain into every Logger's lines, while concurrent calls keep their own context.
    /// </summary>
    private static readonly AsyncLocal<string> context = new();
    /// <summary>
    /// Read once, when the instance is constructed; only the exact value 1 turns on Debug and
    /// Developer output.
    /// </summary>
    public bool ShowDebug { get; set; } = Environment.GetEnvironmentVariable("AMP_DEBUG") == "1";

    private void Write(string level, string message)
    {
        // Example: at 14:05:09 with context "Backup", Warning("disk low") gives "[14:05:09]
        // [Warning : Backup] disk low"; with no context the bracket is just "[Warning]". The time
        // is local time.
        string line = $"[{DateTime.Now:HH:mm:ss}] [{level}{(context.Value is { } c ? " : " + c : "")}] {message}";
        lock (sync)
        {
            Console.WriteLine(line);
            // With no log file given, lines go to the console only; each line reopens the file and
            // appends to it, so a failing write throws to whoever called the log method.
            if (logFile != null) File.AppendAllText(logFile, line + Environment.NewLine);
        }
    }

    public void Debug(string message) { if (ShowDebug) Write("Debug", message); }
    public void Developer(string message) { if (ShowDebug) Write("Dev", message); }
    public void Info(string message) => Write("Info", message);
    public void Notice(string message) => Write("Notice", message);
    public void Activity(string message) => Write("Activity", message);
    public void Warning(string message) => Write("Warning", message);
    public void Error(string message) => Write("Error", message);
    /// <summary>Pushes console and chat lines to the websocket sessions that may read the console.</summary>
    public ApiService Pusher { get; set; }
    /// <summary>
    /// Does nothing until Pusher is set; only sessions with the ReadConsole permission receive the
    /// entry.
    /// </summary>
    private void PushConsole(ConsoleEntry entry) =>
        Pusher?.Broadcast(new PushedMessage<ConsoleEntry>("Core", "ConsoleEntry", entry), WebMethods.AppManagementPermissions.ReadConsole);

    public void ConsoleOutput(string message)
    {
        Write("Console", message);
        PushConsole(new ConsoleEntry { Source = "Console", Type = "Console", Contents = message });
    }

    public void Chat(string user, string message)
    {
        // Logged as "user: message", but pushed with the user in Source and the bare message in
        // Contents.
        Write("Chat", $"{user}: {message}");
        PushConsole(new ConsoleEntry { Source = user, Type = "Chat", Contents = message });
    }
    public void WriteException(Exception ex) => Write("Error", ex.ToString());
    /// <summary>
    /// Goes through Debug, so the trace is written only when ShowDebug is on.
    /// </summary>
    public void WriteExceptionDebug(Exception ex) => Debug(ex.ToString());
    /// <summary>
    /// Affects only the current async flow and whatever that flow starts afterwards.
    /// </summary>
    public void SetContext(string value) => context.Value = value;
}

/// <summary>Hands ASP.NET Core's log lines (warnings and worse) to the server's log.</summary>
public class LoggerProvider(Logger log) : Microsoft.Extensions.Logging.ILoggerProvider, Microsoft.Extensions.Logging.ILogger
{
    /// <summary>
    /// Every category shares this one instance, so the category name never reaches the line.
    /// </summary>
    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => this;
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Warning, Error and Critical pass; Trace, Debug and Information are dropped.
    /// </summary>
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => logLevel >= Microsoft.Extensions.Logging.LogLevel.Warning;
    public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel) || log == null) return;
        // Error and Critical entries are also written at Warning level; the exception's full text
        // appears only when debug output is on.
        log.Warning(formatter(state, exception));
        if (exception != null) log.WriteExceptionDebug(exception);
    }
    public void Dispose() { }
}

public interface IDetection
{
    /// <summary>True when several instances share one installed copy of the program (AMP_BASEPATH set).</summary>
    bool IsSharedSetup { get; }
}

public class Detection : IDetection
{
    /// <summary>
    /// An empty value counts as unset.
    /// </summary>
    public bool IsSharedSetup => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AMP_BASEPATH"));
}

public class PlatformInfo : IPlatformInfo
{
    /// <summary>
    /// Computed once per instance. On Linux it takes the text after the first colon of the first
    /// "model name" line in /proc/cpuinfo; when that file or line is missing, the process
    /// architecture name (such as X64) is used instead.
    /// </summary>
    public ProcessorInfo CPUInfo { get; } = new()
    {
        Description = (File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() : null) ?? RuntimeInformation.ProcessArchitecture.ToString(),
        Cores = Environment.ProcessorCount
    };
    /// <summary>
    /// Converts bytes to megabytes by dividing by 1048576 and truncating, so 8589934592 bytes gives
    /// 8192. Uses the memory that the GC reports as available to the process.
    /// </summary>
    public int InstalledRAMMB => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576);
    /// <summary>
    /// Every OS that is not Windows is reported as Linux.
    /// </summary>
    public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
    public string PlatformName => RuntimeInformation.OSDescription;
    /// <summary>
    /// Windows is always reported as x86-64; elsewhere only Arm64 maps to AArch64, and every other
    /// architecture maps to Linux x86-64.
    /// </summary>
    public ModuleShared.Architecture SystemType => OperatingSystem.IsWindows() ? ModuleShared.Architecture.Windows_x86_64
        : RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? ModuleShared.Architecture.Linux_AArch64 : ModuleShared.Architecture.Linux_x86_64;
    /// <summary>
    /// Only the presence of /.dockerenv is checked; everything else is Unknown.
    /// </summary>
    public VirtualizationType Virtualization => File.Exists("/.dockerenv") ? VirtualizationType.Container : VirtualizationType.Unknown;
    public bool DockerNetworkIsHostMode => false;
}

public class FeatureManager : IFeatureManager
{
    /// <summary>
    /// One list guarded by its own lock; the same object may be registered more than once.
    /// </summary>
    private readonly List<object> features = [];
    public void RegisterFeature(object feature) { lock (features) features.Add(feature); }
    /// <summary>
    /// Matches by assignability, so a request for an interface finds any registered implementation
    /// of it.
    /// </summary>
    public bool GetFeatureIsAvailable<T>() { lock (features) return features.OfType<T>().Any(); }
    /// <summary>
    /// The first registered match wins; with no match it returns the default of T, which is null
    /// for reference types.
    /// </summary>
    public T RequestFeature<T>() { lock (features) return features.OfType<T>().FirstOrDefault(); }
}

/// <summary>
/// Each property reads the live config or licence on every call, so changes show up without
/// rebuilding this object.
/// </summary>
public class InstanceInfo(Config config, LicenceManager licence) : IAMPInstanceInfo
{
    public Guid InstanceId => config.Global.AMP.InstanceID;
    public string InstanceName => config.Global.AMP.FriendlyName;
    public Version AMPVersion => Shared.ApplicationVersion;
    public string AMPBuild => Build.BuildNumber;
    public IEnumerable<LicenceFeatures> LicencedFeatures => licence.Features;
    /// <summary>
    /// Each call runs a licence state check through LicenceManager.Features.
    /// </summary>
    public bool HasFeature(LicenceFeatures feature) => licence.Features.Contains(feature);
}

/// <summary>Messages for the clients: kept for those that poll GetUpdates, and pushed over the websockets.</summary>
public class PluginMessagePusher(ApiService api) : IPluginMessagePusher
{
    /// <summary>
    /// Upper bound on the messages kept. Once it is exceeded the oldest is dropped, so a client
    /// that polls after more than 200 pushes misses the earliest ones.
    /// </summary>
    private const int Backlog = 200;
    private readonly List<(DateTime At, PushedMessage Message)> messages = [];

    public void Push(string type, object data, string modifiedBy = null, string module = null)
    {
        // A null module is reported as Core.
        var message = new PushedMessage<object>(module ?? "Core", type, data);
        lock (messages)
        {
            // Stamped in UTC, so GetMessagesSince expects a UTC cut-off.
            messages.Add((DateTime.UtcNow, message));
            if (messages.Count > Backlog) messages.RemoveAt(0);
        }
        // The broadcast happens outside the lock, so sending to the sockets does not hold up other
        // pushers or readers.
        api.Broadcast(message, modifiedBy);
    }

    public IEnumerable<PushedMessage> GetMessagesSince(DateTime since, IWebSession session)
    {
        // Returns only messages strictly after since, so a message stamped exactly at the cut-off
        // is not returned again. ToList copies the matches inside the lock, so the caller
        // enumerates a stable snapshot.
        lock (messages) return messages.Where(m => m.At > since).Select(m => m.Message).ToList();
    }
}

public class RunningTasksManager(PluginMessagePusher messages) : IRunningTasksManager
{
    /// <summary>
    /// Keyed by task Id; a concurrent map, so creation, lookup and removal need no extra lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RunningTask> tasks = new();

    public RunningTask CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false)
    {
        // OwnerId is the user of the current session, or null when no session is active;
        // DismissAll treats tasks with a null owner as belonging to everyone.
        var task = new RunningTask(this)
        {
            Id = WithId ?? Guid.NewGuid(), Name = Name, Description = Description, IsCancellable = Cancellable,
            IsIndeterminate = Indeterminate, IsPrimaryTask = PrimaryTask, Hidden = Hidden, OwnerId = AmpSession.Current?.UserId
        };
        // A reused WithId replaces the earlier task under that Id instead of adding a second one.
        tasks[task.Id] = task;
        // Every new task is announced at once as a TaskUpdate.
        PushTaskUpdates(task);
        return task;
    }

    /// <summary>
    /// Hidden tasks are left out; the rest come oldest first by StartTime, as a copied list.
    /// </summary>
    public IEnumerable<RunningTask> GetCurrentTasks(IWebSession session) => tasks.Values.Where(t => !t.Hidden).OrderBy(t => t.StartTime).ToList();

    /// <summary>
    /// Null for an unknown Id.
    /// </summary>
    public RunningTask GetTaskByID(Guid Id) => tasks.GetValueOrDefault(Id);

    /// <summary>
    /// Every call pushes the whole task as a TaskUpdate message.
    /// </summary>
    public void PushTaskUpdates(RunningTask Task, bool RateLimit = false) => messages.Push("TaskUpdate", Task);

    public void RemoveTask(RunningTask Task)
    {
        // Announces only a task that was still present, so removing the same task twice pushes a
        // single TaskRemoved carrying its Id.
        if (tasks.TryRemove(Task.Id, out _)) messages.Push("TaskRemoved", Task.Id);
    }

    /// <summary>Removes the user's finished tasks (everyone's with otherUsers).</summary>
    public ActionResult DismissAll(Guid userId, bool otherUsers = false)
    {
        // Running tasks are never dismissed. The matching tasks are copied to a list first,
        // because RemoveTask changes the map while the loop runs.
        foreach (var task in tasks.Values.Where(t => t.State != TaskState.Running && (otherUsers || t.OwnerId == null || t.OwnerId == userId)).ToList())
            RemoveTask(task);
        return ActionResult.Success;
    }
}

/// <summary>Maps vds://vds/&lt;path&gt; into the app's base folder for /fetch and /post.</summary>
public class VdsTransferHandler(IApplicationWrapper app) : IWSTransferHandler
{
    /// <summary>The full path in the app's folder, or null for one that leads out of it.</summary>
    private string MapPath(Uri path)
    {
        // The root ends in exactly one separator, so a root of /srv/app/ does not count a sibling
        // such as /srv/app2/x as inside it.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.BaseDirectory)) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path.AbsolutePath).TrimStart('/')));
        // Any result that does not start with the root prefix, such as /srv/x above, is refused
        // with null.
        return target.StartsWith(root) ? target : null;
    }

    /// <summary>
    /// Null for a refused path; otherwise the FileInfo may point to a file that does not exist.
    /// </summary>
    public FileInfo GetFile(Uri path, IWebSession session) => MapPath(path) is { } target ? new FileInfo(target) : null;

    public async Task<bool> SetFileAsync(Uri path, IWebSession session, Stream data)
    {
        string target = MapPath(path);
        if (target == null) return false;
        // Creates any missing parent folders first; File.Create then replaces an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        await using var file = File.Create(target);
        await data.CopyToAsync(file);
        return true;
    }
}

/// <summary>The audit log, kept in the data store.</summary>
public class AuditLog : IAuditLog
{
    /// <summary>
    /// The stored record. The store assigns Id, which rises with each insert, and
    /// GetAuditLogEntries orders by it.
    /// </summary>
    public class AuditLogEntry : IAuditLogEntry
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement] public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string Category { get; set; }
        public string EventType { get; set; }
        public string User { get; set; }
        public string Message { get; set; }
    }

    private readonly IDataStoreProvider store;

    public AuditLog(IDataStoreProvider store)
    {
        this.store = store;
        // Registers the record type before any Add or Get can run.
        store.RegisterRecordType<AuditLogEntry>();
    }

    /// <summary>
    /// The category is the enum type's name with AuditEvents removed, so a value of an enum named
    /// UserAuditEvents is filed under User; without a session the user is SYSTEM.
    /// </summary>
    public void AddAuditLogEntry(Enum eventType, string message) =>
        AddAuditLogEntry(eventType.GetType().Name.Replace("AuditEvents", ""), AmpSession.Current?.Username ?? "SYSTEM", eventType, message);

    public void AddAuditLogEntry(string category, string user, Enum eventType, string message)
    {
        // The store instance itself serves as the lock, shared by the writes and reads in this
        // class.
        lock (store) store.Add(new AuditLogEntry { Timestamp = DateTime.UtcNow, Category = category, User = user, EventType = eventType.ToString(), Message = message });
    }

    public IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? before, int count)
    {
        // With no Before, every entry qualifies.
        DateTime until = before ?? DateTime.MaxValue;
        // The Timestamp comparison with the cut-off is strict. Results come newest first by insert
        // Id, at most count of them, and a count of zero or less returns none.
        lock (store) return store.Get<AuditLogEntry>(e => e.Timestamp < until).OrderByDescending(e => e.Id).Take(count).ToList();
    }
}

/// <summary>The server's licence, checked through the licencing client against the licence server.</summary>
public class LicenceManager
{
    private readonly Licencing licencing;
    private readonly Config config;
    private readonly ILogger log;

    /// <summary>The licence server's public key (a CAPI PUBLICKEYBLOB); this build carries none, so no licence file verifies.</summary>
    private static readonly byte[] PublicKey = [];

    public LicenceManager(Config config, ILogger log)
    {
        this.config = config;
        this.log = log;
        // ServerUri is static on Licencing, so this sets it for every Licencing client in the
        // process.
        Licencing.ServerUri = config.Global.AMP.LicenceServerURL;
        // The client's debug output goes to this log.
        licencing = new Licencing(PublicKey, config.Global.Webserver.IPBinding, log.Debug);
    }

    /// <summary>
    /// Runs the activation check on every read and discards the detail from the out parameter.
    /// </summary>
    public LicenceState State => licencing.CheckActivationState(out _);

    /// <summary>The features of a valid licence; none without one.</summary>
    public IEnumerable<LicenceFeatures> Features => State == LicenceState.Valid ? Enum.GetValues<LicenceFeatures>() : [];

    public async Task<ActionResult<LicenceInfo>> ActivateLicenceWithResult(string key)
    {
        try
        {
            // A null key is sent as an empty string, together with the webserver port.
            ActivationResult result = await licencing.PerformActivation(key ?? "", config.Global.Webserver.Port);
            // Any result other than Success is returned as a failure that names that result.
            if (result != ActivationResult.Success)
                return ActionResult<LicenceInfo>.FailureReason($"Licence activation failed: {result}");
            // Licence details are fetched only after a successful activation.
            return ActionResult<LicenceInfo>.Success(await licencing.GetLicenceInfo(key));
        }
        catch (Exception ex)
        {
            // Any exception, not only a network one, is logged and reported as ServerUnavailable.
            log.Warning($"Unable to reach the licence server: {ex.Message}");
            return ActionResult<LicenceInfo>.FailureReason($"Licence activation failed: {ActivationResult.ServerUnavailable}");
        }
    }
}

/// <summary>Writes addresses in the API's answers and pushes as their text ("127.0.0.1"), and reads them back.</summary>
public class IPAddressConverter : JsonConverter<IPAddress>
{
    /// <summary>
    /// A null address is written as JSON null.
    /// </summary>
    public override void WriteJson(JsonWriter writer, IPAddress value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
    /// <summary>
    /// Any token that is not a string reads as null; text that is not an address makes
    /// IPAddress.Parse throw FormatException.
    /// </summary>
    public override IPAddress ReadJson(JsonReader reader, Type objectType, IPAddress existingValue, bool hasExistingValue, JsonSerializer serializer) =>
        reader.Value is string text ? IPAddress.Parse(text) : null;
}

/// <summary>
/// One entry per setting node, built by BuildSettingSpec to tie the node to its store, section
/// object, field and attribute; BuildSettingSpec never sets DynamicSettingsProvider.
/// </summary>
public class SettingCacheEntry
{
    public SettingStore Store { get; set; }
    public SettingSectionStore Section { get; set; }
    public FieldInfo Field { get; set; }
    public WebSettingAttribute SettingInfo { get; set; }
    public IDynamicSettingsProvider DynamicSettingsProvider { get; set; }
}

/// <summary>A module or plugin that the server loaded.</summary>
public class LoadedPlugin
{
    public string Name { get; set; }
    public object Instance { get; set; }
    public bool IsModule { get; set; }
    /// <summary>
    /// May be null; BuildSettingSpec treats null as having no stores.
    /// </summary>
    public IEnumerable<SettingStore> SettingStores { get; set; }
}

public interface IModuleLoader
{
    /// <summary>
    /// BuildSettingSpec calls this with includeModule true, and GetModuleInfo calls it with both
    /// flags false.
    /// </summary>
    IEnumerable<LoadedPlugin> GetLoadedPlugins(bool includeModule, bool includeCore);
}

public class UpdateResponse
{
    public WebMethods.StatusResponse Status { get; set; }
    public IEnumerable<PushedMessage> Messages { get; set; }
    public IEnumerable<ConsoleEntry> ConsoleEntries { get; set; }
    public IEnumerable<RunningTask> Tasks { get; set; }
    public IEnumerable<ListeningPortSummary> Ports { get; set; }
}

public class ScheduleInfo
{
    public IEnumerable<APIMethodInfo> AvailableMethods { get; set; }
    public IEnumerable<APIMethodInfo> ReferencedMethods { get; set; }
    public IEnumerable<TriggerInfo> AvailableTriggers { get; set; }
    public IEnumerable<TriggerInfo> PopulatedTriggers { get; set; }
}

public class APIMethodInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public string DisplayFormat { get; set; }
    public string Notice { get; set; }
    public IEnumerable<Scheduler.ScheduleTaskParameter> Consumes { get; set; }

    /// <summary>
    /// Copies a scheduler method: its Name becomes Id and its DisplayName becomes Name; the
    /// Consumes sequence is the same reference, not a copy.
    /// </summary>
    public static APIMethodInfo FromMethod(Scheduler.ScheduleMethodInfo m) => new()
    {
        Id = m.Name, Name = m.DisplayName, Description = m.Description, Category = m.Category, DisplayFormat = m.DisplayFormat, Notice = m.Notice, Consumes = m.Consumes
    };
}
