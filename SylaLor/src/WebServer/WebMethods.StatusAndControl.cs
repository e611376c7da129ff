/*
 * Serves the Core API methods for the settings spec, status, login and sessions, application
 * control, tasks and information. The permission enums name the rights that methods demand through
 * RequiresPermissions. The settings spec is built once under _methodSyncLock, the first time a
 * method needs it, and is then served from caches keyed by node. Both login paths pass through
 * LoginResult, which turns an authentication answer into the reply and grants the session its
 * permissions. The control methods act on Application, which may be null, and most of them report
 * that case as a failure.
 */
using System.Collections;
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SylaLor.Authentication;
using Unity;
using Unity.Resolution;
using static CaldaNix.LicencingClient.Licencing;

namespace SylaLor.WebServer
{
    /// <summary>
    /// The Core API's permissions, status, login, the settings spec, app control and the
    /// information methods that the remote client (AMPAPI API_Core) calls.
    /// </summary>
    public partial class WebMethods
    {
        public const string PushMessage_ScheduleModified = "schedulemodified";

        public enum PushMessageType { Global = 0, InstanceKeyed = 5 }

        public enum UserManagementPermissions { ViewActiveSessions, ViewOtherUsersSessions, EndUserSessions, ViewUserInfo, ChangeRoleMembership, CreateNewUser, DeleteUser, UpdateUserInfo, UpdateOwnAccount, ResetUserPassword, AccessExternalPermissions }
        public enum RoleManagementPermissions { ViewRoles, CreateRole, CreateCommonRoles, DeleteRoles, EditRoleInfo, EditRolePermissions }
        public enum SchedulerPermissions { ViewSchedule, CreateTrigger, EditTrigger, CreateTask, EditTask, EditOtherUsersTasks, DeleteTask, DeleteTrigger }
        /// <summary>
        /// These permissions guard the audit log, self-update and restart methods below.
        /// </summary>
        public enum SpecialPermissions { QueryLicenceInformation, ActivateAMP, BypassSettingValueLimits, ViewAuditLog, UpdateAMP, RestartAMP }
        /// <summary>
        /// Logger pushes console lines only to sessions that hold ReadConsole.
        /// </summary>
        public enum AppManagementPermissions { ReadConsole, WriteConsole, Start, Stop, Restart, Kill, Sleep, Suspend, UpdateApplication, ManageTasks }

        /// <summary>The API service this module is served by (set when the Core module is added).</summary>
        [JsonIgnore] public ApiService APIService { get; set; }
        /// <summary>
        /// Alias of the licence field.
        /// </summary>
        private LicenceManager Licensing => licence;

        /// <summary>
        /// Spec by node path (store.section.field); null until BuildSettingSpec runs.
        /// </summary>
        private Dictionary<string, SettingSpec> SettingSpecInfo = null!;
        /// <summary>
        /// Spec lists keyed by store name, a colon and the category, for example
        /// Core:&lt;category&gt;; also null until BuildSettingSpec runs.
        /// </summary>
        private Dictionary<string, IEnumerable<SettingSpec>> SettingSpecCache = null!;

        public class StatusResponse
        {
            public ApplicationState State { get; set; }
            public string Uptime { get; set; }
            public bool IsSuspended { get; set; }
            public Dictionary<string, object> Metrics { get; set; } = [];
            /// <summary>
            /// Not written to JSON.
            /// </summary>
            [JsonIgnore] public IEnumerable<ListeningPortSummary> Ports { get; set; }
        }

        public class LoginResponse
        {
            /// <summary>
            /// These lower-case names are the field names clients see under default serialization.
            /// </summary>
            public bool success { get; set; }
            public AuthenticationResult result { get; set; }
            public string resultReason { get; set; }
            public IEnumerable<string> permissions { get; set; }
            public string rememberMeToken { get; set; }
            public UserInfoSummary userInfo { get; set; }
            /// <summary>
            /// An empty Guid when the login did not succeed.
            /// </summary>
            public Guid sessionID { get; set; }
        }

        /// <summary>Builds the settings spec of the server's own settings and the loaded module's and plugins' settings, once.</summary>
        public void BuildSettingSpec()
        {
            // The whole build runs under the lock, and a non-null SettingEntryCache marks it as
            // done, so concurrent first callers build it only once.
            lock (_methodSyncLock)
            {
                if (SettingEntryCache != null) return;
                SettingEntryCache = [];
                SettingSpecInfo = [];
                SettingSpecCache = [];
                SettingCategoryNodeFriendlyNames = [];
                SettingStoreFriendlyNames = [];

                // The server's own settings come first, then every store of each plugin that
                // GetLoadedPlugins(true, false) lists.
                var stores = new List<SettingStore> { config.Global }.Concat(moduleLoader.GetLoadedPlugins(true, false).SelectMany(p => p.SettingStores ?? []));
                foreach (SettingStore store in stores)
                {
                    bool isCore = store == config.Global;
                    // Uses the first namespace segment, with SylaLor renamed to Core: a store in
                    // SylaLor.Something is named Core, and one in Foo.Settings is named Foo.
                    string storeName = store.GetType().Namespace.Split('.')[0].Replace("SylaLor", "Core");
                    // The server's own store shows as AMP; other stores use their de-camel-cased
                    // name.
                    SettingStoreFriendlyNames[storeName] = isCore ? "AMP" : storeName.DeCamelCase();
                    foreach (FieldInfo sectionField in store.SectionFields)
                    {
                        var section = (SettingSectionStore)sectionField.GetValue(store);
                        // A Description attribute on the section's type wins over the field name.
                        // Labels are keyed by section field name, so when two stores use the same
                        // name the later label is kept.
                        string category = sectionField.FieldType.GetCustomAttribute<DescriptionAttribute>()?.Description ?? sectionField.Name.DeCamelCase();
                        SettingCategoryNodeFriendlyNames[sectionField.Name] = category;
                        var specs = new List<SettingSpec>();
                        foreach (FieldInfo field in sectionField.FieldType.GetFields())
                        {
                            WebSettingAttribute setting = field.GetCustomAttribute<WebSettingAttribute>();
                            // Plugin stores expose only fields that carry WebSetting; the server's
                            // own store exposes every public field unless it carries
                            // IgnoreSetting.
                            if (setting == null && (!isCore || field.GetCustomAttribute<IgnoreSettingAttribute>() != null)) continue;
                            // A field without WebSetting gets one made from its field name, shown
                            // as a password field when it is stored encrypted.
                            setting ??= new WebSettingAttribute(field.Name.DeCamelCase(), customFieldType: field.GetCustomAttribute<StoreEncryptedAttribute>() != null ? "Password" : "");
                            // The node path has the form store.section.field, such as
                            // Core.Login.SomeField; it is the key for every cache and the node
                            // that SetConfigFromCommandLine and GetConfig take.
                            string node = $"{storeName}.{sectionField.Name}.{field.Name}";
                            var selection = field.GetCustomAttribute<StringSelectionSourceAttribute>();
                            // Nullable fields are described by their underlying type, so an int?
                            // field is treated as int.
                            Type type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                            // InputType takes the first rule that fits: a password custom field
                            // type, then a selection source or an enum, then bool as checkbox,
                            // then any primitive except char as number; everything else, including
                            // string and decimal, is text.
                            var spec = new SettingSpec
                            {
                                Node = node, Name = setting.Name, Description = setting.Description, Category = category, Subcategory = setting.Subcategory,
                                Tag = setting.Key, ValType = type.Name, Placeholder = setting.Placeholder, IsAdvanced = setting.IsAdvanced,
                                RequiresRestart = setting.RequiresRestart, SelectionSource = selection,
                                IsProvisionSpec = field.GetCustomAttribute<ProvisionSettingAttribute>() != null, ReadOnlyProvision = setting.ReadOnly,
                                InputType = setting.CustomFieldType is "Password" or "RandomPassword" or "UserPassword" ? "password"
                                    : selection != null || type.IsEnum ? "enum" : type == typeof(bool) ? "checkbox"
                                    : type.IsPrimitive && type != typeof(char) ? "number" : "text",
                                EnumValues = type.IsEnum ? Enum.GetNames(type).ToDictionary(n => n, n => n.DeCamelCase()) : null
                            };
                            // Non-deferred selections fetch their items now and replace any enum
                            // names; deferred ones keep the EnumValues set above.
                            if (selection is { Deferred: false })
                                spec.EnumValues = selection.GetSelectionItems(store, Application);
                            // Both caches hold the node before GetConfig reads its current value
                            // below.
                            SettingEntryCache[node] = new SettingCacheEntry { Store = store, Section = section, Field = field, SettingInfo = setting };
                            SettingSpecInfo[node] = spec;
                            specs.Add(spec);
                            spec.CurrentValue = GetConfig(node).CurrentValue;
                        }
                        // A second section with the same category in the same store replaces the
                        // first section's list here.
                        SettingSpecCache[$"{storeName}:{category}"] = specs;
                    }
                }
            }
        }

        /// <summary>Sets and saves a setting given on the command line, as SetConfig does for a session.</summary>
        public ActionResult SetConfigFromCommandLine(string node, string value)
        {
            // Builds the spec first so the lookup has its cache; the same lock is then taken again
            // for the lookup and the update.
            BuildSettingSpec();
            lock (_methodSyncLock)
                return SettingEntryCache.TryGetValue(node, out var entry) ? UpdateSetting(node, value, entry, SettingSpecInfo[node]) : ActionResult.FailureReason($"No such node '{node}'");
        }

        [JSONMethod("Returns the settings of the server and its plugins, by category.")]
        public Dictionary<string, IEnumerable<SettingSpec>> GetSettingsSpec()
        {
            BuildSettingSpec();
            // Copies the keys first, then calls GetConfig for each node before the cached lists
            // are returned.
            foreach (string node in SettingSpecInfo.Keys.ToList())
                GetConfig(node);
            return SettingSpecCache;
        }

        /// <summary>
        /// Empty when no application is loaded or the application has no readable console.
        /// </summary>
        public IEnumerable<ConsoleEntry> GetConsoleUpdatesSince(DateTime since) =>
            (Application as IHasReadableConsole)?.GetConsoleEntriesSince(since) ?? [];

        [JSONMethod("Gets the application's state, uptime and resource use.")]
        public StatusResponse GetStatus()
        {
            // Null when the application keeps no user list; Active Users then reports 0 of 0.
            var users = Application as IHasSimpleUserList;
            // With no application the state is Stopped and the uptime 0.00:00:00; an uptime of 1
            // day 2 h 3 min 4 s shows as 1.02:03:04. CPU and memory figures are truncated to whole
            // numbers, so 37.9 % becomes 37.
            return new StatusResponse
            {
                State = Application?.State ?? ApplicationState.Stopped,
                Uptime = (Application?.Uptime ?? TimeSpan.Zero).ToString(@"d\.hh\:mm\:ss"),
                IsSuspended = config.Global.AMP.Suspended,
                Ports = GetPortSummaries(),
                Metrics = new()
                {
                    ["CPU Usage"] = new { RawValue = (int)(Application?.GetCPUUsage() ?? 0), MaxValue = 100, Units = "%" },
                    ["Memory Usage"] = new { RawValue = (int)(Application?.GetRAMUsage() ?? 0), MaxValue = (int)(Application?.MaxRAMUsage ?? 0), Units = "MB" },
                    ["Active Users"] = new { RawValue = users?.Users?.Count ?? 0, MaxValue = users?.MaxUsers ?? 0 }
                }
            };
        }

        #region Login and sessions

        [JSONMethod("Logs in with a password (and a two-factor code as the token), or with a token alone.")]
        [NoLoginRequired]
        public async Task<LoginResponse> Login(HttpRequest request, string username, string password, string token, bool rememberMe)
        {
            // The client address is taken through the webserver settings and checked against the
            // ban list before any credential is read; a ban replies with success false and no
            // session.
            IPAddress remote = config.Global.Webserver.GetEndpointAddress(request);
            if (auth.IsIPBanned(remote))
                return new LoginResponse { result = AuthenticationResult.TooManyAttempts, resultReason = "Too many login attempts. Please try again later." };

            // The password and token go to the authenticator together; LoginResult shapes the
            // reply.
            return LoginResult(await auth.Authenticate(request, username, password, token, rememberMe));
        }

        private static LoginResponse LoginResult(AuthenticationResponse response)
        {
            WebSession session = response.Session;
            // A failure, or a success without a session, returns only the result and a reason that
            // falls back to the result's name.
            if (response.Result != AuthenticationResult.Success || session == null)
                return new LoginResponse { result = response.Result, resultReason = response.Reason ?? response.Result.ToString() };

            // Grants the session the permissions from the authentication answer before replying.
            response.Permissions.ForEach(session.Permissions.Add);
            return new LoginResponse
            {
                success = true, result = response.Result, resultReason = response.Reason, permissions = response.Permissions,
                rememberMeToken = response.NewToken, userInfo = response.UserInfo, sessionID = session.SessionID
            };
        }

        [JSONMethod("Completes an OIDC login with the code and state that the identity provider sent back.")]
        [NoLoginRequired]
        public async Task<LoginResponse> OIDCLogin(HttpRequest request, string code, string state, string redirect_uri = null, Guid? serverId = null)
        {
            // A fresh OidcAuth is made for each call, given the login settings as its settings
            // argument and disposed when the call ends.
            using var oidc = container.Resolve<OidcAuth>(new ParameterOverride("settings", config.Global.Login));
            // The state is checked and consumed first, so a replayed callback fails; checking it
            // yields the nonce that the user info must match.
            if (!oidc.ValidateAndConsumeState(state, out string nonce))
                return new LoginResponse { result = AuthenticationResult.Failure, resultReason = "The login request is not valid or has expired." };
            OidcTokenResponse tokens = await oidc.ExchangeAuthCodeForTokenAsync(code, redirect_uri);
            // A failed token exchange skips the user info call; failure at either step gives the
            // same failure reply.
            OidcUserInfo user = tokens == null ? null : await oidc.GetUserInfoAsync(tokens, nonce);
            if (user == null)
                return new LoginResponse { result = AuthenticationResult.Failure, resultReason = "The identity provider did not confirm the login." };
            AuthenticationResponse response = await container.Resolve<InternalAuth>().AuthenticateOIDCUser(request, user, serverId);
            // tokens cannot be null here, since user is null whenever tokens is; the ID token is
            // kept on the session.
            if (response.Session != null) response.Session.ExtAuthToken = tokens.IdToken;
            return LoginResult(response);
        }

        /// <summary>
        /// Ends the caller's own session by its Id.
        /// </summary>
        [JSONMethod("Ends the current session.")]
        public void Logout(IWebSession session) => APIService.EndSession(session.SessionID);

        /// <summary>
        /// Looks up the caller by the session's user name and waits for the result synchronously.
        /// </summary>
        [JSONMethod("Gets the current user's own information.")]
        public UserInfoSummary GetUserInfo(IWebSession session, string UID = null) =>
            UserInfoSummary.FromUserInfo(auth.GetUserInfo(session.Username).Result);

        /// <summary>
        /// Temporary tokens expire five minutes from now in UTC, and others get no expiry; the
        /// caller's address is passed along with the token.
        /// </summary>
        [JSONMethod("Creates a login token for the current user.")]
        public Task<string> GetRemoteLoginToken(IWebSession session, HttpRequest request, string Description = "", bool IsTemporary = false) =>
            auth.InjectToken(session.Username, Description, IsTemporary ? DateTime.UtcNow.AddMinutes(5) : null, null,
                config.Global.Webserver.GetEndpointAddress(request), IsTemporary);

        #endregion

        #region Application control

        /// <summary>
        /// The shared failure for calls that need an application when none is loaded.
        /// </summary>
        private ActionResult NoApplication() => ActionResult.FailureReason("No application is loaded.");

        /// <summary>
        /// Suspension is checked before the application, so a suspended instance refuses even when
        /// no application is loaded.
        /// </summary>
        [JSONMethod("Starts the application.")]
        [RequiresPermissions(AppManagementPermissions.Start)]
        public ActionResult Start() => config.Global.AMP.Suspended ? ActionResult.FailureReason("This instance is suspended.") : Application?.Start() ?? NoApplication();

        /// <summary>
        /// Does nothing when no application is loaded.
        /// </summary>
        [JSONMethod("Stops the application.")]
        [RequiresPermissions(AppManagementPermissions.Stop)]
        public void Stop() => Application?.Stop();

        /// <summary>
        /// Returns success whenever an application exists, whatever its Restart does.
        /// </summary>
        [JSONMethod("Restarts the application.")]
        [RequiresPermissions(AppManagementPermissions.Restart)]
        public ActionResult Restart()
        {
            if (Application == null) return NoApplication();
            Application.Restart();
            return ActionResult.Success;
        }

        /// <summary>
        /// Does nothing without an application.
        /// </summary>
        [JSONMethod("Ends the application's process at once.")]
        [RequiresPermissions(AppManagementPermissions.Kill)]
        public void Kill() => Application?.Kill();

        /// <summary>
        /// An application that throws NotSupportedException gets a readable failure instead of the
        /// exception.
        /// </summary>
        [JSONMethod("Puts the application to sleep.")]
        [RequiresPermissions(AppManagementPermissions.Sleep)]
        public ActionResult Sleep()
        {
            try { return Application?.Sleep() ?? NoApplication(); }
            catch (NotSupportedException) { return ActionResult.FailureReason("This application does not support sleeping."); }
        }

        [JSONMethod("Installs or updates the application.")]
        [RequiresPermissions(AppManagementPermissions.UpdateApplication)]
        public ActionResult UpdateApplication() => Application?.Update() ?? NoApplication();

        /// <summary>
        /// Ignored when the application has no writeable console.
        /// </summary>
        [JSONMethod("Writes a line to the application's console.")]
        [RequiresPermissions(AppManagementPermissions.WriteConsole)]
        public void SendConsoleMessage(string message)
        {
            (Application as IHasWriteableConsole)?.WriteLine(message);
        }

        /// <summary>
        /// The flag is saved before the stop, so Start refuses from that point on.
        /// </summary>
        [JSONMethod("Stops the application and keeps it from starting until the instance is resumed.")]
        [RequiresPermissions(AppManagementPermissions.Suspend)]
        public void Suspend()
        {
            config.Global.AMP.Suspended = true;
            config.Save();
            Application?.Stop();
        }

        /// <summary>
        /// Only clears and saves the flag; the application is not started.
        /// </summary>
        [JSONMethod("Lets a suspended instance start again.")]
        [RequiresPermissions(AppManagementPermissions.Suspend)]
        public void Resume()
        {
            config.Global.AMP.Suspended = false;
            config.Save();
        }

        #endregion

        #region Tasks

        /// <summary>
        /// Passes on the task's own Cancel result; an unknown Id fails.
        /// </summary>
        [JSONMethod("Cancels a running task.")]
        public ActionResult CancelTask(Guid TaskId) => tasks.GetTaskByID(TaskId)?.Cancel() ?? ActionResult.FailureReason("No such task.");

        /// <summary>
        /// Only finished tasks can be removed; a removal pushes TaskRemoved.
        /// </summary>
        [JSONMethod("Removes a finished task from the list.")]
        public ActionResult DismissTask(Guid TaskId)
        {
            RunningTask task = tasks.GetTaskByID(TaskId);
            if (task == null) return ActionResult.FailureReason("No such task.");
            if (task.State == TaskState.Running) return ActionResult.FailureReason("A running task cannot be dismissed.");
            tasks.RemoveTask(task);
            return ActionResult.Success;
        }

        [JSONMethod("Starts a task that counts to 100 over ten seconds, for testing.")]
        [RequiresPermissions(AppManagementPermissions.ManageTasks)]
        public void CreateTestTask()
        {
            // Cancellable; each second adds 10, reaching 100 after ten steps.
            RunningTask task = tasks.CreateTask("Test Task", "Counting to 100", true);
            // Runs in the background, so the call returns before any progress is made.
            _ = Task.Run(async () =>
            {
                // The loop stops early once the task leaves Running, for example after a cancel,
                // and the task is completed only if it is still running.
                for (int i = 1; i <= 10 && task.State == TaskState.Running; i++)
                {
                    await Task.Delay(1000);
                    task.UpdateProgress(i * 10);
                }
                if (task.State == TaskState.Running) task.Complete();
            });
        }

        [JSONMethod("Answers after a short wait, for testing asynchronous calls.")]
        public async Task<string> AsyncTest()
        {
            await Task.Delay(500);
            return "Async test complete";
        }

        #endregion

        #region Information

        /// <summary>
        /// LoadedPlugins lists plugin names only, since both GetLoadedPlugins flags are false.
        /// </summary>
        [JSONMethod("Gets the loaded module's name and the server's version.")]
        public Dictionary<string, object> GetModuleInfo() => new()
        {
            ["Name"] = Application?.ApplicationName, ["ModuleName"] = Application?.ModuleName,
            ["AMPVersion"] = Shared.ApplicationVersion.ToString(), ["AMPBuild"] = Build.BuildNumber,
            ["LoadedPlugins"] = moduleLoader.GetLoadedPlugins(false, false).Select(p => p.Name).ToList(),
            ["InstanceId"] = instanceInfo.InstanceId, ["InstanceName"] = instanceInfo.InstanceName
        };

        /// <summary>
        /// Resolves the web server from the container on every call.
        /// </summary>
        [JSONMethod("Gets the API methods of every module.")]
        public Dictionary<string, Dictionary<string, MethodInfoSummary>> GetAPISpec() => container.Resolve<LocalWebServer>().GetAllModuleSpecs();

        [JSONMethod("Gets the user actions of every module.")]
        public Dictionary<string, Dictionary<string, string>> GetUserActionsSpec() => container.Resolve<LocalWebServer>().GetAllModuleUserActions();

        /// <summary>
        /// Every value is a string; Module is None when no application is loaded.
        /// </summary>
        [JSONMethod("Gets information about the machine and the program, for support.")]
        public Dictionary<string, string> GetDiagnosticsInfo() => new()
        {
            ["OS"] = platformInfo.SystemType.ToString(), ["OSName"] = platformInfo.PlatformName, ["CPU"] = platformInfo.CPUInfo.Description,
            ["CPUCores"] = platformInfo.CPUInfo.Cores.ToString(), ["InstalledRAM"] = $"{platformInfo.InstalledRAMMB} MB",
            ["Runtime"] = Environment.Version.ToString(), ["AMPVersion"] = Shared.ApplicationVersion.ToString(), ["AMPBuild"] = Build.BuildNumber,
            ["Module"] = Application?.ModuleName ?? "None", ["SharedSetup"] = systemInfo.IsSharedSetup.ToString()
        };

        /// <summary>
        /// Version is null when LatestVersion is unset.
        /// </summary>
        [JSONMethod("Gets the newest release in the version manifest and whether it is newer than this build.")]
        public Dictionary<string, object> GetUpdateInfo() => new()
        {
            ["UpdateAvailable"] = updates.NewVersionWaiting, ["Version"] = updates.LatestVersion?.ToString(), ["Build"] = updates.LatestPatch,
            ["IsPatchOnly"] = updates.LatestIsPatchOnly, ["ReleaseNotesURL"] = updates.ReleaseNotesURL,
            ["CurrentVersion"] = Shared.ApplicationVersion.ToString(), ["CurrentBuild"] = Build.BuildNumber
        };

        /// <summary>
        /// Only clears the waiting flag; nothing is downloaded or installed.
        /// </summary>
        [JSONMethod("Dismisses the notice of a new release.")]
        public void AcknowledgeAMPUpdate() => updates.NewVersionWaiting = false;

        /// <summary>
        /// Refuses when the tools cannot apply an update; otherwise it stops with the same exit
        /// code as RestartAMP.
        /// </summary>
        [JSONMethod("Stops this instance so that the instance manager can update it and start it again.")]
        [RequiresPermissions(SpecialPermissions.UpdateAMP)]
        public ActionResult UpdateAMPInstance()
        {
            if (!Core.CanApplySelfUpdate())
                return ActionResult.FailureReason("The instance manager tools are missing or too old to apply an update.");
            Core.RequestStop(AMPExitCode.RestartAMP, "Update requested");
            return ActionResult.Success;
        }

        /// <summary>
        /// Unlike UpdateAMPInstance, makes no check of the tools first.
        /// </summary>
        [JSONMethod("Stops this instance with the restart exit code.")]
        [RequiresPermissions(SpecialPermissions.RestartAMP)]
        public void RestartAMP() => Core.RequestStop(AMPExitCode.RestartAMP, "Restart requested");

        /// <summary>
        /// Defaults to the newest 50 entries; Before narrows the result to entries stamped strictly
        /// earlier.
        /// </summary>
        [JSONMethod("Gets the newest audit log entries, newest first.")]
        [RequiresPermissions(SpecialPermissions.ViewAuditLog)]
        public IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? Before = null, int Count = 50) => audit.GetAuditLogEntries(Before, Count);

        #endregion
    }
}
