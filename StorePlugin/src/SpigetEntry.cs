/*
 * Wraps a deserialized SpiGet resource as a store entry: catalog fields are computed from the
 * wrapped resource on each read, while install state sits in settable properties.
 */
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin;

class SpigetEntry(SpigetResource spigetResource) : IStoreEntry
{
    [JsonIgnore]
    private readonly SpigetResource res = spigetResource;
    
    /// <summary>
    /// Id and Slug are both the numeric resource id as text, so id 1234 gives "1234" for each.
    /// </summary>
    public string Id => res.Id.ToString();
    public string Slug => res.Id.ToString();
    
    public string Name => res.Name;
    
    public string Description => res.Description;
    
    /// <summary>
    /// Shows the version UUID; the numeric version id is used only in DownloadUrl.
    /// </summary>
    public string Version => res.Version.UUID;
    
    public string AuthorName => string.Empty;
    
    public string AuthorId => res.Author.Id.ToString();
    public string[] Tags => [res.Tag];
    public string[] Categories => [res.Category.Id.ToString()];
    public string[] Dependencies { get; } = [];
    public string[] Provides { get; } = [];
    
    public int DownloadCount => res.Downloads;
    
    /// <summary>
    /// Relative to the API base, e.g. resource 1234 with version id 5678 gives
    /// resources/1234/download?version=5678.
    /// </summary>
    public string DownloadUrl => $"resources/{Id}/download?version={res.Version.Id}";
    
    public string SourceUrl { get; set; } = string.Empty;
    
    /// <summary>
    /// Inline base64 data wins; otherwise a non-blank relative Url is joined to the API base; with
    /// neither, the result is empty.
    /// </summary>
    public string IconUrl => string.IsNullOrWhiteSpace(res.Icon.Data)
        ? string.IsNullOrWhiteSpace(res.Icon.Url) 
            ? string.Empty
            : $"{SpigetStore.SpigetServerBaseURI}{res.Icon.Url}"
        : $"data:image/jpg;base64,{res.Icon.Data}";

    public string DiscussionUrl => $"https://www.spigotmc.org/resources/{Id}";
    public string[] ScreenshotUrls { get; set; } = [];
    public int? RatingStars { get; set; }
    /// <summary>
    /// Reports likes as the rating count.
    /// </summary>
    public int? RatingCount => res.Likes;
    /// <summary>
    /// Rounds up, so a size of 0.2 reports 1. A size given in megabytes is converted.
    /// </summary>
    public int SizeKB => (int)Math.Ceiling(res.File.SizeUnit == "MB" ? res.File.Size * 1024 : res.File.Size);
    public bool IsInstalled { get; set; }
    public string InstalledVersion { get; set; } = string.Empty;
    public string InstalledPath { get; set; } = string.Empty;
    public DateTime? InstalledDate { get; set; }
    public bool IsEnabled { get; set; }
    public bool AutoUpdate { get; set; }
    
    public static SpigetEntry From(SpigetResource res) => new(res);
}
