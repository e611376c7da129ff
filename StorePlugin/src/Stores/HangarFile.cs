/*
 * Holds a file's name and download URL as mapped from JSON.
 */
namespace StorePlugin.Stores;

using Newtonsoft.Json;

internal class HangarFile 
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";
    
    [JsonProperty("downloadUrl")]
    public string DownloadUrl { get; set; } = "";
}
