/*
 * Starts the server, runs it until a stop is requested, then shuts it down in order. RunAsync
 * prepares the value encryption key, reads the config and applies command-line overrides. It then
 * builds one Unity container, registering each service before anything resolved from the container
 * needs it. Plugins load before the module, and the module registers the application wrapper that
 * scheduling then needs. Ctrl+C, SIGTERM and any other caller stop the server through RequestStop,
 * which records the exit code and cancels the token RunAsync waits on.
 */
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Loader;
using SylaLor.Authentication;
using SylaLor.Providers;
using SylaLor.WebServer;
using Unity;
using Unity.Resolution;

namespace SylaLor;

/// <summary>
/// The server's start: the config and command line, one container holding the program's
/// services, the plugins and the module, the scheduler and the web server, until stopped.
/// </summary>
public static class Core
{
    /// <summary>
    /// Shared by RequestStop and RunAsync. RunAsync replaces it at start, so a source cancelled in
    /// an earlier run doesn't end the new one at once.
    /// </summary>
    private static CancellationTokenSource stopSource = new();
    private static AMPExitCode exitCode = AMPExitCode.Normal;
    private static ILogger log = Utilities.DefaultLogger;

    /// <summary>Stops the server; Main returns the exit code.</summary>
    public static void RequestStop(AMPExitCode code, string reason = "")
    {
        exitCode = code;
        log.Info($"Stopping ({code}) {reason}");
        // Cancelling ends RunAsync's infinite wait; RunAsync then runs the shutdown steps and
        // returns the exit code set just above.
        stopSource.Cancel();
    }

    /// <summary>An update can be applied only where the instance manager tools are installed.</summary>
    public static bool CanApplySelfUpdate() => Shared.ToolsVersion > new Version(0, 0);

    public static int Main(string[] args)
    {
        Console.CancelKeyPress += (s, e) =>
        {
            // Without this, Ctrl+C would end the process at once and skip the shutdown steps in
            // RunAsync.
            e.Cancel = true;
            RequestStop(AMPExitCode.Normal, "Ctrl+C");
        };
        using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c =>
        {
            // Keeps the runtime from ending the process on SIGTERM, so the shutdown can finish.
            // The registration is disposed when Main returns.
            c.Cancel = true;
            RequestStop(AMPExitCode.Normal, "SIGTERM");
        });
        return (int)RunAsync(args).GetAwaiter().GetResult();
    }

    /// <summary>Runs the server in the current folder until RequestStop.</summary>
    public static async Task<AMPExitCode> RunAsync(string[] args)
    {
        stopSource = new CancellationTokenSource();
        exitCode = AMPExitCode.Normal;
        var logger = new Logger("AMP.log");
        log = Utilities.DefaultLogger = logger;

        // The 48 random bytes are made once and reused on every later start. The first 32 go to
        // the value store Base64-encoded, and the last 16 go as raw bytes.
        if (!File.Exists("secret.key"))
            File.WriteAllBytes("secret.key", RandomNumberGenerator.GetBytes(48));
        byte[] secret = File.ReadAllBytes("secret.key");
        // Set before the config is read or written, because the config has fields marked
        // StoreEncrypted.
        Settings.ValueCrypto = new AESSecureValueStore(Convert.ToBase64String(secret[..32]), secret[32..], logger);

        var config = new Config();
        ApplyCommandLine(args, config);
        VersionManifest.ManifestURL = config.Global.AMP.VersionManifestURL;

        using var container = new UnityContainer();
        container.RegisterInstance<ILogger>(logger);
        container.RegisterInstance(logger);
        container.RegisterInstance(config);
        container.RegisterInstance(OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux);
        container.RegisterInstance<IPlatformInfo>(new PlatformInfo());
        var licence = new LicenceManager(config, logger);
        container.RegisterInstance(licence);
        log.Info($"Licence state: {licence.State}");
        container.RegisterInstance<IAMPInstanceInfo>(new InstanceInfo(config, licence));
        var detection = new Detection();
        container.RegisterInstance(detection);
        container.RegisterInstance<IDetection>(detection);
        var features = new FeatureManager();
        container.RegisterInstance<IFeatureManager>(features);
        var api = container.Resolve<ApiService>();
        container.RegisterInstance(api);
        logger.Pusher = api;
        var pusher = new PluginMessagePusher(api);
        container.RegisterInstance(pusher);
        container.RegisterInstance<IPluginMessagePusher>(pusher);
        var tasks = new RunningTasksManager(pusher);
        container.RegisterInstance(tasks);
        container.RegisterInstance<IRunningTasksManager>(tasks);
        var datastore = new SQLiteDataProvider();
        container.RegisterInstance<IDataStoreProvider>(datastore);
        container.RegisterInstance<IAuditLog>(new AuditLog(datastore));
        container.RegisterInstance<IInternalAuthStore>(new DatastoreAuthStore(datastore));
        var auth = container.Resolve<InternalAuth>();
        container.RegisterInstance(auth);
        container.RegisterInstance<IAuthenticationProvider>(auth);
        container.RegisterInstance<ITokenRequester>(auth);
        var scheduler = container.Resolve<Scheduler>();
        container.RegisterInstance(scheduler);
        var updates = container.Resolve<UpdateHandler>();
        container.RegisterInstance(updates);
        var loader = new ModuleLoader(container, logger);
        container.RegisterInstance<IModuleLoader>(loader);
        var webServer = container.Resolve<LocalWebServer>();
        container.RegisterInstance(webServer);
        container.RegisterInstance<ISessionInjector>(webServer);
        features.RegisterFeature(webServer);

        foreach (string plugin in config.Global.AMP.LoadPlugins)
            loader.LoadPlugin(plugin, webServer);
        loader.LoadModule(config.Global.AMP.AppModule, webServer);
        await auth.InitAsync(features);

        // Resolvable only now, because LoadModule registers the instance that the module's Init
        // returned.
        IApplicationWrapper app = container.Resolve<IApplicationWrapper>();
        features.RegisterFeature(new VdsTransferHandler(app));
        // includeModule is true and the application wrapper is appended, so the plugins, the
        // module and the application all offer their schedulable methods and events.
        foreach (object target in loader.GetLoadedPlugins(true, false).Select(p => p.Instance).Append(app))
            RegisterScheduleItems(scheduler, target);
        scheduler.PostInit(app);
        scheduler.LoadSchedule();
        scheduler.Start();

        webServer.Start();
        // Runs after the web server starts, so the non-Core overrides go through the Core web
        // methods. The object registered under "Core" must be a WebMethods, or this cast throws.
        ApplyPluginCommandLine(args, (WebMethods)api.WebMethodObjects["Core"]);
        webServer.PushMethodsFeatureRefresh(features);
        _ = updates.CheckLatestVersion();

        try { await Task.Delay(Timeout.Infinite, stopSource.Token); }
        catch (OperationCanceledException) { }

        // The web server stops first, so no new request reaches services that are being torn down.
        // The datastore closes last because the audit log and the auth store were built on it.
        await webServer.StopAsync();
        scheduler.Dispose();
        auth.Dispose();
        datastore.Close();
        log.Info("Stopped.");
        return exitCode;
    }

    /// <summary>
    /// "+Core.Section.Field value" sets and saves a config value, and "-setpass base64" sets the
    /// password of the admin named by Core.Login.Username. Other stores' values are set once their
    /// module or plugin is loaded (ApplyPluginCommandLine).
    /// </summary>
    public static void ApplyCommandLine(string[] args, Config config)
    {
        // The i + 1 < args.Length test means every recognised option needs a following value; a
        // lone option at the end is ignored.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-setpass")
                config.Global.Login.PasswordHash = CryptoHelpers.Sha256Crypt(Encoding.UTF8.GetString(Convert.FromBase64String(args[++i])));
            else if (args[i].StartsWith('+') && args[i].Split('.') is ["+Core", string section, string field])
            {
                // The section and field are found by reflection over public instance fields,
                // ignoring case, so "+core.login.username" also works. An unknown section or field
                // throws.
                object store = config.Global.GetType().GetField(section, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(config.Global);
                FieldInfo target = store?.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    ?? throw new ArgumentException($"No such setting: {args[i]}");
                // When CoerceInto gives null, startup throws. The message uses args[i - 1] because
                // i already points at the value.
                target.SetValue(store, args[++i].CoerceInto(target.FieldType) ?? throw new ArgumentException($"Not a valid value for {args[i - 1]}: {args[i]}"));
            }
        }
        config.Save();
    }

    /// <summary>"+Store.Section.Field value" for the loaded module's and plugins' stores: set as SetConfig sets them, and saved to their files.</summary>
    private static void ApplyPluginCommandLine(string[] args, WebMethods methods)
    {
        for (int i = 0; i + 1 < args.Length; i++)
        {
            // Skips the password's value so it is never read as an option.
            if (args[i] == "-setpass") i++;
            else if (args[i].StartsWith('+') && !args[i].StartsWith("+Core.") && methods.SetConfigFromCommandLine(args[i][1..], args[++i]) is { Status: false } result)
                throw new ArgumentException($"{result.Reason}: {args[i - 1]}");
        }
    }

    private static void RegisterScheduleItems(Scheduler scheduler, object target)
    {
        foreach (MethodInfo method in target.GetType().GetMethods())
            if (method.GetCustomAttribute<ScheduleableTaskAttribute>() is { } task)
                scheduler.AddSchedulableMethod(target, method, task);
        foreach (EventInfo ev in target.GetType().GetEvents())
        {
            // An event without ScheduleableEventAttribute is still offered with a fixed
            // description when the target is an IHasSimpleUserList and the event is UserJoins or
            // UserLeaves. Any other event is skipped.
            string description = ev.GetCustomAttribute<ScheduleableEventAttribute>()?.Description
                ?? (target is IHasSimpleUserList ? ev.Name switch { "UserJoins" => "A user joins the server", "UserLeaves" => "A user leaves the server", _ => null } : null);
            if (description != null)
                scheduler.AvailableTriggers.Add(new Scheduler.EventTrigger(ev, target, description, ev.Name));
        }
        if (target is IDefaultScheduleProvider provider)
            scheduler.RegisterDefaultScheduleProvider(provider);
    }
}

/// <summary>Loads modules and plugins from their assemblies (Plugins/Name/Name.dll or Name.dll beside the server).</summary>
public class ModuleLoader(IUnityContainer container, ILogger log) : IModuleLoader
{
    private readonly List<LoadedPlugin> loaded = [];

    public IEnumerable<LoadedPlugin> GetLoadedPlugins(bool includeModule, bool includeCore) => loaded.Where(p => includeModule || !p.IsModule).ToList();

    private static Type FindType(string name, Type baseType)
    {
        // Plugins/Name/Name.dll is tried first. The file must exist even when an assembly of that
        // name is already loaded.
        string path = new[] { Path.Combine(Shared.BasePath, "Plugins", name, name + ".dll"), Path.Combine(Shared.BasePath, name + ".dll") }.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"No assembly found for {name}");
        // An assembly already in the default load context is reused, so naming it twice never
        // loads the file twice.
        Assembly assembly = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(a => a.GetName().Name == name) ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        // The first concrete subclass of baseType is taken; First throws when the assembly has
        // none.
        return assembly.GetTypes().First(t => !t.IsAbstract && t.IsSubclassOf(baseType));
    }

    private void LoadDependencies(Type type, LocalWebServer webServer)
    {
        foreach (var dependency in type.GetCustomAttributes<AMPDependencyAttribute>())
            LoadPlugin(dependency.Name, webServer);
    }

    private IConfigSerializer SerializerFor(string name) => new LocalFileSettingsProvider(name);

    public void LoadPlugin(string name, LocalWebServer webServer)
    {
        // A name that is already loaded returns at once. So a plugin listed both in LoadPlugins
        // and as a dependency loads only once.
        if (loaded.Any(p => p.Name == name)) return;
        Type type = FindType(name, typeof(AMPPlugin));
        LoadDependencies(type, webServer);
        // The override gives the plugin's constructor a settings provider for its own name;
        // everything else comes from the container.
        var plugin = (AMPPlugin)container.Resolve(type, new DependencyOverride<IConfigSerializer>(SerializerFor(name)));
        // Waited on synchronously, so plugins initialise one at a time in load order.
        WebMethodsBase methods = plugin.InitAsync().GetAwaiter().GetResult();
        if (methods != null) webServer.AddWebMethods(methods, name);
        if (plugin.HasFrontendContent) webServer.RequestPluginStore(name);
        loaded.Add(new LoadedPlugin { Name = name, Instance = plugin, SettingStores = plugin.SettingStores });
        log.Info($"Loaded plugin {name}");
    }

    public void LoadModule(string name, LocalWebServer webServer)
    {
        Type type = FindType(name, typeof(AppModule));
        LoadDependencies(type, webServer);
        var module = (AppModule)container.Resolve(type, new DependencyOverride<IConfigSerializer>(SerializerFor(name)));
        module.Init(out IApplicationWrapper app, out WebMethodsBase methods);
        container.RegisterInstance(app);
        if (methods != null) webServer.AddWebMethods(methods, name);
        if (module.HasFrontendContent) webServer.RequestPluginStore(name);
        module.PostInit();
        loaded.Add(new LoadedPlugin { Name = name, Instance = module, IsModule = true, SettingStores = module.SettingStores });
        log.Info($"Loaded module {name} ({app.ApplicationName})");
    }
}
