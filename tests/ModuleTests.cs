/*
 * Tests module and library code without the web server: the app wrapper's output parsing and user
 * tracking, reading its console while another thread writes heavily, the priority order of
 * MessageHandler methods, and the licence check when no licence file exists. ModuleMain gets a
 * serializer that saves nothing and loads fresh defaults, so no config files are touched.
 */
using CaldaNix.LicencingClient;
using CubeWorldModule;
using ModuleShared;

namespace Tests;

public class ModuleTests
{
    /// <summary>
    /// Load always returns a new default T, ignoring the file name and any existing settings
    /// object.
    /// </summary>
    private class NullSerializer : IConfigSerializer
    {
        public void Save(SettingStore Store, string Filename = "") { }
        public T Load<T>(string Filename = "", bool AutoSave = true, T ExistingSettingsObject = null) where T : class => Activator.CreateInstance<T>();
    }

    [Fact]
    public void CubeWorldOutputLinesReachTheirHandlers()
    {
        var module = new ModuleMain(Utilities.DefaultLogger, new NullSerializer(), SupportedOS.Linux, null);
        module.Init(out IApplicationWrapper wrapper, out _);
        var app = (CubeWorldApp)wrapper;
        UserEventArgs joined = null;
        app.UserJoins += (s, e) => joined = e;

        // An unmatched line returns false; the start banner sets the state to Ready, and a join
        // line adds the user and raises UserJoins.
        Assert.False(app.ProcessOutput("Something else"));
        Assert.True(app.ProcessOutput("Server started. Enter Q to quit."));
        Assert.Equal(ApplicationState.Ready, app.State);
        Assert.True(app.ProcessOutput("Bob joined."));
        Assert.Equal("Bob", Assert.Single(app.Users).Name);
        Assert.Equal("Bob", joined.User.Name);
    }

    [Fact]
    public async Task CubeWorldConsoleIsReadWhileTheServerPrintsALot()
    {
        // Puts stubs/commands first on PATH, only once per process, so commands the app launches
        // are looked up there before the system ones.
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/commands"));
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        var module = new ModuleMain(new ConsoleLogger(), new NullSerializer(), SupportedOS.Linux, null);
        module.Init(out IApplicationWrapper wrapper, out _);
        var app = (CubeWorldApp)wrapper;
        app.BaseDirectory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(app.BaseDirectory, "Server.exe"), new byte[180000]);
        Assert.True(app.Start().Status);

        var printing = Task.Run(() =>
        {
            for (int i = 0; i < 30; i++)
                app.WriteLine(string.Join("\n", Enumerable.Range(0, 200).Select(n => $"line {i}.{n}")));
        });
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!app.GetConsoleEntriesSince(DateTime.MinValue).Any(l => l.Contents == "line 29.199") && DateTime.UtcNow < until) { }
        await printing;
        Assert.Contains(app.GetConsoleEntriesSince(DateTime.MinValue), l => l.Contents == "line 29.199");
        app.Stop();
    }

    private class Ordered : AppServerBase
    {
        public readonly List<string> Calls = [];
        public Ordered() : base(null) { }
        /// <summary>
        /// CatchAll has priority 100 and Goodbye priority 0; the test expects Goodbye first, and
        /// its false return lets CatchAll run too.
        /// </summary>
        [MessageHandler(@"^\[Console\] (.+)$", 100)] internal void CatchAll(System.Text.RegularExpressions.Match m) => Calls.Add("all");
        [MessageHandler(@"^\[Console\] Goodbye!$", 0)] internal bool Goodbye(System.Text.RegularExpressions.Match m) { Calls.Add("bye"); return false; }
    }

    [Fact]
    public void HandlersRunInPriorityOrderUntilOneHandlesTheLine()
    {
        var app = new Ordered();
        Assert.True(app.ProcessOutput("[Console] Goodbye!"));
        Assert.Equal(["bye", "all"], app.Calls);
    }

    [Fact]
    public void LicenceCheckWithoutALicenceFileSaysSo()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var licencing = new Licencing([]) { LicenceFile = Path.Combine(folder, "licence.dat") };
        // With LicenceFile pointing into an empty temp folder, the check reports NoLicenceFile.
        Assert.Equal(Licencing.LicenceState.NoLicenceFile, licencing.CheckActivationState(out _));
    }
}
