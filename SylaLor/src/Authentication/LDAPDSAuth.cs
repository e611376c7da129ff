/*
 * Authenticates directory users through System.DirectoryServices on Windows, with an optional
 * LDAPS path. The constructor fixes two paths: a base path for the server, and a filter path that
 * adds userFilterDN and is where every search starts. Authenticate searches by sAMAccountName as
 * the query account and computes groups and the validated name from that result. It then binds at
 * the user's DN with a login name built from userDomain, and returns the result only if that bind
 * succeeds. GetUserGroups runs the search alone and returns an empty list when the query fails.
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

namespace SylaLor.Authentication;

/// <summary>
/// This class provides LDAP authentication functionality using .NET's DirectoryServices API.
/// </summary>
[SupportedOSPlatform("windows")]
internal partial class LDAPDSAuth : ILDAPAuth
{
    private readonly string queryUser;
    private readonly string queryPassword;
    private readonly string groupPrefix;

    private readonly string userDomain;
    private readonly bool pre2000DC;
    private readonly ILogger log;
    private readonly bool stripDomainFromFilter;
    private readonly string LDAPBasePath;
    public string LDAPFilterPath { get; }
    /// <summary>
    /// Used by GetUserGroups, which only needs memberOf; Authenticate passes its own longer list.
    /// </summary>
    internal static readonly string[] propertiesToLoad = ["memberOf"];

    public LDAPDSAuth(string LDAPHost, string queryUser, string queryPassword, string userFilterDN, bool stripDomainFromFilter, string groupPrefix, bool useLDAPS, string userDomain, bool pre2000DC, ILogger log)
    {
        this.queryUser = queryUser;
        this.queryPassword = queryPassword;
        this.stripDomainFromFilter = stripDomainFromFilter;
        this.groupPrefix = groupPrefix;
        this.userDomain = userDomain;
        this.pre2000DC = pre2000DC;
        this.log = log;
        LDAPBasePath = (useLDAPS ? "LDAPS" : "LDAP") + "://" + LDAPHost + "/";
        LDAPFilterPath = LDAPBasePath + userFilterDN;
        log.Debug($"LDAP Base path is {LDAPBasePath}");
        log.Debug($"LDAP Filter path is {LDAPFilterPath}");
    }

    public LDAPAuthResponse Authenticate(string username, string password)
    {
        var strippedUsername = stripDomainFromFilter ? DomainStripRegex().Replace(username, "$1$2") : username;
        var filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapSearchFilter(strippedUsername)}))";
        log.Debug($"LDAP query filter: {filter}");
        using var ldapConnection = new DirectoryEntry(LDAPFilterPath, queryUser, queryPassword);
        using var searcher = new DirectorySearcher(ldapConnection, filter, [.. new[] { "sAMAccountName", "memberOf", "distinguishedName", "dn", "cn" }], SearchScope.Subtree);

        SearchResult person;
        try
        {
            // The query entry binds only here, so bad query credentials and an unreachable server
            // both land in this catch.
            person = searcher.FindOne();
        }
        catch (Exception e)
        {
            log.WriteExceptionDebug(e);
            return new LDAPAuthResponse(false, null, null, "Unable to query LDAP server: " + e.Message);
        }

        if (person == null) { return new LDAPAuthResponse(false, null, null, "Invalid username"); }

        var distinguishedName = person.Properties["distinguishedName"][0].ToString();
        var extractedUserName = Regex.Replace(distinguishedName, "^CN=(.+?),.+$", "$1", RegexOptions.IgnoreCase); // can be bad data - extract CN as best guess if SAM account name isn't available

        // Example with prefix "Srv-": "CN=Srv-Admins,OU=Groups,DC=corp" becomes "Admins", and CNs
        // without the prefix are dropped. The groups are computed before the password check but
        // returned only after it succeeds.
        var groupNames = person.Properties["memberOf"].Cast<string>().Select(s => Regex.Replace(s, "^CN=(.+?),.+$", "$1", RegexOptions.IgnoreCase)).Where(g => g.StartsWith(groupPrefix)).Select(g => g[groupPrefix.Length..]).ToList(); // strip group prefix
        var validatedDownlevelName = person.Properties["sAMAccountName"].Count > 0 ? person.Properties["sAMAccountName"][0].ToString() : extractedUserName; // have to use brackets here since PropertyCollection doesn't implement IList<T>

        // build the string to test AD credentials
        var personPath = LDAPBasePath + distinguishedName;
        // The bind target is the user's full DN under the base path, not under userFilterDN.
        log.Debug($"LDAP user search path: {personPath}");
        // With userDomain empty, the name is used as typed. Otherwise pre2000DC gives "DOM\jo" and
        // the other form gives "jo@DOM". The domain is added to the stripped name, so with
        // stripping on "jo@x" also becomes "jo@DOM".
        var authUsername = string.IsNullOrWhiteSpace(userDomain) ? username : pre2000DC ? userDomain + "\\" + strippedUsername : strippedUsername + "@" + userDomain;
        log.Debug($"LDAP auth user: {authUsername}");
        using var personDirectoryEntry = new DirectoryEntry(personPath, authUsername, password);
        try
        {
            // RefreshCache makes the entry actually bind with authUsername and the password. Any
            // exception, whether a wrong password or something else, is reported as refused
            // credentials.
            personDirectoryEntry.RefreshCache();    //this is uded to check if the credentails have access  
        }
        catch (Exception e)
        {
            log.WriteExceptionDebug(e);
            log.Info("The LDAP query was successful but the user credentials were refused.");
            return new LDAPAuthResponse(false, null, null, "The query was successful but the user credentials were refused.");
        }

        return new LDAPAuthResponse(true, groupNames, validatedDownlevelName, "Success");
    }

    public IEnumerable<string> GetUserGroups(string username)
    {
        var strippedUsername = stripDomainFromFilter ? DomainStripRegex().Replace(username, "$1$2") : username;
        var filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapSearchFilter(strippedUsername)}))";
        using var ldapConnection = new DirectoryEntry(LDAPFilterPath, queryUser, queryPassword);
        // Searches from the same filter path with only memberOf loaded; no user password is
        // involved.
        using var searcher = new DirectorySearcher(ldapConnection, filter, propertiesToLoad, SearchScope.Subtree);

        SearchResult person;

        try
        {
            person = searcher.FindOne();
        }
        catch (Exception e)
        {
            log.WriteExceptionDebug(e);
            // A failed query and an unknown user both return an empty list.
            return [];
        }

        if (person == null) { return []; }

        return person.Properties["memberOf"].Cast<string>().Select(s => Regex.Replace(s, "^CN=(.+?),.+$", "$1", RegexOptions.IgnoreCase)).Where(g => g.StartsWith(groupPrefix)).Select(g => g[groupPrefix.Length..]).ToList(); // strip group prefix
    }

    [GeneratedRegex("^(.+?)@.+?$|^.+?\\\\(.+?)$")]
    private static partial Regex DomainStripRegex();

    /// <summary>
    /// Escapes filter metacharacters as a backslash plus two hex digits, e.g. "a*b" becomes
    /// "a\2ab", so the typed name can't widen the search or close the filter term.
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
}
