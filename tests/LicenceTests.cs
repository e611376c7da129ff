/*
 * Checks that licence activation against a local licence script is refused, that a refused
 * activation writes no licence.dat, and that creating a common role reports the feature as
 * unavailable on this edition.
 */
namespace Tests;

[Collection("server")]
public class LicenceTests
{
    [Fact]
    public async Task ActivationIsRefusedAndLicensedFeaturesStayOff()
    {
        using var licenceServer = new StandIn("licence-server.py");
        await using var server = new Server();
        // The argument pair sets the licence server URL to the local script's port.
        await server.StartAsync("+Core.AMP.LicenceServerURL", $"http://127.0.0.1:{licenceServer.Port}/service.svc");
        string session = await server.Login();

        var refused = await server.Call("ActivateAMPLicence", new { LicenceKey = Guid.NewGuid().ToString(), QueryOnly = false }, session);
        Assert.False((bool)refused["Status"]);
        Assert.Equal("Licence activation failed: NoSuchKey", (string)refused["Reason"]);
        // A random GUID key is refused as NoSuchKey, while an empty key is refused earlier as
        // InvalidKey.
        Assert.Equal("Licence activation failed: InvalidKey", (string)(await server.Call("ActivateAMPLicence", new { LicenceKey = "", QueryOnly = false }, session))["Reason"]);
        Assert.False(File.Exists(Path.Combine(server.Folder, "licence.dat")));

        var commonRole = await server.Call("CreateRole", new { Name = "Shared", AsCommonRole = true }, session);
        Assert.Equal("Common/shared roles are not available on this edition of AMP.", (string)commonRole["Reason"]);
    }
}
