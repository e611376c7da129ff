using AMPAPI;
using AMPAPI.DataTypes;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace SylaLor.Authentication {
    /// <summary>
    /// Remote AMP Authentication Provider
    /// </summary>
    internal class RemoteAMPAuth : IAuthenticationProvider, ModuleShared.ITokenRequester {
        // The requested Auth Server URL
        private readonly Uri AuthURL;
        private readonly ModuleShared.IAuditLog audit;
        private readonly Config config;
        private readonly WebServer.ApiService apiService;
        private readonly Guid InstanceID;
        private readonly ModuleShared.ILogger log;
        // The Remote AMP API
        private readonly AMPAPI.RemoteInstance API;

        /// <summary>
        /// The name of the authentication provider
        /// </summary>
        public string ProviderName => $"Remote at {this.AuthURL}";

        // DDoS prevention
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, AuthenticationRequest> AuthRequests = new();
        private readonly List<System.Net.IPAddress> BannedIPs = [];

        public RemoteAMPAuth(ModuleShared.ILogger log, ModuleShared.IAMPInstanceInfo instanceInfo, Uri AuthURL, ModuleShared.IAuditLog audit, Config config, WebServer.ApiService apiService)
        {
            this.AuthURL = AuthURL;
            this.audit = audit;
            this.config = config;
            this.apiService = apiService;
            this.InstanceID = instanceInfo.InstanceId;
            this.log = log;

            API = new RemoteInstance(this.AuthURL, InstanceID) {
                LoginToken = ""
            };
        }

        // Remove any requests that are older than the sliding window (these don't count)
        private void RemoveAuthRequestsOutsideWindow(DateTime slidingWindowStart)
        {
            foreach (var Req in AuthRequests.Values.Where(r => r.Timestamp < slidingWindowStart)) {
                AuthRequests.TryRemove(Req.Id, out _);
            }
        }

        // Remove all requests for this host - we've authenticated and can reset their request history
        private void RemoveAuthRequestsForHost(System.Net.IPAddress remoteHost)
        {
            foreach (var Req in AuthRequests.Values.Where(r => r.RemoteHost.Equals(remoteHost))) {
                AuthRequests.TryRemove(Req.Id, out _);
            }
        }

        #region User Management

        ///<inheritdoc/>
        public Task<UserInfo?> GetUserInfo(string Name) => API.Core.GetAMPUserInfo(Name);

        ///<inheritdoc/>
        public Task<IEnumerable<UserInfo>> GetUsers() => API.Core.GetAllAMPUserInfo() ?? Task.FromResult(Enumerable.Empty<UserInfo>());

        #endregion User Management

        ///<inheritdoc/>
        public Task<AuthenticationResponse> Authenticate(string Username, string Token) => Authenticate(Request: null!, Username, "", Token, false);

        ///<inheritdoc/>
        public async Task<AuthenticationResponse> Authenticate(HttpRequest Request, string Username, string Password, string Token, bool TokenRequested)
        {
            var Response = new AuthenticationResponse();
            WebServer.WebMethods.LoginResponse LoginResponse;

            var RemotingCredentials = $"{Username}@{this.InstanceID}";

            // The two-argument overload has no request, and so no remote address.
            var remoteAddress = Request?.HttpContext.Connection.RemoteIpAddress ?? System.Net.IPAddress.None;
            var timestamp = DateTime.UtcNow;
            var slidingWindowStart = timestamp.AddMinutes(-config.Global.Security.AuthFailureTimeWindow);

            log.Activity($"Authentication attempt for user {Username} from {remoteAddress}");

            var Req = new AuthenticationRequest {
                Timestamp = timestamp,
                RemoteHost = remoteAddress
            };

            AuthRequests.TryAdd(Req.Id, Req);

            RemoveAuthRequestsOutsideWindow(slidingWindowStart);

            // Validate number of auth requests
            if (config.Global.Security.RateLimitLogins && AuthRequests.Values.Count(r => r.RemoteHost.Equals(remoteAddress)) >= config.Global.Security.AuthFailureAttemptsInWindow) {
                Response.Result = AuthenticationResult.TooManyAttempts;
                return Response;
            }

            try {
                // 2020-06-27, 3.3.5.2: Allow Remote AMP instances to deny authentication with their own message
                log.Debug($"Logging in via remote auth server {this.API.BaseURI}...");

                LoginResponse = ((JToken)await this.API.Core.Login(RemotingCredentials, Password, Token, TokenRequested, Request).ConfigureAwait(false)).ToObject<WebServer.WebMethods.LoginResponse>();

                Response.Reason = LoginResponse.resultReason;

                if (LoginResponse.result == AuthenticationResult.Authenticated) {
                    log.Activity("Authentication success");
                } else {
                    log.Activity($"Authentication failure for user {Username} from {remoteAddress} - {LoginResponse.result}");
                    switch (LoginResponse.result) {
                        case AuthenticationResult.RemoteAuthDenyRemotingConnections:
                            Response.Reason = $"The auth server at {this.API.BaseURI} is configured not to allow other instances to authenticate through it.";
                            break;
                        case AuthenticationResult.RemoteAuthLocalInstancesOnly:
                            Response.Reason = $"The auth server at {this.API.BaseURI} is configured to only allow passthru authentication for local instances.";
                            break;
                        case AuthenticationResult.DeniedRemoteAuthServer:
                            Response.Reason = $"The auth server at {this.API.BaseURI} denied access to log in to this specific instance.";
                            break;
                        case AuthenticationResult.RemoteAuthServerFailure:
                            Response.Reason = $"The auth server at {this.API.BaseURI} is configured chain authenticate against another auth server, but that auth server is unavailable.";
                            break;
                        case AuthenticationResult.TooManyAttempts:
                            Response.Reason = $"The auth server at {this.API.BaseURI} is not accepting login requests from you at this time. Please wait several minutes before trying again.";
                            break;
                        default:
                            break;
                    }
                    if (LoginResponse.resultReason != null)
                        log.Warning(LoginResponse.resultReason);
                }

                Response.Result = LoginResponse.result;
            } catch (Exception ex) {
                log.WriteExceptionDebug(ex);
                Response.Reason = $"AMP tried to login to auth server at {this.API.BaseURI} but it could not be reached. To adjust this by searching for \"Auth Server URL\" in the top right. This URL should reflect the address of your primary AMP installation..\n\n{ex.Message}{(ex.InnerException != null ? " - " + ex.InnerException.Message : "")}";
                Response.Result = AuthenticationResult.RemoteAuthServerFailure;
                return Response;
            }
            if (LoginResponse.result == AuthenticationResult.Authenticated) {
                // Cleanup the requests now that we know the remote address succeeded.
                RemoveAuthRequestsForHost(remoteAddress);

                Response.Permissions = LoginResponse.permissions.ToList();
                Response.NewToken = LoginResponse.rememberMeToken;
                Response.UserInfo = LoginResponse.userInfo;

                var sessionIpAddress = config.Global.Webserver.GetEndpointAddress(Request);
                var sessionGuid = Guid.Parse(LoginResponse.sessionID);

                // Create a session object
                var session = apiService.CreateSession(
                        Response.UserInfo.Username,
                        sessionIpAddress,
                        Request?.Headers.ValueOrDefault("User-Agent", "UnknownUA").ToString() ?? "UnknownUA",
                        sessionGuid,
                        "API Login",
                        Request?.HttpContext.Connection.RemoteIpAddress,
                        Request
                );
                session.LoggedIn = true;
                session.UserId = Response.UserInfo.ID;
                session.Email = Response.UserInfo.EmailAddress;
                session.RemoteAuthToken = sessionGuid;
                Response.Session = session;
            }

            Response.Result = LoginResponse.result;
            return Response;
        }

        ///<inheritdoc/>
        public async Task<string> InjectToken(string Username, string Description = "", DateTime? Expires = null, System.Net.IPAddress? IPAddress = null, System.Net.IPAddress? RequestedByIP = null, bool DeleteImmediately = false, Guid? InstanceId = null)
        {
            if (Username == ModuleShared.AmpSession.Current.Username) {
                log.Activity($"Obtaining remote login token from {AuthURL.Host}:{AuthURL.Port} for {Username}");
                return await this.API.Core.GetRemoteLoginToken(Description);
            } else {
                log.Activity($"Login token refused for {Username} - Name mismatch (should be {ModuleShared.AmpSession.Current.Username})");
                return "";
            }
        }

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> ChangePassword(string Username, string OldPassword, string NewPassword, string TwoFactorPIN) => API.Core.ChangeUserPassword(Username, OldPassword, NewPassword, TwoFactorPIN);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> SetUserInstance(Guid UserId, Guid? InstanceId) => API.Core.SetUserInstance(UserId, InstanceId);

        ///<inheritdoc/>
        public async Task<ModuleShared.ActionResult<Guid>> CreateUser(string Username, string Password)
        {
            var result = await API.Core.CreateUser(Username);
            if (result.Status)
                await API.Core.ResetUserPassword(Username, Password);
            return result;
        }

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> DeleteInstanceUsers(Guid InstanceId) => API.Core.DeleteInstanceUsers(InstanceId);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> DeleteUser(string Username) => API.Core.DeleteUser(Username);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> SetPassword(string Username, string NewPassword) => API.Core.ResetUserPassword(Username, NewPassword);

        ///<inheritdoc/>
        public bool SupportsPasswordChange => true;

        ///<inheritdoc/>
        public bool SupportsUserDisable => false;

        ///<inheritdoc/>
        public bool SupportsTokenInjection => false;

        ///<inheritdoc/>
        public bool SupportsTwoFactor => false;

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> SetUserDisabled(string Username, bool State) => Task.FromResult(ModuleShared.ActionResult.FailureReason("Not supported in Passthrough Mode"));


        /// <summary>
        /// Update User Information for Account Settings Change
        /// </summary>
        public Task<ModuleShared.ActionResult> UpdateUser(string Username, string EmailAddress, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword) =>
            API.Core.UpdateUserInfo(Username, Disabled, PasswordExpires, CannotChangePassword, MustChangePassword);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> UpdateOIDCSub(string Username, string OIDCSub) =>
            API.Core.UpdateOIDCSub(Username, OIDCSub);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> ConvertUserToOIDC(string Username, string OIDCSub) =>
            API.Core.ConvertUserToOIDC(Username, OIDCSub);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> RevertUserFromOIDC(string Username) =>
            API.Core.RevertUserFromOIDC(Username);

        #region Role and Permission Management
        public Task InitAsync(ModuleShared.IFeatureManager? features = null) => Task.CompletedTask;

        public Task<IEnumerable<AuthRoleSummary>> GetRoles() => API.Core.GetRoleData() ?? Task.FromResult(Enumerable.Empty<AuthRoleSummary>());

        public Task<AuthRoleSummary?> GetRole(Guid RoleId) => API.Core.GetRole(RoleId) ?? Task.FromResult<AuthRoleSummary?>(default);

        /// <summary>
        /// Create a role in AMP
        /// </summary>
        /// <param name="name">The proposed name for the role</param>
        /// <param name="asCommonRole">A boolean specifying whether to create the role as a Common Permission role.</param>
        /// <returns>ActionResult detailing the success or failure of the operation</returns>
        /// <seealso cref="AuthPermissions.CommonStatistics"/>
        public Task<ModuleShared.ActionResult<Guid>> CreateRole(
            string name,
            bool asCommonRole = false
        ) => API.Core.CreateRole(name, asCommonRole);

        public Task<ModuleShared.ActionResult> DeleteRole(Guid roleId) => API.Core.DeleteRole(roleId);

        public Task<ModuleShared.ActionResult> RenameRole(Guid roleId, string newName) => API.Core.RenameRole(roleId, newName);

        public Task<ModuleShared.ActionResult> AddMember(Guid roleId, Guid userId) => API.Core.SetAMPUserRoleMembership(userId, roleId, true);

        public Task<ModuleShared.ActionResult> RemoveMember(Guid roleId, Guid userId) => API.Core.SetAMPUserRoleMembership(userId, roleId, false);

        public Task<ModuleShared.ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set)
            => API.Core.SetAMPRolePermission(roleId, permission, set);

        public Task<ModuleShared.ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set, bool requirePermission)
            => this.UpdateRolePermission(roleId, permission, set);

        ///<inheritdoc/>
        public Task<string> RequestTokenAsync(string Description, bool AsSYSTEM = false, IPAddress? ipOrigin = null, [CallerMemberName] string Source = "", bool DeleteImmediately = default, Guid? InstanceId = null)
            => Task.FromResult("");


        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult<string>> GetWebauthnChallengeAsync()
            => Task.FromResult(ModuleShared.ActionResult<string>.FailureReason("WebAuthn is not supported in Passthrough Mode"));


        public Task<ModuleShared.ActionResult<TwoFactorSetupInfo>> SetupTwoFactor(string Username, string Password)
            => API.Core.EnableTwoFactor(Username, Password);

        /// <summary>
        /// Confirm the two-factor setup and totp PIN on a username
        /// </summary>
        /// <param name="Username">The username to change the account 2FA option on</param>
        /// <param name="PIN">The PIN to confirm</param>
        /// <returns>ActionResult detailing the success</returns>
        public Task<ModuleShared.ActionResult> VerifyTwoFactorSetup(string Username, string PIN) => API.Core.ConfirmTwoFactorSetup(Username, PIN);


        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> UpdateAccountInfo(string Username, string EmailAddress, string TwoFactorPIN)
            => API.Core.UpdateAccountInfo(EmailAddress, TwoFactorPIN);

        ///<inheritdoc/>
        public Task<ModuleShared.ActionResult> UpdatePublicKey(string Username, string PubKey)
            => API.Core.UpdatePublicKey(PubKey);


        /// <inheritdoc/>
        public Task<ModuleShared.ActionResult> DisableTwoFactor(string Username, string Password, string PIN)
            => API.Core.DisableTwoFactor(Password, PIN);

        private sealed class AuthenticationRequest
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public DateTime Timestamp { get; set; }
            public IPAddress RemoteHost { get; set; }
        }

        public bool? CalculatePermissionState(Enum Node, IEnumerable<string> Nodes) => WebServer.WebSession.CalculatePermissionState(ModuleShared.RequiresPermissionsAttribute.EnumToNode(Node), Nodes);

#if MODULE
        [Obsolete]
#endif
        public Task<ModuleShared.ActionResult> CloneRolePermissions(Guid sourceRole, Guid targetRole)
            => throw new NotSupportedException();

#if MODULE
        [Obsolete]
#endif
        public Task<ModuleShared.ActionResult> ChangeRoleInstance(Guid Role, Guid Instance)
            => throw new NotSupportedException();
        #endregion Role and Permission Management

        #region IP Banning Functions

        /// <summary>
        /// Checks whether the provided host is banned from logging in
        /// </summary>
        /// <param name="IP">The IP address of the session</param>
        /// <returns>True if the host is banned</returns>
        public bool IsIPBanned(System.Net.IPAddress IP) => this.BannedIPs.Contains(IP) || this.config.Global.Security.RateLimitLogins && !(this.AuthRequests.Values.Count(r => Equals(r.RemoteHost, IP)) < this.config.Global.Security.AuthFailureAttemptsInWindow);

        /// <summary>
        /// Ban the supplied remote host from logging in
        /// </summary>
        /// <param name="IP">The nost to ban</param>
        public void BanIP(System.Net.IPAddress IP)
        {
            this.BannedIPs.Add(IP);
            this.audit.AddAuditLogEntry(AuthAuditEvents.IPBan, $"Banned IP address {IP} from further login attempts.");
        }

        /// <summary>
        /// Clear all IP bans
        /// </summary>
        public void ClearBans()
        {
            this.BannedIPs.Clear();
            this.audit.AddAuditLogEntry(AuthAuditEvents.ClearIPBans, $"Cleared all IP bans.");
        }
        #endregion IP Banning Functions

        #region Webauthn functions

        public Task<ModuleShared.ActionResult> WebauthnRegister(string attestationObject, string clientDataJSON, string description = "") =>
            Task.FromResult(ModuleShared.ActionResult.FailureReason("WebAuthn is not supported in Passthrough Mode"));

        public IEnumerable<string> GetWebauthnCredentialIDs(string username) =>
            Array.Empty<string>();

        public IEnumerable<WebauthnCredentialSummary> GetWebauthnCredentialSummaries() =>
            Array.Empty<WebauthnCredentialSummary>();

        public Task<ModuleShared.ActionResult> RevokeWebauthnCredential(int ID) =>
            Task.FromResult(ModuleShared.ActionResult.FailureReason("WebAuthn is not supported in Passthrough Mode"));

        public Task<ModuleShared.ActionResult<string>> GetWebauthnChallengeForUserAsync(HttpRequest Request, string username) =>
            Task.FromResult(ModuleShared.ActionResult<string>.FailureReason("WebAuthn is not supported in Passthrough Mode"));
        #endregion Webauthn functions

        #region Authentication Requirements

        public IEnumerable<AuthenticationRequirement> GetAuthenticationRequirements(string Username) =>
            throw new NotSupportedException();

        internal Task<WebServer.WebMethods.LoginResponse> OIDCLogin(string code, string state, string redirect_uri, Guid? serverId) =>
        API.Core.OIDCLogin(code, state, redirect_uri, serverId);
        #endregion
    }
}
