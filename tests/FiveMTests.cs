/*
 * Runs the game server module through its whole lifecycle against a local release server and a
 * child process driven by console commands, then unit-tests its log-line parsing. FiveMModule.ini
 * is written before startup so the game port and release URL are set from the start. Each step is
 * followed by polling, because installs, starts and console events take effect asynchronously.
 * Schedule triggers are found by description, and tasks attached to them check placeholder
 * substitution and error handling. The second test calls FiveMApp.ProcessOutput directly to show
 * which lines count as player events.
 */
using FiveMModule;
using ModuleShared;
using Newtonsoft.Json.Linq;

namespace Tests;

[Collection("server")]
public class FiveMTests
{
    [Fact]
    public async Task FiveMInstallsStartsSeesPlayersRestartsAndStops()
    {
        using var releases = new StandIn("fivem-release-server.py");
        await using var server = new Server();
        int gamePort;
        // Binding UDP port 0 lets the OS pick a free port. The socket is then disposed so the game
        // server can bind that port.
        using (var probe = new System.Net.Sockets.UdpClient(0)) gamePort = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        File.WriteAllText(Path.Combine(server.Folder, "FiveMModule.ini"),
            $"ServerSettings.Port={gamePort}\nServerSettings.ReleaseServerURL=http://127.0.0.1:{releases.Port}/\nServerSettings.Hostname=Test Server\n");
        await server.StartAsync("+Core.AMP.AppModule", "FiveMModule");
        string s = await server.Login();
        async Task<int> State() => (int)(await server.Call("GetStatus", session: s))["State"];
        async Task<JToken> Console() => (await server.Call("GetUpdates", session: s))["ConsoleEntries"];

        foreach (string method in new[] { "Stop", "Kill", "Restart" })
            await server.Call(method, session: s);
        await server.Call("SendConsoleMessage", new { message = "say nobody" }, s);
        // The first Start returns a task named "Updating FiveM" instead of starting the server.
        Assert.Equal("Updating FiveM", (string)(await server.Call("Start", session: s))["Name"]);
        string binary = Path.Combine(server.Folder, "fivem/server-bin/alpine/opt/cfx-server/ld-musl-x86_64.so.1");
        // The next Start is issued only once the install has produced the loader file and the
        // state is back to 0.
        await Server.Until(async () => File.Exists(binary) && await State() == 0);
        // Without a licence key, Start is refused with a reason.
        Assert.StartsWith("You need to specify a FiveM licence key", (string)(await server.Call("Start", session: s))["Reason"]);
        await server.Call("SetConfig", new { node = "FiveMModule.ServerSettings.LicenseKey", value = "test-key" }, s);
        Assert.True((bool)(await server.Call("Start", session: s))["Status"]);
        await Server.Until(async () => await State() == 20);
        string config = File.ReadAllText(Path.Combine(server.Folder, "fivem/server-data/server.cfg"));
        Assert.Contains("set sv_hostname \"Test Server\"", config);
        Assert.Contains($"endpoint_add_udp \"0.0.0.0:{gamePort}\"", config);
        // No banner is configured, so the banner line is written with empty quotes.
        Assert.Contains("sets banner_detail \"\"\n", config);
        string[] args = File.ReadAllLines(Path.Combine(server.Folder, "fivem/server-data/fxserver-args.txt"));
        Assert.Equal("--library-path", args[0]);
        // The second line of the arguments file is a colon-separated list of library folders, all
        // inside the install folder.
        Assert.All(args[1].Split(':'), folder => Assert.StartsWith(Path.Combine(server.Folder, "fivem/server-bin/alpine/"), folder));

        // The trigger ID is looked up by its description rather than written into the test.
        string joins = (string)(await server.Call("GetScheduleData", session: s))["AvailableTriggers"].First(t => (string)t["Description"] == "A user joins the server")["Id"];
        await server.Call("AddEventTrigger", new { triggerId = joins }, s);
        // {@UserName} is replaced with the name of the user who joined, so Bob's join must put
        // "say Welcome Bob" on the console.
        await server.Call("AddTask", new { TriggerID = joins, MethodID = "Event.FiveMModule.SendConsole", ParameterMapping = new Dictionary<string, string> { ["Input"] = "say Welcome {@UserName}" } }, s);
        await server.Call("SendConsoleMessage", new { message = "standin_join Bob 127.0.0.1" }, s);
        await Server.Until(async () => (await Console()).Any(e => (string)e["Contents"] == "say Welcome Bob"));
        // The user list is a JSON object with one property per user, whose value is the name.
        Assert.Equal("Bob", (string)((JObject)await server.Call("GetUserList", session: s)).Properties().Single().Value);
        await server.Call("SendConsoleMessage", new { message = "standin_chat Bob hello" }, s);
        await Server.Until(async () => (await Console()).Any(e => (string)e["Type"] == "Chat" && (string)e["Source"] == "Bob"));
        string leaves = (string)(await server.Call("GetScheduleData", session: s))["AvailableTriggers"].First(t => (string)t["Description"] == "A user leaves the server")["Id"];
        await server.Call("AddEventTrigger", new { triggerId = leaves }, s);
        await server.Call("AddTask", new { TriggerID = leaves, MethodID = "Event.FiveMModule.Start", ParameterMapping = new { } }, s);
        await server.Call("AddTask", new { TriggerID = leaves, MethodID = "Event.FiveMModule.SendConsole", ParameterMapping = new Dictionary<string, string> { ["Input"] = "say Bye {@UserName}" } }, s);
        await server.Call("SendConsoleMessage", new { message = "standin_leave Bob" }, s);
        await Server.Until(async () => !((JObject)await server.Call("GetUserList", session: s)).HasValues);
        // Start fails on a running server, and a failed task with the Stop error behaviour ends the chain.
        await Server.Until(async () => (await server.Call("GetScheduleData", session: s))["PopulatedTriggers"].Single(t => (string)t["Id"] == leaves)["Tasks"].Any(t => (bool)t["LastExecuteError"]));
        // The extra second gives the second task time to show if it wrongly ran; the Bye message
        // must never appear.
        await Task.Delay(1000);
        Assert.DoesNotContain(await Console(), e => (string)e["Contents"] == "say Bye Bob");

        await server.Call("Restart", session: s);
        // The wait is for server.cfg to differ from the copy read earlier and for state 20 to
        // return.
        await Server.Until(async () => File.ReadAllText(Path.Combine(server.Folder, "fivem/server-data/server.cfg")) != config && await State() == 20);
        await server.Call("SendConsoleMessage", new { message = "standin_join Carol 127.0.0.1" }, s);
        await Server.Until(async () => ((JObject)await server.Call("GetUserList", session: s)).HasValues);
        await server.Call("Kill", session: s);
        await Server.Until(async () => await State() == 0);
        // Killing the process leaves the user list empty, even though Carol never sent a leave
        // line.
        Assert.False(((JObject)await server.Call("GetUserList", session: s)).HasValues);
        await server.Call("Start", session: s);
        await Server.Until(async () => await State() == 20);
        await server.Call("Stop", session: s);
        await Server.Until(async () => await State() == 0);
    }

    [Fact]
    public void LogLinesFromUnknownPlayersOrWithoutAnAddressAreLeftAsConsoleText()
    {
        // The last three constructor arguments are null, and ProcessOutput still works with only
        // the config and logger.
        var app = new FiveMApp(new FiveMConfig(), Utilities.DefaultLogger, null, null, null);
        // A join line with no address is not taken as an event. Chat and leave lines from a player
        // who has not joined are also refused.
        Assert.False(app.ProcessOutput("[Player] Eve (license:1) joined from somewhere"));
        Assert.False(app.ProcessOutput("[Chat] Eve: hi"));
        Assert.False(app.ProcessOutput("[Player] Eve disconnected (Exiting)"));
        Assert.True(app.ProcessOutput("[Player] Eve (license:1) joined from 10.0.0.5"));
        // Once Eve has joined from an address, her chat line is taken and recorded as a Chat entry
        // holding the text after "Eve: ".
        Assert.True(app.ProcessOutput("[Chat] Eve: hi"));
        Assert.Equal("hi", app.GetConsoleEntriesSince(DateTime.MinValue).Single(e => e.Type == "Chat").Contents);
        Assert.True(app.ProcessOutput("[Player] Eve disconnected (Exiting)"));
        Assert.Empty(app.Users);
    }
}
