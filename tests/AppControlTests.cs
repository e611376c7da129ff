/*
 * Exercises the app a panel instance controls, through the Server helper: start and stop, console
 * input and output, the joined-user list, an event trigger that stops the app, restart after a
 * kill, and the pushed console stream with per-session permissions. It also covers upload and
 * fetch of files under the app folder, suspend and resume, and the running-task lifecycle. Start,
 * Stop and console effects are asynchronous, so WaitForState and Users poll the API until the
 * expected answer appears or a fixed number of tries runs out, and then assert on the last answer.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Tests;

[Collection("server")]
public class AppControlTests
{
    /// <summary>
    /// Polls GetStatus every 100 ms, at most 100 times (about 10 s), then asserts. A timeout
    /// therefore fails with the state actually reached.
    /// </summary>
    private static async Task WaitForState(Server server, string session, int state)
    {
        for (int i = 0; i < 100 && (int)(await server.Call("GetStatus", session: session))["State"] != state; i++)
            await Task.Delay(100);
        Assert.Equal(state, (int)(await server.Call("GetStatus", session: session))["State"]);
    }

    /// <summary>
    /// Polls GetUserList every 100 ms, at most 50 times, until the object has properties. It
    /// returns the property names, which are empty if none appear.
    /// </summary>
    private static async Task<JArray> Users(Server server, string session)
    {
        for (int i = 0; i < 50 && !((JObject)await server.Call("GetUserList", session: session)).HasValues; i++)
            await Task.Delay(100);
        return new JArray(((JObject)await server.Call("GetUserList", session: session)).Properties().Select(p => p.Name));
    }

    [Fact]
    public async Task CubeWorldStartsTalksFiresJoinTriggerAndStops()
    {
        await using var server = new Server();
        await server.StartAsync();
        string session = await server.Login();

        Assert.True((bool)(await server.Call("Start", session: session))["Status"]);
        await WaitForState(server, session, 20);
        // The range's end is exclusive, so the four bytes at offsets 173168 to 173171 are
        // compared.
        byte[] binary = File.ReadAllBytes(Path.Combine(server.Folder, "CubeWorld/Server.exe"));
        Assert.Equal(new byte[] { 4, 0, 0, 0 }, binary[173168..173172]);
        JToken updates = await server.Call("GetUpdates", session: session);
        Assert.Contains(updates["ConsoleEntries"], e => (string)e["Contents"] == "Server started. Enter Q to quit.");

        // A line typed into the app console in the form "<name> joined." adds that name to the
        // user list.
        await server.Call("SendConsoleMessage", new { message = "Bob joined." }, session);
        Assert.Equal(["Bob"], await Users(server, session));

        JToken schedule = await server.Call("GetScheduleData", session: session);
        // The join trigger is found by its description and given a task that stops the app. The
        // next join should therefore bring the state back to 0.
        string joins = (string)schedule["AvailableTriggers"].First(t => (string)t["Description"] == "A user joins the server")["Id"];
        Assert.True((bool)(await server.Call("AddEventTrigger", new { triggerId = joins }, session))["Status"]);
        Assert.True((bool)(await server.Call("AddTask", new { TriggerID = joins, MethodID = "Event.CubeWorldModule.Stop", ParameterMapping = new { } }, session))["Status"]);
        await server.Call("SendConsoleMessage", new { message = "Eve joined." }, session);
        await WaitForState(server, session, 0);

        Assert.True((bool)(await server.Call("Start", session: session))["Status"]);
        await WaitForState(server, session, 20);
        // After Kill, the test waits for a "Server started" console line and state 20, so it
        // expects the app to come back by itself. The GetUpdates call just before reads the
        // entries present before the kill.
        await server.Call("GetUpdates", session: session);
        await server.Call("Kill", session: session);
        await Server.Until(async () => (await server.Call("GetUpdates", session: session))["ConsoleEntries"].Any(e => ((string)e["Contents"]).StartsWith("Server started")));
        await WaitForState(server, session, 20);
        await server.Call("Stop", session: session);
        await WaitForState(server, session, 0);

        var api = await server.Call("GetAPISpec", session: session);
        Assert.NotNull(api["Core"]["Start"]);
        // The module's methods are accepted under either key.
        Assert.NotNull(api["CubeWorldModule"] ?? api["CubeWorld"]);
    }

    /// <summary>True once a pushed console entry with these contents arrives within the time given.</summary>
    private static async Task<bool> ReceivesConsoleLine(ClientWebSocket socket, string contents, int milliseconds)
    {
        // The timeout's token cancels the pending ReceiveAsync, and the cancellation becomes
        // false. Messages of other types or contents are skipped.
        var buffer = new byte[65536];
        using var timeout = new CancellationTokenSource(milliseconds);
        try
        {
            while (true)
            {
                JObject message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, (await socket.ReceiveAsync(buffer, timeout.Token)).Count));
                if ((string)message["Type"] == "ConsoleEntry" && (string)message["Data"]["Contents"] == contents) return true;
            }
        }
        catch (OperationCanceledException) { return false; }
    }

    [Fact]
    public async Task ConsoleIsPushedToSessionsThatMayReadItAndUpdatesCarryThePorts()
    {
        await using var server = new Server();
        // The monitored-port setting lists the panel's own port, which GetUpdates reports back as
        // its only entry.
        await server.StartAsync("+Core.Monitoring.CustomMonitoredPorts", $"[{{\"Name\":\"Panel\",\"Port\":{server.Port}}}]");
        string session = await server.Login();
        // dave's role is created with no extra permission, and the test expects his stream to get
        // no console entry.
        string dave = await SettingsAndScheduleTests.UserWithRole(server, session, "dave");
        Assert.Equal(server.Port, (int)(await server.Call("GetUpdates", session: session))["Ports"].Single()["Port"]);
        Assert.True((bool)(await server.Call("Start", session: session))["Status"]);
        await WaitForState(server, session, 20);

        using var reader = new ClientWebSocket();
        await reader.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/stream/{session}"), default);
        using var other = new ClientWebSocket();
        await other.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/stream/{dave}"), default);
        await server.Call("SendConsoleMessage", new { message = "Hello over the websocket" }, session);
        Assert.True(await ReceivesConsoleLine(reader, "Hello over the websocket", 10000));
        // The negative check waits only 1 s, while the positive one allows 10 s.
        Assert.False(await ReceivesConsoleLine(other, "Hello over the websocket", 1000));
        await server.Call("Stop", session: session);
        await WaitForState(server, session, 0);
    }

    [Fact]
    public async Task UploadedFileIsFetchedBackFromTheAppFolder()
    {
        await using var server = new Server();
        await server.StartAsync();
        string session = await server.Login();

        // The multipart field is named "file". The path after the session, saves/notes.txt, is
        // where the upload lands under the app's CubeWorld folder.
        var form = new MultipartFormDataContent { { new ByteArrayContent("hello"u8.ToArray()), "file", "notes.txt" } };
        var upload = await new HttpClient().PostAsync($"http://127.0.0.1:{server.Port}/post/{session}/saves/notes.txt", form);
        Assert.Equal(200, (int)upload.StatusCode);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(server.Folder, "CubeWorld/saves/notes.txt")));
        Assert.Equal("hello", await (await server.Get($"/fetch/{session}/saves/notes.txt")).Content.ReadAsStringAsync());
        Assert.Equal(404, (int)(await server.Get($"/fetch/{session}/saves/missing.txt")).StatusCode);
        // An unknown session is answered 404, like a missing file.
        Assert.Equal(404, (int)(await server.Get($"/fetch/{Guid.NewGuid()}/saves/notes.txt")).StatusCode);

        // Paths with encoded ".." segments that would leave the app folder are answered 404 on
        // fetch and 500 on upload, and nothing is written outside the folder.
        Assert.Equal(404, (int)(await server.Get($"/fetch/{session}/..%2fsecret.key")).StatusCode);
        Assert.Equal(404, (int)(await server.Get($"/fetch/{session}/saves%2F..%2F..%2FAMPConfig.conf")).StatusCode);
        var escape = new MultipartFormDataContent { { new ByteArrayContent("evil"u8.ToArray()), "file", "evil.txt" } };
        Assert.Equal(500, (int)(await new HttpClient().PostAsync($"http://127.0.0.1:{server.Port}/post/{session}/..%2fevil.txt", escape)).StatusCode);
        Assert.False(File.Exists(Path.Combine(server.Folder, "evil.txt")));
    }

    [Fact]
    public async Task SuspendRefusesStartAndTasksCanBeCancelledAndDismissed()
    {
        await using var server = new Server();
        await server.StartAsync();
        string session = await server.Login();

        // While suspended, Start answers with a Reason. After Resume it succeeds.
        await server.Call("Suspend", session: session);
        Assert.Equal("This instance is suspended.", (string)(await server.Call("Start", session: session))["Reason"]);
        await server.Call("Resume", session: session);
        Assert.True((bool)(await server.Call("Start", session: session))["Status"]);
        await server.Call("Stop", session: session);

        // A running task cannot be dismissed. Once cancelled it can, after which it is gone from
        // the updates and cancelling it again gives "No such task.".
        await server.Call("CreateTestTask", session: session);
        JToken task = (await server.Call("GetUpdates", session: session))["Tasks"].Single(t => (string)t["Name"] == "Test Task");
        Assert.Equal("A running task cannot be dismissed.", (string)(await server.Call("DismissTask", new { TaskId = (string)task["Id"] }, session))["Reason"]);
        Assert.True((bool)(await server.Call("CancelTask", new { TaskId = (string)task["Id"] }, session))["Status"]);
        Assert.True((bool)(await server.Call("DismissTask", new { TaskId = (string)task["Id"] }, session))["Status"]);
        Assert.Empty((await server.Call("GetUpdates", session: session))["Tasks"]);
        Assert.Equal("No such task.", (string)(await server.Call("CancelTask", new { TaskId = (string)task["Id"] }, session))["Reason"]);
        Assert.Equal("Async test complete", (string)await server.Call("AsyncTest", session: session));
    }
}
