/*
 * Turns the process arguments into one call on a LocalInstanceManager: Run picks the ConsoleTask
 * method whose name, ShortHand or Alias matches the first argument, fills its parameters from the
 * remaining arguments in order, prompting through Ask for any that are missing, and maps what the
 * method returns to an exit code. Methods marked AdvancedTask are refused and left out of the help
 * list unless AMP_USERLEVEL is above Basic. Exit codes are 0 for success, 1 for a failed action or
 * an ArgumentException, and 2 for a usage error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using InstanceManagerPlugin;
using ModuleShared;
using Newtonsoft.Json;

namespace InstanceManagerCLI
{
	/// <summary>
	/// The instance manager's command line: its commands are its [ConsoleTask] methods, found by
	/// name, ShortHand or Alias, and each runs one job of the local instance manager.
	/// </summary>
	internal class Core
	{
		/// <summary>
		/// The level is parsed case-insensitively, so advanced and ADVANCED both work;
		/// Enum.TryParse also takes numbers, so 1 means Advanced, and an unset or unparsable value
		/// falls back to Basic.
		/// </summary>
		private enum UserLevel { Basic, Advanced, Expert }

		/// <summary>The audit trail of the command line is its console.</summary>
		private class ConsoleAuditLog(ILogger log) : IAuditLog
		{
			public void AddAuditLogEntry(Enum eventType, string message) => log.Info($"[{eventType}] {message}");
			public void AddAuditLogEntry(string category, string user, Enum eventType, string message) => log.Info($"[{category}/{eventType}] {user}: {message}");
			/// <summary>
			/// The command line keeps no history, so reading back entries always yields an empty
			/// list.
			/// </summary>
			public IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? before, int count) => [];
		}

		private readonly ILogger log = Utilities.DefaultLogger;
		private readonly LocalInstanceManager manager;
		/// <summary>Advanced tasks are for the Advanced and Expert levels (AMP_USERLEVEL).</summary>
		private readonly UserLevel level = Enum.TryParse(Environment.GetEnvironmentVariable("AMP_USERLEVEL"), true, out UserLevel l) ? l : UserLevel.Basic;

		public Core()
		{
			string manifest = Environment.GetEnvironmentVariable("AMP_VERSION_MANIFEST_URL");
			// Unset or empty leaves the existing manifest address as it is.
			if (!string.IsNullOrEmpty(manifest)) VersionManifest.ManifestURL = manifest;
			manager = new LocalInstanceManager(log, new ConsoleAuditLog(log), new SylaLor.PlatformInfo(), new ConsoleTaskManager(), new SylaLor.FeatureManager(), null, null)
			{
				PrintDownloadProgressToConsole = true
			};
		}

		/// <summary>
		/// Reflection runs again on every use, since this is a lazy query behind a property. It
		/// includes private methods, which is why the task methods below can all be private.
		/// GetMethods guarantees no order, so neither the help listing nor the first match among
		/// clashing names has a fixed order.
		/// </summary>
		private IEnumerable<(MethodInfo Method, ConsoleTaskAttribute Task)> Tasks =>
			GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Select(m => (m, m.GetCustomAttribute<ConsoleTaskAttribute>())).Where(t => t.Item2 != null);

		/// <summary>
		/// Compares against the method name, ShortHand and Alias ignoring case, and skips null or
		/// empty ones, so a task with no alias is never matched by an empty argument. For example
		/// start, Start and StartInstance all select StartInstance.
		/// </summary>
		private static bool Matches(string name, MethodInfo method, ConsoleTaskAttribute task) =>
			new[] { method.Name, task.ShortHand, task.Alias }.Any(n => !string.IsNullOrEmpty(n) && n.Equals(name, StringComparison.OrdinalIgnoreCase));

		public async Task<int> Run()
		{
			// The first element of GetCommandLineArgs is the program itself, so it is dropped.
			string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
			if (args.Length == 0 || args[0] is "help" or "--help" or "-h")
				return ShowHelp(args.ElementAtOrDefault(1));
			var (method, task) = Tasks.FirstOrDefault(t => Matches(args[0], t.Method, t.Task));
			if (method == null)
			{
				Console.Error.WriteLine($"Unknown command: {args[0]}. Run ampinstmgr with no command to list the commands.");
				return 2;
			}
			// Checked before any prompting, so a Basic user is not asked for arguments of a
			// command that will then be refused.
			if (method.GetCustomAttribute<AdvancedTaskAttribute>() != null && level == UserLevel.Basic)
			{
				Console.Error.WriteLine($"{method.Name} is for advanced users (set AMP_USERLEVEL=Advanced).");
				return 2;
			}
			ParameterInfo[] parameters = method.GetParameters();
			object[] values = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				// Arguments map to parameters by position; args[0] is the command, hence i + 1.
				// Extra arguments beyond the parameter count are ignored. With ampinstmgr start
				// and no name, Ask prompts for Instance name.
				string text = i + 1 < args.Length ? args[i + 1] : Ask(parameters[i]);
				// A default applies only when no value came from either the command line or the
				// prompt.
				if (text == null && parameters[i].HasDefaultValue)
				{
					values[i] = parameters[i].DefaultValue;
					continue;
				}
				// A missing answer with no default, or text CoerceInto can't turn into the
				// parameter type, leaves null and ends the run with exit code 2.
				values[i] = text?.CoerceInto(parameters[i].ParameterType);
				if (values[i] == null)
				{
					Console.Error.WriteLine($"'{text}' is not a valid {parameters[i].Name}.");
					return 2;
				}
			}
			object result;
			try
			{
				// Invoke wraps exceptions thrown synchronously in a TargetInvocationException,
				// while awaiting a task rethrows the original exception; the filter below
				// therefore checks both ex and its InnerException. Exceptions of other kinds leave
				// Run unhandled.
				result = method.Invoke(this, values);
				if (result is Task pending)
				{
					await pending;
					// The result type of a returned Task is only known at run time, so Result is
					// read by reflection; a non-generic task gives null.
					result = pending.GetType().IsGenericType ? pending.GetType().GetProperty("Result")!.GetValue(pending) : null;
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex.InnerException is ArgumentException)
			{
				Console.Error.WriteLine((ex.InnerException ?? ex).Message);
				return 1;
			}
			// A value of any other type, or none at all, counts as success.
			return result switch
			{
				ActionResult action => Report(action),
				bool done => done ? 0 : 1,
				int code => code,
				_ => 0
			};
		}

		/// <summary>Asks for a missing argument with its prompt (twice, where it must be confirmed); null with no answer.</summary>
		private static string Ask(ParameterInfo parameter)
		{
			string prompt = parameter.GetCustomAttribute<PromptTextAttribute>()?.Text ?? parameter.Name;
			// Shows the default in brackets, which an empty answer then selects back in Run.
			if (parameter.HasDefaultValue) prompt += $" [{parameter.DefaultValue}]";
			Console.Write(prompt + ": ");
			string answer = Console.ReadLine();
			if (string.IsNullOrEmpty(answer)) return null;
			// The second read is compared exactly, case included; a mismatch returns null, so Run
			// reports the value as invalid unless the parameter has a default. Values given on the
			// command line skip this confirmation.
			if (parameter.GetCustomAttribute<ConfirmValueAttribute>() != null)
			{
				Console.Write($"{prompt} (again): ");
				if (Console.ReadLine() != answer)
				{
					Console.Error.WriteLine("The two values did not match.");
					return null;
				}
			}
			return answer;
		}

		private static int Report(ActionResult result)
		{
			// Falls back to a plain Failed. when the result carries no reason.
			if (!result.Status) Console.Error.WriteLine(result.Reason ?? "Failed.");
			return result.Status ? 0 : 1;
		}

		private int ShowHelp(string command)
		{
			// A named command is described even when it is hidden or advanced; only the full
			// listing filters.
			if (command != null)
			{
				var (method, task) = Tasks.FirstOrDefault(t => Matches(command, t.Method, t.Task));
				if (method == null)
				{
					Console.Error.WriteLine($"Unknown command: {command}");
					return 2;
				}
				// Prints the method name followed by each parameter in angle brackets, in the
				// order Run expects them.
				Console.WriteLine($"{method.Name} {string.Join(" ", method.GetParameters().Select(p => $"<{p.Name}>"))}\n  {task.Description}\n  {task.HelpText}");
				return 0;
			}
			Console.WriteLine("ampinstmgr <command> [arguments]; ampinstmgr help <command> describes one.\n");
			// The listing pads the method name to 22 characters and the shorthand in parentheses
			// to 14, so the descriptions line up in a column.
			foreach (var (method, task) in Tasks.Where(t => t.Method.GetCustomAttribute<HiddenTaskAttribute>() == null
				&& (t.Method.GetCustomAttribute<AdvancedTaskAttribute>() == null || level != UserLevel.Basic)))
				Console.WriteLine($"  {method.Name,-22}{(string.IsNullOrEmpty(task.ShortHand) ? "" : $"({task.ShortHand})"),-14}{task.Description}");
			return 0;
		}

		/// <summary>
		/// Only local instances are searched, ignoring case. The ArgumentException for an unknown
		/// name reaches Run's filter and becomes exit code 1 with this message.
		/// </summary>
		private LocalAMPInstance Find(string name) =>
			manager.Instances.OfType<LocalAMPInstance>().FirstOrDefault(i => i.InstanceName.Equals(name, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"There is no instance named {name}.");

		[ConsoleTask("Prints the version and build of the tools", "", "version", "-v")]
		private void ShowVersion() => Console.WriteLine($"ampinstmgr {Assembly.GetExecutingAssembly().GetName().Version}\nbuild {SylaLor.Build.BuildNumber}");

		/// <summary>
		/// Hidden from the listing but still runnable by name, tasklist or ExportTaskList.
		/// </summary>
		[ConsoleTask("Lists every task as JSON", "For tools that drive the command line.", "tasklist")]
		[HiddenTask]
		private void ExportTaskList() => Console.WriteLine(JsonConvert.SerializeObject(Tasks.Select(t => new
		{
			t.Method.Name, t.Task.Description, t.Task.HelpText, t.Task.ShortHand, t.Task.Alias,
			Advanced = t.Method.GetCustomAttribute<AdvancedTaskAttribute>() != null,
			Parameters = t.Method.GetParameters().Select(p => p.Name)
		}), Formatting.Indented));

		[ConsoleTask("Creates a new instance", "Downloads the server release, configures it with the module, port and first user, and starts it.", "create", "new")]
		private Task<ActionResult> CreateInstance([PromptText("Module (for example CubeWorldModule)")] string Module,
			[PromptText("Instance name (letters, digits, - and _)")] string InstanceName,
			[PromptText("IP address to bind the web server to")] string IPBinding,
			[PromptText("Port for the web server")] int Port,
			[PromptText("Licence key")] string LicenceKey,
			[PromptText("First user's name")] string Username,
			[PromptText("First user's password"), ConfirmValue] string Password)
		{
			// The friendly name is the instance name, and the first user's password travels in
			// DeploymentArgs under Core.Login.Password.
			var instance = new LocalAMPInstance
			{
				InstanceName = InstanceName, FriendlyName = InstanceName, Module = Module, IP = IPBinding, Port = Port,
				ProvisionLicence = LicenceKey, ProvisionUsername = Username, DeploymentArgs = new() { ["Core.Login.Password"] = Password }
			};
			return manager.CreateInstance(instance);
		}

		[ConsoleTask("Lists the instances with their state and ports", "", "list", "status")]
		private void ShowInstancesList()
		{
			foreach (var instance in manager.Instances)
			{
				// Suspended wins over Running, so a suspended instance is reported as Suspended
				// whatever its running state.
				string state = instance.Suspended ? "Suspended" : instance.Running ? "Running" : "Stopped";
				Console.WriteLine($"{instance.InstanceName} ({instance.FriendlyName}) - {instance.Module} - {state} - v{instance.AMPVersion} build {instance.AMPBuild}");
				Console.WriteLine($"  {instance.IP}:{instance.Port}, {instance.Path}");
				foreach (PortUsage port in instance.GetPortUsage())
					Console.WriteLine($"  {port.Description}: {port}");
			}
			// Enumerates the instances a second time, so an empty manager prints only this line.
			if (!manager.Instances.Any()) Console.WriteLine("There are no instances.");
		}

		[ConsoleTask("Starts an instance", "", "start")]
		private Task<ActionResult> StartInstance([PromptText("Instance name")] string InstanceName) => manager.StartInstance(Find(InstanceName).InstanceID);

		/// <summary>
		/// Returns a bool, which Run turns into exit code 0 or 1.
		/// </summary>
		[ConsoleTask("Stops an instance", "", "stop")]
		private Task<bool> StopInstance([PromptText("Instance name")] string InstanceName) => manager.StopInstance(Find(InstanceName).InstanceID);

		[ConsoleTask("Restarts an instance", "", "restart")]
		private async Task<ActionResult> RestartInstance([PromptText("Instance name")] string InstanceName)
		{
			LocalAMPInstance instance = Find(InstanceName);
			// A stopped instance skips the stop and is simply started; a failed stop ends the
			// restart without trying to start.
			if (instance.Running && !await manager.StopInstance(instance.InstanceID))
				return ActionResult.FailureReason($"{InstanceName} could not be stopped.");
			return await manager.StartInstance(instance.InstanceID);
		}

		[ConsoleTask("Upgrades an instance to the newest release of its stream", "The instance is stopped meanwhile and started again if it was running.", "upgrade")]
		private Task<ActionResult> UpgradeInstance([PromptText("Instance name")] string InstanceName) => manager.UpgradeInstance(Find(InstanceName).InstanceID, true);

		/// <summary>
		/// ConfirmValue makes a prompted name be typed twice before anything is removed.
		/// </summary>
		[ConsoleTask("Removes an instance and its files", "", "remove", "delete")]
		private Task<bool> RemoveInstance([PromptText("Instance name"), ConfirmValue] string InstanceName) => manager.RemoveInstance(Find(InstanceName).InstanceID);

		/// <summary>
		/// Exactly one port mapping is changed per call, and mustStop is passed as true.
		/// </summary>
		[ConsoleTask("Changes an instance's web port, or one of its application's port settings", "Node is the port's setting, for example Core.Webserver.Port.", "ports")]
		private Task<ActionResult> EditPorts([PromptText("Instance name")] string InstanceName, [PromptText("Port setting")] string Node, [PromptText("New port")] int Port) =>
			manager.UpdateInstancePortMappings(Find(InstanceName).InstanceID, new() { [Node] = Port }, mustStop: true);

		/// <summary>
		/// Returns a plain Task, so the exit code is 0 whenever no exception escapes.
		/// </summary>
		[ConsoleTask("Suspends an instance: it is stopped and can't be started until resumed", "", "suspend")]
		private async Task SuspendInstance([PromptText("Instance name")] string InstanceName) => await manager.SetSuspendInstance(Find(InstanceName).InstanceID, true);

		[ConsoleTask("Resumes a suspended instance", "", "resume")]
		private async Task ResumeInstance([PromptText("Instance name")] string InstanceName) => await manager.SetSuspendInstance(Find(InstanceName).InstanceID, false);

		[ConsoleTask("Creates a copy of an instance", "The copy gets its own name, port, licence key and first user.", "clone")]
		private Task<ActionResult> CloneInstance([PromptText("Instance name")] string InstanceName, [PromptText("New instance name")] string NewName,
			[PromptText("Licence key")] string LicenceKey, [PromptText("First user's name")] string Username, [PromptText("First user's password"), ConfirmValue] string Password) =>
			manager.CloneInstance(Find(InstanceName), NewName, LicenceKey, Username, Password);

		/// <summary>
		/// Protocol text is turned into a PortProtocol by CoerceInto in Run, so a value it can't
		/// convert ends with exit code 2 before the manager is called.
		/// </summary>
		[ConsoleTask("Opens a custom port for an instance", "", "openport")]
		[AdvancedTask]
		private Task<ActionResult> AddFirewallRule([PromptText("Instance name")] string InstanceName, [PromptText("Port")] int Port, [PromptText("Protocol (TCP, UDP or Both)")] PortProtocol Protocol, [PromptText("Description")] string Description) =>
			manager.ModifyCustomFirewallRule(Find(InstanceName).InstanceID, Port, 1, Protocol, Description, true);

		/// <summary>
		/// Closing passes an empty description and false where opening passes true.
		/// </summary>
		[ConsoleTask("Closes a custom port of an instance", "", "closeport")]
		[AdvancedTask]
		private Task<ActionResult> RemoveFirewallRule([PromptText("Instance name")] string InstanceName, [PromptText("Port")] int Port, [PromptText("Protocol (TCP, UDP or Both)")] PortProtocol Protocol) =>
			manager.ModifyCustomFirewallRule(Find(InstanceName).InstanceID, Port, 1, Protocol, "", false);

		/// <summary>
		/// Exactly one setting node is applied per call.
		/// </summary>
		[ConsoleTask("Sets one setting of an instance through its configuration run", "Node is the setting, for example Core.AMP.FriendlyName.", "reconfigure")]
		[AdvancedTask]
		private Task<ActionResult> Reconfigure([PromptText("Instance name")] string InstanceName, [PromptText("Setting")] string Node, [PromptText("Value")] string Value) =>
			manager.ApplyInstanceConfiguration(Find(InstanceName).InstanceID, new() { [Node] = Value });

		/// <summary>
		/// Not marked advanced, so every user level can list them.
		/// </summary>
		[ConsoleTask("Lists the provisioning settings of a module", "", "provisionargs")]
		private void ShowProvisionArguments([PromptText("Module")] string Module)
		{
			foreach (ProvisionSettingInfo setting in manager.GetProvisionArguments(Module))
				Console.WriteLine($"{setting.Node} ({setting.Type}): {setting.Name}, default {setting.DefaultValue}");
		}

		[ConsoleTask("Lists the addresses an instance and its application are reached on", "", "endpoints")]
		private async Task ShowEndpoints([PromptText("Instance name")] string InstanceName)
		{
			foreach (EndpointInfo endpoint in await manager.GetApplicationEndpoints(Find(InstanceName).InstanceID))
				Console.WriteLine($"{endpoint.DisplayName}: {endpoint.Endpoint} {endpoint.Uri}");
		}
	}
}
