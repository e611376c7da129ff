/*
 * Maps a file record's camelCase JSON keys (size, type, sizeUnit, url, externalUrl) onto
 * properties through Newtonsoft.Json attributes, with strings defaulting to empty and Size to zero
 * when a key is absent.
 */
using Newtonsoft.Json;
using System;

namespace StorePlugin.Stores
{
    public class File
    {
        public File() { }

        /// <summary>
        /// Size is a bare number with no unit of its own, so read it together with SizeUnit.
        /// </summary>
        [JsonProperty("size")]
        public decimal Size { get; set; } = default;

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("sizeUnit")]
        public string SizeUnit { get; set; } = string.Empty;

        [JsonProperty("url")]
        public string Url { get; set; } = string.Empty;

        [JsonProperty("externalUrl")]
        public string ExternalUrl { get; set; } = string.Empty;
    }
}
