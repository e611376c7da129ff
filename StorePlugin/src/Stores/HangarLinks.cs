/*
 * Maps the JSON keys "source" and "discord" onto nullable link strings.
 */
using Newtonsoft.Json;

namespace StorePlugin.Stores;

internal class HangarLinks
{
    /// <summary>
    /// Stays null when the key is missing from the JSON.
    /// </summary>
    [JsonProperty("source")] public string? Source { get; set; }
    [JsonProperty("discord")] public string? Discord { get; set; }
}
