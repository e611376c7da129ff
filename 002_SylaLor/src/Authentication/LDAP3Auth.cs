using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using SylaLor.Interfaces;
using ModuleShared;

namespace SylaLor.Authentication
{
    /// <summary>
    /// Bind settings for an LDAP v3 connection that authenticates with the query account using
    /// basic authentication.
    /// </summary>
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
            // credentials are protected only if the connection itself is encrypted.
            var connection = new LdapConnection(LDAPHost)
            {
                AuthType = AuthType.Basic
            };
            connection.Credential = new NetworkCredential(queryUser, queryPassword);
            connection.SessionOptions.ProtocolVersion = 3;
            // Referrals are not followed, so an entry held on another server is not reached
            // through this connection.
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            return connection;
        }

        /// <summary>
        /// Escapes the characters that carry meaning inside an LDAP filter value, so a user name
        /// cannot add terms to the filter. For example "a*(b)" becomes "a\2a\28b\29".
        /// </summary>
        private static string EscapeLdapSearchFilter(string searchFilter)
        {
            var escapedFilter = new StringBuilder();

            for (int i = 0; i < searchFilter.Length; ++i)
            {
                char currentChar = searchFilter[i];
                switch (currentChar)
                {
                    // Backslash is escaped first within each character, so the backslashes this
                    // method adds are never escaped again.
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
