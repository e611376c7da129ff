/*
 * Fixtures that run the real server inside the test process and external Python scripts on free
 * loopback ports. Server picks a port, then StartAsync switches the process's working directory to
 * its folder, prepares an app folder, runs the core with command-line overrides and polls HTTP
 * until it answers. Call posts JSON to the API with an optional bearer session, and DisposeAsync
 * asks the core to stop and waits for it.
 */
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace Tests;

/// <summary>Runs the real server in this process, in a temp working folder, on a loopback port.</summary>
public sealed class Server : IAsyncDisposable
{
    public const string AdminPassword = "Sup3r-Secret-Pw!";
    public string Folder { get; }
    public int Port { get; }
    public Task<ModuleShared.AMPExitCode> Run { get; private set; }
    private readonly HttpClient http;

    public Server(string folder = null, bool https = false)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("amp").FullName;
        // Port 0 makes the OS choose a free loopback port; the listener stops at once so the
        // server can bind that number later.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Every server certificate is accepted so HTTPS runs against a self-signed certificate
        // still connect.
        http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
            { BaseAddress = new Uri($"{(https ? "https" : "http")}://127.0.0.1:{Port}/") };
    }

    public async Task StartAsync(params string[] extraArgs)
    {
        // These environment variables are process-wide, so they are set before the core runs;
        // stubs/commands is prefixed to PATH only once.
        Environment.SetEnvironmentVariable("AMP_BASEPATH", AppContext.BaseDirectory);
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/commands"));
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Relative paths below resolve against Folder; the app folder and zero-filled Server.exe
        // are created only if missing, so a restart over the same folder keeps them.
        Directory.SetCurrentDirectory(Folder);
        Directory.CreateDirectory("CubeWorld");
        if (!File.Exists("CubeWorld/Server.exe")) File.WriteAllBytes("CubeWorld/Server.exe", new byte[180000]);
        // -setpass takes the admin password as Base64 of its UTF-8 bytes; the caller's arguments
        // come last.
        string[] args = ["+Core.Webserver.Port", Port.ToString(), "+Core.Webserver.IPBinding", "127.0.0.1",
            "+Core.Login.Username", "admin", "-setpass", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(AdminPassword)), .. extraArgs];
        Run = Task.Run(() => SylaLor.Core.RunAsync(args));
        // Up to 100 tries 100 ms apart (about ten seconds); any HTTP response counts as ready, and
        // a run that ends early stops the loop.
        for (int i = 0; i < 100 && !Run.IsCompleted; i++)
        {
            try { await http.GetAsync("/"); return; }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        // Reached only without a response: fails if the core is still running, otherwise awaiting
        // Run rethrows whatever ended it.
        Assert.True(Run.IsCompleted, $"The server did not answer at {http.BaseAddress}");
        await Run;
    }

    public async Task<JToken> Call(string method, object body = null, string session = null, string module = "Core")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"API/{module}/{method}") { Content = JsonContent.Create(body ?? new { }) };
        request.Headers.Add("Accept", "application/json");
        if (session != null) request.Headers.Add("Authorization", "Bearer " + session);
        string text = await (await http.SendAsync(request)).Content.ReadAsStringAsync();
        return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
    }

    public async Task<string> Login(string user = "admin", string password = AdminPassword) =>
        (string)(await Call("Login", new { username = user, password, token = "", rememberMe = false }))["sessionID"];

    public Task<HttpResponseMessage> Get(string path) => http.GetAsync(path);

    /// <summary>Waits up to ten seconds for the condition.</summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        bool met = false;
        // The condition is checked before each 100 ms wait, up to 100 times; met holds the last
        // result for the assertion.
        for (int i = 0; i < 100 && !(met = await condition()); i++) await Task.Delay(100);
        Assert.True(met);
    }

    public async ValueTask DisposeAsync()
    {
        // Only a started, unfinished run is stopped; awaiting it keeps the next test from starting
        // before RunAsync returns.
        if (Run is { IsCompleted: false })
        {
            SylaLor.Core.RequestStop(ModuleShared.AMPExitCode.Normal, "test finished");
            await Run;
        }
    }
}

/// <summary>The server tests share the process's working folder, so they run one at a time.</summary>
[CollectionDefinition("server", DisableParallelization = true)]
public class ServerCollection { }

/// <summary>Runs one of the stand-in servers from stubs/servers on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    public int Port { get; }
    private readonly System.Diagnostics.Process process;

    public StandIn(string script, params string[] extraArgs)
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new System.Diagnostics.ProcessStartInfo("python3");
        start.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/servers", script)));
        start.ArgumentList.Add(Port.ToString());
        foreach (string arg in extraArgs) start.ArgumentList.Add(arg);
        process = System.Diagnostics.Process.Start(start);
        // Waits for the script to accept a TCP connection, up to 50 tries 100 ms apart; if it
        // never does, the constructor returns anyway.
        for (int i = 0; i < 50; i++)
        {
            try { using var client = new System.Net.Sockets.TcpClient("127.0.0.1", Port); return; }
            catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kills the Python process and waits for it to exit before the next test.
    /// </summary>
    public void Dispose() { process.Kill(); process.WaitForExit(); }
}
