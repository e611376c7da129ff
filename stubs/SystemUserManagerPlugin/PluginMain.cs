// Stand-in for the system user manager plugin (not part of this project): the instance manager
// names it as a dependency and calls none of its members, so it loads and offers nothing.
using System.Threading.Tasks;
using ModuleShared;

namespace SystemUserManagerPlugin
{
    public class PluginMain : AMPPlugin
    {
        public override Task<WebMethodsBase> InitAsync() => Task.FromResult<WebMethodsBase>(null);
    }
}
