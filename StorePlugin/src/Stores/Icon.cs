/*
 * Maps an icon's url and data JSON keys onto string properties that stay empty when a key is
 * absent.
 */
using Newtonsoft.Json;

namespace StorePlugin.Stores
{
    public class Icon
    {
        public Icon() { }

        [JsonProperty("url")]
        public string Url { get; set; } = string.Empty;

        [JsonProperty("data")]
        public string Data { get; set; } = string.Empty;
    }
}
