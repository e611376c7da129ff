/*
 * Entry point that loads the settings, creates the server app, and then wires the SteamCMD feature
 * to it. Init must run before PostInit, because PostInit's console handler and its final call both
 * use the app created in Init.
 */
using System.Collections.Generic;
using ModuleShared;
using steamcmdplugin;

namespace TheForestModule
{
    /// <summary>
    /// This module's main entry points
    /// </summary>
    [AMPDependency("steamcmdplugin")]
    public class ModuleMain : AppModule
    {
        #region Properties
        internal ILogger log;
        internal IRunningTasksManager taskmgr;
        internal ForestServerConfig settings;
        internal IConfigSerializer config;
        internal SupportedOS os;
        internal Steamcmdhelper steamcmd;
        internal ForestServerApp app;
        internal IFeatureManager features;

        #endregion

        #region Construction

        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform,
            IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            this.taskmgr = taskManager;
            this.config = config;
            this.os = currentPlatform;
            this.features = features;

            // Settings are loaded once here, before Init, and ForestServerApp reads them later
            // through this field.
            settings = config.Load<ForestServerConfig>();
        }

        /// <summary>
        /// Module initializer
        /// </summary>
        /// <param name="Application"></param>
        /// <param name="APIMethods"></param>
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new ForestServerApp(this);
            Application = app;
            // No web API methods are supplied by this module.
            APIMethods = null;
        }
        #endregion

        #region Methods

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            
            steamcmd.CurrentApp = steamcmd.GetAppInfo(556450);
            steamcmd.WorkingDirectory = settings.Config.SteamCMDPath;
            // SteamCMD console lines go to the app's InjectOuput with the source name SteamCMD.
            steamcmd.SteamCMDConsoleOutput += (s, e) => app.InjectOuput("SteamCMD", e.Data);
            // Runs last because ForestServerApp.PostInit subscribes to steamcmd's progress event,
            // so steamcmd must already be set above.
            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(settings);
        #endregion
    }
}
