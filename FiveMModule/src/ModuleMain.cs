/*
 * Serves as the entry point the host loads. The constructor loads FiveMConfig through the config
 * serializer and keeps the injected services. SettingStores exposes that settings object, and Init
 * builds the FiveMApp wrapper and the web API methods from these services. The wrapper and the
 * setting store share the same settings instance, so changes made through the store reach the app.
 */
using ModuleShared;
using System.Collections.Generic;

namespace FiveMModule;

public class ModuleMain : AppModule
{
    private readonly ILogger log;
    private readonly IPlatformInfo platform;
    private readonly IRunningTasksManager taskManager;
    private readonly IPluginMessagePusher messages;
    private readonly FiveMConfig settings;

    public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages)
    {
        this.log = log;
        this.platform = platform;
        this.taskManager = taskManager;
        this.messages = messages;

        settings = config.Load<FiveMConfig>()!;
    }

    public override bool HasFrontendContent => true;

    public override IEnumerable<SettingStore> SettingStores => [
            settings
        ];

    public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
    {
        Application = new FiveMApp(settings, log, platform, taskManager, messages);
        APIMethods = new WebMethods();
    }
}
