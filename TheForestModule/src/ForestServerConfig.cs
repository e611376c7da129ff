/*
 * Holds the module's settings in two sections, server and gameplay, that ForestServerApp reads
 * through module.settings. It reads the server section's fields directly for paths, player limit
 * and the VAC flag. When building launch arguments, SetupProcess also adds every tagged setting
 * value from GetAllTaggedValues. It skips values that are blank, passes keys starting with a dash
 * as bare flags, and passes other keys as -key "value".
 */
using ModuleShared;

namespace TheForestModule
{
    /// <summary>
    /// The Forest server config class
    /// </summary>
    public class ForestServerConfig : SettingStore
    {
        [WriteAsString]
        public enum InitTypes
        {
            New,
            Continue,
        }

        [WriteAsString]
        public enum Difficulty
        {
            Peaceful,
            Normal,
            Hard
        }

        /// <summary>
        /// Server section. ForestServerApp reads SteamCMDPath, ServerPlayers and EnableVAC from it
        /// directly.
        /// </summary>
        public class ServerConfig : SettingSectionStore
        {
            /// <summary>
            /// Root of the install. WorkingDir is this path joined with the current app's ID, so an
            /// ID of 1234 gives ./TheForest/1234, where the executable and Saves folder live.
            /// BaseDirectory reads and writes this field, and ModuleMain.PostInit gives it to
            /// SteamCMD as its working directory.
            /// </summary>
            public string SteamCMDPath = "./TheForest/";

            [WebSetting("Install Oxide Mod", "Auto-installs the Oxide mod when the server is updated")]
            public bool InstallOxide = false;

            [WebSetting("Init Type", inputKeyName: "inittype")]
            public InitTypes InitType = InitTypes.New;

            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource))]
            [ProvisionSetting("Server IP Binding", "IPAddress", "0.0.0.0")]
            [WebSetting("Server IP Binding", inputKeyName: "serverip", provisionType: "IPAddress")]
            public string IPBinding = "0.0.0.0";

            [WebSetting("Game Port", "", false, "servergameport", "", "", false, "", "UDP")]
            [ProvisionSetting("Game Port", "UDPPort", 27015)]
            [RelatedSetting(nameof(IPBinding))]
            public int ServerGamePort = 27015;

            [WebSetting("Steam Port", "", false, "serversteamport", "", "", false, "", "TCP")]
            [ProvisionSetting("Server Steam Port", "TCPPort", 8766)]
            public int ServerSteamPort = 8766;

            [WebSetting("Query Port", "", false, "serverqueryport", "", "", false, "", "UDP")]
            [ProvisionSetting("Query Port", "UDPPort", 27016)]
            public int ServerQueryPort = 27016;

            /// <summary>
            /// SetupProcess skips any tagged value that is empty or whitespace, so blank strings
            /// here and in the password fields add no argument.
            /// </summary>
            [WebSetting("Server Name", inputKeyName: "servername")]
            public string ServerName = "";

            /// <summary>
            /// ForestServerApp.MaxUsers returns this value as the user limit.
            /// </summary>
            [WebSetting("Max Players", inputKeyName: "serverplayers")]
            [ProvisionSetting("Maximum Players", null, 8)]
            public int ServerPlayers = 8;

            [WebSetting("Server Password", "Require a password for players to join", inputKeyName: "serverpassword", provisionType: "Password")]
            [StoreEncrypted(false)]
            public string ServerPassword = "";

            [WebSetting("Server Admin Password", inputKeyName: "serverpassword_admin", provisionType: "Password")]
            [StoreEncrypted(false)]
            public string ServerAdminPassword = "";

            [WebSetting("Server Steam Account", inputKeyName: "serversteamaccount")]
            public string ServerSteamAccount = "";

            /// <summary>
            /// When true, SetupProcess adds -enableVAC to the fixed launch arguments, ahead of the
            /// tagged values.
            /// </summary>
            [WebSetting("Enable VAC Anti-Cheat")]
            public bool EnableVAC = true;

            [WebSetting("Server save interval", "How often in minutes the server should save changes to disk", inputKeyName: "serverautosaveinterval")]
            public int ServerAutoSaveInterval = 15;

            [WebSetting("Save Slot", inputKeyName: "slot")]
            public int SaveSlot = 1;
        }

        /// <summary>
        /// Gameplay section, not read directly by the app. Most of its input keys start with a
        /// dash. SetupProcess emits any tagged key that begins with a dash as it stands, without
        /// its value. Other keys become -key "value", with inner double quotes escaped.
        /// </summary>
        public class GameplayConfig : SettingSectionStore
        {
            [WebSetting("Vegan Mode", "Disables enemies", inputKeyName: "-veganmode")]
            public bool VeganMode = false;

            [WebSetting("Vegetarian Mode", "Disables enemies during the daytime", inputKeyName: "-vegetarianmode")]
            public bool VegetarianMode = false;

            [WebSetting("No building destruction", "Prevents buildings from being damaged by players or enemies", inputKeyName: "-nobuildingdestruction")]
            public bool NoDestruction = false;

            [WebSetting("Trees grow while sleeping", inputKeyName: "-treeregrowmode")]
            public bool TreeGrowMode = false;

            [WebSetting("Allow Cheats", "Allow clients to use the development console (Use with caution!)", inputKeyName: "-allowcheats")]
            public bool AllowCheats = false;

            [WebSetting("Reset Holes", "Reset all existing floor holes when loading a save", inputKeyName: "-resetholesmode")]
            public bool ResetHoles = false;

            [WebSetting("Allow enemies in creative", inputKeyName: "-allowenemiescreative")]
            public bool EnemiesCreative = false;

            [WebSetting("Realistic Player Damage", inputKeyName: "-realisticPlayerDamage")]
            public bool RealisticPlayerDamage = false;

            [WebSetting("Difficulty", inputKeyName: "difficulty")]
            public Difficulty GameDifficulty = Difficulty.Normal;
        }

        /// <summary>
        /// The instance that ForestServerApp reads as module.settings.Config; it is created with
        /// its field defaults.
        /// </summary>
        public ServerConfig Config = new ServerConfig();

        public GameplayConfig Gameplay = new GameplayConfig();

        public ForestServerConfig() : base()
        {

        }
    }
}
