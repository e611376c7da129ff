/*
 * End-to-end tests of start-up: serving pages and a custom theme, logging in and reading status
 * over HTTP and the WebSocket stream, starting again on the same folder, serving HTTPS with a
 * generated certificate, and applying command-line overrides to a config file.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Tests;

[Collection("server")]
public class ServerStartTests
{
    [Fact]
    public async Task AdminLogsInAndReadsStatusAndStillLogsInAfterRestart()
    {
        string folder;
        // The first server is disposed before the second starts on the same folder, so the second
        // login checks state left by the first run.
        await using (var server = new Server())
        {
            folder = server.Folder;
            // The theme goes under the test binaries' WebRoot, not the server folder, and is
            // deleted after the checks so later runs don't find it.
            string theme = Path.Combine(AppContext.BaseDirectory, "WebRoot/Themes/AMPThemes/Testing");
            Directory.CreateDirectory(theme);
            File.WriteAllText(Path.Combine(theme, "Testing.css"), "body { color: teal; }");
            File.WriteAllBytes(Path.Combine(theme, "preview.png"), [0x89, 0x50, 0x4E, 0x47]);
            await server.StartAsync("+Core.AMP.Theme", "Testing");
            Assert.Contains("<html", await (await server.Get("/")).Content.ReadAsStringAsync());
            // /theme with no name serves the configured theme's CSS, the same as /theme/Testing.
            Assert.Equal("body { color: teal; }", await (await server.Get("/theme")).Content.ReadAsStringAsync());
            Assert.Equal("body { color: teal; }", await (await server.Get("/theme/Testing")).Content.ReadAsStringAsync());
            Assert.Equal(200, (int)(await server.Get("/theme/Testing/preview.png")).StatusCode);
            Directory.Delete(theme, true);

            JToken login = await server.Call("Login", new { username = "admin", password = Server.AdminPassword, token = "", rememberMe = false });
            Assert.True((bool)login["success"]);
            string session = (string)login["sessionID"];
            JToken status = await server.Call("GetStatus", session: session);
            Assert.Equal(0, (int)status["State"]);
            Assert.NotNull(status["Uptime"]);

            JToken wrong = await server.Call("Login", new { username = "admin", password = "wrong", token = "", rememberMe = false });
            Assert.False((bool)wrong["success"]);
            // A call without a session returns this title in its JSON body.
            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetStatus"))["Title"]);

            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/stream/{session}"), default);
            // The reply to this request carries the same MessageId in __MESSAGEID; other messages
            // lack it and are skipped, each receive waiting up to five seconds.
            await socket.SendAsync(Encoding.UTF8.GetBytes("{\"Module\":\"Core\",\"Method\":\"GetStatus\",\"Params\":{},\"MessageId\":7}"), WebSocketMessageType.Text, true, default);
            var buffer = new byte[65536];
            JObject reply;
            do
            {
                var received = await socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
                reply = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
            } while (reply["__MESSAGEID"] == null);
            Assert.Equal(7, (int)reply["__MESSAGEID"]);
            Assert.NotNull(reply["State"]);
        }

        await using (var again = new Server(folder))
        {
            await again.StartAsync("+Core.AMP.FriendlyName", "Again");
            Assert.NotNull(await again.Login());
        }
    }

    [Fact]
    public async Task ServerServesHttpsWithTheConfiguredCertificate()
    {
        await using var server = new Server(https: true);
        // Builds a self-signed 2048-bit RSA certificate for CN=localhost valid from yesterday to
        // tomorrow, exported as a password-protected PFX that the server loads by path.
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=localhost", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        string file = Path.Combine(server.Folder, "certificate.pfx");
        File.WriteAllBytes(file, certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "pfx-pass"));
        await server.StartAsync("+Core.Webserver.CertificatePath", file, "+Core.Webserver.CertificatePassword", "pfx-pass");
        // Login works only if the HTTPS handshake succeeds, since the client's base address uses
        // https.
        Assert.NotNull(await server.Login());
    }

    [Fact]
    public async Task CommandLineSetsAndSavesConfigValues()
    {
        var config = new SylaLor.Config(Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.conf"));
        // A second Config loaded from the same file proves the overrides and password hash were
        // saved; an unknown node throws ArgumentException.
        SylaLor.Core.ApplyCommandLine(["+Core.Webserver.Port", "8123", "+Core.AMP.Suspended", "true", "-setpass", Convert.ToBase64String("pw"u8.ToArray())], config);
        var reloaded = new SylaLor.Config(config.FileName);
        Assert.Equal(8123, reloaded.Global.Webserver.Port);
        Assert.True(reloaded.Global.AMP.Suspended);
        Assert.True(SylaLor.CryptoHelpers.VerifySha256Crypt("pw", reloaded.Global.Login.PasswordHash));
        Assert.Throws<ArgumentException>(() => SylaLor.Core.ApplyCommandLine(["+Core.Webserver.Nope", "1"], config));
    }
}
