/*
 * Defines the result type that Authenticate returns, and a Windows-only authenticator built on
 * System.DirectoryServices. Authenticate searches by sAMAccountName while bound as the query
 * account, then binds a second entry at the found distinguished name with the caller's username
 * and password. The user's groups are read from the first search's memberOf values only if that
 * bind works. GetUserGroups repeats the search on its own. Neither method throws: every failure
 * becomes a failed response with a reason string, or an empty list.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using ModuleShared;
using static System.Text.RegularExpressions.Regex;

namespace SylaLor.Authentication
{
    /// <summary>
    /// Represents the response from an LDAP authentication attempt.
    /// </summary>
    /// <param name="success">Whether the authentication was successful</param>
    /// <param name="groupNames">The list of group names the user belongs to</param>
    /// <param name="validatedName">The validated username from LDAP</param>
    /// <param name="failureReason">The reason for authentication failure, if applicable</param>
    internal readonly struct LDAPAuthResponse(bool success, List<string> groupNames, string validatedName, string? failureReason = null)
    {
        /// <summary>
        /// Gets whether the LDAP authentication was successful.
        /// </summary>
        public readonly bool success = success;

        /// <summary>
        /// Gets the list of group names the authenticated user belongs to.
        /// </summary>
        public readonly IEnumerable<string>? groupNames = groupNames;

        /// <summary>
        /// Gets the validated username from the LDAP server.
        /// </summary>
        public readonly string? validatedName = validatedName;

        /// <summary>
        /// Gets the reason for authentication failure, if authentication was not successful.
        /// </summary>
        public readonly string? failureReason = failureReason;
    }

    /// <summary>
    /// System.DirectoryServices runs only on Windows; the attribute lets the platform analyzer flag
    /// calls from code not guarded for Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    /// <summary>
    /// Provides LDAP authentication functionality using Windows Directory Services.
    /// </summary>
    internal class LDAPAuth(string ldapHost, string userDomain, bool pre2000DC, bool stripDomainFromFilter, string groupPrefix, ILogger log, string queryUsername, string queryPassword) : ILDAPAuth
    {
        private readonly string ldapHost = ldapHost;
        private readonly string userDomain = userDomain;
        private readonly bool pre2000DC = pre2000DC;
        private readonly bool stripDomainFromFilter = stripDomainFromFilter;
        private readonly string groupPrefix = groupPrefix;
        private readonly ILogger log = log;
        private readonly string queryUsername = queryUsername;
        private readonly string queryPassword = queryPassword;
        /// <summary>
        /// Each filter metacharacter is replaced by a backslash and its two-digit hex code, e.g.
        /// "jo)(" becomes "jo\29\28", so a typed name can't end the sAMAccountName term or add
        /// wildcards to it.
        /// </summary>
        private static string EscapeLdapSearchFilter(string searchFilter)
        {
            var escapedFilter = new StringBuilder();

            for (int i = 0; i < searchFilter.Length; ++i)
            {
                var currentChar = searchFilter[i];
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
                    case '\u0000':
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

        public LDAPAuthResponse Authenticate(string username, string password)
        {
            try
            {
                // DirectoryEntry binds lazily, so wrong query credentials surface only at FindOne
                // below, which is why that call has its own catch with a credentials message.
                using var connection = new DirectoryEntry($"LDAP://{ldapHost}", queryUsername, queryPassword, AuthenticationTypes.Secure);
                using var searcher = new DirectorySearcher(connection);
                var strippedName = stripDomainFromFilter ? username.RegexReplace("^(.+?)@.+?$|^.+?\\\\(.+?)$", "$1$2", RegexOptions.None) : username;
                searcher.Filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapSearchFilter(strippedName)}))";
                // One search loads all three attributes, so it supplies both the bind path and the
                // group list.
                searcher.PropertiesToLoad.AddRange(["SAMAccountName", "memberOf", "distinguishedName"]);
                SearchResult result;
                try
                {
                    result = searcher.FindOne();
                }
                catch (Exception e)
                {
                    return new LDAPAuthResponse(false, null, null, "Unable to perform initial query - LDAP credentials are likely incorrect. " + e.Message);
                }

                if (result == null)
                    return new LDAPAuthResponse(false, null, null, "No user was returned by the LDAP server.");

                var distinguishedName = result.Properties["distinguishedName"]?.Cast<string>().FirstOrDefault();
                if (distinguishedName == null)
                    return new LDAPAuthResponse(false, null, null, "No 'distinguishedName' was returned by the LDAP server");

                // Example: "CN=Jo Smith,OU=Users,DC=corp" gives "Jo Smith", and a DN with no comma
                // after the CN is returned whole. This is used only when SAMAccountName is
                // missing.
                var extractedUserName = distinguishedName.RegexReplace("^CN=(.+?),.+$", "$1", RegexOptions.IgnoreCase);

                // The password check binds at the user's own DN with the username exactly as
                // typed, not the stripped form used in the filter.
                using var user = new DirectoryEntry($"LDAP://{ldapHost}/{distinguishedName}", username, password, AuthenticationTypes.Secure);
                try
                {
                    // Reading Name forces the deferred bind; the value is discarded, and only
                    // whether the read throws matters.
                    _ = user.Name;
                }
                catch (Exception e)
                {
                    log.WriteExceptionDebug(e);
                    return new LDAPAuthResponse(false, null, null, "The query was successful but the user credentials were refused.");
                }

                // This check runs after the password was accepted, so a user without memberOf data
                // fails here even with correct credentials.
                if (result.Properties["memberOf"] == null)
                {
                    log.Debug($"Missing LDAP data, returned values were: {string.Join(",", result.Properties.PropertyNames.Cast<string>())}");
                    return new LDAPAuthResponse(false, null, null, "No 'memberOf' was returned by the LDAP server.");
                }

                // Example with groupPrefix "Srv-": "CN=Srv-Admins,OU=Groups,DC=corp" becomes
                // "Srv-Admins", passes the filter and is returned as "Admins". Groups without the
                // prefix are dropped, and an empty prefix keeps every CN unchanged.
                var groupNames = result.Properties["memberOf"].Cast<string>().Select(s => s.RegexReplace("^CN=(.+?),.+$", "$1", RegexOptions.IgnoreCase)).Where(g => g.StartsWith(groupPrefix)).Select(g => g[groupPrefix.Length..]).ToList(); // strip group prefix
                // The stored SAMAccountName is preferred over the typed username, with the CN
                // extracted above as the fallback.
                var validatedDownlevelName = result.Properties["SAMAccountName"]?.Cast<string>().FirstOrDefault() ?? extractedUserName;

                return new LDAPAuthResponse(true, groupNames, validatedDownlevelName, "Success");
            }
            catch (Exception e)
            {
                // Any other exception, from the server or from the steps above, is logged as a
                // warning with its details and returned as a failure.
                log.Warning($"LDAP authentication failure: {e.Message}");
                log.WriteException(e);
                return new LDAPAuthResponse(false, null, null, "An error occurred performing the LDAP query: " + e.Message);
            }
        }

        public IEnumerable<string> GetUserGroups(string username)
        {
            try
            {
                using var connection = new DirectoryEntry($"LDAP://{ldapHost}", queryUsername, queryPassword, AuthenticationTypes.Secure);
                using var searcher = new DirectorySearcher(connection);
                var strippedName = stripDomainFromFilter ? username.RegexReplace("^(.+?)@.+?$|^.+?\\\\(.+?)$", "$1$2", RegexOptions.None) : username;
                searcher.Filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapSearchFilter(strippedName)}))";
                searcher.PropertiesToLoad.Add("memberOf");
                var result = searcher.FindOne();

                if (result == null)
                    return [];

                var groupNames = result.Properties["memberOf"].Cast<string>().Select(s => s.RegexReplace("^CN=(.+?),.+$", "$1", RegexOptions.IgnoreCase)).Where(g => g.StartsWith(groupPrefix)).Select(g => g[groupPrefix.Length..]).ToList(); // strip group prefix

                return groupNames;
            }
            catch (Exception e)
            {
                // Any failure is logged and returns an empty list, which callers can't tell apart
                // from a user with no matching groups.
                log.Warning($"LDAP authentication failure: {e.Message}");
                log.WriteException(e);
                return [];
            }
        }
    }
}
