/*
 * Defines what an entry store must provide. A subclass states its name, its branding colours, and
 * which of install, uninstall, update and enable/disable it supports. It answers three
 * asynchronous queries: the categories for an entry type, a page of entries in a category, and one
 * entry by ID. The entry and category interfaces are what those queries return. StoreCategoryVM is
 * the settable form the clients show, built from a SpigetCategory by copying its five fields.
 */
using ModuleShared;

namespace StorePlugin;

/// <summary>A source of installable entries (plugins, mods), browsed by category.</summary>
internal abstract class StoreBase
{
    /// <summary>
    /// Created once with each store instance and kept for its lifetime, so every request a subclass
    /// makes reuses the same client.
    /// </summary>
    protected HttpClient HttpClient { get; } = new();

    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract string LogoUrl { get; }
    public abstract bool CanInstall { get; }
    public abstract bool CanUninstall { get; }
    public abstract bool CanUpdate { get; }
    public abstract bool CanEnableDisable { get; }
    public abstract string BrandColor1 { get; }
    public abstract string BrandColor2 { get; }
    public abstract string BrandColor3 { get; }

    /// <summary>
    /// Pages are numbered from 0 and hold 50 items unless the caller asks otherwise.
    /// </summary>
    public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50);
    /// <summary>
    /// categoryId is nullable, so a subclass must accept calls that name no category.
    /// </summary>
    public abstract Task<PagedStoreRecords> GetEntriesForCategory(IStoreEntryType entryType, string? categoryId, int page = 0, int pageSize = 50);
    public abstract Task<IStoreEntry?> GetEntry(string id);
}

/// <summary>The kind of entry a store lists (for stores that list more than one).</summary>
public interface IStoreEntryType
{
    string Name { get; }
}

public interface IStoreCategory
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string IconUrl { get; }
    string IconName { get; }
}

public interface IStoreEntry
{
    string Id { get; }
    string Slug { get; }
    string Name { get; }
    string Description { get; }
    string Version { get; }
    string AuthorName { get; }
    string AuthorId { get; }
    string[] Tags { get; }
    string[] Categories { get; }
    string[] Dependencies { get; }
    string[] Provides { get; }
    int DownloadCount { get; }
    string DownloadUrl { get; }
    string SourceUrl { get; }
    string IconUrl { get; }
    string DiscussionUrl { get; }
    string[] ScreenshotUrls { get; }
    int? RatingStars { get; }
    int? RatingCount { get; }
    int SizeKB { get; }
    bool IsInstalled { get; }
    string InstalledVersion { get; }
    string InstalledPath { get; }
    DateTime? InstalledDate { get; }
    bool IsEnabled { get; }
    bool AutoUpdate { get; }
}

/// <summary>A category as the clients show it.</summary>
public class StoreCategoryVM : IStoreCategory
{
    /// <summary>
    /// Every property starts as an empty string, so an instance built without CreateFrom never
    /// holds null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconUrl { get; set; } = "";
    public string IconName { get; set; } = "";

    internal static StoreCategoryVM CreateFrom(SpigetCategory category) => new()
    {
        Id = category.Id, Name = category.Name, Description = category.Description, IconUrl = category.IconUrl, IconName = category.IconName
    };
}
