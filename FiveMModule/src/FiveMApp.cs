/*
 * Wraps the game server process. Start checks the state, the executable and the licence key,
 * writes a fresh server.cfg with a new RCON password and a UDP log address, then launches the
 * binary with exec and set arguments. The server's log lines arrive over UDP through UDPlogger and
 * are handed to ProcessOutput; lines it does not take become plain console entries. The ready
 * message opens the RCON connection that WriteLine, Stop and Restart send commands over. The
 * Exited handler reads State to decide whether an exit was planned and whether to start again, and
 * gives up after more than four failed starts.
 */
using ModuleShared;
using RCONPlugin;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace FiveMModule;

public class FiveMApp(FiveMConfig settings, ILogger log, IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages) : AppServerBase(null), IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
{
    private readonly FiveMConfig settings = settings;
    private readonly ILogger log = log;
    /// <summary>
    /// The updater shares the settings and logger, and Update passes it FullBaseDir as the install
    /// root.
    /// </summary>
    private readonly Updater updater = new Updater(platform, taskManager, messages, log, settings);
    /// <summary>
    /// Counts exits that happen while still Starting. ServerReady resets it to 0, and the Exited
    /// handler stops restarting once it passes 4.
    /// </summary>
    private int FailedStartAttempts;

    /// <summary>
    /// Executed in this order with +exec, so admin.cfg runs before the server.cfg that WriteConfig
    /// regenerates on each start.
    /// </summary>
    private readonly string[] configFileNames = [
        "admin.cfg",
        "server.cfg"
    ];

    /// <summary>
    /// Regenerated on each Start and written into server.cfg as rcon_password. ServerReady connects
    /// with the same value, so both must come from one Start call.
    /// </summary>
    private string RandomRCONPassword = "";

    /// <summary>
    /// Receives the server's log output. Its address and port go into server.cfg as udpLogAddress,
    /// so it must exist before WriteConfig runs.
    /// </summary>
    private UDPlogger? udpLogger;
    /// <summary>
    /// Null until the ready message and set back to null when the process exits; Stop, Restart and
    /// WriteLine all branch on it.
    /// </summary>
    private QuakeRconClient? rconClient;

    /// <summary>
    /// PlayerJoined fills it, PlayerLeft removes entries, and the Exited handler clears it.
    /// </summary>
    public List<SimpleUser> Users { get; private set; } = [];

    public int MaxUsers => settings.ServerSettings.MaxPlayers;

    public string ApplicationName => "FiveM";

    public string ModuleName => "FMMyAdmin";

    public string BaseDirectory
    {
        get => settings.ServerSettings.BaseDirectory;
        set => settings.ServerSettings.BaseDirectory = value;
    }

    /// <summary>
    /// A relative BaseDirectory is resolved against the current working directory, so every path
    /// built below is absolute.
    /// </summary>
    private string FullBaseDir => new DirectoryInfo(BaseDirectory).FullName;

    private string LinuxBasePath => Path.Combine(FullBaseDir, "server-bin", "alpine", "opt", "cfx-server");

    private string BinPath => OperatingSystem.IsWindows() ? Path.Combine(FullBaseDir, "server-bin") : LinuxBasePath;

    private string DataPath => Path.Combine(FullBaseDir, "server-data");

    /// <summary>
    /// On Linux the file started is the musl loader, which SetupProcess then points at FXServer.
    /// </summary>
    private static string ExecutableName => OperatingSystem.IsWindows() ? "FXServer.exe" : "ld-musl-x86_64.so.1";

    private string ExecutablePath => OperatingSystem.IsWindows() ? Path.Combine(BinPath, ExecutableName) : Path.Combine(LinuxBasePath, ExecutableName);

    public event EventHandler<UserEventArgs>? UserJoins;
    public event EventHandler<UserEventArgs>? UserLeaves;

    public void Kill()
    {
        // With no server running there is nothing to kill; Killed would then never be cleared by
        // the Exited handler and Start would refuse from then on.
        if (!ProcessRunning)
        {
            return;
        }

        // Set before the kill so the Exited handler, which can run as soon as the process ends,
        // sees a planned exit and does not restart.
        State = ApplicationState.Killed;

        ApplicationProcess?.Kill();
    }

    public void Restart()
    {
        if (!ProcessRunning)
        {
            return;
        }

        // Restart only asks the server to shut down; the Exited handler sees Restarting and starts
        // it again when AutoRestart is on. Before the server is ready there is no RCON connection,
        // so the process is ended instead.
        State = ApplicationState.Restarting;
        if (rconClient == null)
            ApplicationProcess.Kill();
        else
            WriteLine("shutdown \"Server restarting...\"");
    }

    /// <summary>
    /// Sleeping is not offered; callers get NotSupportedException.
    /// </summary>
    public ActionResult Sleep() => throw new NotSupportedException();

    [ScheduleableTask("Send console input to the FiveM server", "FiveM")]
    public void SendConsole(string Input)
    {
        WriteLine(Input);
    }

    [ScheduleableTask("Start the FiveM Server", "FiveM")]
    public ActionResult Start()
    {
        // Only a Stopped server can start; Starting, Ready, Updating, Killed and every other state
        // make this fail.
        if (State != ApplicationState.Stopped)
        {
            return ActionResult.Failure;
        }

        if (!File.Exists(ExecutablePath))
        {
            log.Notice("FiveM Executable not found, updating application...");
            // Start returns the update's result instead and does not launch the server itself.
            return Update();
        }

        if (string.IsNullOrWhiteSpace(settings.ServerSettings.LicenseKey))
        {
            return ActionResult.FailureReason("You need to specify a FiveM licence key to start this server. Search for \"License Key\" at the top right. You can obtain a key from https://keymaster.fivem.net.");
        }


        // Configuring makes a second Start fail while the config is being written.
        State = ApplicationState.Configuring;

        RandomRCONPassword = GenerateRandomPassword();

        // The listener must exist before WriteConfig, which writes its address and port. If it
        // cannot be created, State becomes Failed and the exception goes to the caller.
        SetupUDPLogger();

        ActionResult configResult = WriteConfig();

        if (!configResult.Status)
        {
            return configResult;
        }

        StartTime = DateTime.UtcNow;

        SetupProcess();

        ApplicationProcess!.Start();


        // Starting lasts until the ready message; an exit while in this state counts as a failed
        // start.
        State = ApplicationState.Starting;

        return ActionResult.Success;
    }

    private void SetupProcess()
    {
        // Example: with DataPath /srv/x/server-data this yields +exec
        // "/srv/x/server-data/admin.cfg" +exec "/srv/x/server-data/server.cfg".
        var configs = string.Join(" ", configFileNames.Select(cfg => $"+exec \"{Path.Combine(DataPath, cfg)}\""));

        var citizenPath = Path.Combine(BinPath, "citizen");
        // Any Game value other than RedM is treated as gta5.
        var game = settings.ServerSettings.Game == FiveMConfig.GameType.RedM ? "rdr3" : "gta5";

        List<string> arguments = [
            $"+set citizen_dir \"{citizenPath}/\"",
            configs,
            $"+set gamename {game}"
        ];

        if (OperatingSystem.IsLinux())
        {
            // On Linux the executable is the musl dynamic loader, so this first argument tells it
            // where the libraries are and which binary to run, ahead of the server's own "+"
            // arguments. The library folders under server-bin are joined with Path.Combine, as
            // FullBaseDir may or may not end with a separator.
            arguments.Insert(0, $"--library-path \"{Path.Combine(FullBaseDir, "server-bin/alpine/usr/lib/v8")}:{Path.Combine(FullBaseDir, "server-bin/alpine/lib/")}:{Path.Combine(FullBaseDir, "server-bin/alpine/usr/lib/")}\" -- \"{LinuxBasePath}/FXServer\"");
        }

        // The three OneSync variables are passed only when OneSync is on. bool.ToString gives True
        // or False, which are lowercased to true or false.
        if (settings.ServerSettings.EnableOneSync)
        {
            arguments.Add($"+set onesync_enabled {settings.ServerSettings.EnableOneSync.ToString().ToLower()}");
            arguments.Add($"+set onesync_enableInfinity {settings.ServerSettings.EnableOneSyncInfinity.ToString().ToLower()}");
            arguments.Add($"+set onesync_enableBeyond {settings.ServerSettings.EnableOneSyncBeyond.ToString().ToLower()}");
        }

        var argString = string.Join(" ", arguments);

        // EnableRaisingEvents is required for Exited to fire. A new process object and handler are
        // made on each start.
        ApplicationProcess = new AMPProcess
        {
            StartInfo = new ProcessStartInfo
            {
                WorkingDirectory = DataPath,
                FileName = ExecutablePath,
                Arguments = argString,
                UseShellExecute = false
            },
            EnableRaisingEvents = true
        };
        ApplicationProcess.Exited += ApplicationProcess_Exited;
    }

    private void ApplicationProcess_Exited(object? sender, EventArgs e)
    {
        if (sender is not Process p)
        {
            return;
        }

        // Example: after Stop, State is Killed, so wasUnplanned and willRestart are false and no
        // restart follows. After a crash while Ready, both are true. After Restart, State is
        // Restarting, so wasUnplanned is false but willRestart is true.
        bool failedToStart = State == ApplicationState.Starting;
        bool wasUnplanned = State != ApplicationState.Killed && State != ApplicationState.Restarting;
        bool willRestart = wasUnplanned || State == ApplicationState.Restarting;

        // State must be Stopped before the Start call below, because Start refuses any other
        // state.
        State = ApplicationState.Stopped;
        Users.Clear();

        if (rconClient != null)
        {
            rconClient.Disconnect();
            rconClient = null;
        }

        if (!willRestart || !settings.ServerSettings.AutoRestart)
        {
            return;
        }


        // Only exits during Starting count. A crash after Ready leaves the count unchanged, and
        // ServerReady sets it back to 0.
        if (failedToStart)
        {
            FailedStartAttempts++;
        }

        if (FailedStartAttempts > 4)
        {
            log.Error("Too many failed startup attempts. Not restarting.");
            return;
        }

        if (wasUnplanned)
        {
            log.Warning($"The application stopped unexpectedly. Exit code {p.ExitCode}");
        }

        // Start's result is not checked here; a failure such as a missing licence key leaves the
        // server stopped.
        Start();


    }

    /// <summary>
    /// Gives 32 hex digits with no dashes, so the value needs no quoting in the rcon_password line.
    /// </summary>
    private static string GenerateRandomPassword() => Guid.NewGuid().ToString("N");

    private void SetupUDPLogger()
    {
        udpLogger?.Dispose();
        udpLogger = null;

        // A binding that cannot be parsed falls back to loopback. So does the any-address, since
        // the server needs a concrete address to send its log lines to.
        IPAddress listenerIP = IPAddress.TryParse(settings.ServerSettings.IPBinding, out var ip) ? ip : IPAddress.Loopback;
        
        if(listenerIP.Equals(IPAddress.Any))
        {
            listenerIP = IPAddress.Loopback;
        }

        try
        {
            udpLogger = new UDPlogger(listenerIP);
            udpLogger.MessageReceived += UDPlogger_MessageReceived;
            // Listen runs on the thread pool and is not awaited, so Start carries on while it
            // receives.
            Task.Run(udpLogger.Listen);
        }
        catch
        {
            State = ApplicationState.Failed;
            throw;
        }

        log.Debug($"UDP logger listener started on {udpLogger.ListeningIP}:{udpLogger.ListeningPort}");
    }

    private void UDPlogger_MessageReceived(object? sender, string e)
    {
        ProcessMessage(e);
    }

    private void ProcessMessage(string message)
    {
        // Blank datagrams produce no console entry.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        ConsoleEntry entry = new()
        {
            Contents = message,
            Source = "Console",
            Type = "Console",
            Timestamp = DateTime.UtcNow
        };

        // process returns false if message is not recognized
        if (!ProcessOutput(message))
        {
            AddConsoleEntry(entry);
            log.ConsoleOutput(message);
        }
    }

    [MessageHandler(@"^\[Player\] (.+?) \((.+?)\) joined from (.+?)$")]
    internal bool PlayerJoined(Match match)
    {
        if (!IPAddress.TryParse(match.Groups[3].Value, out var ip))
        {
            return false;
        }


        SimpleUser newUser = new()
        {
            Name = match.Groups[1].Value,
            Id = match.Groups[2].Value,
            JoinTime = DateTime.UtcNow,
            RemoteEndpoint = new IPEndPoint(ip, 0)
        };

        // Names are not checked for duplicates, so two joins with one name give two entries.
        Users.Add(newUser);

        UserJoins?.Invoke(this, new UserEventArgs(newUser));

        return true;
    }

    [MessageHandler(@"^\[Player\] (.+?) disconnected \((.+?)\)$")]
    internal bool PlayerLeft(Match match)
    {
        var playerName = match.Groups[1].Value;

        // Matches by name only and takes the first user with that name.
        var simpleUser = Users.Find(u => u.Name == playerName);

        if (simpleUser == null)
        {
            return false;
        }

        // The event fires before removal, so handlers still find the user in Users.
        UserLeaves?.Invoke(this, new UserEventArgs(simpleUser));

        Users.Remove(simpleUser);

        return true;
    }

    [MessageHandler(@"^\[Chat\] (.+?): (.+?)$")]
    internal bool PlayerChat(Match match)
    {
        var username = match.Groups[1].Value;
        var message = match.Groups[2].Value;

        // Chat from a name not in Users is not taken, so the line falls back to a plain console
        // entry.
        var simpleUser = Users.Find(u => u.Name == username);

        if (simpleUser == null)
        {
            return false;
        }

        ConsoleEntry entry = new()
        {
            Contents = message,
            Source = username,
            SourceId = simpleUser.UID,
            Type = "Chat",
            Timestamp = DateTime.UtcNow
        };


        AddConsoleEntry(entry);
        log.Chat(username, message);


        return true;
    }

    [MessageHandler(@"^\[Console\] ?(.*?)$", 100)]
    internal bool ConsoleOutput(Match match)
    {
        if (!match.Groups[1].Success)
        {
            return true;
        }

        // The "[Console]" prefix and one optional space are stripped, so "[Console] hello" is
        // stored as hello.
        ConsoleEntry entry = new()
        {
            Contents = match.Groups[1].Value ?? "",
            Source = "Console",
            Type = "Console",
            Timestamp = DateTime.UtcNow
        };

        AddConsoleEntry(entry);
        log.ConsoleOutput(entry.Contents);

        return true;
    }

    [MessageHandler("^\\[AMP\\] Ready$")]
    internal async Task<bool> ServerReady(Match match)
    {
        // Connects to the UDP listener's address on the server's game port, using the password
        // written into this start's server.cfg.
        rconClient = new(null);

        CancellationTokenSource tokenSource = new();

        await rconClient.Connect(udpLogger!.ListeningIP, settings.ServerSettings.Port, RandomRCONPassword, tokenSource.Token);

        // State becomes Ready and the failed start count is reset only after the connection
        // succeeds.
        State = ApplicationState.Ready;
        FailedStartAttempts = 0;
        return true;
    }

    /// <summary>
    /// Once the server says goodbye the process is killed, so the Exited handler runs straight
    /// away; a restart keeps its Restarting state so that the Exited handler starts it again.
    /// </summary>
    [MessageHandler(@"^\[Console\] Goodbye!$")]
    internal bool ServerReadyShutdown(Match match)
    {
        if (State == ApplicationState.Restarting)
            ApplicationProcess?.Kill();
        else
            Kill();
        return true;
    }

    private ActionResult WriteConfig()
    {
        if (!Directory.Exists(DataPath))
        {
            Directory.CreateDirectory(DataPath);
        }

        var userConfigPath = Path.Combine(DataPath, "user.cfg");
        var userConfig = "";

        // A missing or unreadable user.cfg gives an empty section; read errors are swallowed so
        // the start goes on.
        try
        {
            if (File.Exists(userConfigPath))
            {
                userConfig = File.ReadAllText(userConfigPath);
            }
        }
        catch
        {
        }

        var serverConfigPath = Path.Combine(DataPath, "server.cfg");

        var configValues = settings.GetAllTaggedValues();

        // The file is rebuilt from scratch on every start, so any edits made directly to
        // server.cfg are lost.
        var outputLines = new List<string>
        {
            "#This file is controlled by AMP, any changes will be overwritten. If you need to add any extra settings, create a file called 'user.cfg' and AMP will append its contents after this line.",
            "# -- user.cfg",
            userConfig,
            "#Lines below this point are controlled by AMP.",
            "# -- server.cfg",
            "sets PoweredBy \"AMP by CaldaNix - https://caldanix.com/AMP\"",
            $"set udpLogAddress {udpLogger!.ListeningIP}:{udpLogger.ListeningPort}",
            "sets tags \"" + string.Join(",", settings.ServerSettings.Tags) + "\"",
            "sv_scriptHookAllowed " + (settings.ServerSettings.AllowScripthook ? "1" : "0"), // this one requires an actual integer, lol. even going to concat a string and "true" fails
            $"endpoint_add_tcp \"{settings.ServerSettings.IPBinding}:{settings.ServerSettings.Port}\"",
            $"endpoint_add_udp \"{settings.ServerSettings.IPBinding}:{settings.ServerSettings.Port}\"",
            "rcon_password " + RandomRCONPassword,
            "ensure AMPFiveMIntegrationServer",
            "stop webadmin"
        };

        // resources must be executed in sequence
        try
        {
            // Each configured resource gets an ensure line, in list order, after the fixed lines.
            settings.ServerSettings.Resources.Select(res => "ensure " + res).ForEach(outputLines.Add);
            
            // String values are wrapped in quotes and other types are written as-is, for example
            // "set sv_maxclients 32". A setting name that holds its own command word ("sets
            // banner_detail") gets no "set" in front.
            configValues.ForEach(kvp => outputLines.Add((kvp.Key.Contains(' ') ? "" : "set ") + kvp.Key + " " + (kvp.Value is string ? "\"" + kvp.Value.ToString() + "\"" : kvp.Value.ToString())));

            if (!settings.ServerSettings.ShowOnServerList)
            {
                // An empty sv_master1 keeps the server off the public server list.
                outputLines.Add("sv_master1 \"\"");
            }

            File.WriteAllLines(serverConfigPath, outputLines);
            return ActionResult.Success;
        }
        catch (Exception e)
        {
            log.Error($"Unable to save FiveM configuration: {e.Message}");
            log.WriteExceptionDebug(e);
            return ActionResult.FailureReason("Unable to save FiveM configuration");
        }

    }

    [ScheduleableTask("Stop the Server", "FiveM")]
    public void Stop()
    {
        // Setting Killed before the shutdown command means the Exited handler will not restart the
        // server. Before the server is ready there is no RCON connection to send it over, so the
        // process is killed instead; with no server running there is nothing to stop.
        if (rconClient == null)
        {
            Kill();
            return;
        }

        State = ApplicationState.Killed;
        WriteLine("shutdown \"Server shutting down\"");
    }

    [ScheduleableTask("Update the Server", "FiveM")]
    public RunningTask? Update()
    {
        // The updater returns null or a task. Only a running task moves State to Updating, and any
        // later state change of that task sets State back to Stopped.
        var task = updater.Update(FullBaseDir);

        if (task != null && task.State == TaskState.Running)
        {
            task.StateChanged += (s, e) => State = ApplicationState.Stopped;
            State = ApplicationState.Updating;
        }

        return task;
    }    

    #region RCON

    public void WriteLine(string message)
    {
        // This needs an RCON connection, which exists only after the ready message; before that,
        // and after the process exits, rconClient is null and the line is dropped.
        rconClient?.SendMessage(message).UnwrapTask();
    }

    #endregion
}
