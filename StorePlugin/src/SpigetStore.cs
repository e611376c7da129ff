/*
 * Implements a store backed by the SpiGet REST API: categories and paged resource lists are
 * fetched through the base HttpClient, deserialized with Newtonsoft.Json and turned into store
 * categories and SpigetEntry wrappers. GetCategories adds a synthetic popular category whose
 * sentinel id GetEntriesForCategory recognizes, switching to a query over all resources sorted by
 * downloads. A failed status or null JSON gives an empty result or null.
 */
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin;

class SpigetStore : StoreBase
{
    public override string Name => "SpiGet";
    
    public override string Description =>
        "For Bukkit/Spigot/Paper/similar plugins. Powered by the SpiGet API which scrapes the Spigot forums for plugins.";
    
    public override string LogoUrl => "https://spiget.org/img/logo-text-x256.png";
    
    public override bool CanInstall => true;
    public override bool CanUninstall => true;
    public override bool CanUpdate => true;
    public override bool CanEnableDisable => true;
    
    public override string BrandColor1 => "#FEA501";
    public override string BrandColor2 => "#333";
    public override string BrandColor3 => "#fff";

    /// <summary>
    /// Ends with a slash, so request paths and relative icon URLs are appended to it without a
    /// separator.
    /// </summary>
    internal static string SpigetServerBaseURI = "https://api.spiget.org/v2/";
    /// <summary>
    /// Sentinel category id that is never sent to the API; it is only compared in
    /// GetEntriesForCategory to pick the popular query.
    /// </summary>
    private const string PopularMetaCategory = "__POPULAR__";

    /// <summary>
    /// Maps category names to icon names for categories whose IconName is blank; names must match
    /// exactly, and unmatched categories keep a blank icon.
    /// </summary>
    private readonly Dictionary<string, string> CategoryIconHints = new()
    {
        { "Bungee - Spigot", "lan" },
        { "Bungee - Proxy", "lan" },
        { "Spigot", "faucet" },
        { "Transportation", "commute" },
        { "Chat", "chat"},
        { "Tools and Utilities", "construction" },
        { "Misc", "apps" },
        { "Libraries / APIs", "data_object" }
    };

    /// <summary>
    /// The entry type, page and page size are ignored; every category comes from one request.
    /// </summary>
    public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50)
    {
        var response = await HttpClient.GetAsync($"{SpigetServerBaseURI}categories");

        if (!response.IsSuccessStatusCode)
            return [];

        var json = await response.Content.ReadAsStringAsync();
        var categories = JsonConvert.DeserializeObject<IEnumerable<SpigetCategory>>(json);

        if (categories == null)
            return [];

        foreach (var category in categories.Where(c => string.IsNullOrWhiteSpace(c.IconName)))
            if (CategoryIconHints.TryGetValue(category.Name, out var icon))
                category.IconName = icon;

        var cats = categories.Select(StoreCategoryVM.CreateFrom).ToList();
        
        // Added after the API categories, so it is always last in the list.
        cats.Add(new StoreCategoryVM
        {
            Name = "Popular Plugins",
            Description = "Frequently downloaded plugins",
            IconName = "trophy",
            Id = PopularMetaCategory
        });

        return cats;
    }

    public override async Task<PagedStoreRecords> GetEntriesForCategory(
        IStoreEntryType entryType, string? categoryId, int page = 0, int pageSize = 50)
    {
        // The popular query sorts all resources by downloads descending.
        var uri = categoryId == PopularMetaCategory
            ? $"{SpigetServerBaseURI}resources?page={page}&size={pageSize}&sort=-downloads"
            : $"{SpigetServerBaseURI}categories/{categoryId}/resources?page={page}&size={pageSize}";
        
        var response = HttpClient.GetAsync(uri);

        if (!response.Result.IsSuccessStatusCode)
            return PagedStoreRecords.Empty;
        
        // Total, page size and page index come from the X-Total, X-Page-Size and X-Page-Index
        // headers, so the record reflects what the server returned rather than the requested page;
        // a header with no values counts as 0.
        int resultTotalCount = int.Parse(response.Result.Headers.GetValues("X-Total").FirstOrDefault() ?? "0");
        int resultPageSize = int.Parse(response.Result.Headers.GetValues("X-Page-Size").FirstOrDefault() ?? "0");
        int resultPage = int.Parse(response.Result.Headers.GetValues("X-Page-Index").FirstOrDefault() ?? "0");
            
        var json = await response.Result.Content.ReadAsStringAsync();
        var resources = JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(json);

        if (resources == null)
            return PagedStoreRecords.Empty;

        // Select is deferred, so the SpigetEntry wrappers are created each time the result is
        // enumerated.
        var entries = resources.Select(SpigetEntry.From);

        return new PagedStoreRecords(resultTotalCount, resultPage, resultPageSize, entries);
    }

    public override async Task<IStoreEntry?> GetEntry(string id)
    {
        // A failed status or a JSON null body gives null; otherwise the single resource is wrapped
        // with no paging.
        var response = HttpClient.GetAsync(SpigetServerBaseURI + "resources/" + id);
        
        if (!response.Result.IsSuccessStatusCode)
            return null;
        
        var json = await response.Result.Content.ReadAsStringAsync();
        var resource = JsonConvert.DeserializeObject<SpigetResource>(json);
        if (resource == null)
            return null;
        return new SpigetEntry(resource);
    }
}
