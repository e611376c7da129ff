/*
 * Keeps the local user and role database in memory and handles login, token, two-factor, WebAuthn,
 * SSH public-key, LDAP and OIDC authentication against it. InitAsync must run after construction.
 * It loads Users and Roles from the store, applies one-shot credentials from settings, adds the
 * built-in system user and makes sure a super-admin role exists. Mutating methods edit the
 * in-memory dictionaries and then call SaveAuthDataAsync, which writes them back under a
 * single-slot semaphore and rebuilds the user-to-role links. Which users and roles a caller can
 * see depends on the ambient session's instance scope and permissions. Authenticate rate-limits
 * per address, picks a credential type, checks account restrictions and evaluates permission nodes
 * before it creates a session.
 */
#nullable enable
using ModuleShared;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SylaLor.AMPSettings;
using SylaLor.WebServer;
using ModuleShared.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Text;
using Google.Authenticator;
using Microsoft.IdentityModel.Tokens;
using PeterO.Cbor;
using System.Net;
using System.Collections.Concurrent;

namespace SylaLor.Authentication;

public partial class InternalAuth : IAuthenticationProvider, ITokenRequester, IDisposable
{
	/// <summary>
	/// Keyed by user ID. LoadAuthDataAsync replaces the whole dictionary, so any reference taken
	/// before a reload goes stale.
	/// </summary>
	private Dictionary<Guid, AuthUser> Users = [];
	/// <summary>
	/// Keyed by role ID. A user's private role uses the user's ID as its key. This is how
	/// UpdateRoleUserMappings finds DefaultRole and how EvaluateUserPermissions tells private roles
	/// from shared ones.
	/// </summary>
	private Dictionary<Guid, AuthRole> Roles = [];
	private readonly ILogger log;
	private readonly Config config;
	private readonly IInternalAuthStore store;
	private readonly IAuditLog audit;
	private readonly IAMPInstanceInfo info;
	private readonly ApiService apiService;

	/// <summary>
	/// Lists the users the session may see. Hidden and internal users are never included, and a
	/// user must be unowned or owned by the session's remote instance. Of those, the caller sees
	/// themselves and the users they created, or everyone when the session holds
	/// AccessExternalPermissions. Each call builds a new dictionary.
	/// </summary>
	private Dictionary<Guid, AuthUser> GetAccessibleUsers(IWebSession session) => Users.Values
			.Where( x => !x.Hidden &&
			             !x.Internal &&
			             (!x.OwnedByInstance.HasValue || x.OwnedByInstance == session.RemoteInstanceID) &&
			             (session.HasPermission(WebServer.WebMethods.UserManagementPermissions.AccessExternalPermissions) || x.CreatedByUser == session.UserId || x.ID == session.UserId))
		.ToDictionary(kvp => kvp.ID);

	/// <summary>
	/// Uses the same scoping as GetAccessibleUsers, but membership in a role also makes it visible.
	/// Hidden roles, such as per-user roles, are excluded unless AllowHiddenRoles is set. The x.Id
	/// == session.UserId test admits the caller's own per-user role.
	/// </summary>
	private Dictionary<Guid, AuthRole> GetAccessibleRoles(IWebSession session, bool AllowHiddenRoles = false) =>
		Roles.Values.Where(x => (!x.Hidden | AllowHiddenRoles) &&
		(!x.OwnedByInstance.HasValue || x.OwnedByInstance == session.RemoteInstanceID) &&
		(session.HasPermission(WebServer.WebMethods.UserManagementPermissions.AccessExternalPermissions) || x.CreatedByUser == session.UserId || x.Id == session.UserId || x.MemberIDs.Contains(session.UserId)))
		.ToDictionary(kvp => kvp.Id);

	/// <summary>
	/// Single-role form of the GetAccessibleRoles filter, used as the gate by the role-editing
	/// methods. Unlike the list form, it admits hidden roles by default. Callers report a failure
	/// here with the same "no such role" reply as a missing ID.
	/// </summary>
	public static bool UserMayAccessRole(AuthRole role, IWebSession session, bool AllowHiddenRoles = true) =>
		(!role.Hidden | AllowHiddenRoles) &&
		(!role.OwnedByInstance.HasValue || role.OwnedByInstance == session.RemoteInstanceID) &&
		(session.HasPermission(WebServer.WebMethods.UserManagementPermissions.AccessExternalPermissions) || role.CreatedByUser == session.UserId || role.Id == session.UserId || role.MemberIDs.Contains(session.UserId));

	public string ProviderName => "Internal";
	public bool SupportsPasswordChange => true;
	public bool SupportsUserDisable => true;
	public bool SupportsTokenInjection => true;
	public bool SupportsTwoFactor => true;

	/// <summary>
	/// One entry per login attempt inside the rate-limit window. The random Id is the key in
	/// AuthRequests, so two attempts from one host with the same timestamp do not collide.
	/// </summary>
	private class AuthenticationRequest
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public DateTime Timestamp { get; set; }
		public IPAddress? RemoteHost { get; set; }
	}

	/// <summary>
	/// Assertion fields the browser sends on WebAuthn login, each base64url-encoded.
	/// ValidateWebauthnLogin decodes the whole token into this shape.
	/// </summary>
	private sealed class WebauthnClientLoginInfo
	{
		[Newtonsoft.Json.JsonProperty("signature")]
		public string Signature { get; set; } = "";

		[Newtonsoft.Json.JsonProperty("authenticatorData")]
		public string AuthenticatorData { get; set; } = "";

		[Newtonsoft.Json.JsonProperty("clientDataJSON")]
		public string ClientDataJSON { get; set; } = "";
	}

	/// <summary>
	/// COSE public key as rendered to JSON. Labels 1, 3, -1, -2 and -3 are the COSE key type,
	/// algorithm, curve and the EC point's X and Y coordinates. ValidateSignature reads only X and
	/// Y.
	/// </summary>
	private sealed class WebauthnKeyInfo
	{
		[Newtonsoft.Json.JsonProperty("1")]
		public string KeyType { get; set; } = "";

		[Newtonsoft.Json.JsonProperty("3")]
		public string Algorithm { get; set; } = "";

		[Newtonsoft.Json.JsonProperty("-1")]
		public string Curve { get; set; } = "";

		[Newtonsoft.Json.JsonProperty("-2")]
		public string X { get; set; } = "";

		[Newtonsoft.Json.JsonProperty("-3")]
		public string Y { get; set; } = "";
	}

	/// <summary>
	/// Login attempts within the sliding window, keyed by request Id. A concurrent dictionary lets
	/// parallel logins add and prune entries without an explicit lock.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, AuthenticationRequest> AuthRequests = new();
	/// <summary>
	/// Held in memory only and never saved or loaded, so the list starts empty in every new
	/// instance and lasts until ClearBans.
	/// </summary>
	private readonly List<IPAddress> BannedIPs = [];
	/// <summary>
	/// Single-slot lock taken by SaveAuthDataAsync and by the methods that edit Users directly.
	/// SemaphoreSlim is not re-entrant, so a holder must release it before calling
	/// SaveAuthDataAsync or LoadAuthDataAsync (which ends in a save). Otherwise the call waits
	/// forever.
	/// </summary>
	private readonly SemaphoreSlim _authDataSemaphore = new(1, 1);

	/// <summary>
	/// CreateUser compares these with the lower-cased requested name, so "Root" and "ROOT" are
	/// refused too.
	/// </summary>
	public readonly string[] BanUsernames = ["apache", "debian", "ftp", "mysql", "oracle", "pi", "postgres", "root", "sshd", "test", "ubuntu", "user", "glassfish", "hadoop"];

	/// <summary>
	/// Explains in words how Node is decided for User by scanning every role and permission in
	/// order. A matching "-" entry returns at once, so a deny in any role wins even if an earlier
	/// role allowed the node. Otherwise the message names the last allowing match. The user is
	/// looked up without session filtering.
	/// </summary>
	public string GetPermissionReason(string User, string Node)
	{
		AuthUser userAccount = GetUser(User, true);

		bool permitted = false;
		string permissibleRole = "";
		string nodeMatch = "";
		bool nodeMayContainWildcard = false;
		
		foreach (IAuthRole role in userAccount.Roles)
		{
			foreach (string perm in role.Permissions)
			{
				string targetPerm = perm;
				bool deny = false;
				// Strips the deny marker so the wildcard test runs on the bare node; for "-Core.X"
				// the pattern tested is "Core.X".
				if (perm.StartsWith('-'))
				{
					targetPerm = perm[1..];
					deny = true;
				}

				if (Wildcard.ToRegex(targetPerm).IsMatch(Node))
				{
					if (deny)
					{
						return $"{User} is a member of the {role.Name} role, which explicitly denies the {targetPerm} permission.";
					}

					permitted = true;
					permissibleRole = role.Name;
					nodeMatch = perm;
					// Affects only the wording: any "*" or "?" in a matching entry switches the
					// message to the wildcard form.
					if (perm.Contains('*') || perm.Contains('?'))
					{
						nodeMayContainWildcard = true;
					}
				}
			}
		}

		if (permitted)
		{
            if (nodeMayContainWildcard)
            {
                return $"{User} is a member of the {permissibleRole} role, which contains the {nodeMatch} wildcard permission that matches {Node}, and the user is not a member of any role that explicitly denies it.";
            }

			return $"{User} is a member of the {permissibleRole} role, which contains the {nodeMatch} permission, and the user is not a member of any role that explicitly denies it.";
		}

		// No matching entry in any role means the node is denied by default.
		return $"{User} is not a member of any role which permits the {Node} permission, so it is implicitly denied.";
	}

	/// <summary>
	/// Not readonly because InitAsync turns it off when the licence lacks the directory feature.
	/// UseLDAP3 and AllowLocalUsersWithLDAP are fixed at construction.
	/// </summary>
	private bool UseLDAPAuth;
	private readonly bool UseLDAP3;
	private readonly bool AllowLocalUsersWithLDAP;
	/// <summary>
	/// Created only on Windows when LDAP logins are enabled; null otherwise.
	/// </summary>
	private readonly ILDAPAuth? ldap;
	/// <summary>
	/// Optional feature supplied by InitAsync. When it is null, EvaluateUserPermissions treats
	/// every remote instance as unregistered and Authenticate treats none as suspended.
	/// </summary>
	private IInstanceAuthInfoProvider? instanceInfo;
	
	/// <summary>
	/// User agent stamped on tokens made by InjectToken. When renewing, Authenticate uses it to
	/// tell injected tokens from remember-me tokens.
	/// </summary>
	private const string InjectedTokenUserAgent = "AMP Internal Token Injector/1.0";

	/// <summary>
	/// Must run once after construction and before any login. It binds the optional instance-info
	/// feature, applies the licence check to LDAP, then loads users and roles.
	/// </summary>
	public async Task InitAsync(IFeatureManager? features = null)
	{
		if (features?.GetFeatureIsAvailable<IInstanceAuthInfoProvider>() == true)
		{
			instanceInfo = features.RequestFeature<IInstanceAuthInfoProvider>();
		}

		// Only the flag is cleared. The ldap object stays constructed, but Authenticate checks
		// UseLDAPAuth before using it.
		if (ldap is not null && !info.LicencedFeatures.Contains(LicenceFeatures.ActiveDirectoryAuthentication))
		{
			UseLDAPAuth = false;
			log.Info($"LDAP authentication unavailable - no licence present that permits this feature.");
		}

		await LoadAuthDataAsync();
	}

	/// <summary>
	/// Reads the login settings once. UseLDAP3 and AllowLocalUsersWithLDAP can only be true when
	/// LDAP logins are on.
	/// </summary>
	public InternalAuth(Config config, ILogger log, IInternalAuthStore store, IAuditLog audit, IAMPInstanceInfo info,
		ApiService apiService)
	{
		this.log = log;
		this.config = config;
		this.store = store;
		this.audit = audit;
		this.info = info;
		this.apiService = apiService;
		UseLDAPAuth = config.Global.Login.UseLDAPLogins;
		UseLDAP3 = config.Global.Login.UseLDAP3 && UseLDAPAuth;
		AllowLocalUsersWithLDAP = config.Global.Login.AllowLocalUsersWithLDAP && UseLDAPAuth;

		// LDAP is wired up only on Windows. On other systems ldap stays null, and the matching
		// Windows check in Authenticate skips the LDAP path.
		if (OperatingSystem.IsWindows() && UseLDAPAuth)
		{
			log.Info($"LDAP authentication enabled for domain {config.Global.Login.LDAPAuthDomain}");

			if (UseLDAP3)
			{
				ldap = new LDAPDSAuth(config.Global.Login.LDAP3Host,
					config.Global.Login.LDAP3UserDN, 
					config.Global.Login.LDAPQueryPassword, 
					config.Global.Login.LDAP3FilterDN, 
					config.Global.Login.LDAPStripDomainFromFilter,
					config.Global.Login.LDAPGroupPrefix,
					config.Global.Login.LDAP3UsesSSL,
					config.Global.Login.LDAPUserDomain, 
					config.Global.Login.LDAPADPre2000,
					log);
			}
			else
			{
				ldap = new LDAPAuth(config.Global.Login.LDAPAuthDomain, 
					config.Global.Login.LDAPUserDomain, 
					config.Global.Login.LDAPADPre2000,
					config.Global.Login.LDAPStripDomainFromFilter, 
					config.Global.Login.LDAPGroupPrefix,
					log,
					config.Global.Login.LDAPQueryUsername,
					config.Global.Login.LDAPQueryPassword);	
			}
		}

		// Keeps the single configured reverse proxy host in the list form as well;
		// AddIfNotContains avoids adding a duplicate on each construction.
		config.Global.Webserver.ReverseProxyHosts.AddIfNotContains(config.Global.Webserver.ReverseProxyHost.ToString());
	}
	
	/// <summary>
	/// Applies credentials given through settings. An unknown name creates a super-admin; a known
	/// name with a hash resets that user's password and clears two-factor. The settings fields are
	/// then blanked and saved, so each supplied value is applied only once.
	/// </summary>
	private async Task UpdateAuthDataFromSettingsAsync()
	{
		// A hash without a username cannot be applied, so it stays in settings and only a warning
		// is logged.
		if (string.IsNullOrEmpty(config.Global.Login.Username))
		{
			if (!string.IsNullOrWhiteSpace(config.Global.Login.PasswordHash))
			{
				log.Warning((RawString)"-setpass(base64) was specified but no user was set via +Core.Login.Username, login change cannot proceed.");
			}
			
			return;
		}
		
		// The match ignores case, so "Admin" in settings finds "admin" in the store.
		AuthUser User = Users.FirstOrDefault(u => u.Value.Name.Equals(config.Global.Login.Username, StringComparison.OrdinalIgnoreCase)).Value;

		bool saveConfig = false;
		
		if (User is null)
		{
			User = new AuthUser
			{
				Name = config.Global.Login.Username,
				PasswordHash = config.Global.Login.PasswordHash,
				IsSuperAdmin = true,
				Internal = false,
				Hidden = false,
				NoStore = false,
				HashType = HashType.SHA256_CRYPT,
				CreatedByUser = Guid.Empty,
			};
			saveConfig = true;
		}
		else
		{
			if (!string.IsNullOrWhiteSpace(config.Global.Login.PasswordHash))
			{
				User.PasswordHash = config.Global.Login.PasswordHash;
				User.HashType = HashType.SHA256_CRYPT;
				// A reset password would be unusable behind the old authenticator, so two-factor
				// is turned off and its secret cleared.
				User.UsesTwoFactor = false;
				User.TwoFactorSecret = string.Empty;
				saveConfig = true;
			}

			// True for any name that reaches this point unless the name is all whitespace. It
			// rewrites the stored name with the casing from settings, so "admin" becomes "Admin".
			if (!string.IsNullOrWhiteSpace(config.Global.Login.Username))
			{
				User.Name = config.Global.Login.Username;
				saveConfig = true;
			}
		}
		
		if (saveConfig)
		{
			// Blanks the one-shot settings before the users are saved, so the same hash is not
			// applied again on the next load.
			config.Global.Login.Username = "";
			config.Global.Login.PasswordHash = "";
			config.Save();

			// Indexer assignment either adds a newly created user or overwrites the existing entry
			// under the same ID.
			Users[User.ID] = User;
			await SaveAuthDataAsync();
		}
	}
	
	/// <summary>
	/// Exact, case-sensitive name match. With IgnorePermissions false, the search covers only users
	/// the current session may see, so hidden and internal users are never found that way.
	/// </summary>
	private AuthUser? GetUser(string Username, bool IgnorePermissions = false) => (IgnorePermissions ? Users : GetAccessibleUsers(AmpSession.Current)).Values.FirstOrDefault(v => v.Name == Username);
	/// <summary>
	/// Same lookup, keyed by the OIDC subject claim instead of the name.
	/// </summary>
	private AuthUser? GetOIDCUser(string OIDCSub, bool IgnorePermissions = false) => (IgnorePermissions ? Users : GetAccessibleUsers(AmpSession.Current)).Values.FirstOrDefault(v => v.OIDCSub == OIDCSub);

	/// <summary>
	/// Writes all stored users and roles, then rebuilds the in-memory role links. Internal and
	/// NoStore users, such as the system user added at load, are filtered out and never persisted.
	/// The work runs on the thread pool under _authDataSemaphore, so saves never overlap.
	/// </summary>
	private async Task SaveAuthDataAsync()
	{
		await _authDataSemaphore.WaitAsync();
		try
		{
			await Task.Run(() =>
			{
				// The store receives a separate dictionary rather than Users itself.
				Dictionary<Guid, AuthUser> users = new Dictionary<Guid, AuthUser>(Users
					.Where(u => !u.Value.Internal && !u.Value.NoStore)
					.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));

				store.SaveUsers(users);
				store.SaveRoles(new Dictionary<Guid, AuthRole>(Roles));

				// Runs after every save, so User.Roles, DefaultRole and Role.Members reflect any
				// MemberIDs edits the caller made.
				UpdateRoleUserMappings();
			});
		}
		finally
		{
			_authDataSemaphore.Release();
		}
	}
	
	/// <summary>
	/// Replaces Users and Roles from the store, applies credentials from settings, adds the system
	/// user, guarantees a super-admin role, then saves. DeleteInstanceUsers also calls it to
	/// discard a failed batch delete.
	/// </summary>
	private async Task LoadAuthDataAsync()
	{
		await Task.Run(() =>
		{
			Users = store.LoadUsers();
			Roles = store.LoadRoles();

			UpdateRoleUserMappings();
		});

		// Shared roles only trigger a warning here; they stay loaded.
		if (Roles.Any(r => r.Value.IsCommonRole) && !info.LicencedFeatures.Contains(LicenceFeatures.AmpTemplates))
		{
			log.Warning((RawString)$"Shared roles were present, but the licence does not permit this feature. Please re-activate with a licence that includes this feature.");
		}

		await UpdateAuthDataFromSettingsAsync();

		// Built-in system identity whose ID is the empty GUID. It is internal, hidden and never
		// stored. RequestTokenAsync can mint short-lived tokens for it, but Authenticate rejects
		// internal users that sign in without a token.
		AuthUser System = new()
		{
			ID = Guid.Empty,
			Name = "AMP_SYSTEM",
			NoStore = true,
			Internal = true,
			Hidden = true,
			IsSuperAdmin = true,
			OwnedByInstance = null,
			CreatedByUser = Guid.Empty,
		};

		// Dictionary.Add throws on a duplicate key. SaveAuthDataAsync never writes this user, so a
		// load of what it saved contains no Guid.Empty entry.
		Users.Add(System.ID, System);

		// The super-admin role is recognised by its flags rather than its name: internal, locked
		// against edits, not a default role, and created by nobody.
		AuthRole? SuperAdminRole = Roles.Values.FirstOrDefault(r => r.IsInternal && r.DisableEdits && !r.IsDefault &&
		                                                            (r.CreatedByUser == Guid.Empty || r.CreatedByUser is null));

		if (SuperAdminRole is not null)
		{
			// Make sure all superadmin users are in the superadmin role
			IEnumerable<Guid> Override = Users
				.Where(u => u.Value.IsSuperAdmin && !SuperAdminRole.MemberIDs.Contains(u.Key)).Select(kvp => kvp.Key);

			// Only missing IDs are added, so repeated loads do not duplicate members. The system
			// user is a super-admin, so it is included as well.
			SuperAdminRole.MemberIDs.AddRange(Override);
		}
		else
		{
			// When no such role exists, one is created with the all-matching "*" node and every
			// current super-admin as a member, the system user included.
			SuperAdminRole = new AuthRole
			{
				Id = Guid.NewGuid(),
				Name = "Super Admins",
				Description =
					"Members of this group have full control over this AMP installation and any that it in turn has control over",
				Permissions = { "*" },
				MemberIDs = Users.Where(u => u.Value.IsSuperAdmin).Select(u => u.Key).ToList(),
				IsInternal = true,
				DisableEdits = true,
				CreatedByUser = Guid.Empty,
			};

			Roles[SuperAdminRole.Id] = SuperAdminRole;
		}

		// Needed again because super-admin membership may have changed after the mapping done
		// during the load.
		UpdateRoleUserMappings();

		await SaveAuthDataAsync();
	}
	
	/// <summary>
	/// Rebuilds the object links from the ID lists, which are what gets stored. User.Roles and
	/// Role.Members are deferred queries over the current dictionaries: they follow later MemberIDs
	/// edits, but not a replacement of Users or Roles. DefaultRole is the role whose key equals the
	/// user's ID.
	/// </summary>
	private void UpdateRoleUserMappings()
	{
		Users.Values.ForEach(u =>
		{
			u.Roles = Roles.Where(kvp => kvp.Value.MemberIDs.Contains(u.ID)).Select(kvp => kvp.Value);
			u.DefaultRole = Roles.FirstOrDefault(kvp => kvp.Key == u.ID).Value;
			// Ensures a token list exists, because InjectToken and Authenticate add to it
			// directly.
			u.Tokens ??= [];
		});

		Roles.Values.ForEach(r =>
		{
			r.Members = Users.Where(u => r.MemberIDs.Contains(u.Value.ID)).Select(kvp => kvp.Value);
		});
	}

    /// <summary>
    /// Moves a user into an instance's scope, or back to global when InstanceId is null, and saves.
    /// No session visibility check is applied.
    /// </summary>
    public async Task<ActionResult> SetUserInstance(Guid UserId, Guid? InstanceId)
    {
        if (!Users.TryGetValue(UserId, out AuthUser? user))
	        return ActionResult.FailureReason( "No such user with the given Id");
        
        user.OwnedByInstance = InstanceId;
        audit.AddAuditLogEntry(AuthAuditEvents.CreateUser, $"User {user.Name} was assigned to instance {InstanceId?.ToString() ?? "None"}.");
        
        await SaveAuthDataAsync(); 
        return ActionResult.Success;
    }

	/// <summary>
	/// Lists the current session user's WebAuthn credentials in summary form. With no session or an
	/// unknown user, the list is empty.
	/// </summary>
	public IEnumerable<WebauthnCredentialSummary> GetWebauthnCredentialSummaries()
	{
		if (AmpSession.Current is null)
			return [];

		AuthUser? User = GetUser(AmpSession.Current.Username, true);
        
		if (User is null)
			return [];
		
		return User.WebauthnCredentials.Select(c => c.ToSummary()).ToList();
    }

	/// <summary>
	/// Removes a credential by its numeric ID for the current session's user. The lookup is
	/// session-filtered, so hidden or internal users get "not a local user".
	/// </summary>
	public async Task<ActionResult> RevokeWebauthnCredential(int ID)
	{
		if (AmpSession.Current is null)
			return ActionResult.FailureReason("No session");

		AuthUser? User = GetUser(AmpSession.Current.Username);

		if (User is null)
			return ActionResult.FailureReason( "User is not a local user");

		WebauthnCredential? cred = User.WebauthnCredentials.Find(c => c.ID == ID);

		if (cred is null)
			return ActionResult.FailureReason( "No such credential");

		User.WebauthnCredentials.Remove(cred);
		
		await SaveAuthDataAsync();
		
		return ActionResult.Success;
	}

	/// <summary>
	/// When OIDC is enabled, a missing or empty password creates an OIDC user instead of going
	/// through the password rules.
	/// </summary>
	public Task<ActionResult<Guid>> CreateUser(string Username, string? Password) => CreateUser(Username, Password, false, string.IsNullOrEmpty(Password) && config.Global.Login.UseOIDC);

	/// <summary>
	/// Validates the name, creates the user plus a hidden per-user role that shares its ID, writes
	/// an audit entry and saves. The user belongs to the session's remote instance, if there is
	/// one, and records the session user as its creator.
	/// </summary>
	public async Task<ActionResult<Guid>> CreateUser(string Username, string? Password, bool IsSSOUser, bool IsOIDCUser = false, string? OIDCSub = null)
	{
		if (string.IsNullOrWhiteSpace(Username))
		{
			return ActionResult<Guid>.FailureReason("A username must be specified.");
		}

		// Block AI attempts to get a username called 'root'
		if (BanUsernames.Contains(Username.ToLower()))
		{
			return ActionResult<Guid>.FailureReason($"'{Username}' is a reserved username and cannot be used.", "https://discourse.example/docs?topic=2296", "Honeypot Usernames");
		}
		
		// Names must be unique within a scope, ignoring case. Only users that are global or owned
		// by the calling instance count as clashes, so two instances may each have an "alice".
		AuthUser? ExistingUser = Users.Values.FirstOrDefault(user => (!user.OwnedByInstance.HasValue || user.OwnedByInstance == AmpSession.Current?.RemoteInstanceID) && user.Name.Equals(Username, StringComparison.InvariantCultureIgnoreCase));

		if (ExistingUser is not null)
		{
			if (!ExistingUser.OwnedByInstance.HasValue || ExistingUser.OwnedByInstance == AmpSession.Current.RemoteInstanceID)
			{
				return ActionResult<Guid>.FailureReason("A user with this name already exists.");
			}

			log.Warning($"User {ExistingUser} is already owned by instance {ExistingUser.OwnedByInstance?.ToString() ?? "NULL"}, but a user with the same name is being created by instance {AmpSession.Current?.RemoteInstanceID.ToString() ?? "NULL"}.");
			
			return ActionResult<Guid>.FailureReason("This username is not currently available. A user with this same name already exists for a different instance.");
		}

		// "@" is reserved because Authenticate reads "name@serverId" as a remote login for
		// serverId.
		if (Username.Contains('@'))
		{
			return ActionResult<Guid>.FailureReason("Usernames may not contain the @ character.");
		}
		
		// The count covers every entry in Users, including the system user.
		if (info.HasFeature(LicenceFeatures.LimitedUsers) && Users.Count >= 4)
		{
			return ActionResult<Guid>.FailureReason(
				"This AMP installation is limited to 3 users in addition to the admin user. Please upgrade to AMP Professional Edition or higher if more users are required.");
		}
		
		AuthUser newUser = new AuthUser
        {
            ID = Guid.NewGuid(),
            OIDCSub = OIDCSub,
            Name = Username,
            HashType = HashType.SHA256_CRYPT,
            LastLogin = DateTime.UtcNow,
            OwnedByInstance = AmpSession.Current?.RemoteInstanceID,
            IsLDAPUser = IsSSOUser,
            IsOIDCUser = IsOIDCUser,
            CannotChangePassword = IsSSOUser,
            CreatedByUser  = AmpSession.Current?.UserId
        };
        
		// SSO and OIDC users get no password hash; their credentials are checked by LDAP or the
		// OIDC provider.
		if (!IsSSOUser && !IsOIDCUser)
		{
			ActionResult SetPasswordResult = newUser.SetPassword(Password, true, 90);
			
			if (!SetPasswordResult.Status)
			{
				return ActionResult<Guid>.FromActionResult(SetPasswordResult);
			}
		}

		// Private role with the same ID as the user. Its only grant is Instances.<id>.Manage for
		// the calling instance, or this one if there is none. Authenticate requires that node
		// before it allows a login.
		AuthRole newUserRole = new AuthRole
		{
            Id = newUser.ID,
            Name = "__AMPUSER_" + Username,
            Hidden = true,
            Description = "User specific permissions for " + Username,
            MemberIDs = new List<Guid>{newUser.ID},
            Members = [newUser],
            OwnedByInstance = AmpSession.Current?.RemoteInstanceID,
            CreatedByUser  = AmpSession.Current?.UserId,
            Permissions = [$"Instances.{AmpSession.Current?.RemoteInstanceID??info.InstanceId}.Manage"]
        };

		newUser.DefaultRole = newUserRole;
		
		audit.AddAuditLogEntry(AuthAuditEvents.CreateUser, $"{(IsSSOUser ? "SSO User" : IsOIDCUser ? "OIDC User" : "User")} {newUser.Name} ({newUser.ID}) was created.");
		
		Users.Add(newUser.ID, newUser);
		Roles.Add(newUserRole.Id, newUserRole);

		await SaveAuthDataAsync();
		
		return ActionResult<Guid>.Success(newUser.ID);
	}

	/// <summary>
	/// Removes every user owned by InstanceId while holding the lock, then saves after releasing
	/// it. If anything throws mid-loop, state is reloaded from the store so a partial removal is
	/// discarded.
	/// </summary>
	public async Task<ActionResult> DeleteInstanceUsers(Guid InstanceId)
    {
        Exception? caughtEx = null;

        await _authDataSemaphore.WaitAsync();

        try
        {
            // Materialised with ToList so that removing from Users inside the loop does not
            // disturb the enumeration.
            List<KeyValuePair<Guid, AuthUser>> UsersToDelete = Users.Where(kvp => kvp.Value.OwnedByInstance == InstanceId).ToList();
		
	        try
	        {
		        foreach ((Guid key, AuthUser authUser) in UsersToDelete)
		        {
			        audit.AddAuditLogEntry(AuthAuditEvents.DeleteUser, $"User {authUser.Name} ({key}) was deleted.");
			        Users.Remove(key);
		        }
	        }
	        catch (Exception e)
	        {
		        caughtEx = e;
	        }
        }
        finally
        {
            _authDataSemaphore.Release();
        }
        
        // The reload happens only after Release, because LoadAuthDataAsync ends in a save that
        // takes the same lock.
        if (caughtEx is not null)
        {
	        await LoadAuthDataAsync();
            return ActionResult.FailureReason($"Unable to delete instance users: {caughtEx.Message}");
        }
        
        await SaveAuthDataAsync();
        return ActionResult.Success;
    }

	/// <summary>
	/// A user must already be disabled before it can be deleted. The lookup is session-filtered, so
	/// callers cannot delete users outside their scope. Early returns release the lock in finally,
	/// and the save runs only after the release.
	/// </summary>
	public async Task<ActionResult> DeleteUser(string Username)
	{
		await _authDataSemaphore.WaitAsync();
		
		try
		{
			AuthUser? userToDelete = GetUser(Username);

			if (userToDelete is null)
				return ActionResult.FailureReason("User does not exist");

			if (!userToDelete.Disabled)
			{
				return ActionResult.FailureReason("Users must be disabled before they can be deleted.");
			}

			audit.AddAuditLogEntry(AuthAuditEvents.DeleteUser,
				$"User {userToDelete.Name} ({userToDelete.ID}) was deleted.");

			Users.Remove(userToDelete.ID);
		}
		finally
		{
			_authDataSemaphore.Release();
		}

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Mints a bearer token for a user found by exact name and returns it in clear text just once;
	/// only its SHA-256 hex digest is kept. An unknown name returns an empty string and saves
	/// nothing.
	/// </summary>
	public async Task<string> InjectToken(string Username, string Description = "", DateTime? Expires = null,
		IPAddress? IPAddress = null, IPAddress? RequestedByIP = null, bool DeleteImmediately = false, Guid? InstanceId = null)
	{
		string newTokenClear = string.Empty;

		await _authDataSemaphore.WaitAsync();
		
		try
		{
			AuthUser? targetUser = Users
				.Where(kvp => kvp.Value.Name.Equals(Username))
				.Select(kvp => kvp.Value)
				.FirstOrDefault();

			if (targetUser is null)
				return "";

			// The secret is a fresh GUID in its default hyphenated form. FindLoginToken hashes the
			// presented text the same way, so the exact string must be sent back.
			newTokenClear = Guid.NewGuid().ToString();
			// Upper-case hex of the SHA-256 of the UTF-8 bytes. TokenHashIndex holds the same
			// value and is the field FindLoginToken matches on.
			string hashedHexStr = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(newTokenClear)));
			
			AuthToken newToken = new()
			{
				TokenHash = hashedHexStr,
				TokenHashIndex = hashedHexStr,
				Expires = Expires,
				IP = IPAddress?.ToString() ?? string.Empty,
				RequestedByIP = RequestedByIP?.ToString() ?? string.Empty,
				Description = Description,
				UserAgent = InjectedTokenUserAgent,
				DeleteImmediately = DeleteImmediately,
				ForInstance = InstanceId
			};

			targetUser.Tokens.Add(newToken);
		}
		finally
		{
            _authDataSemaphore.Release();
		}
		
		await SaveAuthDataAsync();

		return newTokenClear;
	}

	/// <summary>
	/// Looks up one user by exact name among those the current session may see.
	/// </summary>
	public Task<UserInfo?> GetUserInfo(string Name) => 
		Task.FromResult(GetAccessibleUsers(AmpSession.Current).Values.Select(UserInfo.FromAuthUser).FirstOrDefault(u => u.Name == Name));


	/// <summary>
	/// Returns all users visible to the session, sorted by name.
	/// </summary>
	public Task<IEnumerable<UserInfo>> GetUsers() =>
		Task.FromResult(GetAccessibleUsers(AmpSession.Current).Values.Select(UserInfo.FromAuthUser).OrderBy(u => u.Name).AsEnumerable());


	/// <summary>
	/// Captures the first dot-separated segment of a node after an optional "-".
	/// "G.FileManager.Read" gives "G" and "-Core.X" gives "Core"; a node without a dot does not
	/// match.
	/// </summary>
	[GeneratedRegex($"^-?(.+?)\\..+$")]
	private static partial Regex PermissionRegex();
	
	/// <summary>
	/// Rewrites a role's nodes for a remote session or for a shared role. Entries matched by
	/// matchPermissionRegex lose their instance prefix but keep their sign, Instances nodes are
	/// appended unchanged, and everything else is dropped. For remote R, "-R.Core.X" becomes
	/// "-Core.X", "*.Core.Y" becomes "Core.Y", and "Q.Core.Z" is left out. Local non-shared roles
	/// are returned as stored.
	/// </summary>
	private static List<string> CalculateInstancePermissions(AuthRole role, Regex matchPermissionRegex)
	{
		if ((AmpSession.Current is not null && AmpSession.Current.RemoteInstanceID.HasValue) || role.IsCommonRole)
			return [.. role.Permissions.Select(p => matchPermissionRegex.Match(p)).Where(p => p.Success).Select(p => p.Result("$1$3")), 
				.. role.Permissions.Where(p => p.IsMatch("-?Instances\\."))];

		return role.Permissions;
	}

	/// <summary>
	/// Builds the summary sent to clients. IsInstanceSpecific just means the role has an owning
	/// instance.
	/// </summary>
	private static AuthRoleSummary RoleSummaryFromRole(KeyValuePair<Guid, AuthRole> kvp, Regex matchPermissionRegex) => new()
	{
		ID = kvp.Key,
		IsDefault = kvp.Value.IsDefault,
		Description = kvp.Value.Description,
		Name = kvp.Value.Name,
		Permissions = CalculateInstancePermissions(kvp.Value, matchPermissionRegex),
		Hidden = kvp.Value.Hidden,
		IsInstanceSpecific = kvp.Value.OwnedByInstance.HasValue,
		IsCommonRole = kvp.Value.IsCommonRole,
		Members = kvp.Value.Members.Select(m => new AuthUserSummary { ID = m.ID, Name = m.Name }),
		DisableEdits = kvp.Value.DisableEdits
	};

	/// <summary>
	/// Built from the session on each access. Locally it matches nodes prefixed by this instance's
	/// ID; for a remote session it matches that instance's ID or "*". The groups are sign, prefix
	/// and remainder, so "$1$3" drops the prefix.
	/// </summary>
	private Regex MatchPermissionRegex => AmpSession.Current?.RemoteInstanceID == null ? new Regex($@"^(-?)({info.InstanceId})\.(.+)$") : new Regex($@"^(-?)({AmpSession.Current.RemoteInstanceID}|\*)\.(.+)$");

	/// <summary>
	/// Returns the session's visible non-hidden roles, with their nodes adjusted by
	/// CalculateInstancePermissions.
	/// </summary>
	public Task<IEnumerable<AuthRoleSummary>> GetRoles() =>
		Task.FromResult(GetAccessibleRoles(AmpSession.Current, false).Select(kvp => RoleSummaryFromRole(kvp, MatchPermissionRegex)).ToList().AsEnumerable());

	/// <summary>
	/// Looks up one role by ID, hidden roles included, so per-user roles can be fetched. Returns
	/// null when the role is absent or not visible.
	/// </summary>
	public Task<AuthRoleSummary?> GetRole(Guid RoleId) =>
		Task.FromResult(GetAccessibleRoles(AmpSession.Current, true).Where(r => r.Key == RoleId).Select(kvp => RoleSummaryFromRole(kvp, MatchPermissionRegex)).FirstOrDefault());

	/// <summary>
	/// When failure logging is on, appends a line of timestamp and address to the configured file,
	/// with the timestamp in invariant sortable UTC form. The file is opened and closed on each
	/// call.
	/// </summary>
	private void LogFailure(IPAddress remoteAddress)
	{
		if (config.Global.Security.LogAuthFailures)
		{
			using StreamWriter writer = new StreamWriter(config.Global.Security.AuthFailureLogPath, true);

			writer.WriteLine($"{DateTime.UtcNow.ToString("s", System.Globalization.CultureInfo.InvariantCulture)} {remoteAddress}");
		}
	}

	/// <summary>
	/// Signs in a user already verified by an OIDC provider. It finds or creates the local account,
	/// copies subject, name and email from the claims, resyncs role membership from roles and
	/// groups, and opens a session. The info parameter hides the field, hence this.info for the
	/// licence check.
	/// </summary>
	public async Task<AuthenticationResponse> AuthenticateOIDCUser(HttpRequest request, OidcUserInfo info, Guid? serverId = null)
	{
		if (!this.info.HasFeature(LicenceFeatures.ActiveDirectoryAuthentication))
		{
			return new AuthenticationResponse
			{
				Result = AuthenticationResult.Failure,
				Reason = "OIDC authentication is not available - no licence present that permits this feature."
			};
		}

		// The subject match comes first. The name match covers OIDC accounts whose OIDCSub is
		// still empty, which ConvertUserToOIDC can leave.
		AuthUser? user = GetOIDCUser(info.Sub, true) ?? GetUser(info.Username, true);

		// A local or LDAP account with the same name is never taken over by an OIDC login.
		if (user is not null && !user.IsOIDCUser)
		{
			return new AuthenticationResponse
			{
				Result = AuthenticationResult.Failure,
				Reason = "User already exists but is not an OIDC user"
			};
		}

		// A user found by name that already belongs to another OIDC identity is not taken over.
		if (user is not null && !string.IsNullOrEmpty(user.OIDCSub) && user.OIDCSub != info.Sub)
		{
			return new AuthenticationResponse
			{
				Result = AuthenticationResult.Failure,
				Reason = "User already exists with another OIDC identity"
			};
		}

		IPAddress remoteAddress = config.Global.Webserver.GetEndpointAddress(request);
		string username = info.Username;

		if (user is null)
		{
			// Created without a password as an OIDC user that carries the subject, so the lookup
			// by subject just below finds it.
			ActionResult<Guid> result = await CreateUser(username, null, false, true, info.Sub);

			if (!result.Status)
			{
				return new AuthenticationResponse{Result = AuthenticationResult.Failure, Reason = result.Reason};
			}

			user = GetOIDCUser(info.Sub, true)!;
			user.IsOIDCUser = true;
			// Depending on settings, new OIDC accounts start disabled and fail the next check
			// until someone enables them.
			user.Disabled = config.Global.Login.OIDCNewUsersDisabledAtCreation;
		}

		if (user.Disabled)
		{
			audit.AddAuditLogEntry("Authentication", user.Name, AuthAuditEvents.LoginFailure, "OIDC: Account is disabled.");
			return new AuthenticationResponse { Result = AuthenticationResult.Disabled };
		}

		// The claims overwrite the stored subject, name and email on every login, so renaming the
		// provider account renames the local user.
		user.OIDCSub = info.Sub;

		user.Name = username;
		user.EmailAddress = info.Email;

		// Roles and groups are merged. With a prefix set, only names starting with it count and
		// the prefix is removed: with prefix "grp_", "grp_Admins" maps to role "Admins" while
		// "Staff" is only logged. An empty prefix keeps every name unchanged, because the slice
		// then starts at 0.
		IEnumerable<string> groups = (info.Roles ?? Enumerable.Empty<string>()).Concat(info.Groups ?? Enumerable.Empty<string>());
		string prefix = config.Global.Login.OIDCRoleNamePrefix;
		IEnumerable<string> prefixedGroups = string.IsNullOrEmpty(prefix) ? groups : groups.Where(g => g.StartsWith(prefix));
		IEnumerable<string> unprefixedGroups = groups.Except(prefixedGroups);

		IEnumerable<string> matchingRoleNames = prefixedGroups.Select(g => g[prefix.Length..]);

		log.Debug($"User {user.Name} has OIDC roles: [{string.Join(", ", info.Roles ?? new List<string>())}], groups: [{string.Join(", ", info.Groups ?? new List<string>())}]. Matched: [{string.Join(", ", matchingRoleNames)}]. Unmatched: [{string.Join(", ", unprefixedGroups)}].");

		// Replaces all of the user's memberships with the matched roles plus the private role,
		// then saves.
		await SetUserRolesAsync(user, matchingRoleNames);

		// Mirrors the session Authenticate creates. The session ID is also returned as a bearer
		// Authorization header when there is a response to write to.
		WebSession SessionObj = apiService.CreateSession(user.Name, remoteAddress,
			(string)request.Headers.ValueOrDefault<string, StringValues>("User-Agent", "UnknownUA"), null, "OIDC Login", 
			request.HttpContext.Connection.RemoteIpAddress, request);
		SessionObj.LoggedIn = true;
		SessionObj.Username = user.Name;
		SessionObj.UserId = user.ID;
		SessionObj.Email = user.EmailAddress;
		SessionObj.SessionType = "API";

		audit.AddAuditLogEntry("Authentication", user.Name, AuthAuditEvents.LoginSuccess, "");

		AuthenticationResponse Response = new()
		{
			Result = AuthenticationResult.Success,
			UserInfo = UserInfoSummary.FromUserInfo(UserInfo.FromAuthUser(user)),
			Session = SessionObj,
			Permissions = EvaluateUserPermissions(user, serverId)
		};

		if (request.HttpContext?.Response is not null)
		{
			request.HttpContext.Response.Headers.Authorization = $"Bearer {SessionObj.SessionID}";
		}

		return Response;
	}

	/// <summary>
	/// Drops the user from every role, then adds them to the first role matching each given name
	/// exactly; unknown names are ignored. The private role is re-added and the result saved.
	/// </summary>
	private async Task SetUserRolesAsync(AuthUser user, IEnumerable<string> roles)
	{
		foreach (KeyValuePair<Guid, AuthRole> kvp in Roles)
		{
			kvp.Value.MemberIDs.Remove(user.ID);
		}

		foreach (string roleName in roles)
		{
			Roles.Values.FirstOrDefault(r => r.Name == roleName)?.MemberIDs.Add(user.ID);	
		}

		Roles.Values.FirstOrDefault(r => r.Id == user.ID)?.MemberIDs.Add(user.ID);

		user.Roles = Roles.Values.Where(r => r.MemberIDs.Contains(user.ID));

		await SaveAuthDataAsync();
	}

	/// <summary>
	/// Flattens a user's roles into permission nodes for this instance or for ServerID. Unique
	/// nodes are collected, skipping shared-role nodes that do not target the instance, and
	/// UserIdentity.&lt;id&gt; is added. The Guid.Empty fallback role is added when only the
	/// private role is held. For remote targets, nodes aimed at other instances are dropped and
	/// unprefixed copies added. The list is then reduced and optionally stripped of "*." or
	/// instance prefixes.
	/// </summary>
	private List<string> EvaluateUserPermissions(AuthUser User, Guid? ServerID = null, bool InstanceNodeReduction = true)
	{
		IEnumerable<IAuthRole> userRoles = User.Roles ?? Enumerable.Empty<AuthRole>();
		Guid targetInstanceId = ServerID ?? info.InstanceId;
		List<string> collected = [];
		bool isRemote = ServerID.HasValue;

		log.Developer($"Processing roles for user: {User.Name}");

		foreach (IAuthRole role in userRoles)
		{
			log.Developer($"Processing role: {role.Name}");

			foreach (string permission in role.Permissions)
			{
				log.Developer($"Evaluating permission: {permission}");

				// This filter applies locally, or for a remote instance registered as a target.
				// There, a shared role's node is kept only if it contains the instance ID text or
				// starts with "Instances.", so template roles act only through instance-scoped
				// nodes.
				if ((isRemote && instanceInfo is not null && instanceInfo.InstanceIsRegisteredADSTarget(ServerID)) || !isRemote)
				{
					if (role.IsCommonRole && !permission.Contains(targetInstanceId.ToString()) && !permission.StartsWith("Instances."))
					{
						log.Developer($"Skipping permission {permission} for role {role.Name} because this is an ADS instance, the permission is on a template role, and it does not contain the instance ID {targetInstanceId} explicitely");
						continue;
					}
				}

				if (!collected.Contains(permission))
				{
					log.Developer($"Adding permission {permission} from role {role.Name}");
					collected.Add(permission);
				}
			}
		}

		log.Developer($"Finished processing roles for user {User.Name}");

		string identityNode = $"UserIdentity.{User.ID}";
		List<string> result = [.. collected, identityNode];

		// The private role's Id equals User.ID. When that is the user's only role, the role stored
		// under Guid.Empty supplies baseline nodes; any other membership turns the fallback off.
		if (!User.Roles.Any(r => User.ID != r.Id) && Roles.TryGetValue(Guid.Empty, out AuthRole? fallbackRole))
		{
			result.AddRange(fallbackRole.Permissions);
		}

		// For remote target G, "H.Foo.Bar" and "Core.X" are removed because their first segment is
		// not "*", "Instances", "UserIdentity" or G. "G.FileManager.Read" stays and gains a copy
		// "FileManager.Read". Nodes without a dot are always kept.
		if (isRemote)
		{
			result.RemoveAll(p =>
			{
				Match match = PermissionRegex().Match(p);
				return match.Success &&
				       match.Groups[1].Value != "*" &&
				       match.Groups[1].Value != "Instances" &&
				       match.Groups[1].Value != "UserIdentity" &&
				       !match.Groups[1].Value.Equals(ServerID.ToString(), StringComparison.OrdinalIgnoreCase);
			});

			// ToList materialises the copies before AddRange, because the query reads result while
			// result is being extended.
			result.AddRange(result.Where(p => p.StartsWith(ServerID.ToString() + ".", StringComparison.OrdinalIgnoreCase))
				.Select(p => p.Replace(ServerID.ToString() + ".", "")).ToList());
		}

		string instanceNode = (isRemote ? ServerID : info.InstanceId).ToString();

		RequiresPermissionsAttribute.ReducePermissions(result);

		if (InstanceNodeReduction)
		{
			// Matches nodes prefixed by "*" or the target instance that still have at least two
			// segments after the prefix, and keeps the sign. "*.FileManager.Read" becomes
			// "FileManager.Read" and "-G.Core.X" becomes "-Core.X", but "G.Manage" is left alone.
			// UserHasPermissionOnAnotherInstance turns this step off so the prefixes stay visible.
			Regex testRegex = new Regex("^(-?)(?:\\*|" + Regex.Escape(instanceNode) + ")\\.(.+?\\..+)$");
			List<string> instanceSpecific = result.Where(p => testRegex.IsMatch(p)).ToList();
			instanceSpecific.ForEach(p => result.Remove(p));
			result.AddRange(instanceSpecific.Select(p => testRegex.Match(p).Result("$1$2")));
		}

		// Prefix stripping can duplicate nodes already present, so duplicates are removed last.
		result = result.Distinct().ToList();

		return result;
	}

	/// <summary>
	/// Tells whether User holds PermissionNode as evaluated for OtherInstanceId; used before a node
	/// is granted to a role. For a local request without an allow, the node is also tried with this
	/// instance's ID as prefix. A null plain result with a true directed result gives true, null
	/// with null gives false, and a false plain result takes the directed result.
	/// </summary>
	private bool UserHasPermissionOnAnotherInstance(AuthUser User, Guid? OtherInstanceId, string PermissionNode)
	{
		List<string> OtherInstancePermissions = EvaluateUserPermissions(User, OtherInstanceId, false);

		bool? PermissionAllowed =
			RequiresPermissionsAttribute.CalculatePermissionState(PermissionNode, OtherInstancePermissions);

		if ((OtherInstanceId == null) && !PermissionAllowed.GetValueOrDefault())
		{
			bool? OtherInstanceDirectedPermissionAllowed =
				RequiresPermissionsAttribute.CalculatePermissionState($"{info.InstanceId}.{PermissionNode}",
					OtherInstancePermissions);

			PermissionAllowed = PermissionAllowed.GetValueOrDefault() ||
								(!OtherInstanceDirectedPermissionAllowed.GetValueOrDefault() &&
								 !PermissionAllowed.HasValue)
				? PermissionAllowed
				: OtherInstanceDirectedPermissionAllowed;
		}

		return PermissionAllowed.GetValueOrDefault();
	}

	/// <summary>
	/// By default the caller must hold the node being granted.
	/// </summary>
	public Task<ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set) =>
		UpdateRolePermission(roleId, permission, set, true);
	
	/// <summary>
	/// Sets (true), denies (false) or clears (null) one node on a role. The node is rewritten to
	/// the session's scope, and the caller must hold it unless requirePermission is false. Every
	/// existing allow or deny form is removed before the new form is added, so a role never holds
	/// both.
	/// </summary>
	public async Task<ActionResult> UpdateRolePermission(Guid roleId, string permission, bool? set, bool requirePermission)
	{
		if (Roles is null)
			throw new InvalidOperationException("Missing role data.");

		if (audit is null)
			throw new InvalidOperationException("Missing audit provider.");

		if (!Roles.TryGetValue(roleId, out AuthRole? role))
			return ActionResult.FailureReason("No such role exists with this ID");
		
		if(!UserMayAccessRole(role, AmpSession.Current))
			return ActionResult.FailureReason("No such role exists with this ID");

		if (role.DisableEdits)
			return ActionResult.FailureReason(
				"This role cannot be edited");

		if (AmpSession.Current is not null)
		{
			// Remote sessions scope the node: shared roles get "*." and other roles get
			// "<remoteId>.", so for remote R "Core.X" becomes "R.Core.X". Locally, only shared
			// roles are prefixed, with this instance's ID, and Instances nodes stay unprefixed.
			if (AmpSession.Current.RemoteInstanceID is not null)
				permission = role.IsCommonRole
					? $"*.{permission}"
					: $"{AmpSession.Current.RemoteInstanceID}.{permission}";
			else if (AmpSession.Current.RemoteInstanceID is null && role.IsCommonRole && !permission.StartsWith("Instances"))
				permission = $"{info.InstanceId}.{permission}";

			if (requirePermission)
			{
				if (!Users.TryGetValue(AmpSession.Current.UserId, out AuthUser? currentUser))
				{
					return ActionResult.FailureReason("No such user exists with this ID");
				}

				// A caller may only grant nodes they hold themselves, checked against the
				// rewritten form.
				if (!UserHasPermissionOnAnotherInstance(currentUser, AmpSession.Current.RemoteInstanceID, permission))
				{
					return ActionResult.AccessDeniedReason(
						$"You cannot assign a permission ({permission}) to a role/user that you yourself do not have.");
				}
			}
		}
		else
		{
			log.Debug("UpdateRolePermission was called with no session. Assuming correct permissions but should be looked at.");
		}
		
		audit.AddAuditLogEntry(AuthAuditEvents.EditRole, $"{(set.GetValueOrDefault() ? "Added" : "Removed")} permission node {permission} {(set.GetValueOrDefault() ? "to" : "from")} role {role.Name} ({roleId})");

		// The deny marker is stripped so both forms match. A trailing ".*" removes the whole
		// subtree: "FileManager.*" escapes to "FileManager\.\*", and dropping the last two
		// characters leaves "^-?FileManager\.". That removes "FileManager.Read",
		// "-FileManager.Write" and "FileManager.*" itself. Otherwise "^-?FileManager\.Read$"
		// removes only that node and its deny.
		string targetPermEscaped = Regex.Escape(permission.StartsWith('-') ? permission[1..] : permission);
		string permissionRegex = permission.EndsWith(".*") ? $"^-?{targetPermEscaped[..^2]}" : $"^-?{targetPermEscaped}$";
		Regex testSyntaxRegex = new Regex(permissionRegex);
		role.Permissions.RemoveAll(testSyntaxRegex.IsMatch);

		// A null value leaves the node unspecified after the removal; false stores it with a
		// leading "-".
		if (set is not null)
		{
			if (set == false)
			{
				permission = "-" + permission;
			}
			
			role.Permissions.AddIfNotContains(permission);
		}

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Issues a short-lived token through InjectToken, for the session user or for the system user
	/// when AsSYSTEM is set. System and one-shot tokens last 10 seconds and are deleted on first
	/// use; others last 120 seconds. With no session and no AsSYSTEM, it returns an empty string.
	/// </summary>
	public async Task<string> RequestTokenAsync(string Description, bool AsSYSTEM = false, IPAddress? ipOrigin = null, [CallerMemberName]string Source = "", bool DeleteImmediately = false, Guid? InstanceId = null)
	{
		string AsUser = AsSYSTEM ? "AMP_SYSTEM" : (AmpSession.Current?.Username ?? "");
		string BehalfOf = AmpSession.Current?.Username ?? "INTERNAL";

		if (string.IsNullOrWhiteSpace(AsUser))
			return "";
		
		DateTime Expires = DateTime.UtcNow.AddSeconds(AsSYSTEM | DeleteImmediately ? 10 : 120);

		string Token = await InjectToken(AsUser, Description, Expires, RequestedByIP: ipOrigin, DeleteImmediately: (AsSYSTEM | DeleteImmediately), InstanceId: InstanceId);

		// Only the last 12 characters of the token are logged.
		log.Activity($"Authentication token {Token[^12..]} for {AsUser} requested by {Source} on behalf of {BehalfOf}");

		return Token;
	}

	/// <summary>
	/// Starts TOTP enrolment after re-checking the password. A new secret, a 32-character hex GUID,
	/// is stored on the user, and the QR image URL and manual key are returned. Two-factor stays
	/// off and nothing is saved until VerifyTwoFactorSetup accepts a PIN.
	/// </summary>
	public Task<ActionResult<TwoFactorSetupInfo>> SetupTwoFactor(string? Username, string? Password)
	{
		AuthUser? User = GetUser(Username ?? AmpSession.Current.Username, true);

		if (User is null)
			return Task.FromResult(ActionResult<TwoFactorSetupInfo>.FailureReason("No such user"));

		if (!User.VerifyPassword(Password))
			return Task.FromResult(ActionResult<TwoFactorSetupInfo>.FailureReason("Invalid username or password"));

		if (User.UsesTwoFactor)
			return Task.FromResult(ActionResult<TwoFactorSetupInfo>.FailureReason(
				"Two factor must be disabled before it may be re-enabled."));

		TwoFactorAuthenticator tfa = new();

		string Secret = Guid.NewGuid().ToString("n");

		// false marks the secret as plain text rather than Base32; 8 is the QR pixel size per
		// module.
		SetupCode setupCode = tfa.GenerateSetupCode($"AMP - {config.Global.AMP.FriendlyName}", User.Name, Secret, false, 8);

		User.TwoFactorSecret = Secret;

		return Task.FromResult(ActionResult<TwoFactorSetupInfo>.Success(new TwoFactorSetupInfo()
		{
			Url = setupCode.QrCodeSetupImageUrl,
			ManualKey = setupCode.ManualEntryKey
		}));
	}

	/// <summary>
	/// Issues a registration challenge for the session user and saves it. RegisterWebauthnForUser
	/// compares the challenge the browser echoes back with this value.
	/// </summary>
	public async Task<ActionResult<string>> GetWebauthnChallengeAsync()
	{
		AuthUser? User = GetUser(AmpSession.Current?.Username, true);

		if (User is null)
			return ActionResult<string>.FailureReason("No such user");

		User.WebauthnChallenge = Guid.NewGuid().ToString("n");

		await SaveAuthDataAsync();
		
		return ActionResult<string>.Success(User.WebauthnChallenge);
	}

	/// <summary>
	/// Issues a login challenge for a named user, counted against the same per-address rate limit
	/// as Authenticate. While this challenge is pending, Authenticate can treat a long token as a
	/// WebAuthn assertion.
	/// </summary>
	public async Task<ActionResult<string>> GetWebauthnChallengeForUserAsync(HttpRequest Request, string username)
    {
	    IPAddress remoteAddress = config.Global.Webserver.GetEndpointAddress(Request);

        if (!AddAuthAttempt(remoteAddress))
        {
	        return ActionResult<string>.FailureReason("Too many failed login attempts from this IP address. Please try again later.");
        }

        AuthUser? User = GetUser(username, true);

		if (User is null)
			return ActionResult<string>.FailureReason("No such user");

		User.WebauthnLoginChallenge = Guid.NewGuid().ToString("n");

		await SaveAuthDataAsync();
		
		return ActionResult<string>.Success(User.WebauthnLoginChallenge);
	}

	/// <summary>
	/// Credential IDs the browser may offer for this user; an unknown user gives an empty list.
	/// </summary>
	public IEnumerable<string> GetWebauthnCredentialIDs(string username)
	{
		AuthUser? User = GetUser(username, true);
		return User?.WebauthnCredentials.Select(c => c.CredentialId).ToList() ?? [];
	}

	/// <summary>
	/// Registers a new authenticator for the signed-in user. GetWebauthnChallengeAsync must have
	/// set a challenge first.
	/// </summary>
	public async Task<ActionResult> WebauthnRegister(string attestationObject, string clientDataJSON, string description = "")
	{
		AuthUser User = GetUser(AmpSession.Current.Username, true);
		
		if (User is null)
			return ActionResult.FailureReason("No such user");

		if (string.IsNullOrWhiteSpace(User.WebauthnChallenge))
			return ActionResult.FailureReason("No challenge set");

		return await RegisterWebauthnForUser(attestationObject, clientDataJSON, User, description);
	}

	/// <summary>
	/// Registers an authenticator for a user who proves identity with a password instead of a
	/// session.
	/// </summary>
	public async Task<ActionResult> WebauthRegisterUser(string Username, string Password, string attestationObject, string clientDataJSON)
	{
		AuthUser? User = GetUser(Username, true);
		
		if (User is null)
			return ActionResult.FailureReason("No such user");

		if (!User.VerifyPassword(Password))
			return ActionResult.FailureReason("Invalid username or password");
		
		return await RegisterWebauthnForUser(attestationObject, clientDataJSON, User, "");
	}

	/// <summary>
	/// Parses a WebAuthn attestation, checks its type and challenge, and stores the credential. The
	/// expected challenge is cleared before any check, so every attempt uses it up, whether or not
	/// it succeeds.
	/// </summary>
	private async Task<ActionResult> RegisterWebauthnForUser(string attestationObject, string clientDataJSON, AuthUser User, string Description = "")
	{
		string expectedChallenge = User.WebauthnChallenge;
		User.WebauthnChallenge = null;
		
		// authData layout: bytes 0-31 hold the RP ID hash, 32 the flags, 33-36 the signature
		// counter and 37-52 the AAGUID. Bytes 53-54 give the credential ID length, big-endian,
		// hence the Reverse before BitConverter. The credential ID follows, then the COSE public
		// key to the end; with a 64-byte ID the key starts at offset 119.
		byte[] authData = CBORObject.DecodeFromBytes(Base64UrlEncoder.DecodeBytes(attestationObject))["authData"].GetByteString();
		byte[] rpIdHash = authData.Take(32).ToArray();
		BitArray flags = new BitArray(authData.Skip(32).Take(1).ToArray());
		byte[] signCount = authData.Skip(33).Take(4).ToArray();
		ushort credentialIdLength = BitConverter.ToUInt16(authData.Skip(53).Take(2).Reverse().ToArray(), 0);
		byte[] credentialId = authData.Skip(55).Take(credentialIdLength).ToArray();
		byte[] publicKeyStream = authData.Skip(55 + credentialIdLength).ToArray();
		// BitArray index 0 is the lowest bit of the flags byte, which is the user-present flag.
		bool userWasPresent = flags[0];

		// Here clientDataJSON arrives as standard base64, unlike the base64url fields used at
		// login.
		byte[] clientDataJSONBytes = Convert.FromBase64String(clientDataJSON);
		WebauthnClientData? clientData = Newtonsoft.Json.JsonConvert.DeserializeObject<WebauthnClientData>(Encoding.UTF8.GetString(clientDataJSONBytes));

		if (clientData.Type != "webauthn.create")
		{
			return ActionResult.FailureReason("Invalid client data type");
		}

		// The browser echoes the challenge base64url-encoded; decoding it must give the hex string
		// issued earlier.
		if (Base64UrlEncoder.Decode(clientData.Challenge) != expectedChallenge)
		{
			return ActionResult.FailureReason("Challenge does not match");
		}

		WebauthnCredential cred = new()
		{
			CredentialId = Convert.ToBase64String(credentialId),
			PublicKey = Convert.ToBase64String(publicKeyStream),
			RPIDHash = Convert.ToBase64String(rpIdHash),
			SignCount = BitConverter.ToUInt32(signCount, 0),
			CreatedUTC = DateTime.UtcNow,
			Description = Description,
			UserWasPresent = userWasPresent
		};

		User.WebauthnCredentials.Add(cred);

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Checks a base64url-encoded JSON assertion against each stored credential in parallel and
	/// accepts the first that validates. The login challenge is cleared whatever the outcome, so
	/// each challenge serves one attempt.
	/// </summary>
	private static bool ValidateWebauthnLogin(AuthUser user, string token)
	{
		WebauthnClientLoginInfo? authData = Newtonsoft.Json.JsonConvert.DeserializeObject<WebauthnClientLoginInfo>(Base64UrlEncoder.Decode(token));
		WebauthnCredential? response = user.WebauthnCredentials.AsParallel().FirstOrDefault(c => ValidateWebauthnCred(user.WebauthnLoginChallenge, c, authData));
		user.WebauthnLoginChallenge = null;

		if (response is null)
		{
			return false;
		}

		response.SignCount++;
		response.LastUsedUTC = DateTime.UtcNow;

		return true;
	}

	/// <summary>
	/// Validates one credential. The client data must be a "webauthn.get" for the pending
	/// challenge, the RP ID hash must match the one stored at registration, and the user-present
	/// flag must be set. The ECDSA signature over authData followed by the SHA-256 of the client
	/// data must verify. On success, the counter from authData is stored.
	/// </summary>
	private static bool ValidateWebauthnCred(string WebauthnLoginChallenge, WebauthnCredential cred, WebauthnClientLoginInfo auth)
	{
		CBORObject publicKey = CBORObject.DecodeFromBytes(Convert.FromBase64String(cred.PublicKey));

		byte[] signature = Base64UrlEncoder.DecodeBytes(auth.Signature);
		byte[] authData = Base64UrlEncoder.DecodeBytes(auth.AuthenticatorData);
		byte[] clientData = Base64UrlEncoder.DecodeBytes(auth.ClientDataJSON);

		WebauthnClientData? cd = Newtonsoft.Json.JsonConvert.DeserializeObject<WebauthnClientData>(Encoding.UTF8.GetString(clientData));

		if (cd.Type != "webauthn.get")
		{
			return false;
		}

		if (Base64UrlEncoder.Decode(cd.Challenge) != WebauthnLoginChallenge)
		{
			return false;
		}

		byte[] clientDataHash = SHA256.HashData(clientData);

		// WebAuthn fixes this order: authenticator data first, then the 32-byte client data hash.
		byte[] finalData = new byte[authData.Length + clientDataHash.Length];
		authData.CopyTo(finalData, 0);
		clientDataHash.CopyTo(finalData, authData.Length);

		// The COSE key is converted to JSON so its numeric labels bind to WebauthnKeyInfo
		// properties.
		WebauthnKeyInfo? keyInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<WebauthnKeyInfo>(publicKey.ToJSONString());
		bool valid = ValidateSignature(signature, finalData, keyInfo);

		// An assertion's authData has no attested credential data; only the hash, flags and
		// counter at bytes 0-36 are read.
		byte[] rpIdHash = authData.Take(32).ToArray();
		BitArray flags = new BitArray(authData.Skip(32).Take(1).ToArray());

		if (!rpIdHash.SequenceEqual(Base64UrlEncoder.DecodeBytes(cred.RPIDHash)))
		{
			return false;
		}

		bool userWasPresent = flags[0];

		// A credential registered with user presence is refused when this assertion lacks it.
		if (!userWasPresent && cred.UserWasPresent)
		{
			return false;
		}

		uint signCount = BitConverter.ToUInt32(authData.Skip(33).Take(4).ToArray(), 0);

		if (valid && userWasPresent)
		{
			cred.SignCount = signCount;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Verifies an ECDSA P-256 signature with SHA-256 using BouncyCastle. X and Y are decoded from
	/// base64url and read as unsigned big-endian integers. The signature is expected in the DER
	/// form WebAuthn uses.
	/// </summary>
	private static bool ValidateSignature(byte[] signature, byte[] message, WebauthnKeyInfo keyInfo)
	{
		Org.BouncyCastle.Math.BigInteger x = new Org.BouncyCastle.Math.BigInteger(1, Base64UrlEncoder.DecodeBytes(keyInfo.X));
		Org.BouncyCastle.Math.BigInteger y = new Org.BouncyCastle.Math.BigInteger(1, Base64UrlEncoder.DecodeBytes(keyInfo.Y));
		
		Org.BouncyCastle.Asn1.X9.X9ECParameters curve = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256");
		Org.BouncyCastle.Crypto.Parameters.ECDomainParameters domain = new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(curve.Curve, 
			curve.G, curve.N, curve.H,
			curve.GetSeed());

		Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters bouncyPubKey = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(curve.Curve.CreatePoint(x, y), domain);

		Org.BouncyCastle.Crypto.ISigner sig = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");
		sig.Init(false, bouncyPubKey);
		sig.BlockUpdate(message, 0, message.Length);
		return sig.VerifySignature(signature);
	}

	/// <summary>
	/// Users without two-factor pass automatically; otherwise the PIN is checked against the stored
	/// secret.
	/// </summary>
	private static bool ConfirmTwoFactor(AuthUser User, string PIN)
	{
		if (!User.UsesTwoFactor)
			return true;

		// High time skew caused people issues, but it turns out that GT doesn't account for the skew as well as they claim
		// Retaining previous behaviour to stop further regression
		return new TwoFactorAuthenticator().ValidateTwoFactorPIN(User.TwoFactorSecret, PIN, false);
	}

	/// <summary>
	/// Completes enrolment: the first valid PIN for the pending secret turns two-factor on and
	/// saves. The user is looked up without session filtering.
	/// </summary>
	public async Task<ActionResult> VerifyTwoFactorSetup(string? Username, string? PIN)
	{
		AuthUser? User = GetUser(Username, true);

		if (User is null)
			return ActionResult.FailureReason("No such user");

		if (User.UsesTwoFactor)
			return ActionResult.FailureReason(
				"Two factor must be disabled before it may be re-enabled.");

		if (!new TwoFactorAuthenticator().ValidateTwoFactorPIN(User.TwoFactorSecret, PIN, false))
			return ActionResult.FailureReason(
				"The two-factor code entered was incorrect or has expired. Check that your device's clock is accurate and try again with a freshly generated code.");

		User.UsesTwoFactor = true;

		await SaveAuthDataAsync();
		
		return ActionResult.Success;
	}

	/// <summary>
	/// Turns two-factor off only when both the password and a current PIN are valid. A wrong PIN
	/// returns failure and leaves two-factor on. The lookup is session-filtered.
	/// </summary>
	public async Task<ActionResult> DisableTwoFactor(string? Username, string? Password, string? PIN)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");

		if (!User.UsesTwoFactor)
			return ActionResult.FailureReason("Two factor must be enabled before it may be disabled.");

		if (!User.VerifyPassword(Password))
			return ActionResult.FailureReason( "Invalid username or password");

		TwoFactorAuthenticator tfa = new();

		// See comment in ConfirmTwoFactor
		bool validateResult = tfa.ValidateTwoFactorPIN(User.TwoFactorSecret, PIN, false);

		if (validateResult)
		{
			User.UsesTwoFactor = false;
			User.TwoFactorSecret = "";

			await SaveAuthDataAsync();
		}

		return ActionResult.FromBool(validateResult);
	}

	/// <summary>
	/// Converts an enum permission to its node string, then applies WebSession's rule.
	/// </summary>
	public bool? CalculatePermissionState(Enum Node, IEnumerable<string> Nodes) => WebSession.CalculatePermissionState(RequiresPermissionsAttribute.EnumToNode(Node), Nodes);

	/// <summary>
	/// Parses an OpenSSH wire-format RSA public key: a length-prefixed "ssh-rsa" string followed by
	/// exponent and modulus blobs. Any other key type throws.
	/// </summary>
	public static RSA LoadSshRsaPublicKey(byte[] keyBytes)
	{
		using MemoryStream ms = new(keyBytes);
		using BinaryReader reader = new(ms);

        // Read key type (must be ssh-rsa)
        if (ReadSshString(reader) != "ssh-rsa")
            throw new InvalidOperationException("Not an RSA key");

        byte[] exponent = ReadSshBlob(reader);
        byte[] modulus = ReadSshBlob(reader);

        RSA rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Exponent = exponent,
            Modulus = modulus
        });

        return rsa;
	}

	private static string ReadSshString(BinaryReader reader)
    {
        // SSH lengths are 32-bit big-endian. BinaryReader reads little-endian, so
        // NetworkToHostOrder swaps the bytes on little-endian hosts.
        int length = IPAddress.NetworkToHostOrder(reader.ReadInt32());
        byte[] bytes = reader.ReadBytes(length);
        return Encoding.ASCII.GetString(bytes);
    }

    private static byte[] ReadSshBlob(BinaryReader reader)
    {
        int length = IPAddress.NetworkToHostOrder(reader.ReadInt32());
        return reader.ReadBytes(length);
    }

    /// <summary>
    /// Maps SSH signature algorithm names to hash algorithms; any other name, including "ssh-rsa",
    /// falls back to SHA-1.
    /// </summary>
    private static HashAlgorithmName GetHashAlgo(string keyAlgorithmId)
    {
	    return keyAlgorithmId switch
	    {
		    "rsa-sha2-256" => HashAlgorithmName.SHA256,
		    "rsa-sha2-512" => HashAlgorithmName.SHA512,
		    _ => HashAlgorithmName.SHA1
	    };
    }

    /// <summary>
    /// Checks an RSA PKCS#1 v1.5 signature over DataBase64 against the user's stored SSH key. A
    /// missing key or signature gives false. A bad base64 string or key throws inside and comes
    /// back as a failure carrying the message.
    /// </summary>
    public static ActionResult VerifyUserPublicKey(AuthUser User, string SignatureBase64, string DataBase64, HashAlgorithmName HashAlgo)
    {
	    if (User is null ||
	        string.IsNullOrWhiteSpace(User.PublicKeyBase64) ||
	        string.IsNullOrWhiteSpace(SignatureBase64))
	    {
		    return false;
	    }

	    try
	    {
		    byte[] keyBytes = Convert.FromBase64String(User.PublicKeyBase64);
		    byte[] signatureBytes = Convert.FromBase64String(SignatureBase64);
		    byte[] dataBytes = Convert.FromBase64String(DataBase64);

		    using RSA rsa = LoadSshRsaPublicKey(keyBytes);

		    return rsa.VerifyData(dataBytes, signatureBytes, HashAlgo, RSASignaturePadding.Pkcs1);
	    }
	    catch (Exception ex)
	    {
		    return ActionResult.FailureReason($"Error verifying user public key for {User.Name}: {ex.Message}");
	    }
    }
    
	/// <summary>
	/// Token-only overload with no HTTP request: no password and no remember-me token.
	/// </summary>
	public async Task<AuthenticationResponse> Authenticate(string? Username, string? Token) => await Authenticate(null, Username, "", Token, false);

    /// <summary>
    /// Main login path. It applies the per-address rate limit, reads the optional "name@serverId"
    /// remote form, looks up the user and runs LDAP. Exactly one credential type is then checked:
    /// WebAuthn assertion, public-key signature, stored token, or password with optional
    /// two-factor. Account restrictions, the required instance permission and suspension follow.
    /// Success saves, clears the address's rate-limit entries and returns a session.
    /// </summary>
    public async Task<AuthenticationResponse> Authenticate(HttpRequest? Request, string? Username, string? Password, string? Token, bool TokenRequested)
    {
	    // Explicitly only supports one auth method for now - API will have to handle response itself for dual
	    AuthenticationResponse response = new()
	    {
		    Result = AuthenticationResult.Failure,
		    Reason = string.Empty
	    };

	    // Password and token together mean the token is a two-factor PIN rather than a login
	    // token.
	    bool isTwoFactorResponse = !Password.IsNullOrEmpty() && !Token.IsNullOrEmpty();
	    
	    IPAddress remoteAddress = config.Global.Webserver.GetEndpointAddress(Request);
	    string userAgent = Request?.Headers.UserAgent.ToString();

	    // Every attempt counts toward the limit, not just failures.
	    if (!AddAuthAttempt(remoteAddress))
	    {
		    // Too many failed login attempts from the same IP address within the configured time frame
			response.Result = AuthenticationResult.LockedOut;

		    return response;
	    }

        Guid? ServerId = null;

        // Lazy groups split at the first "@", so "alice@<guid>" gives name "alice" and server ID
        // "<guid>". CreateUser forbids "@" in names, so the split is unambiguous.
        Match remoteAdminNameMatch = CheckUsernameIsRemoteLoginRegex().Match(Username);
        bool remoteAdmin = remoteAdminNameMatch.Success;

        if (remoteAdmin)
        {
	        if (!Guid.TryParse(remoteAdminNameMatch.Groups[2].Value, out Guid ParsedServerId))
	        {
		        response.Result = AuthenticationResult.Failure;
		        response.Reason = "Unable to parse server ID";
		        return response;
	        }

	        Username = remoteAdminNameMatch.Groups[1].Value;
	        ServerId = ParsedServerId;

	        audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginAttempt,
		        $"Login attempt from {remoteAddress} ({userAgent}) via {ServerId}");
        }
        else
        {
            audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginAttempt,
                $"Login attempt from {remoteAddress} ({userAgent})");
        }

		// Exact-name lookup that prefers the account owned by the target server when names repeat.
		AuthUser? FullUserInfo = GetFullUser(Username, ServerId);
		// An LDAP user is exempt from the local password check only once LDAP has accepted the password.
		bool ldapVerified = false;

		// With LDAP on, local accounts are refused unless allowed. An unknown name with a password
		// is checked against the directory and, on success, created as an SSO user. A known LDAP
		// user who sends a password must also pass the directory.
		if (OperatingSystem.IsWindows() && UseLDAPAuth)
		{
			if (FullUserInfo is not null && !FullUserInfo.IsLDAPUser && !AllowLocalUsersWithLDAP)
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
					"LDAP: Specified user is a local AMP user, but AMP is configured for LDAP authentication.");
				LogFailure(remoteAddress);
				
				response.Result = AuthenticationResult.Failure;
				response.Reason = "LDAP failure - check logs";
				
				return response;
			}

			if ((FullUserInfo is null || FullUserInfo.IsLDAPUser))
			{
				// An unknown name with no password cannot be tried against the directory, so the
				// login fails early.
				if (FullUserInfo is null && string.IsNullOrEmpty(Password))
				{
                    audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
                           "LDAP: No such cached LDAP user or matching token for user.");
                    LogFailure(remoteAddress);

                    response.Result = AuthenticationResult.Failure;
                    response.Reason = "LDAP failure - check logs";

                    return response;
				}

				if (!string.IsNullOrEmpty(Password))
				{
					LDAPAuthResponse LDAPResponse = ldap.Authenticate(Username, Password);
					ldapVerified = LDAPResponse.success;

					if (LDAPResponse.success && FullUserInfo is null)
					{
						if  (!(await CreateUser(LDAPResponse.validatedName, null, true)).Status)
						{
							audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
								"LDAP: Unable to create user");
							LogFailure(remoteAddress);
				
							response.Reason = "LDAP failure - check logs";
				
							return response;

						}

						// The new user's roles are built here from existing memberships, the
						// directory's group names matched exactly to role names, and the private
						// role. Only this list carries the directory groups; SaveAuthDataAsync
						// later rebuilds User.Roles from MemberIDs.
						FullUserInfo = Users.Values.FirstOrDefault(kvp => kvp.Name.Equals(LDAPResponse.validatedName));
						FullUserInfo.Roles = Roles.Values
							.Where(r => r.MemberIDs.Contains(FullUserInfo.ID))
							.Concat(LDAPResponse.groupNames.Select(g => Roles.Values.FirstOrDefault(r => r.Name == g)).Where(r => r is not null))
							.Concat(Roles.Values.Where(r => r.Id == FullUserInfo.ID))
							.ToList();

						log.Debug($"LDAP user {Username} is a member of {string.Join(", ", LDAPResponse.groupNames)}");
					}
					else
					{
						if (!LDAPResponse.success)
						{
							log.Debug($"LDAP Login failure for {Username}: {LDAPResponse.failureReason}");

							audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
								"LDAP: " + LDAPResponse.failureReason);
							LogFailure(remoteAddress);

							response.Reason = "LDAP failure - check logs";

							return response;
						}
					}
				}
			}
		}

		AuthUser? User;

		if (FullUserInfo != null)
		{
			User = FullUserInfo;
		}
		else
		{
			audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure, "No such user");
			LogFailure(remoteAddress);

			return response;
		}

		// OIDC accounts cannot sign in with a password here; only a token login gets through.
		if (FullUserInfo.IsOIDCUser && string.IsNullOrEmpty(Token))
		{
			audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
				$"Authentication failure from {remoteAddress} - Wrong login type");
			LogFailure(remoteAddress);

			response.Result = AuthenticationResult.Unknown;
			response.Reason =
				"This account uses OIDC authentication and cannot log in with a password. Please use the OIDC login button instead.";

			return response;
		}

		string UserFriendlyName = FullUserInfo.Name;

		AuthToken? LoginToken = null;

		// Drops null entries and tokens that expired more than five minutes ago. Tokens that
		// expired more recently stay, and FindLoginToken rejects them as expired.
		if (User.Tokens is not null)
		{
			User.Tokens.RemoveAll(t => t is null);

			DateTime fiveMinutesAgo = DateTime.UtcNow.AddMinutes(-5);
			User.Tokens.RemoveAll(t => t.Expires is not null && t.Expires < fiveMinutesAgo);
			log.Debug($"Removed expired tokens for user {User.Name}.");
		}
		else
		{
			log.Debug("User.Tokens is null. Unable to remove expired tokens.");
		}
		
		log.Debug($"User {User.Name} has {User.Tokens?.Count ?? 0} tokens");

		// A WebAuthn assertion is recognised only when a login challenge is pending, no password
		// is sent and the token is longer than 64 characters. This form is checked before the
		// other token forms.
		bool webauthnLogin = !string.IsNullOrWhiteSpace(User.WebauthnLoginChallenge) && !string.IsNullOrWhiteSpace(Token) && string.IsNullOrWhiteSpace(Password) && Token.Length > 64;
		string[] tokenSplit = (Token ?? string.Empty).Split(':');
		// Public-key login is chosen for any token over SFTP, or for a token of exactly three
		// colon-separated parts, "signature:data:algorithm". Signature and data are base64.
		bool publicKeyLogin =  (!string.IsNullOrWhiteSpace(Token) && Request?.Protocol == "SFTP") || tokenSplit.Length == 3;

		if (webauthnLogin)
		{
			if (!ValidateWebauthnLogin(User, Token))
			{
				response.Result = AuthenticationResult.FailedTwoFactor;

				return response;
			}
		}
		else if (publicKeyLogin)
		{
			ActionResult PkLoginResult = VerifyUserPublicKey(User, tokenSplit[0], tokenSplit[1], GetHashAlgo(tokenSplit[2]));

			if (!PkLoginResult.Status)
			{
				response.Result = AuthenticationResult.FailedTwoFactor;
				response.Reason = "Public key was not validated";

				return response;
			}
		}
		else if (!Token.IsNullOrEmpty() && Password.IsNullOrEmpty()) // Token supplied instead of password (and usually also webauthn)
		{
			// Stored-token login: the token is found by its hash and checked for expiry, instance
			// and IP.
			ActionResult<AuthToken> tokenResp = FindLoginToken(Token, User, remoteAddress, ServerId);
			LoginToken = tokenResp.Result;
			
			// An internal user reached locally without a valid token gets a specific message about
			// target mode.
			if (LoginToken is null && !remoteAdmin && User.Internal)
			{
                audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
	                $"Authentication failure from {remoteAddress} - This ADS instance is not configured in target mode.");

                response.Result = AuthenticationResult.FailedTwoFactor;
                response.Reason = "This ADS instance is not configured in Target mode.";

                return response;
			}

			if (!tokenResp.Status)
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
					$"Authentication failure from {remoteAddress} - {tokenResp.Reason}");

				response.Result = AuthenticationResult.FailedTwoFactor;
				response.Reason = tokenResp.Reason;

				return response;
			}

			// One time token = delete it immediately
			if (LoginToken.DeleteImmediately)
			{
				User.Tokens.Remove(LoginToken);
			}

			// Keeps at most 20 tokens by discarding from the front of the list, which holds the
			// oldest additions.
			while (User.Tokens?.Count > 20)
			{
				log.Debug($"Cleaning up Remember Me tokens for user {User.Name} as they have more than 20 tokens.");
				User.Tokens?.Remove(User.Tokens[0]);
			}
		}
		else
		{
			// Password path: a two-factor user who sent no PIN is asked for one.
			if (FullUserInfo.UsesTwoFactor && (string.IsNullOrEmpty(Token)))
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
					$"Authentication postponed from {remoteAddress} - Two factor challenge required.");

				response.Result = AuthenticationResult.NeedTwoFactor;

				return response;
			}

			// When settings require two-factor, a user who logs in without a PIN is sent to set it
			// up.
			if (!isTwoFactorResponse && config.Global.Security.TwoFactorMode == TwoFactorModes.Required)
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
					$"Authentication failure from {remoteAddress} - Two factor setup required.");

				response.Result = AuthenticationResult.NeedTwoFactorSetup;

				return response;
			}
		}

		if (User.Disabled)
		{
			response.Result = AuthenticationResult.Disabled;
			audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
				$"Authentication failure from {remoteAddress} - Account is disabled.");
			
			return response;
		}

		// Internal users, the system user among them, can only sign in with a stored token.
		if (User.Internal && LoginToken is null)
		{
			return response;
		}

		// The whitelist is compared against the address's exact string form.
		if (User.UseIPWhitelist && !User.IPWhitelist.Contains(remoteAddress.ToString()))
		{
			return response;
		}

		if (User.LocalLoginOnly && !IPAddress.IsLoopback(remoteAddress))
		{
			return response;
		}

		// Accounts with the UNUSED hash type have no password, so a bare password attempt is
		// refused.
		if (User.HashType == HashType.UNUSED && string.IsNullOrWhiteSpace(Token))
		{
			// Internal user, check that this is coming from a valid token
			return response;
		}
	

		// Runs for password logins and two-factor replies. The PIN is checked first, then the
		// password, unless LDAP already accepted it or the user is an OIDC user.
		if (Token.IsNullOrEmpty() || isTwoFactorResponse)
		{
			if (isTwoFactorResponse && !User.VerifyTwoFactorToken(Token))
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
					$"Authentication failure from {remoteAddress} - Two factor challenge failure.");

				response.Result = AuthenticationResult.NeedTwoFactor;

				return response;
			}

			if (!(User.IsLDAPUser && ldapVerified) && !User.IsOIDCUser && !User.VerifyPassword(Password))
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
					$"Authentication failure from {remoteAddress} - Bad Password.");
				LogFailure(remoteAddress);

				return response;
			}
		}
		else // Token supplied instead of password and no webauthn
		{
			// Plain token path: FindLoginToken must have produced a token. WebAuthn and public-key
			// logins were already verified above.
			if (LoginToken is null && !webauthnLogin && !publicKeyLogin)
				return response;
		}

		// An expired password or a forced change stops every login type, tokens included.
		if ((User.PasswordExpires && User.PasswordExpiryDate < DateTime.UtcNow) || User.MustChangePassword)
		{
			response.Result = AuthenticationResult.PasswordExpired;
			return response;
		}

		// If there is a session and no roles, what's the point in having a session?
		if (FullUserInfo.Roles is null || !FullUserInfo.Roles.Any())
		{
			response.Result = AuthenticationResult.AccessDenied;
			return response;
		}
		
		response.Permissions = EvaluateUserPermissions(User, ServerId);
		log.Developer($"User {User.Name} has permissions: {string.Join(", ", response.Permissions)}");

		// Access requires Instances.<id>.Manage, where <id> is the server ID for remote logins or
		// this installation's ID locally. Users owned by that server are exempt. On denial, Data
		// carries the owning instance ID.
		if (!(User.OwnedByInstance.HasValue && User.OwnedByInstance == ServerId) && !WebSession.CalculatePermissionState($"Instances.{ServerId ?? config.Global.AMP.InstanceID}.Manage", response.Permissions).GetValueOrDefault())
		{
			audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
				$"Authentication failure from {remoteAddress} - No access to instance {ServerId} (Missing permission: Instances.{ServerId ?? config.Global.AMP.InstanceID}.Manage)");

			response.Result = AuthenticationResult.AccessDenied;
            response.Data = User.OwnedByInstance?.ToString();

            return response;
		}

		if (remoteAdmin)
		{
			// While in theory we could support other providers, this is so tightly baked into MongoDB queries here that
			// it's not really feasible to pull that out at the moment and make it generic

			Guid UserIsSuspendedOn = Guid.Empty;
			
			// Suspension is known only through the optional instance-info feature; without it,
			// nothing counts as suspended. Users holding ManageSuspendedInstances get in, and an
			// exemption entry is written.
			if ((instanceInfo?.InstanceIsSuspended(ServerId!.Value, ref UserIsSuspendedOn)) == true)
			{
				bool userPermittedOnSuspendedInstance = WebSession.CalculatePermissionState($"ADSModule.InstanceManagementPermissions.ManageSuspendedInstances", response.Permissions).GetValueOrDefault();
			
				if (userPermittedOnSuspendedInstance)
				{
					audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.Exemption,
						$"{ServerId} on {UserIsSuspendedOn} is suspended - but {Username} has permission to manage suspended instances.");
				}
				else
				{
					audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
						$"Authentication failure from {remoteAddress} - Instance {ServerId} on {UserIsSuspendedOn} is suspended.");

					response.Result = AuthenticationResult.InstanceSuspended;

					return response;
				}
			}
		}
		else
		{
			// Local logins are refused for users owned by an instance, who may only sign in
			// through that instance's remote form. The owner ID is returned in Data.
			switch (User.OwnedByInstance)
			{
				case not null and var instanceId:
					audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginFailure,
						$"Authentication failure from {remoteAddress} - User is locked to instance {User.OwnedByInstance}");

					response.Result = AuthenticationResult.AccessDenied;
					response.Data = instanceId.ToString();

					return response;
			}
		}

		User.LastLogin = DateTime.UtcNow;

		// Remember-me renewal: a reused non-injected token gets seven more days and the same
		// secret is returned. Otherwise a new secret is minted, either as a new token or by
		// rotating the injected token that was used to sign in.
		if (TokenRequested && LoginToken is not null && LoginToken.UserAgent != InjectedTokenUserAgent)
		{
			LoginToken.Expires = DateTime.UtcNow.AddDays(7);
			response.NewToken = Token;
		}
		else if (TokenRequested)
		{
			string rawToken = Guid.NewGuid().ToString();
			string hashedHexStr = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawToken)));

			if (LoginToken is null)
			{
				LoginToken = new()
				{
					TokenHash = hashedHexStr,
					TokenHashIndex = hashedHexStr,
					Expires = DateTime.UtcNow.AddDays(7),
					IP = remoteAddress.ToString(),
					UserAgent = userAgent,
					Description = $"'Remember Me' token - {userAgent}",
					ForInstance = ServerId
				};

				User.Tokens.Add(LoginToken);
			}
			else
			{
				LoginToken.TokenHash = hashedHexStr;
				LoginToken.TokenHashIndex = hashedHexStr;
				LoginToken.Expires = DateTime.UtcNow.AddDays(7);
				LoginToken.IP = LoginToken.IP.IsNullOrEmpty() ? remoteAddress.ToString() : LoginToken.IP;
				LoginToken.UserAgent = userAgent;
				LoginToken.Description = $"'Remember Me' token - {userAgent}";
			}

			response.NewToken = rawToken;
		}

        await SaveAuthDataAsync();

        // A successful login clears this address's attempt history, which resets its rate limit.
        RemoveAuthRequestsForHost(remoteAddress);
        
        log.SetContext(UserFriendlyName);

		response.UserInfo = new UserInfoSummary
		{
			Username = User.Name,
			EmailAddress = User.EmailAddress,
			ID = User.ID,
			IsTwoFactorEnabled = User.UsesTwoFactor,
			Disabled = User.Disabled,
			LastLogin = User.LastLogin,
			IsLDAPUser = User.IsLDAPUser,
            IsOIDCUser = User.IsOIDCUser
		};

        WebSession SessionObj = apiService.CreateSession(response.UserInfo.Username, remoteAddress,
			Request?.Headers.ValueOrDefault<string, StringValues>("User-Agent", "UnknownUA").ToString() ?? "UnknownUA", null, remoteAdmin ? "Remote Server Login" : "API Login", 
			Request?.HttpContext.Connection.RemoteIpAddress, Request);
		SessionObj.LoggedIn = true;
		SessionObj.Username = response.UserInfo.Username;
		SessionObj.UserId = response.UserInfo.ID;
		SessionObj.Email = response.UserInfo.EmailAddress;
		// When the login token was requested on behalf of another address, the session records
		// that address as its alternate source.
		SessionObj.AlternateSource = LoginToken is not null && !string.IsNullOrWhiteSpace(LoginToken?.RequestedByIP) ? IPAddress.Parse(LoginToken?.RequestedByIP) : null;
		SessionObj.SessionType = Request?.Protocol == "SFTP" ? "SFTP" : "API";

		response.Session = SessionObj;

		audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.LoginSuccess, "");

		response.Result = AuthenticationResult.Success;

		if (Request?.HttpContext?.Response is not null)
		{
			Request.HttpContext.Response.Headers.Authorization = $"Bearer {SessionObj.SessionID}";
		}

		return response;
	}

	/// <summary>
	/// Exact, case-sensitive name lookup across all users. Names may repeat across instances. A
	/// single match is returned as is. With several matches, the one owned by ServerID wins, then
	/// the one with no owner; otherwise null is returned and a warning logged.
	/// </summary>
	private AuthUser? GetFullUser(string Username, Guid? ServerID)
	{
		IEnumerable<AuthUser> matchingDisplayNameUsers = Users.Values.Where(kvp => kvp.Name.Equals(Username));

		if (matchingDisplayNameUsers.Count() > 1)
		{
			// We have multiple users matching the displayname, this is fine, it just means we have to narrow things down a little.
			// We can't really know for sure which user they're after, but we can check if it's a server they own
			AuthUser? matchingInstanceUser =
				matchingDisplayNameUsers.FirstOrDefault(u => u.OwnedByInstance == ServerID);

			if (matchingInstanceUser is not null) return matchingInstanceUser;
			
			// If we can't find an instance owned user, try one that is locally owned
			AuthUser? matchingLocalUser = matchingDisplayNameUsers.FirstOrDefault(u => u.OwnedByInstance is null);
				
			if (matchingLocalUser is null)
			{
				log.Warning($"Multiple users exist for {Username} - but no suitable match could be found for the given ServerID.");	
			}
				
			return matchingLocalUser;
		}

		// If we only have one match, return it. Return null otherwise.
		return matchingDisplayNameUsers.FirstOrDefault();
		
    }

    /// <summary>
    /// Prunes entries older than the window start. ConcurrentDictionary allows removal while its
    /// values are being enumerated.
    /// </summary>
    private void RemoveAuthRequestsOutsideWindow(DateTime slidingWindowStart)
    {
        foreach (AuthenticationRequest request in AuthRequests.Values.Where(r => r.Timestamp < slidingWindowStart))
        {
			AuthRequests.TryRemove(request.Id, out _);
        }
    }

    /// <summary>
    /// Drops every recorded attempt from the given address; used after a successful login.
    /// </summary>
    private void RemoveAuthRequestsForHost(IPAddress remoteHost)
    {
        foreach (AuthenticationRequest request in AuthRequests.Values.Where(r => r.RemoteHost.Equals(remoteHost)))
        {
			AuthRequests.TryRemove(request.Id, out _);
        }
    }

    /// <summary>
    /// Records this attempt, prunes the window, then counts attempts from the address, this one
    /// included. With a 5-minute window and a limit of 5, a fifth attempt within 5 minutes is
    /// refused and logged. Refused tries add entries too, so the address stays blocked until older
    /// entries age out. Returns true when the login may proceed.
    /// </summary>
    private bool AddAuthAttempt(IPAddress remoteAddress)
    {
        DateTime now = DateTime.UtcNow;
        DateTime slidingWindowStart = now.AddMinutes(-config.Global.Security.AuthFailureTimeWindow);

        AuthenticationRequest newRequest = new AuthenticationRequest()
        {
            Timestamp = now,
            RemoteHost = remoteAddress,
        };
        
        AuthRequests.TryAdd(newRequest.Id, newRequest);

        RemoveAuthRequestsOutsideWindow(slidingWindowStart);
        
        if (config.Global.Security.RateLimitLogins && AuthRequests.Values.Count(r => r.RemoteHost?.Equals(remoteAddress) ?? false) >= config.Global.Security.AuthFailureAttemptsInWindow)
        {
            // Too many failed login attempts from this host
            LogFailure(remoteAddress);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the user's token by the upper-case SHA-256 hex of the presented string. It then checks
    /// expiry, then the instance binding (null must match null). When stickiness is on, it also
    /// checks that the caller's address equals the token's IP or requesting IP. Tokens with no
    /// stored IP skip the address test.
    /// </summary>
    private ActionResult<AuthToken> FindLoginToken(string Token, AuthUser User, IPAddress remoteAddress, Guid? InstanceId)
    {
        if (string.IsNullOrWhiteSpace(Token) || User?.Tokens is null || User.Tokens.Count == 0)
		{
			return ActionResult<AuthToken>.FailureReason($"No such token exists.");
		}

		byte[] hashed = SHA256.HashData(Encoding.UTF8.GetBytes(Token));
		string tokenHashIndex = Convert.ToHexString(hashed);
	
		AuthToken? targetToken = User.Tokens.FirstOrDefault(t => t.TokenHashIndex == tokenHashIndex);

		if (targetToken is null)
		{
			// The reason shows at most the last 12 characters of the presented token.
			return ActionResult<AuthToken>.FailureReason($"No such token {Token[^Math.Min(12, Token.Length)..]} exists.");
		}

		// If token has an expiry and it has expired
        if (targetToken.Expires is not null && targetToken.Expires < DateTime.UtcNow)
		{
			return ActionResult<AuthToken>.FailureReason("Token has expired. Check servers system time.");
		}

		if (targetToken.ForInstance != InstanceId)
        {
			return ActionResult<AuthToken>.FailureReason($"Token was issued to a different instance than the one you are accessing.");
        }
		
		if (config.Global.Security.RequireTokenIPStickiness && !targetToken.IP.IsNullOrEmpty() && targetToken.IP != remoteAddress.ToString() && targetToken.RequestedByIP != remoteAddress.ToString())
		{
			audit.AddAuditLogEntry(AuthAuditEvents.LoginFailure,
				$"Authentication failure from {remoteAddress} - Token was locked to {targetToken.RequestedByIP}");
			return ActionResult<AuthToken>.FailureReason($"Token was locked to a different IP than the one you are connecting from.");
		}

		return targetToken;
    }
    
    /// <summary>
    /// Administrative reset: the lookup is session-filtered, and neither the old password nor
    /// two-factor is needed, unlike ChangePassword. The save happens only when the new password is
    /// accepted.
    /// </summary>
    public async Task<ActionResult> SetPassword(string Username, string? NewPassword)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");

		audit.AddAuditLogEntry(AuthAuditEvents.PasswordChange, $"User {User.Name} had their password changed by another user.");

		// Change password always enables 90 day password expiry
		ActionResult Result = User.SetPassword(NewPassword, true, 90);
		if (Result.Status)
			await SaveAuthDataAsync();
		return Result;
	}

	/// <summary>
	/// Self-service change. LDAP, OIDC and locked users are refused. The old password and, when
	/// enabled, a two-factor PIN are required before the new password is set.
	/// </summary>
	public async Task<ActionResult> ChangePassword(string Username, string OldPassword, string NewPassword, string? TwoFactorPIN)
	{
		AuthUser? User = GetUser(Username, true);

		if (User is null)
			return ActionResult.FailureReason( "No such user");
		
		if (User.IsLDAPUser)
			return ActionResult.FailureReason("Users authenticated via LDAP cannot change their password via AMP.");
		
		if (User.IsOIDCUser)
			return ActionResult.FailureReason("Users authenticated via OIDC cannot change their password via AMP.");

		if (User.CannotChangePassword)
			return ActionResult.FailureReason("Password changes are not allowed for this user");

		if (!User.VerifyPassword(OldPassword))
			return ActionResult.FailureReason("Invalid username or password");

		if (!ConfirmTwoFactor(User, TwoFactorPIN))
			return ActionResult.FailureReason("Two factor failure");

		try
		{
			// Change password always enables 90 day password expiry
			ActionResult Result = User.SetPassword(NewPassword, true, 90);

			if (Result.Status)
			{
				audit.AddAuditLogEntry("Authentication", Username, AuthAuditEvents.PasswordChange, $"User changed their own password.");
				await SaveAuthDataAsync();
			}
			
			return Result;
		}
		catch (Exception e)
		{
			return ActionResult.FailureReason(e.Message);
		}
	}

	/// <summary>
	/// The lookup is session-filtered; the flag is saved as given.
	/// </summary>
	public async Task<ActionResult> SetUserDisabled(string Username, bool State)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");

		try
		{
			User.Disabled = State;

			await SaveAuthDataAsync();

			return ActionResult.Success;
		}
		catch (Exception e)
		{
			return ActionResult.FailureReason( e.Message);
		}
	}

	/// <summary>
	/// Updates profile and password-policy flags for a visible, non-internal user.
	/// MustChangePassword cannot be combined with CannotChangePassword, and PasswordExpires cannot
	/// be set while the current password is already past expiry.
	/// </summary>
	public async Task<ActionResult> UpdateUser(string Username, string? EmailAddress, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");

		try
		{
			if (User.Internal)
			{
				return ActionResult.FailureReason( "Special users cannot be modified");
			}

			User.EmailAddress = EmailAddress;
			User.Disabled = Disabled;

            // On bools, the non-short-circuit "&" gives the same result as "&&" here.
            if (CannotChangePassword & MustChangePassword)
                return ActionResult.FailureReason("You cannot specify that a user cannot change their password while the account is in a 'must change password' state.");

            if (PasswordExpires && User.PasswordExpiryDate < DateTime.UtcNow)
                return ActionResult.FailureReason("You cannot specify that a user cannot change their password while they have an expired password and password expiry is set for that user. Change the users password or remove the 'password expires' flag.");
			
			User.CannotChangePassword = CannotChangePassword;
			User.PasswordExpires = PasswordExpires;
			User.MustChangePassword = MustChangePassword;

			await SaveAuthDataAsync();

			return ActionResult.Success;
		}
		catch (Exception e)
		{
			return ActionResult.FailureReason( e.Message);
		}
	}

	/// <summary>
	/// Binds an OIDC account to another subject. Blank input clears it, after which
	/// AuthenticateOIDCUser can match the account only by name.
	/// </summary>
	public async Task<ActionResult> UpdateOIDCSub(string Username, string? OIDCSub)
	{
		AuthUser? user = GetUser(Username);

		if (user is null)
			return ActionResult.FailureReason("No such user");

		if (user.Internal)
			return ActionResult.FailureReason("Special users cannot be modified");

		if (!user.IsOIDCUser)
			return ActionResult.FailureReason("This user is not an OIDC user");

		user.OIDCSub = string.IsNullOrWhiteSpace(OIDCSub) ? null : OIDCSub;

		audit.AddAuditLogEntry(AuthAuditEvents.UpdateUser, $"OIDC subject for user {Username} was updated.");

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Switches a non-LDAP local account to OIDC. The password hash is cleared and password changes
	/// are locked, so only OIDC sign-in remains.
	/// </summary>
	public async Task<ActionResult> ConvertUserToOIDC(string Username, string? OIDCSub)
	{
		AuthUser? user = GetUser(Username);

		if (user is null)
			return ActionResult.FailureReason("No such user");

		if (user.Internal)
			return ActionResult.FailureReason("Special users cannot be modified");

		if (user.IsOIDCUser)
			return ActionResult.FailureReason("This user is already an OIDC user");

		if (user.IsLDAPUser)
			return ActionResult.FailureReason("LDAP users cannot be converted to OIDC");

		user.IsOIDCUser = true;
		user.OIDCSub = string.IsNullOrWhiteSpace(OIDCSub) ? null : OIDCSub;
		user.CannotChangePassword = true;
		user.PasswordHash = null;

		audit.AddAuditLogEntry(AuthAuditEvents.UpdateUser, $"User {Username} was converted to OIDC authentication.");

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Returns an OIDC account to local sign-in with no password; SetPassword must run before the
	/// account can log in.
	/// </summary>
	public async Task<ActionResult> RevertUserFromOIDC(string Username)
	{
		AuthUser? user = GetUser(Username);

		if (user is null)
			return ActionResult.FailureReason("No such user");

		if (user.Internal)
			return ActionResult.FailureReason("Special users cannot be modified");

		if (!user.IsOIDCUser)
			return ActionResult.FailureReason("This user is not an OIDC user");

		user.IsOIDCUser = false;
		user.OIDCSub = null;
		user.CannotChangePassword = false;
		user.PasswordHash = null;

		audit.AddAuditLogEntry(AuthAuditEvents.UpdateUser, $"User {Username} was reverted from OIDC to local authentication. A password reset is required before they can log in.");

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Changes the email address after confirming two-factor, when the user has it.
	/// </summary>
	public async Task<ActionResult> UpdateAccountInfo(string Username, string? EmailAddress, string? TwoFactorPIN)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");

		if (!ConfirmTwoFactor(User, TwoFactorPIN))
			return ActionResult.FailureReason( "Two factor failure");

		User.EmailAddress = EmailAddress;

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}
	
	/// <summary>
	/// Stores the base64 SSH public key that VerifyUserPublicKey uses. A null or blank value makes
	/// public-key login fail for this user.
	/// </summary>
	public async Task<ActionResult> UpdatePublicKey(string Username, string? PubKey)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");
		
		User.PublicKeyBase64 = PubKey;

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Applies the same policy checks as UpdateUser to this single flag.
	/// </summary>
	public async Task<ActionResult> SetUserCannotChangePassword(string Username, bool State)
	{
		AuthUser? User = GetUser(Username);

		if (User is null)
			return ActionResult.FailureReason( "No such user");

		try
		{
            if (User.MustChangePassword & State)
                return ActionResult.FailureReason("You cannot specify that a user cannot change their password while the account is in a 'must change password' state.");

            if (User.PasswordExpires && User.PasswordExpiryDate < DateTime.UtcNow)
                return ActionResult.FailureReason("You cannot specify that a user cannot change their password while they have an expired password and password expiry is set for that user. Change the users password or remove the 'password expires' flag.");
			
			User.CannotChangePassword = State;

			await SaveAuthDataAsync();

			return ActionResult.Success;
		}
		catch (Exception e)
		{
			return ActionResult.FailureReason( e.Message);
		}
	}

	/// <summary>
	/// Creates an empty role. Shared roles need the templates licence feature and the
	/// CreateCommonRoles node, and belong to no instance. Ordinary roles belong to the session's
	/// remote instance, if there is one.
	/// </summary>
	public async Task<ActionResult<Guid>> CreateRole(string name, bool asCommonRole = false)
	{
		if (asCommonRole && !info.LicencedFeatures.Contains(LicenceFeatures.AmpTemplates))
		{
			return ActionResult<Guid>.FailureReason(
				$"Common/shared roles are not available on this edition of AMP.");
		}
		
		if (asCommonRole && !AmpSession.Current.HasPermission("Core.RoleManagement.CreateCommonRoles"))
			return ActionResult<Guid>.FailureReason("You do not have permission to create Template Roles");
			 
		AuthRole newRole = new AuthRole
		{
			Id = Guid.NewGuid(),
			Name = name,
			Description = "",
			OwnedByInstance = !asCommonRole ? AmpSession.Current?.RemoteInstanceID : null,
			IsCommonRole = asCommonRole,
			CreatedByUser = AmpSession.Current?.UserId,
		};

		audit.AddAuditLogEntry(AuthAuditEvents.CreateRole, $"Role {name} ({newRole.Id}) was created.");

		Roles.Add(newRole.Id, newRole);

		await SaveAuthDataAsync();
		return ActionResult<Guid>.Success(newRole.Id);
	}

	/// <summary>
	/// Refuses default and internal roles, and roles the caller belongs to. Membership lives in the
	/// role's MemberIDs, so removing the role also ends every membership in it.
	/// </summary>
	public async Task<ActionResult> DeleteRole(Guid roleId)
	{
		if (!Roles.TryGetValue(roleId, out AuthRole? role))
			return ActionResult.FailureReason(
				"No such role with this ID");
		
		if (!UserMayAccessRole(role, AmpSession.Current))
			return ActionResult.FailureReason(
				"No such role with this ID");

		if (role.IsDefault || role.IsInternal)
			return ActionResult.FailureReason(
				"Default and internal roles cannot be deleted or modified.");
		
		if (role.MemberIDs.Contains(AmpSession.Current.UserId))
			return ActionResult.FailureReason(
				"You cannot delete a role that you yourself are a member of.");

		audit.AddAuditLogEntry(AuthAuditEvents.CreateRole, $"Role {role.Name} ({roleId}) was deleted.");
		
		bool result = Roles.Remove(role.Id);
		await SaveAuthDataAsync();

		return ActionResult.FromBool(result);
	}

	/// <summary>
	/// Only visibility is checked before renaming.
	/// </summary>
	public async Task<ActionResult> RenameRole(Guid roleId, string newName)
	{
		if (!Roles.TryGetValue(roleId, out AuthRole? role))
			return ActionResult.FailureReason(
				"No such role exists with this ID");
		
		if(!UserMayAccessRole(role, AmpSession.Current))
			return ActionResult.FailureReason(
				"No such role exists with this ID");

		role.Name = newName;

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// An existing member returns success before the super-admin rule is tested.
	/// UpdateRoleUserMappings runs before the save so the links are current right away.
	/// </summary>
	public async Task<ActionResult> AddMember(Guid roleId, Guid userId)
	{
		if (!Roles.TryGetValue(roleId, out AuthRole? role))
			return ActionResult.FailureReason(
				"No such role ID");

		if (!Users.TryGetValue(userId, out AuthUser? user))
			return ActionResult.FailureReason(
				"No such user ID");
		
		if(!UserMayAccessRole(role, AmpSession.Current))
			return ActionResult.FailureReason(
				"No such role with this ID");

		if (role.MemberIDs.Contains(userId))
			return ActionResult.Success;

		if (user.IsSuperAdmin)
			return ActionResult.FailureReason(
				"Superusers cannot be added to other roles");

		audit.AddAuditLogEntry(AuthAuditEvents.AddMemberToRole, $"User {user.Name} ({userId}) was added to role {role.Name} ({roleId})");

		role.MemberIDs.Add(userId);
		UpdateRoleUserMappings();
		
		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Super-admins cannot be removed from any role through this call.
	/// </summary>
	public async Task<ActionResult> RemoveMember(Guid roleId, Guid userId)
	{
		if (!Roles.TryGetValue(roleId, out AuthRole? role))
			return ActionResult.FailureReason(
				"No such role ID");

		if (!Users.TryGetValue(userId, out AuthUser? user))
			return ActionResult.FailureReason(
				"No such user ID");
		
		if(!UserMayAccessRole(role, AmpSession.Current))
			return ActionResult.FailureReason(
				"No such role with this ID");

		if (!role.MemberIDs.Contains(userId))
			return ActionResult.FailureReason(
				"This user is not a member of this role");
		
		if (user.IsSuperAdmin)
			return ActionResult.FailureReason(
				"Superusers cannot be removed from their default roles.");

		audit.AddAuditLogEntry(AuthAuditEvents.AddMemberToRole, $"User {user.Name} ({userId}) was removed from role {role.Name} ({roleId})");

		role.MemberIDs.Remove(userId);
		UpdateRoleUserMappings();
		
		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Replaces a role's node list wholesale. Unlike UpdateRolePermission, it does no scope
	/// rewriting and does not check that the caller holds the nodes.
	/// </summary>
	public async Task<ActionResult> SetRolePermissions(Guid roleId, IEnumerable<string> permissions)
	{
		if (Roles is null)
			throw new InvalidOperationException("Missing role data.");

		if (audit is null)
			throw new InvalidOperationException("Missing audit provider.");

		if (!Roles.TryGetValue(roleId, out AuthRole? role))
			return ActionResult.FailureReason("No such role exists with this ID");
		
		if(!UserMayAccessRole(role, AmpSession.Current))
			return ActionResult.FailureReason("No such role exists with this ID");

		if (role.DisableEdits)
			return ActionResult.FailureReason(
				"This role cannot be edited");

		role.Permissions.Clear();
		role.Permissions.AddRange(permissions);

		audit.AddAuditLogEntry(AuthAuditEvents.EditRole, $"Replaced role permissions with new values.");

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Copies the source role's nodes over the target's, unchanged, including any instance
	/// prefixes. Both roles must be visible to the session, and the target must not be locked.
	/// </summary>
	public async Task<ActionResult> CloneRolePermissions(Guid sourceRole, Guid targetRole)
	{
		AuthRole source = Roles.FirstOrDefault(r => r.Key == sourceRole).Value;

		if (source is null || !UserMayAccessRole(source, AmpSession.Current))
			return ActionResult.FailureReason($"No such source role ID {sourceRole}");

		AuthRole target = Roles.FirstOrDefault(r => r.Key == targetRole).Value;

		if (target is null || !UserMayAccessRole(target, AmpSession.Current))
			return ActionResult.FailureReason($"No such target role ID {targetRole}");

		if (target.DisableEdits)
			return ActionResult.FailureReason("This role cannot be edited");

		target.Permissions.Clear();
		target.Permissions.AddRange(source.Permissions);
			
		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// Moves a role to another instance and rewrites every occurrence of the old instance ID in its
	/// nodes. For old O and new N, "O.Core.X" becomes "N.Core.X" and "Instances.O.Manage" becomes
	/// "Instances.N.Manage".
	/// </summary>
	public async Task<ActionResult> ChangeRoleInstance(Guid Role, Guid Instance)
	{
		AuthRole source = Roles.FirstOrDefault(r => r.Key == Role).Value;

		if (source is null)
			return ActionResult.FailureReason($"No such source role ID {Role}");

		var oldInstance = source.OwnedByInstance;
		
		source.OwnedByInstance = Instance;
		
		// A role that had no owning instance has no instance id in its permissions to replace.
		List<string> updatedPermissions = source.Permissions.Select(s => oldInstance.HasValue ? s.Replace(oldInstance.Value.ToString(), Instance.ToString()) : s).ToList();
		
		source.Permissions.Clear();
		source.Permissions.AddRange(updatedPermissions);

		await SaveAuthDataAsync();

		return ActionResult.Success;
	}

	/// <summary>
	/// An address counts as banned if it is listed, or if rate limiting is on and it already has at
	/// least the allowed number of attempts in the window. Only AddAuthAttempt prunes entries older
	/// than the window.
	/// </summary>
	public bool IsIPBanned(IPAddress IP) => BannedIPs.Contains(IP) || (config.Global.Security.RateLimitLogins && AuthRequests.Values.Count(r => r.RemoteHost?.Equals(IP) ?? false) >= config.Global.Security.AuthFailureAttemptsInWindow);

	/// <summary>
	/// Adds the address to the in-memory ban list, where duplicates are allowed, and writes an
	/// audit entry.
	/// </summary>
	public void BanIP(IPAddress IP)
	{
		BannedIPs.Add(IP);
		audit.AddAuditLogEntry(AuthAuditEvents.IPBan, $"Banned IP address {IP} from further login attempts.");
	}

	public void ClearBans()
	{
		BannedIPs.Clear();
		audit.AddAuditLogEntry(AuthAuditEvents.ClearIPBans, $"Cleared all IP bans.");
	}

	/// <summary>
	/// Exact-name lookup over all users. Unknown users need nothing extra; two-factor users need a
	/// code.
	/// </summary>
	public IEnumerable<AuthenticationRequirement> GetAuthenticationRequirements(string Username)
        {
            AuthUser? User = Users.Values.FirstOrDefault(u => u.Name == Username);

            if (User is null)
                return [];

            List<AuthenticationRequirement> Result = [];
            
            if (User.UsesTwoFactor)
                Result.Add(AuthenticationRequirement.TwoFactorCode);

            return Result;
        }

    /// <summary>
    /// Lazy quantifiers split at the first "@"; both sides must be non-empty.
    /// </summary>
    [GeneratedRegex("^(.+?)@(.+?)$")]
    private static partial Regex CheckUsernameIsRemoteLoginRegex();
    
    public void Dispose()
    {
	    Dispose(true);
	    GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the semaphore is disposed, so any save started afterwards throws
    /// ObjectDisposedException.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
	    if (disposing)
	    {
		    _authDataSemaphore?.Dispose();
	    }
    }
}
