/*
 * Loads and saves a plugin's settings object to a file, choosing the format from SaveMethod. Ini
 * and INISP go through Settings.WriteToFile and Settings.ReadFromFile, while Json uses
 * Newtonsoft.Json and Xml throws. Load reuses the given object or creates a new one. It can hook
 * the store's SettingModified event so every change is saved back. A missing file gets the store's
 * defaults written out before returning.
 */
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace SylaLor
{
    //
    // This class implements IConfigSerializer; it reads and writes a plugin's settings store to its own file.
    public class LocalFileSettingsProvider : IConfigSerializer
    {
        /// <summary>
        /// The default file name is the plugin's name plus the lowercased save method, e.g.
        /// "CubeWorldModule.ini".
        /// </summary>
        private readonly string HostPlugin;

        public LocalFileSettingsProvider(string HostPlugin, PluginSaveMethod SaveMethod = PluginSaveMethod.Ini)
        {
            this.HostPlugin = HostPlugin;
            this.SaveMethod = SaveMethod;
        }
        public PluginSaveMethod SaveMethod { get; set; }
        public string KVPSeparator { get; set; } = "=";

        public void Save(SettingStore Store, string Filename = "")
        {
            // An empty or null Filename falls back to the default name, e.g. HostPlugin "Foo" with
            // INISP gives "Foo.inisp".
            string FullPath = !string.IsNullOrEmpty(Filename) ? Filename : $"{HostPlugin}.{SaveMethod.ToString().ToLower()}";
            switch (SaveMethod)
            {
                case PluginSaveMethod.Ini:
                    Settings.WriteToFile(FullPath, Store, Comments: false, KVPSeparator, CommentCharacter: "#");
                    break;
                case PluginSaveMethod.INISP:
                    // Unlike Ini, this writes [Category] heading lines with bare keys and uses ';'
                    // as the comment character, matching the header-aware read in Load.
                    Settings.WriteToFile(FullPath, Store, Comments: false, KVPSeparator, CommentCharacter: ";", WriteHeadings: true);
                    break;
                case PluginSaveMethod.Json:
                    File.WriteAllTextAsync(FullPath, Store.SerializeToJSON()).UnwrapTask();
                    break;
                case PluginSaveMethod.Xml:
                    throw new NotImplementedException("XML is currently not supported.");
                default:
                    throw new InvalidOperationException("No method for the current PluginSaveMethod");
            }
        }

        public T Load<T>(string Filename = "", bool AutoSave = true, T? ExistingSettingsObject = null) where T : class
        {
            T settings = ExistingSettingsObject ?? Activator.CreateInstance<T>();

            // T must be a SettingStore; otherwise Store is null and the later calls on it throw.
            SettingStore Store = settings as SettingStore;
            string FullPath = !string.IsNullOrEmpty(Filename) ? Filename : $"{HostPlugin}.{SaveMethod.ToString().ToLower()}";


            if (AutoSave)
            {
                // Each Load call with AutoSave adds another handler, so loading the same object
                // twice saves twice per change. The handler keeps this call's FullPath, so later
                // saves go to the same file.
                Store.SettingModified += (s, e) =>
                {
                    Save(Store, FullPath);
                };
            }

            // A missing file resets the store to its defaults and writes it out.
            if (!File.Exists(FullPath))
            {
                Store.Reset();
                Save(Store, FullPath);
                return settings;
            }


            switch (SaveMethod)
            {
                case PluginSaveMethod.Ini:
                    Settings.ReadFromFile(FullPath, Store, KVPSeparator);
                    break;
                case PluginSaveMethod.INISP:
                    // Passing true makes a "[Category]" line prefix the following keys as
                    // "category.key", so INISP files map onto the same fields as Ini.
                    Settings.ReadFromFile(FullPath, Store, KVPSeparator, true);
                    break;
                case PluginSaveMethod.Json:
                    // JSON is read into the same settings object, so ExistingSettingsObject and the
                    // autosave handler stay bound to it.
                    JsonConvert.PopulateObject(File.ReadAllText(FullPath), settings, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                    break;
                case PluginSaveMethod.Xml:
                    throw new NotImplementedException("XML is currently not supported.");
                default:
                    throw new InvalidOperationException("No method for the current PluginSaveMethod");
            }

            return settings;
        }
    }
}
