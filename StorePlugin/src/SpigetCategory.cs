/*
 * Holds one SpiGet category as read from JSON; only id and name are mapped, and GetCategories may
 * fill IconName afterwards.
 */
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin;

class SpigetCategory : IStoreCategory
{

    [JsonProperty("id")] 
    public string Id { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";
    
    public string Description { get; set; } = "";

    public string IconUrl { get; set; } =  "";

    public string IconName { get; set; } = "";
}
