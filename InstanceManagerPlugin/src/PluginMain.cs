/*
 * Plugin entry point that receives its services through the constructor and keeps them in
 * read-only fields. On initialisation it builds a LocalInstanceManager from those services and
 * registers it with the feature manager. It supplies no web methods object and no frontend
 * content.
 */
using SylaLor.Authentication;
using ModuleShared;

namespace InstanceManagerPlugin;

[AMPDependency("SystemUserManagerPlugin")]
public class PluginMain : AMPPlugin
{
    private readonly ILogger log;
    private readonly IAuditLog audit;
    private readonly IPlatformInfo platform;
    private readonly IFeatureManager features;
    private readonly IAuthenticationProvider auth;
    private readonly IAMPInstanceInfo instance;
    private readonly IRunningTasksManager tasks;

    public PluginMain(ILogger log, IAuditLog audit, IPlatformInfo platformInfo, IRunningTasksManager taskManager, IFeatureManager features,
        IAuthenticationProvider auth, IAMPInstanceInfo instance)
    {
        this.log = log;
        this.audit = audit;
        platform = platformInfo;
        this.features = features;
        this.auth = auth;
        this.instance = instance;
        tasks = taskManager;
    }

    public override Task<WebMethodsBase?> InitAsync()
    {
        // The manager is created only here, after the constructor has stored every service it is
        // given.
        var im = new LocalInstanceManager(log, audit, platform, tasks, features, auth, instance);

        features.RegisterFeature(im);

        // A null result means this plugin provides no web methods object.
        return Task.FromResult<WebMethodsBase?>(null);
    }
    public override bool HasFrontendContent => false;
}
