/*
 * Runs a game server executable as a managed application. The module loads its settings, and Init
 * builds the wrapper. Start patches the executable with the configured IPv4 address and player
 * limit, then launches it with redirected streams. Lines from stdout and stderr go into a bounded
 * backscroll, the log and regex message handlers, which mark the server ready and record joining
 * players. Stopping sends "q" to standard input, and the exit handler uses the state set
 * beforehand to tell a requested stop or restart from a crash, relaunching after either a crash or
 * a restart request.
 */
using System;
using ModuleShared;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using System.Security;

namespace CubeWorldModule {

	/// <summary>
	/// Settings loaded by ModuleMain; the CubeWorld section supplies the path, binary name, bind
	/// address and player limit read at each launch.
	/// </summary>
	public class CWConfig : SettingStore {

		public CubeWorldSettings CubeWorld = new CubeWorldSettings();

		public class CubeWorldSettings : SettingSectionStore {
			public string ServerBinary = "Server.exe";

			/// <summary>
			/// Used as the server's working directory and combined with ServerBinary to form the
			/// executable path; also read and written through BaseDirectory.
			/// </summary>
			public string Path = "./CubeWorld/";
			/// <summary>
			/// Must parse as an IPv4 address, or ModifyServer throws and the launch fails.
			/// </summary>
			public string IPAddress = "0.0.0.0";
			public int MaxPlayers = 4;
		}

	}

	public class CubeWorldApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList {
		private readonly ModuleMain module;

		public List<SimpleUser> Users {get;private set;}

		public int MaxUsers => 4;

		[ScheduleableEvent("A user joins the server")]
		public event EventHandler<UserEventArgs> UserJoins;

		[ScheduleableEvent("A user leaves the server")]
		public event EventHandler<UserEventArgs> UserLeaves;

		/// <summary>
		/// Once a 41st line is added the oldest is removed, so at most 40 entries remain.
		/// </summary>
		private const int consoleBackscrollLength = 40;
		private readonly List<ConsoleEntry> consoleLines = new List<ConsoleEntry>();

		/// <summary>
		/// Copies matching entries under the lock, so callers can enumerate while reader threads
		/// keep appending; only entries strictly newer than since are returned.
		/// </summary>
		public new IEnumerable<ConsoleEntry> GetConsoleEntriesSince(DateTime since) {
			lock(consoleLines)
				return consoleLines.Where(c => c.Timestamp > since).ToList();
		}

		public CubeWorldApp(ModuleMain module) :base(null) {
			this.module = module;
			Users = new List<SimpleUser>();
		}

		public string ApplicationName => "Cube World";

		public string ModuleName => "CWMyAdmin";


		public static void ModifyServer(string ServerExecutable, string ip, int maxPlayers) {
			IPAddress address;
			if(!IPAddress.TryParse(ip, out address))
				throw new ArgumentException(ip + " is not a valid IP address.");
			if (address.AddressFamily != AddressFamily.InterNetwork)
				throw new ArgumentException("Address must be an IPv4 address. IPv6 cannot be used.");
			using (FileStream file = new FileStream(ServerExecutable, FileMode.Open, FileAccess.ReadWrite)) {
				file.Seek(162866, SeekOrigin.Begin);
				byte[] output = address.GetAddressBytes();
				file.Write(output, 0, 4);
				file.Seek(173168, SeekOrigin.Begin);
				output = BitConverter.GetBytes(maxPlayers);
				file.Write(output, 0, 4);
			}
		}

		/// <summary>
		/// A fresh process object is built and the binary re-patched on every launch, so settings
		/// changes take effect at the next start. On non-Windows systems the binary name is passed
		/// as an argument and resolves against WorkingDirectory.
		/// </summary>
		private void SetupProcess() {
			// The previous run's process has ended; it is released before the next one is made.
			ApplicationProcess?.Dispose();
			ApplicationProcess = new AMPProcess();
			string ServerExecutable = Path.Combine(module.settings.CubeWorld.Path, module.settings.CubeWorld.ServerBinary);
			ModifyServer(ServerExecutable, module.settings.CubeWorld.IPAddress, module.settings.CubeWorld.MaxPlayers);
			ApplicationProcess.StartInfo = new ProcessStartInfo {
				RedirectStandardOutput = true,
				RedirectStandardInput = true,
				RedirectStandardError = true,
				ErrorDialog = false,
				UseShellExecute = false,
				CreateNoWindow = false,

				StandardErrorEncoding = System.Text.Encoding.UTF8,
				StandardOutputEncoding = System.Text.Encoding.UTF8,
				WorkingDirectory = module.settings.CubeWorld.Path,
				FileName = module.os == SupportedOS.Windows ? ServerExecutable : "wine",
				Arguments = module.os == SupportedOS.Windows ? "" : module.settings.CubeWorld.ServerBinary
			};
			// Needed for Exited to fire. Both streams share one handler, so stderr lines land in
			// the same backscroll.
			ApplicationProcess.EnableRaisingEvents = true;
			ApplicationProcess.Exited += ApplicationProcess_Exited;
			ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
			ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
		}

		/// <summary>
		/// Runs on the process reader threads. Empty lines, and the null that marks end of stream,
		/// are dropped before ProcessOutput dispatches to the MessageHandler methods.
		/// </summary>
		private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e) {
			if(string.IsNullOrEmpty(e.Data))
				return;
			ConsoleEntry line = new ConsoleEntry {
				Contents = e.Data,
				Source = "Console",
				Type = "Console",
				Timestamp = DateTime.UtcNow
			};
			lock(consoleLines) {
				consoleLines.Add(line);
				if(consoleLines.Count > consoleBackscrollLength)
					consoleLines.RemoveAt(0);
			}
			module.log.ConsoleOutput(e.Data);
			ProcessOutput(e.Data);
		}

		[MessageHandler(@"^Server started\. Enter Q to quit\.$", 0, RegexOptions.Compiled)]
		internal void ServerStarted(Match match) {
			State = ApplicationState.Ready;
		}

		/// <summary>
		/// The lazy group captures everything before " joined.", so "Player1 joined." yields
		/// "Player1".
		/// </summary>
		[MessageHandler(@"^(.+?) joined\.$", 0, RegexOptions.Compiled)]
		internal void PlayerJoined(Match match) {
			string playerName = match.Groups[1].Value;
			SimpleUser player = new SimpleUser {
				Name = playerName,
				JoinTime = DateTime.UtcNow
			};
			Users.Add(player);
			UserJoins.InvokeSafe(this, new UserEventArgs(player));
		}

		private void ApplicationProcess_Exited(object sender, EventArgs e) {
			Process process = sender as Process;
			if(process == null)
				return;
			// Any exit while the state is Starting or Ready, for example, counts as a crash and
			// triggers a restart.
			bool crashed =
				State != ApplicationState.Stopping &&
				State != ApplicationState.NoApplication &&
				State != ApplicationState.Restarting;
			bool restart = crashed || State == ApplicationState.Restarting;

			// Resetting State before calling Start lets Start's NoApplication check pass.
			State = ApplicationState.NoApplication;
			Users.Clear();

			if(crashed)
				module.log.Warning($"The application stopped unexpectedly. Exit code {process.ExitCode}");
			if(restart)
				Start();
		}

		[ScheduleableTask("")]
		public ActionResult Start() {
			// In any other state this does nothing but still reports Success.
			if(State == ApplicationState.NoApplication) {
				SetupProcess();
				ApplicationProcess.Start();
				// Asynchronous reads can only begin after the process has started.
				ApplicationProcess.BeginOutputReadLine();
				ApplicationProcess.BeginErrorReadLine();
				State = ApplicationState.Starting;
			}
			return ActionResult.Success;
		}

		public void StopApplication(bool andRestart = false) {
			if(State == ApplicationState.NoApplication)
				return;
			// State is set before "q" is sent so that the exit handler sees Stopping or Restarting
			// rather than a crash.
			State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
			ApplicationProcess.StandardInput.WriteLine("q");
		}

		[ScheduleableTask("")]
		public void Stop() {
			StopApplication(false);
		}

		public void Restart() {
			StopApplication(true);
		}

		public void Kill() {
			if(State == ApplicationState.NoApplication)
				return;
			// State is left unchanged, so unless a stop was already requested, the exit handler
			// treats the kill as a crash and restarts.
			ApplicationProcess.Kill();
		}

		public ActionResult Sleep() {
			throw new NotSupportedException();
		}

		public void WriteLine(string message) {
			if(State == ApplicationState.NoApplication || State == ApplicationState.InstallingUpdate)
				return;
			else {
				// Raw UTF-8 bytes go to the base stream, then the writer adds the newline.
				var bytes = System.Text.Encoding.UTF8.GetBytes(message);
				ApplicationProcess.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
				ApplicationProcess.StandardInput.WriteLine();
			}
		}

		public override SupportedOS SupportedOperatingSystems => SupportedOS.Windows;

		public RunningTask Update() {
			return RunningTask.FailureReason("This feature has not yet been implemented");
		}

		public override bool CanUpdateApplication => false;

		public string BaseDirectory {
			get { return module.settings.CubeWorld.Path; }
			set { module.settings.CubeWorld.Path = value; }
		}
	}


	public class ModuleMain : AppModule {
		public ILogger log;
		public CWConfig settings;
		public IConfigSerializer config;
		public SupportedOS os;

		public override IEnumerable<SettingStore> SettingStores => Enumerable.Empty<SettingStore>();
		public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager) {
			this.log = log;
			this.config = config;
			this.os = currentPlatform;
			// Loaded once; the wrapper reads these settings through this field at each launch.
			this.settings = config.Load<CWConfig>("", true);
		}

		public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods) {
			Application = new CubeWorldApp(this);
			APIMethods = new WebMethods();
		}

		public override bool HasFrontendContent { get; }
	}

	public class WebMethods : WebMethodsBase {
		public WebMethods() {
		}
	}
}
