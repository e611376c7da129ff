/*
 * Drives TheForestModule end to end through stub commands: installing with SteamCMD, starting with
 * settings turned into arguments, and restarting through event triggers. The launched server
 * leaves forest-server.pid and forest-args.txt in the install folder, and the test reads the PID
 * to tell each new process apart.
 */
namespace Tests;

[Collection("server")]
public class TheForestTests
{
    [Fact]
    public async Task ForestInstallsThroughSteamcmdStartsWithItsSettingsAndReportsStops()
    {
        await using var server = new Server();
        await server.StartAsync("+Core.AMP.AppModule", "TheForestModule");
        string s = await server.Login();
        async Task<int> State() => (int)(await server.Call("GetStatus", session: s))["State"];
        string folder = Path.Combine(server.Folder, "TheForest/556450");
        string Pid() => File.ReadAllText(Path.Combine(folder, "forest-server.pid"));

        await server.Call("Stop", session: s);
        Assert.Equal(0, await State());
        // Starting before anything is installed runs an update task instead; the test then waits
        // for State 0 and the installed binary.
        Assert.Equal("Updating The Forest Dedicated Server", (string)(await server.Call("Start", session: s))["Name"]);
        await Server.Until(async () => await State() == 0 && File.Exists(Path.Combine(folder, "TheForestDedicatedServer")));
        Assert.True((bool)(await server.Call("UpdateApplication", session: s))["Status"]);
        await Server.Until(async () => await State() == 0);
        Assert.Contains((await server.Call("GetUpdates", session: s))["ConsoleEntries"], e => (string)e["Source"] == "SteamCMD" && ((string)e["Contents"]).StartsWith("Success!"));

        await server.Call("SetConfig", new { node = "TheForestModule.Config.ServerName", value = "My \"Base\"" }, s);
        await server.Call("SetConfig", new { node = "TheForestModule.Gameplay.VeganMode", value = "true" }, s);
        var schedule = await server.Call("GetScheduleData", session: s);
        // Trigger IDs are found by the end of their description among the available triggers.
        string Trigger(string text) => (string)schedule["AvailableTriggers"].First(t => ((string)t["Description"]).EndsWith(text))["Id"];
        foreach (string trigger in new[] { Trigger("stops unexpectedly"), Trigger("stops normally") })
        {
            await server.Call("AddEventTrigger", new { triggerId = trigger }, s);
            await server.Call("AddTask", new { TriggerID = trigger, MethodID = "Event.TheForestModule.Start", ParameterMapping = new { } }, s);
        }
        // Both triggers get a Start task, but the normal-stop one stays disabled so at first only
        // an unexpected stop starts the server again.
        await server.Call("SetTriggerEnabled", new { Id = Trigger("stops normally"), Enabled = false }, s);

        Assert.True((bool)(await server.Call("Start", session: s))["Status"]);
        await Server.Until(async () => File.Exists(Path.Combine(folder, "forest-server.pid")));
        string[] args = File.ReadAllLines(Path.Combine(folder, "forest-args.txt"));
        // The first four arguments are fixed; the quoted name arrives as one argument with quotes
        // intact, vegan mode adds only its own flag, and an unset password adds none.
        Assert.Equal(["-showlogs", "-batchmode", "-configfilepath", "Server.cfg"], args[..4]);
        Assert.Equal("My \"Base\"", args[Array.IndexOf(args, "-servername") + 1]);
        Assert.Contains("-veganmode", args);
        Assert.DoesNotContain("-vegetarianmode", args);
        Assert.DoesNotContain("-serverpassword", args);

        string first = Pid();
        // Killing the process from outside leads to a new PID and State 20, the unexpected-stop
        // trigger's Start task.
        System.Diagnostics.Process.GetProcessById(int.Parse(first)).Kill();
        await Server.Until(async () => Pid() != first && await State() == 20);
        string second = Pid();
        await server.Call("Restart", session: s);
        await Server.Until(async () => Pid() != second && await State() == 20);
        string third = Pid();
        // With the normal-stop trigger enabled, Stop also yields a new process; once it is
        // disabled, Kill leaves State at 0.
        await server.Call("SetTriggerEnabled", new { Id = Trigger("stops normally"), Enabled = true }, s);
        await server.Call("Stop", session: s);
        await Server.Until(async () => Pid() != third && await State() == 20);
        await server.Call("SetTriggerEnabled", new { Id = Trigger("stops normally"), Enabled = false }, s);
        await server.Call("Kill", session: s);
        await Server.Until(async () => await State() == 0);
    }
}
