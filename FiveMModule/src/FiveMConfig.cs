/*
 * Holds the module's settings as one SettingStore with a single section, FiveMServerSettings,
 * whose public fields carry the default values and whose attributes carry each setting's label,
 * help text and extra metadata. Updater reads UpdateReleaseStream and ReleaseServerURL through
 * ServerSettings to build its download address, so those two fields and the ReleaseStream member
 * names decide where builds are fetched from.
 */
using ModuleShared;
using System.ComponentModel;

namespace FiveMModule;

public class FiveMConfig : SettingStore
{
    /// <summary>
    /// Updater lower-cases the chosen member's name and uses it as a path segment, so Latest is
    /// fetched from the latest folder and Critical from critical; renaming a member changes the
    /// address it downloads from.
    /// </summary>
    public enum ReleaseStream
    {
        Recommended,
        Optional,
        Latest,
        Critical
    }

    /// <summary>
    /// Reordering the members changes which one is the default, because Game below has no
    /// initialiser and so starts at the first member, FiveM.
    /// </summary>
    public enum GameType
    {
        FiveM,
        RedM
    }

    [Description("Server Settings")]
    public class FiveMServerSettings : SettingSectionStore
    {
        /// <summary>
        /// A relative path, resolved against the current working directory through FullBaseDir.
        /// </summary>
        public string BaseDirectory = "./fivem/";

        [WebSetting("Game Type", "Which CitizenFx game you wish to run")]
        public GameType Game;

        [ProvisionSetting("IP Binding", "IPAddress", "0.0.0.0", null, null)]
        [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource), false)]
        [WebSetting("Server IP Address", "Which IP address the server should listen on.", true)]
        public string IPBinding = "0.0.0.0";

        /// <summary>
        /// As with IPBinding, the provisioning default and the initialiser are both 30120 and need
        /// to change together. RelatedSetting names IPBinding through nameof, so a rename of that
        /// field is caught at compile time.
        /// </summary>
        [ProvisionSetting("Game Port", "TCPUDPPort", 30120, null, null)]
        [WebSetting("Game Port", "Which port number the IP address should accept requests on.", true, settingType: SettingType.TCPUDPPort)]
        [RelatedSetting(nameof(IPBinding))]
        public int Port = 30120;

        [WebSetting("Endpoint Privacy", "Hides player IP addresses in external log output", settingName:"sv_endpointprivacy")]
        public bool EndpointPrivacy = true;

        /// <summary>
        /// The settingName values become "set" lines in server.cfg, built from the tagged values.
        /// </summary>
        [WebSetting("Max Players", "How many players may join the server. Values above 32 require that you have OneSync and are part of the [FiveM Patreon](https://www.patreon.com/fivem) at the $15+ tier.", settingName: "sv_maxclients")]
        public int MaxPlayers = 32;

        /// <summary>
        /// AllowScripthook and ShowOnServerList give no settingName, unlike EndpointPrivacy,
        /// MaxPlayers and Hostname.
        /// </summary>
        [WebSetting("Allow Scripthook", "Allows client-side scripthook based plugins such as the Legacy Lambda Menu")]
        public bool AllowScripthook = true;

        [WebSetting("Show in server list", "Toggles whether or not the server will appear in the main server list in the FiveM client")]
        public bool ShowOnServerList = true;

        [WebSetting("Hostname", "The name of your server as it appears to users", settingName: "sv_hostname")]
        public string Hostname = "FiveM - Powered by AMP";

        /// <summary>
        /// Marked with StoreEncrypted and the password provider hint, as SteamAPIKey is below.
        /// </summary>
        [WebSetting("License Key", "Your FiveM Server Licence Key - [Get one here](https://keymaster.fivem.net/)", settingName: "sv_licenseKey", providerHint:SettingProviderHint.Password)]
        [StoreEncrypted(true)]
        public string LicenseKey = "";

        /// <summary>
        /// This settingName includes its own "set" command word, so WriteConfig writes it as it is.
        /// </summary>
        [WebSetting("Steam API Key", "Your Steam API key for this server - [Get one here](https://steamcommunity.com/dev/apikey)", settingName: "set steam_webApiKey", providerHint:SettingProviderHint.Password)]
        [StoreEncrypted(true)]
        public string SteamAPIKey = "";

        /// <summary>
        /// When this is off, no OneSync arguments are passed at all, whatever the Infinity and
        /// Beyond values are.
        /// </summary>
        [WebSetting("Enable OneSync", "Requires that you are a Patreon backer for FiveM")]
        public bool EnableOneSync = false;

        [WebSetting("Enable OneSync Infinity", "Uses legacy OneSync if disabled.", true)]
        public bool EnableOneSyncInfinity = true;

        [WebSetting("Enable OneSync Beyond", "Uses legacy OneSync if disabled.", true)]
        public bool EnableOneSyncBeyond = true;

        /// <summary>
        /// Each entry becomes an "ensure" line in server.cfg, in list order, after the built-in
        /// integration resource.
        /// </summary>
        [WebSetting("Startup Resources", "Which resources should be loaded by default on startup")]
        public List<string> Resources = new List<string>()
        {
            "mapmanager",
            "chat",
            "spawnmanager",
            "sessionmanager",
            "fivem",
            "hardcap",
            "rconlog",
            "scoreboard"
        };

        [WebSetting("Tags", "List of tags describing the servers features")]
        public List<string> Tags = new List<string>()
        {
            "default"
        };

        /// <summary>
        /// These two settingNames begin with sets, and ServerIconFile's is load_server_icon; like
        /// the Steam key, each carries its own command word rather than a bare variable name.
        /// </summary>
        [WebSetting("Connecting Banner URL", settingName:"sets banner_connecting")]
        public string ConnectingBannerURL = "";

        [WebSetting("Detail Banner URL", settingName:"sets banner_detail")]
        public string DetailBannerURL = "";

        [WebSetting("Server icon file", settingName:"load_server_icon")]
        public string ServerIconFile = "";

        [WebSetting("Autorestart", "Automatically restart the FiveM server if it should fail")]
        public bool AutoRestart = true;

        /// <summary>
        /// With no initialiser this starts at the first member, Recommended.
        /// </summary>
        [WebSetting("Release Stream", "Which release stream should be fetched when downloading FiveM updates")]
        public ReleaseStream UpdateReleaseStream;

        /// <summary>
        /// Updater trims trailing slashes before appending /{stream}/{os}.zip, so the value works
        /// with or without a final slash.
        /// </summary>
        [WebSetting("Release Server", "Where the server builds of each release stream are downloaded from", true)]
        public string ReleaseServerURL = "http://127.0.0.1:8085/";
    }

    /// <summary>
    /// Initialised here so the section is present on a newly built store and Updater can read
    /// settings.ServerSettings straight away.
    /// </summary>
    public FiveMServerSettings ServerSettings = new();
}
