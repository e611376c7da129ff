/*
 * Sets out the contract an authentication backend meets. It covers listing and changing users,
 * checking credentials, issuing tokens, and managing roles and their permissions. It also covers
 * two-factor and WebAuthn setup, IP bans, assigning users and roles to instances, and OIDC
 * conversion. Most changes return an ActionResult, and the generic form also carries a new ID or
 * value. The Supports flags tell callers which of password change, disabling, token injection and
 * two-factor this backend offers. At startup one InternalAuth is registered as the provider, and
 * InitAsync is called on it only after the module and plugins have loaded, with the feature
 * manager passed in.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ModuleShared;

namespace SylaLor.Authentication;

/// <summary>Where users, roles and logins are kept and checked.</summary>
public interface IAuthenticationProvider
{
    string ProviderName { get; }
    Task<IEnumerable<UserInfo>> GetUsers();
    /// <summary>
    /// The two overloads differ in input. This one takes only a username and a token; the next also
    /// takes the HTTP request, the password and a TokenRequested flag.
    /// </summary>
    Task<AuthenticationResponse> Authenticate(string Username, string Token);
    Task<AuthenticationResponse> Authenticate(HttpRequest Request, string Username, string Password, string Token, bool TokenRequested);
    /// <summary>
    /// Every parameter except the username is optional, and the issued token comes back as a
    /// string.
    /// </summary>
    Task<string> InjectToken(string Username, string Description = "", DateTime? Expires = null, IPAddress IPAddress = null, IPAddress RequestedByIP = null, bool DeleteImmediately = false, Guid? InstanceId = null);
    Task<ActionResult> ChangePassword(string Username, string OldPassword, string NewPassword, string TwoFactorPIN);
    Task<ActionResult<Guid>> CreateUser(string Username, string Password);
    Task<ActionResult> DeleteUser(string Username);
    Task<ActionResult> SetPassword(string Username, string NewPassword);
    bool SupportsPasswordChange { get; }
    bool SupportsUserDisable { get; }
    bool SupportsTokenInjection { get; }
    bool SupportsTwoFactor { get; }
    Task<ActionResult> SetUserDisabled(string Username, bool State);
    Task<ActionResult> UpdateUser(string Username, string EmailAddress, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword);
    Task<ActionResult> UpdateOIDCSub(string Username, string OIDCSub);
    Task<UserInfo> GetUserInfo(string Name);
    Task InitAsync(IFeatureManager features = null);
    Task<IEnumerable<AuthRoleSummary>> GetRoles();
    Task<AuthRoleSummary> GetRole(Guid RoleId);
    Task<ActionResult<Guid>> CreateRole(string name, bool asCommonRole = false);
    Task<ActionResult> DeleteRole(Guid roleId);
    Task<ActionResult> RenameRole(Guid roleId, string newName);
    Task<ActionResult> AddMember(Guid roleId, Guid userId);
    Task<ActionResult> RemoveMember(Guid roleId, Guid userId);
    /// <summary>
    /// set is nullable, which gives three states. This overload also takes requirePermission; the
    /// one below does not.
    /// </summary>
    Task<ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set, bool requirePermission);
    Task<ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set);
    Task<ActionResult<TwoFactorSetupInfo>> SetupTwoFactor(string Username, string Password);
    Task<ActionResult> VerifyTwoFactorSetup(string Username, string PIN);
    Task<ActionResult> UpdateAccountInfo(string Username, string EmailAddress, string TwoFactorPIN);
    Task<ActionResult> DisableTwoFactor(string Username, string Password, string PIN);
    /// <summary>
    /// Returns bool? rather than bool, so a node can come out as neither granted nor denied.
    /// </summary>
    bool? CalculatePermissionState(Enum Node, IEnumerable<string> Nodes);
    Task<ActionResult> CloneRolePermissions(Guid sourceRole, Guid targetRole);
    Task<ActionResult> ChangeRoleInstance(Guid Role, Guid Instance);
    Task<ActionResult> SetUserInstance(Guid UserId, Guid? InstanceId);
    Task<ActionResult> DeleteInstanceUsers(Guid InstanceId);
    bool IsIPBanned(IPAddress IP);
    void BanIP(IPAddress IP);
    void ClearBans();
    Task<ActionResult<string>> GetWebauthnChallengeAsync();
    Task<ActionResult> WebauthnRegister(string attestationObject, string clientDataJSON, string description = "");
    IEnumerable<string> GetWebauthnCredentialIDs(string username);
    IEnumerable<WebauthnCredentialSummary> GetWebauthnCredentialSummaries();
    Task<ActionResult> RevokeWebauthnCredential(int ID);
    Task<ActionResult<string>> GetWebauthnChallengeForUserAsync(HttpRequest Request, string username);
    IEnumerable<AuthenticationRequirement> GetAuthenticationRequirements(string Username);
    Task<ActionResult> UpdatePublicKey(string Username, string PubKey);
    Task<ActionResult> ConvertUserToOIDC(string Username, string OIDCSub);
    Task<ActionResult> RevertUserFromOIDC(string Username);
}
