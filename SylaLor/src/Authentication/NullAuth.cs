/*
 * Implements the authentication provider and token requester contracts with a provider that lets
 * every login through. Both Authenticate overloads return Allow with the single permission "*",
 * GetUsers yields nothing, and InitAsync and DeleteInstanceUsers complete at once without doing
 * any work. Every other user, role, two-factor, token, WebAuthn, IP-ban and OIDC member throws
 * NotSupportedException or NotImplementedException, so it only fits where those paths are never
 * reached. The class has no fields, so no call depends on an earlier one.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using ModuleShared;

namespace SylaLor.Authentication;

public class NullAuth : IAuthenticationProvider, ITokenRequester
{
    public string ProviderName => "Null (Unit Testing)";
    public Task<IEnumerable<UserInfo>> GetUsers()
    {
        // Returns an empty sequence rather than null, so callers can enumerate the result without
        // a null check.
        return Task.FromResult(Enumerable.Empty<UserInfo>());
    }
    /// <summary>
    /// Forwards to the full overload with a null request, an empty password and TokenRequested
    /// false. That overload ignores all of these, so the outcome is the same Allow result.
    /// </summary>
    public Task<AuthenticationResponse> Authenticate(string Username, string Token)
    {
        return Authenticate(null, Username, "", Token, false);
    }
    /// <summary>
    /// Ignores every argument, so a null Request, Username or Token and an empty password all still
    /// pass. Each call builds a new Allow response whose permission list holds only "*".
    /// </summary>
    public Task<AuthenticationResponse> Authenticate(HttpRequest Request, string Username, string Password, string Token, bool TokenRequested)
    {
        return Task.FromResult<AuthenticationResponse>(new AuthenticationResponse()
        {
            Result = AuthenticationResult.Allow,
            Permissions = ["*"]
        });
    }
    /// <summary>
    /// The throw happens when the method is called, not when the returned task is awaited, because
    /// the method is not async. SupportsTokenInjection is false to match.
    /// </summary>
    public Task<string> InjectToken(string Username, string Description = "", DateTime? Expires = null, IPAddress IPAddress = null, IPAddress RequestedByIP = null, bool DeleteImmediately = false, Guid? InstanceId = null)
    {
        throw new NotSupportedException();
    }
    public Task<ActionResult> ChangePassword(string Username, string OldPassword, string NewPassword, string TwoFactorPIN)
    {
        throw new NotSupportedException();
    }
    public Task<ActionResult<Guid>> CreateUser(string Username, string Password)
    {
        throw new NotSupportedException();
    }
    public Task<ActionResult> DeleteUser(string Username)
    {
        throw new NotSupportedException();
    }
    public Task<ActionResult> SetPassword(string Username, string NewPassword)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// These flags are all false. Callers that check them first avoid ChangePassword,
    /// SetUserDisabled and InjectToken, which throw NotSupportedException, and the two-factor
    /// members, which throw NotImplementedException.
    /// </summary>
    public bool SupportsPasswordChange => false;
    public bool SupportsUserDisable => false;
    public bool SupportsTokenInjection => false;
    public bool SupportsTwoFactor => false;
    public Task<ActionResult> SetUserDisabled(string Username, bool State)
    {
        throw new NotSupportedException();
    }
    public Task<ActionResult> UpdateUser(string Username, string EmailAddress, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// From here most members throw NotImplementedException instead of NotSupportedException. A
    /// catch block that handles only one of these types will not catch the other.
    /// </summary>
    public Task<ActionResult> UpdateOIDCSub(string Username, string OIDCSub)
    {
        throw new NotImplementedException();
    }
    public Task<UserInfo> GetUserInfo(string Name)
    {
        throw new NotImplementedException();
    }
    /// <summary>
    /// Completes synchronously and ignores features, so the order of initialisation has no effect
    /// on this provider.
    /// </summary>
    public Task InitAsync(IFeatureManager features = null)
    {
        return Task.CompletedTask;
    }

    public Task<IEnumerable<AuthRoleSummary>> GetRoles()
    {
        throw new NotImplementedException();
    }

    public Task<AuthRoleSummary> GetRole(Guid RoleId)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult<Guid>> CreateRole(string name, bool asCommonRole = false)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> DeleteRole(Guid roleId)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> RenameRole(Guid roleId, string newName)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> AddMember(Guid roleId, Guid userId)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> RemoveMember(Guid roleId, Guid userId)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set, bool requirePermission)
    {
        throw new NotImplementedException();
    }
    
    public Task<ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult<TwoFactorSetupInfo>> SetupTwoFactor(string Username, string Password)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> VerifyTwoFactorSetup(string Username, string PIN)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> UpdateAccountInfo(string Username, string EmailAddress, string TwoFactorPIN)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> DisableTwoFactor(string Username, string Password, string PIN)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Throws instead of returning a state, so permission checks can't be answered here even though
    /// Authenticate grants "*".
    /// </summary>
    public bool? CalculatePermissionState(Enum Node, IEnumerable<string> Nodes)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Token requests throw, so this provider can authenticate users but can't issue tokens for
    /// them.
    /// </summary>
    public Task<string> RequestTokenAsync(string Description, bool AsSYSTEM = false, IPAddress ipOrigin = null, [CallerMemberName] string Source = "", bool DeleteImmediately = false, Guid? InstanceId = null)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> CloneRolePermissions(Guid sourceRole, Guid targetRole)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> ChangeRoleInstance(Guid Role, Guid Instance)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> SetUserInstance(Guid UserId, Guid? InstanceId)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Reports success without doing anything, so removing an instance's users never fails here.
    /// SetUserInstance just above throws instead.
    /// </summary>
    public Task<ActionResult> DeleteInstanceUsers(Guid InstanceId)
    {
        return Task.FromResult(ActionResult.Success);
    }

    /// <summary>
    /// The IP-ban members all throw, so ban checks must not be routed to this provider.
    /// </summary>
    public bool IsIPBanned(IPAddress IP)
    {
        throw new NotImplementedException();
    }

    public void BanIP(IPAddress IP)
    {
        throw new NotImplementedException();
    }

    public void ClearBans()
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult<string>> GetWebauthnChallengeAsync()
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> WebauthnRegister(string attestationObject, string clientDataJSON, string description = "")
    {
        throw new NotImplementedException();
    }

    public IEnumerable<string> GetWebauthnCredentialIDs(string username)
    {
        throw new NotImplementedException();
    }

    public IEnumerable<WebauthnCredentialSummary> GetWebauthnCredentialSummaries()
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> RevokeWebauthnCredential(int ID)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult<string>> GetWebauthnChallengeForUserAsync(HttpRequest Request, string username)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Throws, so a caller can't learn from this provider which login steps a user needs.
    /// </summary>
    public IEnumerable<AuthenticationRequirement> GetAuthenticationRequirements(string Username)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> UpdatePublicKey(string Username, string PubKey)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> ConvertUserToOIDC(string Username, string OIDCSub)
    {
        throw new NotImplementedException();
    }

    public Task<ActionResult> RevertUserFromOIDC(string Username)
    {
        throw new NotImplementedException();
    }
}
