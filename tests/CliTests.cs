/*
 * Drives the built ampinstmgr command-line tool as a child process, using a temporary data folder
 * and a local release server. Run sets the environment, writes the given text to standard input,
 * and returns the exit code with combined output. The single test chains commands whose results
 * depend on the ones before, so their order matters.
 */
using System.Diagnostics;

namespace Tests;

/// <summary>The instance manager's command line, run as ampinstmgr.</summary>
[Collection("server")]
public class CliTests
{
    /// <summary>
    /// Climbs from the test output folder to the InstanceManagerCLI Debug build, which must exist
    /// before these tests run.
    /// </summary>
    private static readonly string Tools = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../InstanceManagerCLI/bin/Debug/net10.0"));

    private static (int Code, string Output) Run(string data, string manifest, string input, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Tools, "ampinstmgr")) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["AMP_DATA"] = data;
        start.Environment["AMP_VERSION_MANIFEST_URL"] = manifest;
        // InstanceTests.Serve sets AMP_BASEPATH for the whole test process, so it is removed here
        // to keep the child from inheriting it.
        start.Environment.Remove("AMP_BASEPATH");
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        // Closing input after writing means a prompt that reads beyond the supplied lines gets end
        // of input instead of waiting forever.
        process.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read on this thread, so
        // neither pipe can fill and stall the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public async Task CommandsListCreateStartStopUpgradeAndRemoveAnInstance()
    {
        using var releases = new StandIn("release-server.py", InstanceTests.Release.Value);
        string data = Directory.CreateTempSubdirectory("ampdata").FullName;
        string manifest = $"http://127.0.0.1:{releases.Port}/manifest/{{0}}.json";
        (int, string) Cli(string input, params string[] args) => Run(data, manifest, input, args);

        // With no arguments the tool prints help and exits 0; an unknown command exits 2.
        var (code, help) = Cli("");
        Assert.Equal(0, code);
        Assert.Contains("CreateInstance", help);
        Assert.DoesNotContain("ExportTaskList", help);
        Assert.DoesNotContain("AddFirewallRule", help);
        Assert.Equal(2, Cli("", "bogus").Item1);

        Environment.SetEnvironmentVariable("PATH", Tools + ":" + Environment.GetEnvironmentVariable("PATH"));
        // InvalidateToolsVersion is called after the PATH change and before ToolsVersion is read.
        SylaLor.Shared.InvalidateToolsVersion();
        Assert.Equal(typeof(InstanceManagerPlugin.LocalInstanceManager).Assembly.GetName().Version, SylaLor.Shared.ToolsVersion);
        Assert.Equal(SylaLor.Build.BuildNumber, SylaLor.Shared.ToolsBuild);

        int port = InstanceTests.FreePort();
        // The two password lines differ, so creation fails with 2. The identical create that
        // follows then succeeds, showing the failure left nothing under that name.
        Assert.Equal(2, Cli("a\nb\n", "create", "CubeWorldModule", "Cli1", "127.0.0.1", port.ToString(), Guid.NewGuid().ToString(), "admin").Item1);
        Assert.Equal(0, Cli($"{InstanceTests.Password}\n{InstanceTests.Password}\n", "create", "CubeWorldModule", "Cli1", "127.0.0.1", port.ToString(), Guid.NewGuid().ToString(), "admin").Item1);
        Assert.Contains("Cli1 (Cli1) - CubeWorldModule - Running", Cli("", "list").Item2);
        Assert.NotNull(await InstanceTests.LoginTo(port));
        Assert.Equal(0, Cli("", "stop", "Cli1").Item1);
        Assert.Contains("Stopped", Cli("", "status").Item2);
        Assert.Equal(0, Cli("", "upgrade", "Cli1").Item1);
        Assert.Equal(0, Cli("", "start", "Cli1").Item1);
        Assert.NotNull(await InstanceTests.LoginTo(port));
        // remove takes no arguments here and is given the instance name twice on input.
        Assert.Equal(0, Cli("Cli1\nCli1\n", "remove").Item1);
        Assert.Contains("There are no instances.", Cli("", "list").Item2);
        // Starting the removed instance exits 1, distinct from the 2 seen for bad input above.
        Assert.Equal(1, Cli("", "start", "Cli1").Item1);
    }
}
