/*
 * Authenticates directory users over LDAP v3 with System.DirectoryServices.Protocols and lists
 * their groups. Authenticate first finds the account while bound as the query user, then opens a
 * second connection and binds as the found distinguished name with the supplied password; a
 * successful bind counts as valid credentials. Group lookup runs its own search on a fresh query
 * connection and reduces each memberOf DN to its first RDN value. Each connection is created
 * within one call and disposed at its end, so no state is shared between calls.
 */
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using ModuleShared;

namespace SylaLor.Authentication
{
    internal class LDAP3Auth : ILDAPAuth
    {
        /// <summary>
        /// This class provides LDAP authentication functionality using the System.DirectoryServices.Protocols namespace.
        /// </summary>
        private readonly string LDAPHost;
        private readonly string queryUser;
        private readonly string queryPassword;
        private readonly string userFilterDN;
        private readonly string groupPrefix;
        private readonly ILogger log;
        private readonly bool stripDomainFromFilter;

        public LDAP3Auth(
            string LDAPHost,
            string queryUser,
            string queryPassword,
            string userFilterDN,
            bool stripDomainFromFilter,
            string groupPrefix,
            ILogger log
        )
        {
            this.LDAPHost = LDAPHost;
            this.queryUser = queryUser;
            this.queryPassword = queryPassword;
            this.userFilterDN = userFilterDN;
            this.groupPrefix = groupPrefix;
            this.log = log;
            this.stripDomainFromFilter = stripDomainFromFilter;
        }

        private LdapConnection GetLDAPConnection()
        {
            // AuthType.Basic sends the query account's password as a simple bind, so the
            // connection is encrypted with StartTLS before any bind.
            var connection = new LdapConnection(LDAPHost)
            {
                AuthType = AuthType.Basic
            };
            // No explicit Bind is made here; the connection binds with this credential on its
            // first SendRequest.
            connection.Credential = new NetworkCredential(queryUser, queryPassword);
            // Version 3 is set before StartTransportLayerSecurity, since StartTLS is an LDAP v3
            // extended operation.
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.StartTransportLayerSecurity(null);
            // Referrals from the server are not followed, so results come only from LDAPHost.
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            return connection;
        }

        private SearchResultEntry FindUser(LdapConnection connection, string username)
        {
            string name = stripDomainFromFilter ? username.Split('@')[0].Split('\\').Last() : username;
            var request = new SearchRequest(userFilterDN, $"(&(objectClass=user)(sAMAccountName={EscapeLdapSearchFilter(name)}))", SearchScope.Subtree, "distinguishedName", "memberOf");
            // The subtree search starts at userFilterDN. Only the first matching entry is used,
            // and null means no match.
            return ((SearchResponse)connection.SendRequest(request)).Entries.Cast<SearchResultEntry>().FirstOrDefault();
        }

        /// <summary>Finds the user with the query account, then binds as that user with the password.</summary>
        public LDAPAuthResponse Authenticate(string username, string password)
        {
            try
            {
                using LdapConnection connection = GetLDAPConnection();
                SearchResultEntry user = FindUser(connection, username);
                if (user == null) return new LDAPAuthResponse(false, null, null, "Invalid username");
                // This connection also uses StartTLS but carries no credential of its own. Bind
                // with the found DN and the password throws LdapException when the server refuses
                // them, and the catch below turns that into a failed response.
                using var userConnection = new LdapConnection(LDAPHost) { AuthType = AuthType.Basic };
                userConnection.SessionOptions.ProtocolVersion = 3;
                userConnection.SessionOptions.StartTransportLayerSecurity(null);
                userConnection.Bind(new NetworkCredential(user.DistinguishedName, password));
                // Groups come from a separate query-account search, and the validated name is the
                // username as passed in, not the directory's value. Exceptions other than
                // LdapException are not caught here and reach the caller.
                return new LDAPAuthResponse(true, GetUserGroups(username).ToList(), username, "Success");
            }
            catch (LdapException e)
            {
                log.Debug($"LDAP3 authentication failed: {e.Message}");
                return new LDAPAuthResponse(false, null, null, "The user credentials were refused: " + e.Message);
            }
        }

        /// <summary>The names (CN) of the user's groups that start with the group prefix.</summary>
        public IEnumerable<string> GetUserGroups(string username)
        {
            using LdapConnection connection = GetLDAPConnection();
            // No matching user and no memberOf attribute both yield an empty list; LDAP errors
            // from this search propagate to the caller.
            DirectoryAttribute groups = FindUser(connection, username)?.Attributes["memberOf"];
            if (groups == null) return [];
            // Example: "CN=Srv-Admins,OU=Groups,DC=corp" gives "Srv-Admins", which is kept when
            // groupPrefix is empty or the name starts with it. The prefix stays on the returned
            // name.
            return groups.GetValues(typeof(string)).Cast<string>()
                .Select(dn => dn.Split(',')[0].Replace("CN=", "", StringComparison.OrdinalIgnoreCase))
                .Where(cn => string.IsNullOrEmpty(groupPrefix) || cn.StartsWith(groupPrefix)).ToList();
        }

        /// <summary>
        /// Each filter metacharacter becomes a backslash plus its two-digit hex code, e.g. "a*b("
        /// becomes "a\2ab\28", so the name is matched literally rather than as a wildcard or an
        /// extra filter term.
        /// </summary>
        private static string EscapeLdapSearchFilter(string searchFilter)
        {
            var escapedFilter = new StringBuilder();

            for (int i = 0; i < searchFilter.Length; ++i)
            {
                char currentChar = searchFilter[i];
                switch (currentChar)
                {
                    case '\\':
                        escapedFilter.Append("\\5c");
                        break;
                    case '*':
                        escapedFilter.Append("\\2a");
                        break;
                    case '(':
                        escapedFilter.Append("\\28");
                        break;
                    case ')':
                        escapedFilter.Append("\\29");
                        break;
                    case '\0':
                        escapedFilter.Append("\\00");
                        break;
                    case '/':
                        escapedFilter.Append("\\2f");
                        break;
                    default:
                        escapedFilter.Append(currentChar);
                        break;
                }
            }

            return escapedFilter.ToString();
        }
    }
}
