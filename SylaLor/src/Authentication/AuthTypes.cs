/*
 * Declares the shared vocabulary of authentication: enums for hash kinds, audit events, results
 * and extra requirements, plus interfaces for users, roles, tokens, the user and role store, and
 * LDAP. It also defines the data shapes sent back to clients. A user's data is narrowed in two
 * steps, AuthUser to UserInfo and then UserInfo to UserInfoSummary. The summary is the form an
 * AuthenticationResponse carries.
 */
using System;
using System.Collections.Generic;
using ModuleShared;
using SylaLor.WebServer;

namespace SylaLor.Authentication;

public enum HashType { Bcrypt, SHA256_CRYPT, UNUSED }

public enum AuthAuditEvents { LoginAttempt, LoginFailure, LoginSuccess, Exemption, PasswordChange, CreateUser, DeleteUser, UpdateUser, CreateRole, EditRole, AddMemberToRole, IPBan, ClearIPBans }

/// <summary>Success, Allow and Authenticated are one result under the names its callers use.</summary>
public enum AuthenticationResult
{
    Unknown, Failure, LockedOut, TooManyAttempts, FailedTwoFactor, NeedTwoFactor, NeedTwoFactorSetup, Disabled, PasswordExpired, AccessDenied,
    InstanceSuspended, RemoteAuthDenyRemotingConnections, RemoteAuthLocalInstancesOnly, DeniedRemoteAuthServer, RemoteAuthServerFailure,
    /// <summary>
    /// The other members take 0 to 14 in order, so the jump to 100 keeps them clear of the three
    /// aliases. Because the aliases share one value they compare equal, and Enum.ToString on that
    /// value may give any of the three names.
    /// </summary>
    Success = 100, Allow = 100, Authenticated = 100
}

public enum AuthenticationRequirement { TwoFactorCode }

public interface IAuthUser
{
    Guid ID { get; }
    string Name { get; }
}

public interface IAuthRole
{
    Guid Id { get; }
    string Name { get; }
    List<string> Permissions { get; }
    bool IsCommonRole { get; }
}

public interface ILoginToken { }

public interface IInternalAuthStore
{
    /// <summary>
    /// Users and roles are loaded and saved as whole dictionaries keyed by their IDs, not one
    /// record at a time.
    /// </summary>
    Dictionary<Guid, AuthUser> LoadUsers();
    Dictionary<Guid, AuthRole> LoadRoles();
    void SaveUsers(Dictionary<Guid, AuthUser> UserData);
    void SaveRoles(Dictionary<Guid, AuthRole> RoleData);
}


internal interface ILDAPAuth
{
    LDAPAuthResponse Authenticate(string username, string password);
    IEnumerable<string> GetUserGroups(string username);
}

public class UserInfo
{
    public Guid ID { get; set; }
    public string Name { get; set; }
    public string EmailAddress { get; set; }
    public bool IsTwoFactorEnabled { get; set; }
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public bool PasswordExpires { get; set; }
    public bool CannotChangePassword { get; set; }
    public DateTime LastLogin { get; set; }
    public bool IsSuperUser { get; set; }
    public bool IsLDAPUser { get; set; }
    public bool IsOIDCUser { get; set; }
    public string OIDCSub { get; set; }
    public IEnumerable<Guid> Roles { get; set; }
    public string AvatarBase64 { get; set; }

    /// <summary>
    /// Renames as it copies (UsesTwoFactor becomes IsTwoFactorEnabled, IsSuperAdmin becomes
    /// IsSuperUser) and reduces roles to their IDs. A null Roles list becomes an empty list rather
    /// than null.
    /// </summary>
    public static UserInfo FromAuthUser(AuthUser user) => new()
    {
        ID = user.ID, Name = user.Name, EmailAddress = user.EmailAddress, IsTwoFactorEnabled = user.UsesTwoFactor, Disabled = user.Disabled,
        MustChangePassword = user.MustChangePassword, PasswordExpires = user.PasswordExpires, CannotChangePassword = user.CannotChangePassword,
        LastLogin = user.LastLogin, IsSuperUser = user.IsSuperAdmin, IsLDAPUser = user.IsLDAPUser, IsOIDCUser = user.IsOIDCUser,
        OIDCSub = user.OIDCSub, Roles = user.Roles?.Select(r => r.Id).ToList() ?? [], AvatarBase64 = user.AvatarBase64
    };
}

public class UserInfoSummary
{
    public Guid ID { get; set; }
    public string Username { get; set; }
    public string EmailAddress { get; set; }
    public bool IsTwoFactorEnabled { get; set; }
    public bool Disabled { get; set; }
    public DateTime LastLogin { get; set; }
    public bool IsLDAPUser { get; set; }
    public bool IsOIDCUser { get; set; }

    /// <summary>
    /// Returns null for null input. Name becomes Username, and the roles, super-user and password
    /// flags, OIDC sub and avatar are dropped.
    /// </summary>
    public static UserInfoSummary FromUserInfo(UserInfo info) => info == null ? null : new()
    {
        ID = info.ID, Username = info.Name, EmailAddress = info.EmailAddress, IsTwoFactorEnabled = info.IsTwoFactorEnabled,
        Disabled = info.Disabled, LastLogin = info.LastLogin, IsLDAPUser = info.IsLDAPUser, IsOIDCUser = info.IsOIDCUser
    };
}

public class AuthUserSummary
{
    public Guid ID { get; set; }
    public string Name { get; set; }
}

public class AuthRoleSummary
{
    public Guid ID { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsDefault { get; set; }
    public bool Hidden { get; set; }
    public bool IsInstanceSpecific { get; set; }
    public bool IsCommonRole { get; set; }
    public bool DisableEdits { get; set; }
    public List<string> Permissions { get; set; }
    public IEnumerable<AuthUserSummary> Members { get; set; }
}

public class AuthenticationResponse
{
    public AuthenticationResult Result { get; set; }
    public string Reason { get; set; }
    public UserInfoSummary UserInfo { get; set; }
    /// <summary>
    /// Left out when Newtonsoft.Json serialises the response, so the live session object is never
    /// written to the client.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore] public WebSession Session { get; set; }
    /// <summary>
    /// Starts as an empty list, so a response that grants nothing still serialises an empty array
    /// rather than null.
    /// </summary>
    public List<string> Permissions { get; set; } = [];
    public string NewToken { get; set; }
    public object Data { get; set; }
}

public class TwoFactorSetupInfo
{
    public string Url { get; set; }
    public string ManualKey { get; set; }
}

public class WebauthnCredentialSummary
{
    /// <summary>
    /// An int rather than a Guid; it is the value RevokeWebauthnCredential takes.
    /// </summary>
    public int ID { get; set; }
    public string Description { get; set; }
    public DateTime CreatedUTC { get; set; }
    public DateTime? LastUsedUTC { get; set; }
}

public class WebauthnLoginInfo
{
    public IEnumerable<string> Ids { get; set; }
    public string Challenge { get; set; }
}
