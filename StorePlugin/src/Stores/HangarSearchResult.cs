/*
 * Maps a JSON search response into its list of projects and pagination data.
 */
namespace StorePlugin.Stores;

using Newtonsoft.Json;

internal class HangarSearchResult
{
    [JsonProperty("result")]
    public List<HangarProject> Result { get; set; } = [];

    [JsonProperty("pagination")] 
    public Pagination Pagination { get; set; } = new();
}
