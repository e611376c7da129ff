namespace InstanceManagerPlugin;

/// <summary>
/// Community discovery metadata for an instance.
/// </summary>
public sealed class InstanceCommunityInfo
{
    public string Location { get; set; }
    public string CustomEndpoint { get; set; }
    public string Description { get; set; }
    public string Website { get; set; }
    public string Discord { get; set; }
    public List<string> Tags { get; set; }
}
