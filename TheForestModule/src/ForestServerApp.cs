using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TheForestModule
{
    /// <summary>
    /// The Forest Server application
    /// </summary>
    public class ForestServerApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole,
        IHasSimpleUserList
    {
        private readonly ModuleMain module;

        public ForestServerApp(ModuleMain module) : base(null)
        {
            this.module = module;
            Users = new List<SimpleUser>();
        }

        internal void PostInit()
        {
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
            // Same app ID as in ModuleMain.PostInit; both must match or paths and updates point at
            // different installs.
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(556450);
        }

        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            // A finished SteamCMD run puts the app back to Stopped so Start and Update accept it
            // again.
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
                InstallOxide();
            }
            else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        private Steamcmdhelper.AppInfo CurrentApp => module.steamcmd.CurrentApp;
        /// <summary>
        /// The game is installed in a folder named after the app ID under the SteamCMD path, for
        /// example ./TheForest/556450.
        /// </summary>
        private string WorkingDir => Path.Combine(module.settings.Config.SteamCMDPath, CurrentApp.ID.ToString());

        /// <summary>
        /// Server executable file name
        /// </summary>
        readonly Dictionary<SupportedOS, string> ServerExecutableNames = new Dictionary<SupportedOS, string>()
        {
            { SupportedOS.Windows, "TheForestDedicatedServer.exe" },
            { SupportedOS.Linux, "TheForestDedicatedServer" }
        };

        private string ServerFile => Path.Combine(WorkingDir, ServerExecutableNames[module.os]);
        readonly string ConfigFile = "Server.cfg";
        private string SavesDir => Path.Combine(WorkingDir, "Saves");

        /// <summary>
        /// Tests whether the game server is installed
        /// </summary>
        /// <returns></returns>
        public bool IsGameServerInstalled()
        {
            return File.Exists(ServerFile);
        }

        public List<SimpleUser> Users { get; private set; }

        /// <summary>
        /// Max users connectable to the server
        /// </summary>
        public int MaxUsers => module.settings.Config.ServerPlayers;

        /// <summary>
        /// Name of the application
        /// </summary>
        public string ApplicationName => "The Forest Dedicated Server";

        /// <summary>
        /// Name of the module the application is running from
        /// </summary>
        public string ModuleName => "TFDSAdmin";

        /// <summary>
        /// List of acceptable operating systems for the app
        /// </summary>
        public override SupportedOS SupportedOperatingSystems => SupportedOS.Windows;

        public string BaseDirectory { get => module.settings.Config.SteamCMDPath; set => module.settings.Config.SteamCMDPath = value; }
        #region Events
        /// <summary>
        /// FIRED when a user joins the server, sets off an event in the event scheduler
        /// </summary>
        public event EventHandler<UserEventArgs> UserJoins;

        /// <summary>
        /// FIRED when a user leaves the server, sets off an event in the event scheduler
        /// </summary>
        public event EventHandler<UserEventArgs> UserLeaves;

        /// <summary>
        /// FIRED when the server process stops unexpectedly
        /// </summary>
        [ScheduleableEvent("The Forest Server stops unexpectedly")]
        public event EventHandler<ServerStoppedEventArgs> UnexpectedStop;

        /// <summary>
        /// FIRED when the server process stops normally
        /// </summary>
        [ScheduleableEvent("The Forest Server stops normally")]
        public event EventHandler<ServerStoppedEventArgs> NormalStop;
        #endregion Events

        /// <summary>
        /// Creates and configures the System.Diagnostics.Process object for the game
        /// server
        /// </summary>
        private void SetupProcess()
        {
            ApplicationProcess = new AMPProcess()
            {
                Win32RequiresConsoleAssistant = true,
                Win32CAUnityCompatibility = true
            };

            List<string> gameArgs = new List<string>()
            {
                "-showlogs",
                "-batchmode",
                $"-configfilepath \"{ConfigFile}\"",
                $"-savefolderpath \"{SavesDir}\""
            };

            if (module.settings.Config.EnableVAC) gameArgs.Add("-enableVAC");

            // The save folder is made before launch because its path is passed as -savefolderpath;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(SavesDir);

            // Union also drops duplicate strings, so a tagged setting that yields exactly one of
            // the fixed arguments is passed once. Keys starting with "-" are bare switches with no
            // value; others become -key "value" with inner quotes escaped, so name "My \"Base\""
            // becomes -servername "My \"Base\"". Settings whose value is blank or whitespace are
            // left out.
            string gameArgsStr = string.Join(" ", gameArgs.Union(module.settings.GetAllTaggedValues(true, true)
                .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value.ToString()))
                .Select(kvp => kvp.Key.StartsWith("-") ? kvp.Key : $"-{kvp.Key} \"{kvp.Value.ToString().Replace("\"", "\\\"")}\"")));

            ApplicationProcess.StartInfo = new ProcessStartInfo()
            {
                RedirectStandardOutput = false,
                RedirectStandardInput = false,
                RedirectStandardError = false,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = WorkingDir,
                FileName = ServerFile,
                Arguments = gameArgsStr
            };

            // Exited is subscribed below, and is raised only with EnableRaisingEvents on.
            ApplicationProcess.EnableRaisingEvents = true;

            ApplicationProcess.Exited += ApplicationProcess_Exited;
            ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
            ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
        }

        private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            var line = e.Data;
            var row = new ConsoleEntry()
            {
                Contents = line
            };

            // Lines handled by ProcessOutput are not added to the console or log again.
            if (ProcessOutput(line))
                return;

            // The line is considered empty
            if (string.IsNullOrWhiteSpace(line))
                return;

            AddConsoleEntry(row);
            module.log.ConsoleOutput(line);
        }

        /// <summary>
        /// Handles the Exited event of the ApplicationProcess control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            Process process = sender as Process;

            if (process == null)
                return;
            // Any state other than Stopping or Restarting means the process ended on its own.
            bool unexpectedStop = this.State != ApplicationState.Stopping && this.State != ApplicationState.Restarting;
            bool restart = this.State == ApplicationState.Restarting;

            // State must be read into the two flags before this reset, or every exit would look
            // like a normal stop and a restart would be lost.
            this.State = ApplicationState.Stopped;

            if (unexpectedStop)
            {
                this.module.log.Warning($"The application stopped unexpectedly. Exit code {process.ExitCode}");
                this.UnexpectedStop.InvokeSafe(this, new ServerStoppedEventArgs(DateTime.UtcNow));
            }
            else
            {
                this.module.log.Info("The server stopped successfully");
                this.NormalStop.InvokeSafe(this, new ServerStoppedEventArgs(DateTime.UtcNow));
            }
            Users.Clear();

            // Start runs here on the thread raising Exited, after Users has been cleared for the
            // new session.
            if (restart)
                Start();
        }

        #region Task Methods
        [ScheduleableTask("")]
        public ActionResult Start()
        {
            // Start installs first if the executable is missing. From Stopped the install runs in
            // the background and its task is returned in place of the start; otherwise Update only
            // stops the server, and the second check below fails the start.
            if (!IsGameServerInstalled())
            {
                try
                {
                    bool installs = State == ApplicationState.Stopped;
                    RunningTask update = Update();
                    if (installs)
                        return update;
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.Failure;
                }
            }

            State = ApplicationState.PreStart;

            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Failed;
                module.log.Warning("The Forest Server is not installed!");
                return ActionResult.Failure;
            }

            SetupProcess();
            // Ready is set as soon as the process starts, not when the server reports it is up.
            ApplicationProcess.Start();
            State = ApplicationState.Ready;
            return ActionResult.Success;
        }

        /// <summary>
        /// Stops the game server
        /// </summary>
        [ScheduleableTask("")]
        public void Stop()
        {
            // With no running process there is no exit to wait for, so the state goes straight to
            // Stopped.
            State = ProcessRunning ? ApplicationState.Stopping : ApplicationState.Stopped;
            ApplicationProcess?.Kill();
        }

        /// <summary>
        /// Terminates the server process
        /// </summary>
        public void Kill()
        {
            // Kill does nothing once Stopped, so it is not reported as a second stop.
            if (State != ApplicationState.Stopped)
            {
                State = ApplicationState.Stopping;
                ApplicationProcess?.Kill();
            }
        }

        /// <summary>
        /// Restarts the game server
        /// </summary>
        public void Restart()
        {
            State = ApplicationState.Restarting;
            ApplicationProcess?.Kill();
        }

        /// <summary>
        /// Updates the game
        /// </summary>
        /// <returns></returns>
        [ScheduleableTask("")]
        public RunningTask Update()
        {
            // While the server runs, Update only stops it and reports success; the install must be
            // started again once the state is Stopped.
            if (State != ApplicationState.Stopped)
            {
                Stop();
                return RunningTask.Success;
            }

            State = ApplicationState.Installing;
            return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
        }

        private void InstallOxide()
        {

        }

        public void WriteLine(string message)
        {
            ProcessOutput("AMP: This application does not have a writable console.");
        }

        /// <summary>
        /// Sleeping is not supported by this server.
        /// </summary>
        /// <returns></returns>
        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
