/*
 * Holds the server's own settings and keeps them in step with one file. Config reads the file into
 * an AMPConfig when it exists, and otherwise writes the defaults out. It then saves again on every
 * SettingModified event, so a changed value is written to disk at once. AMPConfig groups the
 * settings into sections; each section is a SettingSectionStore whose public fields are the
 * settings and whose initialisers are the defaults. The Webserver section also works out a
 * request's client address, using X-Forwarded-For only when the request comes from a listed
 * reverse proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using ModuleShared;
using SylaLor.AMPSettings;

namespace SylaLor
{
    /// <summary>The server's own settings, kept in one file in the working folder.</summary>
    public class Config
    {
        public const string DefaultFile = "AMPConfig.conf";

        public AMPConfig Global { get; } = new();
        public string FileName { get; }

        /// <summary>
        /// The default name has no folder, so that file is read and written in the process's
        /// working folder.
        /// </summary>
        public Config(string fileName = DefaultFile)
        {
            FileName = fileName;
            if (File.Exists(fileName))
                Settings.ReadFromFile(fileName, Global);
            else
                Save();
            // Attached only after the read, so loading the file never goes through this handler.
            // From then on every modification rewrites the whole file.
            Global.SettingModified += (s, e) => Save();
        }

        public void Save() => Settings.WriteToFile(FileName, Global);
    }
}

namespace SylaLor.AMPSettings
{
    /// <summary>
    /// The field names are the section names. The command line's "+Core.Section.Field" finds a
    /// section by matching one of these fields, ignoring case.
    /// </summary>
    public class AMPConfig : SettingStore
    {
        public AMPSettings AMP = new();
        public LoginSettings Login = new();
        public WebserverSettings Webserver = new();
        public SecuritySettings Security = new();
        public PrivacySettings Privacy = new();
        public MonitoringSettings Monitoring = new();
        public LimitsSettings Limits = new();
    }

    public class AMPSettings : SettingSectionStore
    {
        [WebSetting("Instance ID", "Set by the instance manager when the instance is created.", ReadOnly = true)]
        public Guid InstanceID = Guid.NewGuid();
        public string FriendlyName = "AMP";
        /// <summary>Set by the instance manager when it creates the instance, as are the licence key and advertised address.</summary>
        public string InstanceName = "";
        public string LicenceKey = "";
        public string AdvertisedAddress = "";
        public bool AdvertisedAddressIncludesPort = false;
        /// <summary>The application module to load, by the name of its assembly.</summary>
        public string AppModule = "CubeWorldModule";
        /// <summary>The plugins to load besides the module's dependencies, by assembly name.</summary>
        public List<string> LoadPlugins = [];
        public bool Suspended = false;
        public string Theme = "Default";
        public bool MapAllPluginStores = false;
        public string SchedulerTimezoneId = "UTC";
        public int ScheduleOffsetSeconds = 0;
        /// <summary>The licence server (activation and queries).</summary>
        public string LicenceServerURL = "http://127.0.0.1:8082/service.svc";
        /// <summary>The release server's version manifest; "{0}" is the platform name.</summary>
        public string VersionManifestURL = "http://127.0.0.1:8081/manifest/{0}.json";
    }

    public class LoginSettings : SettingSectionStore
    {
        public string Username = "";
        /// <summary>
        /// Marked for encrypted storage, like the other secret fields here. The command line's
        /// -setpass option writes a SHA-256 crypt hash into it.
        /// </summary>
        [StoreEncrypted(true)] public string PasswordHash = "";
        public bool UseLDAPLogins = false;
        public bool UseLDAP3 = false;
        public bool AllowLocalUsersWithLDAP = false;
        public bool LDAPStripDomainFromFilter = false;
        public bool LDAP3UsesSSL = false;
        public bool LDAPADPre2000 = false;
        public string LDAPAuthDomain = "";
        public string LDAP3Host = "";
        public string LDAP3UserDN = "";
        public string LDAP3FilterDN = "";
        public string LDAPQueryUsername = "";
        [StoreEncrypted(true)] public string LDAPQueryPassword = "";
        public string LDAPGroupPrefix = "";
        public string LDAPUserDomain = "";
        public bool UseOIDC = false;
        public bool OIDCNewUsersDisabledAtCreation = false;
        public bool OIDCIgnoreTLSFailure = false;
        public string OIDCRoleNamePrefix = "";
        public string OIDCAuthorizeEndpoint = "";
        /// <summary>
        /// The initialiser runs per instance, so each config gets its own list and adding a scope
        /// never changes another config's defaults.
        /// </summary>
        public List<string> OIDCAuthorizeScopes = ["openid", "profile", "email"];
        public string OIDCClientID = "";
        [StoreEncrypted(true)] public string OIDCClientSecret = "";
        public string OIDCRedirectUri = "";
        public string OIDCTokenEndpoint = "";
        public string OIDCUserInfoEndpoint = "";
        public string OIDCUsernameClaim = "preferred_username";
        public string OIDCValidationEndpoint = "";
        public string OIDCRevokeEndpoint = "";
        public string OIDCLogoutEndpoint = "";
    }

    public class WebserverSettings : SettingSectionStore
    {
        public IPAddress IPBinding = IPAddress.Any;
        public int Port = 8080;
        public int APIRateLimit = 200;
        public bool APIResponseCompression = true;
        public bool StaticResourceCompression = true;
        public bool NoUI = false;
        public bool FilterEndpoints = false;
        public List<string> AllowedEndpointIPs = [];
        public List<string> IFrameAllowedOrigins = [];
        public IPAddress ReverseProxyHost = IPAddress.Loopback;
        /// <summary>
        /// Entries are compared with IPAddress.ToString of the socket address, so they must be
        /// written in exactly that form.
        /// </summary>
        public List<string> ReverseProxyHosts = [];
        public string CORSOrigin = "";
        public string CertificatePath = "";
        [StoreEncrypted(true)] public string CertificatePassword = "";
        public string CertificateDomain = "";
        public string CertificateSerial = "";

        /// <summary>
        /// The client's address: the socket's, or the first X-Forwarded-For address when the
        /// request comes through one of the ReverseProxyHosts.
        /// </summary>
        public IPAddress GetEndpointAddress(HttpRequest request)
        {
            // A null request, or a connection with no remote address, gives IPAddress.None rather
            // than throwing.
            IPAddress remote = request?.HttpContext.Connection.RemoteIpAddress;
            if (remote == null) return IPAddress.None;
            // An IPv4 client on a dual-stack socket shows up as an IPv4-mapped IPv6 address.
            // Mapping it back lets it match the IPv4 entries in ReverseProxyHosts.
            if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
            // Only the first, left-most entry of a comma-separated header is kept, so "A, B" gives
            // "A". With no header this is null.
            string forwarded = request.Headers["X-Forwarded-For"].FirstOrDefault()?.Split(',')[0].Trim();
            // The forwarded address is used only when the socket address is a listed proxy and the
            // header parses. Otherwise the socket address stands, so a missing or unparsable
            // header from a proxy gives the proxy's own address.
            return ReverseProxyHosts.Contains(remote.ToString()) && IPAddress.TryParse(forwarded, out IPAddress client) ? client : remote;
        }
    }

    public enum TwoFactorModes { Optional, Required }

    public class SecuritySettings : SettingSectionStore
    {
        public TwoFactorModes TwoFactorMode = TwoFactorModes.Optional;
        public bool RateLimitLogins = true;
        public int AuthFailureTimeWindow = 5;
        public int AuthFailureAttemptsInWindow = 5;
        public bool LogAuthFailures = false;
        public string AuthFailureLogPath = "authfailures.log";
        public bool RequireTokenIPStickiness = false;
        public bool RequireSessionIPStickiness = false;
        public bool IncludeExceptionDataInAPI = false;
    }

    public class PrivacySettings : SettingSectionStore
    {
        public int SessionTimeout = 15;
    }

    public class MonitoringSettings : SettingSectionStore
    {
        public int ConsoleScrollback = 10;
        public int MetricsPollInterval = 5000;
        /// <summary>
        /// Held as text; the default is an empty JSON array.
        /// </summary>
        public string CustomMonitoredPorts = "[]";
    }

    public class LimitsSettings : SettingSectionStore
    {
        public Dictionary<string, int> NumericValueNodeUpperLimits = [];
        public Dictionary<string, int> NumericValueNodeLowerLimits = [];
    }
}
