/*
 * Fetches and parses the release manifest that a release server publishes for each platform. Each
 * parsed manifest is kept in a process-wide cache keyed by its URL for an hour. A manifest maps
 * stream names to streams, and each stream lists versions together with their builds. Fetch
 * failures are logged and never thrown, so callers get null instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ModuleShared
{
    public enum AMPReleaseStreams { None = 0, Stable = 10, Preview = 100 }

    public enum AMPExitCode { Normal = 0, Error = 1, RestartAMP = 20 }

    public class BuildInfo
    {
        public string BuildNumber { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ReleaseVersion
    {
        public Version Version { get; set; }
        public string LatestBuild { get; set; }
        public DateTime LatestBuildTimestamp { get; set; }
        public string ReleaseNotesURL { get; set; }
        public string Platform { get; set; }
        public List<BuildInfo> Builds { get; set; } = new();
    }

    public class ReleaseStream
    {
        public Version MinimumVersion { get; set; }
        public List<ReleaseVersion> Versions { get; set; } = new();
    }

    /// <summary>The releases offered for one platform, as the release server publishes them.</summary>
    public class VersionManifest
    {
        /// <summary>The release server; "{0}" is replaced by the platform name.</summary>
        public static string ManifestURL { get; set; } = "http://127.0.0.1:8081/manifest/{0}.json";
        /// <summary>
        /// Keyed by the formatted URL, not by the platform, so assigning a new ManifestURL starts
        /// fresh entries; each entry holds the UTC time it was fetched.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime at, VersionManifest manifest)> cache = new();
        /// <summary>
        /// One client shared by every fetch and reused across calls.
        /// </summary>
        private static readonly HttpClient http = new();

        public Dictionary<string, ReleaseStream> Streams { get; set; } = new();
        public string CommonOverlayURL { get; set; }
        public Dictionary<string, string> ModuleOverlayURLs { get; set; } = new();

        /// <summary>Fetches the platform's manifest, at most once an hour unless ignoreCache; null when it can't be had.</summary>
        public static async Task<VersionManifest> GetCachedPlatformManifest(string platform, bool ignoreCache)
        {
            string url = string.Format(ManifestURL, platform);
            // An entry younger than an hour is returned without a request. With ignoreCache the
            // lookup is skipped, but the new result still replaces the cached entry.
            if (!ignoreCache && cache.TryGetValue(url, out var cached) && DateTime.UtcNow - cached.at < TimeSpan.FromHours(1))
                return cached.manifest;
            try
            {
                // A failed request or invalid JSON goes to the catch. A body that is JSON null
                // deserialises to null, and that null is cached like any other result.
                var manifest = JsonConvert.DeserializeObject<VersionManifest>(await http.GetStringAsync(url));
                cache[url] = (DateTime.UtcNow, manifest);
                return manifest;
            }
            catch (Exception ex)
            {
                // The error is only logged as a warning and null is returned, so every caller must
                // handle null.
                Utilities.DefaultLogger.Warning($"Unable to fetch the version manifest: {ex.Message}");
                return null;
            }
        }
    }
}

namespace ModuleShared.PluginFeatures
{
    public interface IAMPUpdateHandler
    {
        Version LatestVersion { get; }
        bool NewVersionWaiting { get; }
        Task<bool> CheckLatestVersion();
    }
}

namespace ModuleShared.Authentication
{
    /// <summary>Knows the other instances that users may log in to through this one.</summary>
    public interface IInstanceAuthInfoProvider
    {
        Uri InstanceWebsocketUrl(Guid instanceId, string sessionId);
        bool InstanceIsRegisteredADSTarget(Guid? instanceId);
        /// <summary>
        /// parentId is passed by ref, so an implementation can hand back a parent id along with the
        /// result.
        /// </summary>
        bool InstanceIsSuspended(Guid instanceId, ref Guid parentId);
    }
}
