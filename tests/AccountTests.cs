using Newtonsoft.Json.Linq;
using OtpNet;

namespace Tests;

[Collection("server")]
public class AccountTests
{
    private const string Password = "Tangerine-Velvet-Orbit-92";

    private static Task<JToken> LoginRaw(Server server, string user, string password, string token = "", bool rememberMe = false) =>
        server.Call("Login", new { username = user, password, token, rememberMe });

    [Fact]
    public async Task UsersRolesAndSessionsWorkAndSurviveRestart()
    {
        string folder;
        await using (var server = new Server())
        {
            folder = server.Folder;
            await server.StartAsync();
            string admin = await server.Login();
            Assert.Equal("Argument", (string)(await server.Call("CreateUser", new { Username = "" }, admin))["Title"]);
            string bob = await SettingsAndScheduleTests.UserWithRole(server, admin, "bob", "Core.UserManagement.UpdateOwnAccount");
            Assert.False((bool)(await server.Call("CreateUser", new { Username = "bob" }, admin))["Status"]);
            Assert.Contains(await server.Call("GetAMPUsersSummary", session: admin), u => (string)u["Username"] == "bob");
            Assert.Contains(await server.Call("GetAllAMPUserInfo", session: admin), u => (string)u["Name"] == "bob");

            string role = (string)(await server.Call("GetRoleIds", session: admin)).Cast<JProperty>().Single(p => (string)p.Value == "bobRole").Name;
            Assert.True((bool)(await server.Call("RenameRole", new { RoleId = role, NewName = "Auditors" }, admin))["Status"]);
            Assert.Equal("Auditors", (string)(await server.Call("GetRole", new { RoleId = role }, admin))["Name"]);
            Assert.Contains(await server.Call("GetRoleData", session: admin), r => (string)r["Name"] == "Auditors");
            Assert.NotEmpty(await server.Call("GetPermissionsSpec", session: admin));

            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetAuditLogEntries", session: bob))["Title"]);
            Assert.False((bool)await server.Call("CurrentSessionHasPermission", new { PermissionNode = "Core.Special.ViewAuditLog" }, bob));
            Assert.True((bool)(await server.Call("SetAMPRolePermission", new { RoleId = role, PermissionNode = "Core.Special.ViewAuditLog", Enabled = true }, admin))["Status"]);
            Assert.Contains("Core.Special.ViewAuditLog", (await server.Call("GetAMPRolePermissions", new { RoleId = role }, admin)).Select(p => (string)p));
            bob = await server.Login("bob", Password);
            Assert.IsType<JArray>(await server.Call("GetAuditLogEntries", session: bob));
            Assert.True((bool)(await server.Call("SetAMPRolePermission", new { RoleId = role, PermissionNode = "Core.Special.ViewAuditLog", Enabled = false }, admin))["Status"]);
            bob = await server.Login("bob", Password);
            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetAuditLogEntries", session: bob))["Title"]);

            Assert.True((bool)(await server.Call("UpdateUserInfo", new { Username = "bob", Disabled = true, PasswordExpires = false, CannotChangePassword = false, MustChangePassword = false, EmailAddress = "bob@example.org" }, admin))["Status"]);
            Assert.False((bool)(await LoginRaw(server, "bob", Password))["success"]);
            Assert.True((bool)(await server.Call("UpdateUserInfo", new { Username = "bob", Disabled = false, PasswordExpires = false, CannotChangePassword = false, MustChangePassword = false, EmailAddress = "bob@example.org" }, admin))["Status"]);
            Assert.True((bool)(await server.Call("ChangeUserPassword", new { Username = "bob", OldPassword = Password, NewPassword = Password + "x", TwoFactorPIN = "" }, bob))["Status"]);
            Assert.True((bool)(await server.Call("UpdateAccountInfo", new { EmailAddress = "robert@example.org", TwoFactorPIN = "" }, bob))["Status"]);
            Assert.Equal("robert@example.org", (string)(await server.Call("GetAMPUserInfo", new { Username = "bob" }, admin))["EmailAddress"]);

            var sessions = await server.Call("GetActiveAMPSessions", session: admin);
            string bobSession = (string)sessions.First(s => (string)s["Username"] == "bob")["SessionID"];
            await server.Call("EndUserSession", new { Id = bobSession }, admin);
            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetUserInfo", session: bob))["Title"]);
            Assert.False((bool)(await server.Call("DeleteUser", new { Username = "nobody" }, admin))["Status"]);
            Assert.True((bool)(await server.Call("CreateUser", new { Username = "temp" }, admin))["Status"]);
            Assert.Equal("Users must be disabled before they can be deleted.", (string)(await server.Call("DeleteUser", new { Username = "temp" }, admin))["Reason"]);
            await server.Call("UpdateUserInfo", new { Username = "temp", Disabled = true, PasswordExpires = false, CannotChangePassword = false, MustChangePassword = false }, admin);
            Assert.True((bool)(await server.Call("DeleteUser", new { Username = "temp" }, admin))["Status"]);
        }

        await using (var again = new Server(folder))
        {
            await again.StartAsync();
            Assert.NotNull(await again.Login("bob", Password + "x"));
            string admin = await again.Login();
            string role = (string)(await again.Call("GetRoleIds", session: admin)).Cast<JProperty>().Single(p => (string)p.Value == "Auditors").Name;
            Assert.True((bool)(await again.Call("DeleteRole", new { RoleId = role }, admin))["Status"]);
        }
    }

    [Fact]
    public async Task TwoFactorRememberMeRemoteTokenAndPublicKeyLogins()
    {
        await using var server = new Server();
        await server.StartAsync();
        string admin = await server.Login();
        string carol = await SettingsAndScheduleTests.UserWithRole(server, admin, "carol", "Core.UserManagement.UpdateOwnAccount");

        var setup = await server.Call("EnableTwoFactor", new { Username = "carol", Password }, carol);
        var totp = new Totp(Base32Encoding.ToBytes((string)setup["Result"]["ManualKey"]));
        Assert.False((bool)(await server.Call("ConfirmTwoFactorSetup", new { Username = "carol", TwoFactorCode = "000000" == totp.ComputeTotp() ? "111111" : "000000" }))["Status"]);
        Assert.True((bool)(await server.Call("ConfirmTwoFactorSetup", new { Username = "carol", TwoFactorCode = totp.ComputeTotp() }))["Status"]);
        Assert.Equal(5, (int)(await LoginRaw(server, "carol", Password))["result"]);
        var withCode = await LoginRaw(server, "carol", Password, totp.ComputeTotp());
        Assert.True((bool)withCode["success"]);
        Assert.True((bool)(await server.Call("DisableTwoFactor", new { Password, TwoFactorCode = totp.ComputeTotp() }, (string)withCode["sessionID"]))["Status"]);
        Assert.True((bool)(await LoginRaw(server, "carol", Password))["success"]);

        string remember = (string)(await LoginRaw(server, "carol", Password, rememberMe: true))["rememberMeToken"];
        Assert.True((bool)(await LoginRaw(server, "carol", "", remember))["success"]);
        Assert.False((bool)(await LoginRaw(server, "carol", "", "not-a-token"))["success"]);

        string remote = (string)await server.Call("GetRemoteLoginToken", new { Description = "test" }, admin);
        Assert.True((bool)(await LoginRaw(server, "admin", "", remote))["success"]);

        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        string publicKey = Convert.ToBase64String(SshRsaBlob(rsa));
        Assert.True((bool)(await server.Call("UpdatePublicKey", new { PubKey = publicKey }, carol))["Status"]);
        byte[] data = System.Text.Encoding.UTF8.GetBytes("login " + Guid.NewGuid());
        string signature = Convert.ToBase64String(rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        Assert.True((bool)(await LoginRaw(server, "carol", "", $"{signature}:{Convert.ToBase64String(data)}:rsa-sha2-256"))["success"]);
    }

    private static byte[] SshRsaBlob(System.Security.Cryptography.RSA rsa)
    {
        var p = rsa.ExportParameters(false);
        var blob = new MemoryStream();
        void Write(byte[] part)
        {
            blob.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(part.Length)));
            blob.Write(part);
        }
        Write("ssh-rsa"u8.ToArray());
        Write(p.Exponent);
        Write([0, .. p.Modulus]);
        return blob.ToArray();
    }
}
