/*
 * Exercises a running server through its API. One test checks that the audit log records logins
 * and user creation newest first. The other points the version manifest URL at a local release
 * server and checks that an update is found, that acknowledging it clears the report, and that
 * RestartAMP ends the process with the restart exit code.
 */
namespace Tests;

[Collection("server")]
public class AuditAndUpdateTests
{
    [Fact]
    public async Task AuditLogListsLoginsAndNewUsersNewestFirst()
    {
        await using var server = new Server();
        await server.StartAsync();
        string session = await server.Login();
        // The rejected login is made between the session's successful login and the user creation,
        // so the log holds three distinct events in a known order.
        Assert.False((bool)(await server.Call("Login", new { username = "admin", password = "wrong", token = "", rememberMe = false }))["success"]);
        Assert.True((bool)(await server.Call("CreateUser", new { Username = "carol" }, session))["Status"]);

        var entries = (await server.Call("GetAuditLogEntries", new { Count = 10 }, session)).ToList();
        // LoginAttempt entries are dropped because they sit among the others. The first three that
        // remain, newest first, are the creation, the failure, then the earlier successful login.
        Assert.Equal(["CreateUser", "LoginFailure", "LoginSuccess"], entries.Select(e => (string)e["EventType"]).Where(e => e != "LoginAttempt").Take(3));
        Assert.Contains("carol", (string)entries[0]["Message"]);
        // The failure entry carries the username that was tried, even though the login was
        // refused.
        Assert.Equal("admin", (string)entries.First(e => (string)e["EventType"] == "LoginFailure")["User"]);
    }

    [Fact]
    public async Task NewerReleaseInTheManifestIsReportedAndRestartStopsWithTheRestartCode()
    {
        string releases = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(releases, "manifest"));
        File.WriteAllText(Path.Combine(releases, $"manifest/{new SylaLor.PlatformInfo().SystemType}.json"),
            "{\"Streams\":{\"Stable\":{\"MinimumVersion\":\"0.1\",\"Versions\":[{\"Version\":\"999.0.0.0\",\"LatestBuild\":\"20261201.1\",\"Platform\":\"Linux\"}]}}}");
        using var releaseServer = new StandIn("release-server.py", releases);
        await using var server = new Server();
        // The doubled braces in the interpolated string leave a literal {0} in the URL.
        await server.StartAsync("+Core.AMP.VersionManifestURL", $"http://127.0.0.1:{releaseServer.Port}/manifest/{{0}}.json");
        string session = await server.Login();

        var info = await server.Call("GetUpdateInfo", session: session);
        // The update check completes in the background, so the call is repeated up to 50 more
        // times, each followed by a 100 ms pause.
        for (int i = 0; i < 50 && !(bool)info["UpdateAvailable"]; i++, await Task.Delay(100))
            info = await server.Call("GetUpdateInfo", session: session);
        Assert.True((bool)info["UpdateAvailable"]);
        Assert.Equal("999.0.0.0", (string)info["Version"]);
        await server.Call("AcknowledgeAMPUpdate", session: session);
        Assert.False((bool)(await server.Call("GetUpdateInfo", session: session))["UpdateAvailable"]);

        await server.Call("RestartAMP", session: session);
        // WaitAsync throws TimeoutException if the process has not ended within 10 seconds.
        Assert.Equal(ModuleShared.AMPExitCode.RestartAMP, await server.Run.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
