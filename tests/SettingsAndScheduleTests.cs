/*
 * Tests settings and the scheduler through the API across a restart. UserWithRole builds a
 * non-admin user holding only the given permission nodes, so the settings test can check per-node
 * permission and value limits. The schedule test edits an interval trigger and its tasks, then
 * restarts on the same folder and waits for the status to change. The last test checks
 * TimeIntervalTrigger's day and month numbering directly.
 */
using Newtonsoft.Json.Linq;

namespace Tests;

[Collection("server")]
public class SettingsAndScheduleTests
{
    /// <summary>
    /// Creates the user, sets its password, makes a role named after it, joins user to role by
    /// their IDs and enables each permission, then logs in as that user.
    /// </summary>
    internal static async Task<string> UserWithRole(Server server, string admin, string name, params string[] permissions)
    {
        const string password = "Tangerine-Velvet-Orbit-92";
        await server.Call("CreateUser", new { Username = name }, admin);
        Assert.True((bool)(await server.Call("ResetUserPassword", new { Username = name, NewPassword = password }, admin))["Status"]);
        string role = (string)(await server.Call("CreateRole", new { Name = name + "Role" }, admin))["Result"];
        string id = (string)(await server.Call("GetAMPUserInfo", new { Username = name }, admin))["ID"];
        await server.Call("SetAMPUserRoleMembership", new { UserId = id, RoleId = role, IsMember = true }, admin);
        foreach (string permission in permissions)
            Assert.True((bool)(await server.Call("SetAMPRolePermission", new { RoleId = role, PermissionNode = permission, Enabled = true }, admin))["Status"]);
        return await server.Login(name, password);
    }

    private static Task<JToken> SetConfig(Server server, string session, string node, string value) => server.Call("SetConfig", new { node, value }, session);

    [Fact]
    public async Task SettingsAreSavedCheckedAgainstLimitsAndReadBackAfterRestart()
    {
        string folder;
        await using (var server = new Server())
        {
            folder = server.Folder;
            await server.StartAsync();
            string admin = await server.Login();
            // The change is written to AMPConfig.conf at once, with the node shown without its
            // Core prefix.
            Assert.True((bool)(await SetConfig(server, admin, "Core.AMP.FriendlyName", "Renamed"))["Status"]);
            Assert.Contains("AMP.FriendlyName=Renamed", File.ReadAllText(Path.Combine(folder, "AMPConfig.conf")));
            Assert.Equal("No such node 'Core.AMP.Nope'", (string)(await SetConfig(server, admin, "Core.AMP.Nope", "1"))["Reason"]);
            Assert.Contains("provisioning", (string)(await SetConfig(server, admin, "Core.AMP.InstanceID", Guid.NewGuid().ToString()))["Reason"]);
            // The limit node takes a JSON map from node name to maximum; here
            // ScheduleOffsetSeconds is capped at 30.
            Assert.True((bool)(await SetConfig(server, admin, "Core.Limits.NumericValueNodeUpperLimits", "{\"Core.AMP.ScheduleOffsetSeconds\":30}"))["Status"]);

            string user = await UserWithRole(server, admin, "erin", "Settings.Core.AMP.ScheduleOffsetSeconds");
            // The new user has permission only for ScheduleOffsetSeconds: 45 exceeds the cap of 30
            // and is refused with this reason, FriendlyName is refused, and 25 is accepted.
            Assert.Equal("Value is too large. Maximum allowed value is 30", (string)(await SetConfig(server, user, "Core.AMP.ScheduleOffsetSeconds", "45"))["Reason"]);
            Assert.False((bool)(await SetConfig(server, user, "Core.AMP.FriendlyName", "Mine"))["Status"]);
            Assert.True((bool)(await SetConfig(server, user, "Core.AMP.ScheduleOffsetSeconds", "25"))["Status"]);
        }

        await using (var again = new Server(folder))
        {
            await again.StartAsync();
            string admin = await again.Login();
            // Values come back as strings in the order the nodes were requested, so 25 reads as
            // "25".
            var values = await again.Call("GetConfigs", new { nodes = new[] { "Core.AMP.FriendlyName", "Core.AMP.ScheduleOffsetSeconds" } }, admin);
            Assert.Equal(["Renamed", "25"], values.Select(v => (string)v["CurrentValue"]));
            Assert.Contains(((JObject)await again.Call("GetSettingsSpec", session: admin)).Properties(), p => p.Name == "Core:AMP");
        }
    }

    [Fact]
    public async Task IntervalTriggerWithTasksIsEditedSavedAndFiresAfterRestart()
    {
        string folder;
        await using (var server = new Server())
        {
            folder = server.Folder;
            await server.StartAsync();
            string admin = await server.Login();
            int[] none = [];
            // The trigger first matches minute 5 only; the edit below clears every field and gives
            // the description "Every minute".
            Assert.True((bool)(await server.Call("AddIntervalTrigger", new { months = none, days = none, hours = none, minutes = new[] { 5 }, daysOfMonth = none, description = "Five past" }, admin))["Status"]);
            // Single() also asserts that exactly one trigger exists, the one just added.
            string id = (string)(await server.Call("GetScheduleData", session: admin))["PopulatedTriggers"].Single()["Id"];
            Assert.True((bool)(await server.Call("EditIntervalTrigger", new { Id = id, months = none, days = none, hours = none, minutes = none, daysOfMonth = none, description = "Every minute" }, admin))["Status"]);
            Assert.Equal("Every minute", (string)(await server.Call("GetTimeIntervalTrigger", new { Id = id }, admin))["Description"]);

            foreach (string method in new[] { "Stop", "Start" })
                Assert.True((bool)(await server.Call("AddTask", new { TriggerID = id, MethodID = "Event.CubeWorldModule." + method, ParameterMapping = new { } }, admin))["Status"]);
            // AddTask fails for a trigger ID that doesn't exist.
            Assert.False((bool)(await server.Call("AddTask", new { TriggerID = Guid.NewGuid(), MethodID = "Event.CubeWorldModule.Start", ParameterMapping = new { } }, admin))["Status"]);
            JToken Tasks(JToken schedule) => schedule["PopulatedTriggers"].Single()["Tasks"];
            var tasks = Tasks(await server.Call("GetScheduleData", session: admin));
            string stop = (string)tasks.Single(t => ((string)t["TaskMethodName"]).EndsWith("Stop"))["Id"];
            // NewOrder 1000 puts Stop after Start, as the list sorted by Order then shows.
            Assert.True((bool)(await server.Call("ChangeTaskOrder", new { TriggerID = id, TaskID = stop, NewOrder = 1000 }, admin))["Status"]);
            Assert.Equal(["Event.CubeWorldModule.Start", "Event.CubeWorldModule.Stop"],
                Tasks(await server.Call("GetScheduleData", session: admin)).OrderBy(t => (int)t["Order"]).Select(t => (string)t["TaskMethodName"]));
            Assert.True((bool)(await server.Call("DeleteTask", new { TriggerID = id, TaskID = stop }, admin))["Status"]);
            // Disabling twice succeeds both times, so an unchanged state is not refused;
            // EnabledState then reads 0.
            for (int i = 0; i < 2; i++)
                Assert.True((bool)(await server.Call("SetTriggerEnabled", new { Id = id, Enabled = false }, admin))["Status"]);
            Assert.Equal(0, (int)(await server.Call("GetScheduleData", session: admin))["PopulatedTriggers"].Single()["EnabledState"]);
            // Re-enabled and saved with only its Start task left, so it is active again after the
            // restart.
            Assert.True((bool)(await server.Call("SetTriggerEnabled", new { Id = id, Enabled = true }, admin))["Status"]);
            Assert.Equal("No such trigger with the specified Event ID exists", (string)(await server.Call("AddEventTrigger", new { triggerId = Guid.NewGuid() }, admin))["Reason"]);
        }

        await using (var again = new Server(folder))
        {
            await again.StartAsync();
            string admin = await again.Login();
            // Polls GetStatus up to 50 times 100 ms apart until State is 20, then asserts it.
            for (int i = 0; i < 50 && (int)(await again.Call("GetStatus", session: admin))["State"] != 20; i++) await Task.Delay(100);
            Assert.Equal(20, (int)(await again.Call("GetStatus", session: admin))["State"]);
            string id = (string)(await again.Call("GetScheduleData", session: admin))["PopulatedTriggers"].Single()["Id"];
            Assert.True((bool)(await again.Call("DeleteTrigger", new { TriggerID = id }, admin))["Status"]);
            Assert.Empty((await again.Call("GetScheduleData", session: admin))["PopulatedTriggers"]);
            // Stops the application before the server is disposed.
            await again.Call("Stop", session: admin);
        }
    }

    [Fact]
    public void IntervalTriggerMatchesMondayAsZeroAndMonthsFromZero()
    {
        // Monday is day 0 and months count from 0, so [11] is December: 14 December 2026 is a
        // Monday and matches, the 15th is a Tuesday, 8:31 misses minute 30, and 16 November is a
        // Monday in the wrong month.
        var trigger = new SylaLor.Scheduler.TimeIntervalTrigger("t", "d") { MatchDays = [0], MatchMonths = [11], MatchMinutes = [30] };
        Assert.True(trigger.Test(new DateTime(2026, 12, 14, 8, 30, 0)));
        Assert.False(trigger.Test(new DateTime(2026, 12, 15, 8, 30, 0)));
        Assert.False(trigger.Test(new DateTime(2026, 12, 14, 8, 31, 0)));
        Assert.False(trigger.Test(new DateTime(2026, 11, 16, 8, 30, 0)));
    }
}
