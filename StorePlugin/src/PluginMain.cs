/*
 * Sets up a store plugin: loads its settings, points the store at the configured API address and
 * exposes the store's category, page and entry lookups as API methods. The address is copied once
 * during initialisation, before the store is created.
 */
using ModuleShared;

namespace StorePlugin;

public class StoreSettings : SettingStore
{
    public SpigetSettings Spiget = new();

    public class SpigetSettings : SettingSectionStore
    {
        /// <summary>
        /// requiresRestart because the address is copied into the store only in InitAsync, so a
        /// change takes effect only after a restart.
        /// </summary>
        [WebSetting("Spiget API address", "The Spiget API that the store reads its plugins from.", requiresRestart: true)]
        public string APIAddress = "https://api.spiget.org/v2/";
    }
}

/// <summary>Creates the store and offers its calls as the plugin's API methods.</summary>
public class PluginMain(IConfigSerializer config) : AMPPlugin
{
    private readonly StoreSettings settings = config.Load<StoreSettings>();

    public override IEnumerable<SettingStore> SettingStores => [settings];

    public override Task<WebMethodsBase> InitAsync()
    {
        // Set before the store is constructed, so the new instance already sees the configured
        // address.
        SpigetStore.SpigetServerBaseURI = settings.Spiget.APIAddress;
        return Task.FromResult<WebMethodsBase>(new WebMethods(new SpigetStore()));
    }
}

internal class WebMethods(StoreBase store) : WebMethodsBase
{
    [JSONMethod("Lists the store's categories.")]
    public Task<IEnumerable<IStoreCategory>> GetCategories() => store.GetCategories(null);

    [JSONMethod("Lists one page of a category's entries.")]
    public Task<PagedStoreRecords> GetEntries(string CategoryId, int Page = 0, int PageSize = 50) => store.GetEntriesForCategory(null, CategoryId, Page, PageSize);

    [JSONMethod("Gets one entry, or null when the store has no such entry.")]
    public Task<IStoreEntry?> GetEntry(string Id) => store.GetEntry(Id);
}
