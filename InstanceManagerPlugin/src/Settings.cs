/*
 * Declares a memberless settings class for this plugin, inheriting everything from SettingStore.
 */
using ModuleShared;

namespace InstanceManagerPlugin
{
    public class Settings : SettingStore
    {
        
    }
}
