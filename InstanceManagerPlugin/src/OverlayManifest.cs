namespace InstanceManagerPlugin;

/// <summary>Where the overlays (extra files unpacked over new instances) are published: one for every module, and one per module.</summary>
public class OverlayManifest
{
    public string CommonOverlayURL { get; set; }
    public Dictionary<string, string> ModuleOverlays { get; set; }
}
