using BCrypt.Net;
using SylaLor.Authentication;
using Microsoft.AspNetCore.Http;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity;
using Unity.Resolution;
using static SylaLor.WebServer.WebMethods;

namespace SylaLor.WebServer
{
	/// <summary>
	/// The base implementation of basic methods included with the application server, available through the JSON API
	/// </summary>
	[Description("Core functionality built into AMP itself")]
	[DisplayName("AMPCore")]
	public partial class WebMethods : WebMethodsBase
	{
		private readonly object _methodSyncLock = new object();
		private readonly IUnityContainer container;
		private readonly Scheduler schedule;
		private IAuthenticationProvider auth;
		private readonly IRunningTasksManager tasks;
		private readonly IModuleLoader moduleLoader;
		private Dictionary<string, SettingCacheEntry> SettingEntryCache = null!;
		private Dictionary<string, string> SettingCategoryNodeFriendlyNames = null!;
		private Dictionary<string, string> SettingStoreFriendlyNames = null!;
		private readonly Config config;
		private readonly PluginMessagePusher messagePusher;
		private readonly ILogger log;
		private readonly IAuditLog audit;
		private readonly UpdateHandler updates;
		private readonly Detection systemInfo;
		private readonly IAMPInstanceInfo instanceInfo;
		private readonly IPlatformInfo platformInfo;
		private readonly LicenceManager licence;
		private PermissionsTreeNode CachedSpec = null!;

		/// <summary>
		/// Builds the permission tree once and caches it; later calls return the cached tree unless
		/// forceRefresh is set. The whole build runs under the lock so two callers cannot build or
		/// swap the cache at the same time.
		/// </summary>
		private PermissionsTreeNode UpdatePermissionsSpec(bool forceRefresh = false)
		{
			lock (_methodSyncLock)
			{
				if (forceRefresh) CachedSpec = null;
				if (CachedSpec is not null) return CachedSpec;
				PermissionsTreeNode root = new PermissionsTreeNode();

				// The setting cache is filled on demand; the friendly-name dictionaries used below
				// are expected to be filled by the same build.
				if (SettingEntryCache == null)
				{
					BuildSettingSpec();
				}

				// Read-only settings get no permission node, since users cannot change them.
				IEnumerable<string> settingnames = SettingEntryCache.Where(c => !c.Value.SettingInfo.ReadOnly).Select(n => n.Key);

				//our settings
				foreach (string param in settingnames)
				{
					IPermissionsTreeNode thisnode = root;
					SettingCacheEntry temp;
					WebSettingAttribute property = SettingEntryCache.TryGetValue(param, out temp) ? temp.SettingInfo : null;
					// Every path is rooted at "Settings", so element 0 is always "Settings" and
					// element 1 is the setting store. Example: "Store.Category.Name" becomes
					// Settings, Store, Category, Name.
					string[] nodepath = ("Settings." + param).Split('.');

					foreach (string nodename in nodepath)
					{
						if (!thisnode.ContainsNode(nodename))
							thisnode[nodename] = new PermissionsTreeNode { Name = nodename, DisplayName = nodename, Parent = thisnode };

						thisnode = thisnode[nodename];

						// This test compares names, not position, so an inner segment whose name
						// equals the last segment is also given the leaf's display name.
						if (nodename == nodepath[nodepath.Length - 1])
						{
							string setting = property != null ? property.Name : nodename;
							thisnode.DisplayName = setting;
						}
						else
						{
							// Store friendly names apply only at the second level; any other inner
							// node falls back to category friendly names.
							if (nodename == nodepath[1] && SettingStoreFriendlyNames.TryGetValue(nodename, out string storeName))
							{
								thisnode.DisplayName = storeName;
							}
							else if (SettingCategoryNodeFriendlyNames.TryGetValue(nodename, out string categoryName))
							{
								thisnode.DisplayName = categoryName;
							}
						}
					}
				}

				// Children[0] is the "Settings" node added first above. With no writable settings,
				// root has no children and this line throws.
				root.Children[0].Description = "Which Settings users in this role have permission to change the value of";

				//now, plugin additions
				LocalWebServer localserver = container.Resolve<LocalWebServer>();
				IEnumerable<PermissionsTreeNode> nodes = localserver.PermissionNodes;
				// Plugin nodes are reparented to this root, which changes the shared node objects
				// themselves, not copies.
				nodes.ForEach(n => n.Parent = root);
				// Nodes with no children are left out so empty sections do not appear in the tree.
				root.Children.AddRange(nodes.Where(n => n.Children.Any()));

				foreach (IPermissionNodesProvider provider in localserver.PermissionProviders)
				{
					provider.PermissionNodes.ForEach(n => n.Parent = root);
					root.Children.AddRange(provider.PermissionNodes.Where(n => n.Children.Any()));
				}

				CachedSpec = root;
				// Clients are told to refetch only on an explicit refresh; the first build has
				// nothing to invalidate.
				if (forceRefresh)
					messagePusher.Push("PermissionsNodeCacheInvalidated", 1, null, null);

				return CachedSpec;
			}
		}
		/// <summary>
		/// Returns a complete plugged specification of the permissions system.
		/// </summary>
		/// <returns></returns>
		[JSONMethodAttribute]
		public IList<IPermissionsTreeNode> GetPermissionsSpec() => UpdatePermissionsSpec().Children;

		#region User Management Methods

		/// <summary>
		/// Creates a new application user
		/// </summary>
		/// <param name="Username"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.CreateNewUser)]
		public async Task<ActionResult<Guid>> CreateUser([NotNullOrEmpty] string Username, bool IsOIDCUser = false, string OIDCSub = "")
		{
			log.Activity($"Creating new user {Username}");
			// The account starts with a random password, a GUID in "N" form (32 hex digits), which
			// is not returned, so it cannot be used until a password is set or OIDC is linked.
			ActionResult<Guid> result = await auth.CreateUser(Username, Guid.NewGuid().ToString("N"));

			// If user creation failed, no OIDC conversion is tried, and the result returned is
			// that of creation alone; a failed conversion does not change it.
			if (result.Status && IsOIDCUser == true)
			{
				await auth.ConvertUserToOIDC(Username, OIDCSub);
			}

			return result;
		}

		/// <summary>
		/// Deletes a user from local storage. There's no preventing the last admin account from being deleted, so make sure you're not in a situation where you don't have any active access to the panel.
		/// </summary>
		/// <param name="Username"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.DeleteUser)]
		public Task<ActionResult> DeleteUser([NotNullOrEmpty] string Username)
		{
			// This compare ignores case, while the self-edit checks in the other methods are
			// case-sensitive.
			if (AmpSession.Current.Username.Equals(Username, StringComparison.OrdinalIgnoreCase))
			{
				return Task.FromResult(ActionResult.FailureReason("You cannot delete the user you are logged in as."));
			}

			log.Activity($"Deleting user {Username}");
			return auth.DeleteUser(Username);
		}

		/// <summary>
		/// This allows the update of a users EmailAddress, and/or flags. If you don't need to update any of these settings, send null, but keep the order consistent. To enable a property set it to true, to disable it, set it to false, to use the default setting, set it to null
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="EmailAddress"></param>
		/// <param name="Disabled"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateUserInfo)]
		public Task<ActionResult> UpdateUserInfo([NotNullOrEmpty]string Username, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword, string EmailAddress = "")
		{
			// Self-edits are refused here and must go through the account page methods, which
			// always act on the session's own username.
			if (Username == AmpSession.Current.Username)
			{
				return Task.FromResult(ActionResult.FailureReason("You cannot edit the user you are logged in as. Edit your users details from the account page (top left)."));
			}

			log.Activity($"Modifying user {Username}");
			return auth.UpdateUser(Username, EmailAddress, Disabled, PasswordExpires, CannotChangePassword, MustChangePassword);
		}

		/// <summary>
		/// This allows the update of a users OIDCSub, and this will set the login to OIDC for the user.
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="OIDCSub"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateUserInfo)]
		public Task<ActionResult> UpdateOIDCSub([NotNullOrEmpty]string Username, string OIDCSub = "")
		{
			if (Username == AmpSession.Current.Username)
			{
				return Task.FromResult(ActionResult.FailureReason("You cannot modify the user you are logged in as."));
			}

			log.Activity($"Updating OIDC subject for user {Username}");
			return auth.UpdateOIDCSub(Username, OIDCSub);
		}

		[JSONMethodAttribute]
		public Task<ActionResult<string>> GetWebauthnChallenge() => auth.GetWebauthnChallengeAsync();

		[JSONMethodAttribute]
		[NoLoginRequired(false)]
		[NoCompression]
		public async Task<WebauthnLoginInfo> GetWebauthnCredentialIDs(HttpRequest request, string username)
			=> new WebauthnLoginInfo()
			{
				Ids = auth.GetWebauthnCredentialIDs(username),
				Challenge = (await auth.GetWebauthnChallengeForUserAsync(request, username)).Result
			};

		[JSONMethodAttribute]
		[RequiresPermissions(UserManagementPermissions.UpdateOwnAccount)]
		public Task<ActionResult> WebauthnRegister(string attestationObject, string clientDataJSON, string description = "")
		=> auth.WebauthnRegister(attestationObject, clientDataJSON, description);

		[JSONMethodAttribute]
		[RequiresPermissions(UserManagementPermissions.UpdateOwnAccount)]
		public IEnumerable<WebauthnCredentialSummary> GetWebauthnCredentialSummaries() => auth.GetWebauthnCredentialSummaries();

		[JSONMethodAttribute]
		[RequiresPermissions(UserManagementPermissions.UpdateOwnAccount)]
		public Task<ActionResult> RevokeWebauthnCredential(int ID) => auth.RevokeWebauthnCredential(ID);

		/// <summary>
		/// Updates user account information
		/// </summary>
		/// <param name="EmailAddress">New email</param>
		/// <param name="TwoFactorPIN">Two factor PIN</param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateOwnAccount)]
		public Task<ActionResult> UpdateAccountInfo(string EmailAddress, string TwoFactorPIN)
			=> auth.UpdateAccountInfo(AmpSession.Current.Username, EmailAddress, TwoFactorPIN);

		/// <summary>
		/// Updates user PGP public key
		/// </summary>
		/// <param name="PubKey">New public key</param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateOwnAccount)]
		public Task<ActionResult> UpdatePublicKey(string PubKey)
			=> auth.UpdatePublicKey(AmpSession.Current.Username, PubKey);

		/// <summary>
		/// Sets up two factor authentication for a given user
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="Password"></param>
		/// <returns>A QR code URI that will let users install to their authenticator app</returns>
		[JSONMethod("Sets up two-factor authentication for the given user. ConfirmTwoFactorSetup must be invoked to complete setup.",
			"Data container the URI for a QR code that should be scanned by a mobile authenticator.")]
		[NoLoginRequired(false), NoCompression]
		public Task<ActionResult<TwoFactorSetupInfo>> EnableTwoFactor(string Username, string Password)
		{
			return auth.SetupTwoFactor(Username, Password);
		}

		/// <summary>
		/// Confirms the two factor setup by testing a fresh token from the application
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="TwoFactorCode"></param>
		/// <returns></returns>
		[JSONMethod("Completes two-factor setup by supplying a valid two factor code based on the secret provided by EnableTwoFactor", "")]
		[NoLoginRequired(false)]
		public Task<ActionResult> ConfirmTwoFactorSetup(string Username, string TwoFactorCode)
		{
			return auth.VerifyTwoFactorSetup(Username, TwoFactorCode);
		}

		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateOwnAccount)]
		public Task<ActionResult> DisableTwoFactor(string Password, string TwoFactorCode)
		{
			return auth.DisableTwoFactor(AmpSession.Current.Username, Password, TwoFactorCode);
		}

		/// <summary>
		/// Allows administrator users to change the password of another user without knowing the old password
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="NewPassword"></param>
		/// <returns></returns>
		[JSONMethod("For administrative users to alter the password of another user", "")]
		[RequiresPermissions(UserManagementPermissions.ResetUserPassword)]
		public Task<ActionResult> ResetUserPassword(string Username, string NewPassword)
		{
			if (Username == AmpSession.Current.Username)
			{
				return Task.FromResult(ActionResult.FailureReason("You cannot edit the user you are logged in as. Click the user icon in the top left to edit your own account."));
			}

			log.Activity($"Changing password for user {Username}");
			return auth.SetPassword(Username, NewPassword);
		}

		/// <summary>
		/// Allows the administrator to delete all users attached to an instance by its ID
		/// </summary>
		/// <param name="InstanceId"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.DeleteUser)]
		public Task<ActionResult> DeleteInstanceUsers(System.Guid InstanceId)
		{
			return auth.DeleteInstanceUsers(InstanceId);
		}

		/// <summary>
		/// Allows the current user to change their own password
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="OldPassword"></param>
		/// <param name="NewPassword"></param>
		/// <param name="TwoFactorPIN"></param>
		/// <returns></returns>
		[JSONMethod("For a user to change their own password, requires knowing the old password", "")]
		[NoLoginRequired(false)]
		public Task<ActionResult> ChangeUserPassword(string Username, string OldPassword, string NewPassword, string TwoFactorPIN)
		{
			return auth.ChangePassword(Username, OldPassword, NewPassword, TwoFactorPIN);
		}

		/// <summary>
		/// Converts a user to OIDC authentication.
		/// </summary>
		/// <param name="Username"></param>
		/// <param name="OIDCSub"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateUserInfo)]
		public Task<ActionResult> ConvertUserToOIDC([NotNullOrEmpty]string Username, string OIDCSub = "")
		{
			if (Username == AmpSession.Current.Username)
			{
				return Task.FromResult(ActionResult.FailureReason("You cannot modify the user you are logged in as."));
			}

			log.Activity($"Converting user {Username} to OIDC authentication");
			return auth.ConvertUserToOIDC(Username, OIDCSub);
		}

		/// <summary>
		/// Reverts a user from OIDC to local authentication.
		/// </summary>
		/// <param name="Username"></param>
		/// <returns></returns>
		[JSONMethodAttribute]
		[RequiresPermissions(WebMethods.UserManagementPermissions.UpdateUserInfo)]
		public Task<ActionResult> RevertUserFromOIDC([NotNullOrEmpty]string Username)
		{
			if (Username == AmpSession.Current.Username)
			{
				return Task.FromResult(ActionResult.FailureReason("You cannot modify the user you are logged in as."));
			}

			log.Activity($"Reverting user {Username} from OIDC to local authentication");
			return auth.RevertUserFromOIDC(Username);
		}

		/// <summary>
		/// Gets the initial OIDC login URL
		/// </summary>
		/// <returns></returns>
		[JSONMethodAttribute]
		[NoLoginRequired(false)]
		[NoCompression]
		public string GetOIDCLoginURL(string redirect_uri = null)
		{
			// Uses the global login settings current at call time, so changes to them take effect
			// on the next call.
			var oidc = container.Resolve<OidcAuth>(
				new ParameterOverride("settings", config.Global.Login)
			);

			if (oidc is null)
				return null;

			// The state is derived from the nonce, so the two must be made in this order.
			string nonce = oidc.GenerateNonce();
			string state = oidc.GenerateState(nonce);
			return oidc.GetLoginURL(state, nonce, redirect_uri);
		}

		/// <summary>
		/// Returns the provider logout URL, if offered, or null
		/// </summary>
		/// <returns></returns>
		[JSONMethodAttribute]
		[NoCompression]
		public string GetOIDCLogoutUrl(string redirect_uri = null)
		{
			var oidc = container.Resolve<OidcAuth>(
				new ParameterOverride("settings", config.Global.Login)
			);

			if (oidc is null)
				return null;

			IAmpSession session = AmpSession.Current;
			// The session may be absent, in which case no token is passed.
			return oidc.GetLogoutURL(session?.ExtAuthToken, redirect_uri);
		}

		#endregion

		/// <summary>
		/// Construct a new instance of the JSON API. Should be specified at runtime via the provided unity configuration.
		/// </summary>
		public WebMethods(IUnityContainer container, Scheduler schedule, IAuthenticationProvider authentication, IRunningTasksManager tasks, ILogger log, PluginMessagePusher messagePusher, IModuleLoader moduleLoader, Config config, UpdateHandler updates, IAuditLog audit, Detection systemInfo, IAMPInstanceInfo instanceInfo, LicenceManager licence, IPlatformInfo platformInfo)
		{
			this.container = container;
			this.schedule = schedule;
			this.auth = authentication;
			this.tasks = tasks;
			this.moduleLoader = moduleLoader;
			this.config = config;
			this.messagePusher = messagePusher;
			this.log = log;
			this.audit = audit;
			this.updates = updates;
			this.systemInfo = systemInfo;
			this.instanceInfo = instanceInfo;
			this.platformInfo = platformInfo;
			this.licence = licence;
		}

		public override void UpdateFeatures(IFeatureManager features)
		{
			// A feature-supplied provider replaces the injected one; if none is offered, the
			// existing provider is kept.
			auth = features.RequestFeature<IAuthenticationProvider>() ?? auth;
		}

		/// <summary>
		/// Returns updates that the current session should know about.
		/// This includes output that has taken place on the console, notifications, and other internal state
		/// </summary>
		/// <returns>All of the data that hasn't been already given to this session.</returns>
		[JSONMethod("Gets changes to the server status, in addition to any notifications or console output that have occurred since the last time GetUpdates() was called by the current session.",
			"")]
		[OptionalPermissions(AppManagementPermissions.ReadConsole)]
		public UpdateResponse GetUpdates(IWebSession session)
		{
			// Locking on the session serialises calls for that session, so two polls cannot both
			// read the same LastUpdateTimestamp and return the same messages twice.
			lock (session) //only one update at a time per session.
			{
				var status = GetStatus();

				// With websockets enabled, messages, console output and tasks are sent by push, so
				// the poll returns only status and ports.
				var updates = new UpdateResponse
				{
					Status = status,
					Messages = session.WebsocketsEnabled ? Array.Empty<PushedMessage>() : messagePusher.GetMessagesSince(session.LastUpdateTimestamp, session),
					ConsoleEntries = (!session.WebsocketsEnabled && session.HasPermission(AppManagementPermissions.ReadConsole)) ? GetConsoleUpdatesSince(session.LastUpdateTimestamp) : Array.Empty<ConsoleEntry>(),
					Tasks = session.WebsocketsEnabled ? Array.Empty<RunningTask>() : GetTasks(session),
					Ports = status?.Ports
				};
				// The timestamp is set after the data is gathered, so anything logged between
				// gathering and this line is not returned by the next poll.
				session.LastUpdateTimestamp = DateTime.UtcNow; //it would be better to specify this value up until we clip the beginning of our console log, instead of now, but it is assumed that the WebServer is most queried by its own UI
				return updates;
			}
		}

		[JSONMethodAttribute]
		public static Guid GetNewGuid() => Guid.NewGuid();

		/// <summary>
		/// Returns a list of AMP Panel users.
		/// </summary>
		[JSONMethod("Returns a list of in-application users", "")]
		public Dictionary<string, string> GetUserList()
		{
			if (Application is IHasSimpleUserList userlist && userlist.Users != null)
			{
				// Distinct only removes equal entries; two users sharing a UID would still make
				// ToDictionary throw.
				return userlist.Users.Distinct().ToDictionary(u => u.UID, u => u.DisplayName);
			}
			else return new Dictionary<string, string>();
		}

		[JSONMethodAttribute]
		public static bool CurrentSessionHasPermission(string PermissionNode) => AmpSession.Current.HasPermission(PermissionNode);

		/// <summary>
		/// This cast assumes the concrete RunningTasksManager; any other implementation makes the
		/// cast null and the call throw.
		/// </summary>
		[JSONMethodAttribute]
		public IEnumerable<RunningTask> GetTasks(IWebSession session) => (tasks as RunningTasksManager).GetCurrentTasks(session);

		/// <summary>
		/// Returns minimal summaries for the ports that apps are listening on, reachable via RequiresPortsListening()
		/// </summary>
		/// <returns>Minimal summaries for the ports that AMP is listening on</returns>
		[JSONMethodAttribute]
		public IEnumerable<ListeningPortSummary> GetPortSummaries()
		{
			List<ListeningPortSummary> ports = PortSummary.FromSettingStores(moduleLoader.GetLoadedPlugins(true, false)
				.Select(p => p.SettingStores)
				.Where(s => s != null)
				.SelectMany(s => s))
				.Select(ListeningPortSummary.FromPortSummary).ToList();

			// Plugin ports are recorded first, so a custom monitored port with the same port and
			// protocol is skipped and the plugin's entry wins. A port listed as TCP and again as
			// UDP is kept as two entries.
			HashSet<(int Port, PortProtocol Protocol)> seenPorts = ports.Select(p => (p.Port, p.Protocol)).ToHashSet();
			foreach (PortRequirement requirement in DeserializeCustomMonitoredPorts(config.Global.Monitoring.CustomMonitoredPorts))
			{
				ListeningPortSummary summary = ListeningPortSummary.FromPortSummary(PortSummary.FromRequirement(requirement));
				// Custom entries with no usable port (zero or negative) are dropped rather than
				// reported as not listening.
				if (summary.Port <= 0)
					continue;
				if (seenPorts.Add((summary.Port, summary.Protocol)))
					ports.Add(summary);
			}

			IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();

			// Listener sets are taken once per call, so every summary is judged against the same
			// snapshot of the system's sockets.
			HashSet<int> TCPPorts = props.GetActiveTcpListeners().Select(l => l.Port).ToHashSet();
			HashSet<int> UDPPorts = props.GetActiveUdpListeners().Select(l => l.Port).ToHashSet();

			ports.ForEach(p =>
			{
				// A range of 0 or less still counts as the single base port. Example: Port 27015,
				// Range 3 checks 27015, 27016 and 27017; Range 0 checks only 27015.
				int portCount = Math.Max(1, p.Range);
				int listeningCount = 0;

				for (int i = 0; i < portCount; i++)
				{
					int port = p.Port + i;
					// For Both, a port counts once if either protocol listens on it, so
					// ListeningCount never exceeds the number of ports checked.
					bool listening = p.Protocol switch
					{
						PortProtocol.UDP => UDPPorts.Contains(port),
						PortProtocol.TCP => TCPPorts.Contains(port),
						PortProtocol.Both => UDPPorts.Contains(port) || TCPPorts.Contains(port),
						_ => false
					};

					if (listening)
						listeningCount++;
				}

				p.ListeningCount = listeningCount;
				// MinListening above zero lowers the bar, capped at the number of ports checked;
				// zero or less means every port in the range must listen. Example: Range 4,
				// MinListening 2 needs 2 of 4; MinListening 9 is capped to 4.
				int requiredListening = p.MinListening > 0 ? Math.Min(p.MinListening, portCount) : portCount;
				p.Listening = listeningCount >= requiredListening;
			});

			return ports;
		}

		/// <summary>
		/// Empty, whitespace-only, malformed or JSON null input all yield an empty list, so a bad
		/// custom port setting never fails GetPortSummaries.
		/// </summary>
		private static List<PortRequirement> DeserializeCustomMonitoredPorts(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return [];

			try
			{
				return JsonConvert.DeserializeObject<List<PortRequirement>>(json) ?? [];
			}
			catch
			{
				return [];
			}
		}
	}
}
