/*
 * Runs StorePlugin against a local Python script serving the store API, pointed there by
 * StorePlugin.ini, and checks categories, paging, the popular list, single entries and an unknown
 * ID.
 */
namespace Tests;

[Collection("server")]
public class StoreTests
{
    [Fact]
    public async Task StoreListsCategoriesPagesPopularEntriesAndOneEntry()
    {
        using var spiget = new StandIn("spiget-server.py");
        await using var server = new Server();
        // The ini file is written before StartAsync so the plugin reads this address when it
        // loads.
        File.WriteAllText(Path.Combine(server.Folder, "StorePlugin.ini"), $"Spiget.APIAddress=http://127.0.0.1:{spiget.Port}/v2/\n");
        await server.StartAsync("+Core.AMP.LoadPlugins", "[\"StorePlugin\"]");
        string session = await server.Login();

        var categories = await server.Call("GetCategories", session: session, module: "StorePlugin");
        // __POPULAR__ is listed after the numeric category IDs.
        Assert.Equal(["4", "10", "15", "22", "__POPULAR__"], categories.Select(c => (string)c["Id"]));
        Assert.Equal("chat", (string)categories[1]["IconName"]);

        // Page 1 with PageSize 2 of a 3-entry category holds only the third entry, so pages count
        // from 0 and there is no next page.
        var second = await server.Call("GetEntries", new { CategoryId = "10", Page = 1, PageSize = 2 }, session, "StorePlugin");
        Assert.Equal(3, (int)second["TotalCount"]);
        Assert.False((bool)second["HasNextPage"]);
        Assert.Equal(["ChatLog"], second["Records"].Select(r => (string)r["Name"]));

        var popular = await server.Call("GetEntries", new { CategoryId = "__POPULAR__", PageSize = 3 }, session, "StorePlugin");
        Assert.Equal(["BackupTool", "Teleporter", "ChatFilter"], popular["Records"].Select(r => (string)r["Name"]));

        var entry = await server.Call("GetEntry", new { Id = "101" }, session, "StorePlugin");
        // IconUrl is built from the API address, DownloadUrl stays relative with the version in
        // its query, and entry 102 gets an inline data URL instead.
        Assert.Equal($"http://127.0.0.1:{spiget.Port}/v2/resources/icons/101.png", (string)entry["IconUrl"]);
        Assert.Equal("resources/101/download?version=3", (string)entry["DownloadUrl"]);
        Assert.Equal("data:image/jpg;base64,iVBORw0KGgo=", (string)(await server.Call("GetEntry", new { Id = "102" }, session, "StorePlugin"))["IconUrl"]);
        var premium = await server.Call("GetEntries", new { CategoryId = "22" }, session, "StorePlugin");
        Assert.Equal(["ShopKeeper"], premium["Records"].Select(r => (string)r["Name"]));
        Assert.Equal("ShopKeeper", (string)(await server.Call("GetEntry", new { Id = "2201" }, session, "StorePlugin"))["Name"]);
        // An unknown ID returns JSON null, not an error object.
        Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, (await server.Call("GetEntry", new { Id = "999" }, session, "StorePlugin")).Type);
    }
}
