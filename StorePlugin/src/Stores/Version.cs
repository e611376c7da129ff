/*
 * Maps a version's id and uuid JSON keys, so a missing id reads as zero and a missing uuid as an
 * empty string.
 */
using Newtonsoft.Json;
using System;

namespace StorePlugin.Stores
{
    public class Version
    {
        public Version() { }

        [JsonProperty("id")]
        public int Id { get; set; } = default;

        [JsonProperty("uuid")]
        public string UUID { get; set; } = string.Empty;
    }
}
