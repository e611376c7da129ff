/*
 * Drives the panel's account API through the Server helper: each test starts a server, usually
 * logs in as admin, and reads the Status, Reason, Title, success or result fields of the JSON
 * answers. The tests cover users, roles and permissions, sessions, two-factor codes, remember-me
 * and remote tokens, SSH public keys, WebAuthn credentials, OIDC and login lockout. One test stops
 * its server and starts another on the same folder to check that accounts, passwords, tokens and
 * role names persist. The xUnit collection makes these tests run one at a time with the other
 * "server" tests rather than in parallel.
 */
using Newtonsoft.Json.Linq;
using OtpNet;

namespace Tests;

[Collection("server")]
public class AccountTests
{
    private const string Password = "Tangerine-Velvet-Orbit-92";

    /// <summary>
    /// Gives back the whole Login answer rather than a session, so refused logins can be asserted.
    /// The token field carries a TOTP code, a remember-me or remote token, a signed public-key
    /// message or a WebAuthn assertion in the tests below, each sent with an empty password where
    /// no password is needed.
    /// </summary>
    private static Task<JToken> LoginRaw(Server server, string user, string password, string token = "", bool rememberMe = false) =>
        server.Call("Login", new { username = user, password, token, rememberMe });

    [Fact]
    public async Task UsersRolesAndSessionsWorkAndSurviveRestart()
    {
        // These are read inside the first server block and used after it is disposed, against a
        // second server opened on the same folder.
        string folder, bobToken, adminToken, remoteToken;
        await using (var server = new Server())
        {
            folder = server.Folder;
            await server.StartAsync();
            string admin = await server.Login();
            // An empty username is answered with an error object whose Title is Argument, not with
            // a Status field.
            Assert.Equal("Argument", (string)(await server.Call("CreateUser", new { Username = "" }, admin))["Title"]);
            string bob = await SettingsAndScheduleTests.UserWithRole(server, admin, "bob", "Core.UserManagement.UpdateOwnAccount");
            // A second user with an existing name gives Status false.
            Assert.False((bool)(await server.Call("CreateUser", new { Username = "bob" }, admin))["Status"]);
            Assert.Contains(await server.Call("GetAMPUsersSummary", session: admin), u => (string)u["Username"] == "bob");
            Assert.Contains(await server.Call("GetAllAMPUserInfo", session: admin), u => (string)u["Name"] == "bob");

            // GetRoleIds answers an object mapping role id to role name. The lookup expects
            // UserWithRole to have named bob's role "bobRole", and Single throws if no role or
            // more than one has that name.
            string role = (await server.Call("GetRoleIds", session: admin)).Cast<JProperty>().Single(p => (string)p.Value == "bobRole").Name;
            Assert.True((bool)(await server.Call("RenameRole", new { RoleId = role, NewName = "Auditors" }, admin))["Status"]);
            Assert.Equal("Auditors", (string)(await server.Call("GetRole", new { RoleId = role }, admin))["Name"]);
            Assert.Contains(await server.Call("GetRoleData", session: admin), r => (string)r["Name"] == "Auditors");
            Assert.NotEmpty(await server.Call("GetPermissionsSpec", session: admin));

            // Without the permission, bob's call is answered with an Unauthorized Access error
            // instead of an array.
            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetAuditLogEntries", session: bob))["Title"]);
            Assert.False((bool)await server.Call("CurrentSessionHasPermission", new { PermissionNode = "Core.Special.ViewAuditLog" }, bob));
            Assert.True((bool)(await server.Call("SetAMPRolePermission", new { RoleId = role, PermissionNode = "Core.Special.ViewAuditLog", Enabled = true }, admin))["Status"]);
            Assert.Contains("Core.Special.ViewAuditLog", (await server.Call("GetAMPRolePermissions", new { RoleId = role }, admin)).Select(p => (string)p));
            // bob logs in again after each permission change, and the checks that follow use that
            // new session.
            bob = await server.Login("bob", Password);
            Assert.IsType<JArray>(await server.Call("GetAuditLogEntries", session: bob));
            Assert.True((bool)(await server.Call("SetAMPRolePermission", new { RoleId = role, PermissionNode = "Core.Special.ViewAuditLog", Enabled = false }, admin))["Status"]);
            bob = await server.Login("bob", Password);
            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetAuditLogEntries", session: bob))["Title"]);

            // While bob is disabled his password login fails. The session from his last login is
            // still used below for the password change and the account update.
            Assert.True((bool)(await server.Call("UpdateUserInfo", new { Username = "bob", Disabled = true, PasswordExpires = false, CannotChangePassword = false, MustChangePassword = false, EmailAddress = "bob@example.org" }, admin))["Status"]);
            Assert.False((bool)(await LoginRaw(server, "bob", Password))["success"]);
            Assert.True((bool)(await server.Call("UpdateUserInfo", new { Username = "bob", Disabled = false, PasswordExpires = false, CannotChangePassword = false, MustChangePassword = false, EmailAddress = "bob@example.org" }, admin))["Status"]);
            Assert.True((bool)(await server.Call("ChangeUserPassword", new { Username = "bob", OldPassword = Password, NewPassword = Password + "x", TwoFactorPIN = "" }, bob))["Status"]);
            Assert.True((bool)(await server.Call("UpdateAccountInfo", new { EmailAddress = "robert@example.org", TwoFactorPIN = "" }, bob))["Status"]);
            Assert.Equal("robert@example.org", (string)(await server.Call("GetAMPUserInfo", new { Username = "bob" }, admin))["EmailAddress"]);

            // First throws if bob has no active session. Ending that session by its id makes his
            // token unauthorized for later calls.
            var sessions = await server.Call("GetActiveAMPSessions", session: admin);
            string bobSession = (string)sessions.First(s => (string)s["Username"] == "bob")["SessionID"];
            await server.Call("EndUserSession", new { Id = bobSession }, admin);
            Assert.Equal("Unauthorized Access", (string)(await server.Call("GetUserInfo", session: bob))["Title"]);
            // Deleting an unknown user gives Status false. An enabled user is refused with a
            // Reason and can be deleted only after being disabled.
            Assert.False((bool)(await server.Call("DeleteUser", new { Username = "nobody" }, admin))["Status"]);
            Assert.True((bool)(await server.Call("CreateUser", new { Username = "temp" }, admin))["Status"]);
            Assert.Equal("Users must be disabled before they can be deleted.", (string)(await server.Call("DeleteUser", new { Username = "temp" }, admin))["Reason"]);
            await server.Call("UpdateUserInfo", new { Username = "temp", Disabled = true, PasswordExpires = false, CannotChangePassword = false, MustChangePassword = false }, admin);
            Assert.True((bool)(await server.Call("DeleteUser", new { Username = "temp" }, admin))["Status"]);

            // Passwords so far: the constant, then constant+"x" set by bob himself, now
            // constant+"y" set by the admin. After the restart, "x" must fail and "y" must work.
            Assert.True((bool)(await server.Call("ResetUserPassword", new { Username = "bob", NewPassword = Password + "y" }, admin))["Status"]);
            // The remember-me tokens and a remote login token are captured before the server is
            // disposed, so they can be replayed against the restarted one.
            bobToken = (string)(await LoginRaw(server, "bob", Password + "y", rememberMe: true))["rememberMeToken"];
            adminToken = (string)(await LoginRaw(server, "admin", Server.AdminPassword, rememberMe: true))["rememberMeToken"];
            remoteToken = (string)await server.Call("GetRemoteLoginToken", new { Description = "test" }, admin);
        }

        await using (var again = new Server(folder))
        {
            await again.StartAsync();
            Assert.False((bool)(await LoginRaw(again, "bob", Password + "x"))["success"]);
            Assert.NotNull(await again.Login("bob", Password + "y"));
            Assert.True((bool)(await LoginRaw(again, "bob", "", bobToken))["success"]);
            Assert.True((bool)(await LoginRaw(again, "admin", "", adminToken))["success"]);
            // The remote token was issued from admin's session, so it logs in as admin with an
            // empty password.
            Assert.True((bool)(await LoginRaw(again, "admin", "", remoteToken))["success"]);
            string admin = await again.Login();
            // The role is found under the name it was given before the restart, which shows the
            // rename was stored. Deleting it then checks DeleteRole.
            string role = (await again.Call("GetRoleIds", session: admin)).Cast<JProperty>().Single(p => (string)p.Value == "Auditors").Name;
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

        // EnableTwoFactor returns a Base32 ManualKey. OtpNet's Totp computes the current code from
        // it, by default six digits per 30-second step.
        var setup = await server.Call("EnableTwoFactor", new { Username = "carol", Password }, carol);
        var totp = new Totp(Base32Encoding.ToBytes((string)setup["Result"]["ManualKey"]));
        // This picks a code that is surely wrong: 000000, or 111111 when the current code happens
        // to be 000000. Both confirm calls are made without a session.
        Assert.False((bool)(await server.Call("ConfirmTwoFactorSetup", new { Username = "carol", TwoFactorCode = "000000" == totp.ComputeTotp() ? "111111" : "000000" }))["Status"]);
        Assert.True((bool)(await server.Call("ConfirmTwoFactorSetup", new { Username = "carol", TwoFactorCode = totp.ComputeTotp() }))["Status"]);
        // With two-factor on, a password-only login does not succeed, and the test expects result
        // 5. Passing the current code in the token field then succeeds.
        Assert.Equal(5, (int)(await LoginRaw(server, "carol", Password))["result"]);
        var withCode = await LoginRaw(server, "carol", Password, totp.ComputeTotp());
        Assert.True((bool)withCode["success"]);
        // Disabling two-factor uses the session from the coded login and needs a fresh code. After
        // that, the password alone is enough again.
        Assert.True((bool)(await server.Call("DisableTwoFactor", new { Password, TwoFactorCode = totp.ComputeTotp() }, (string)withCode["sessionID"]))["Status"]);
        Assert.True((bool)(await LoginRaw(server, "carol", Password))["success"]);

        // The remember-me token stands in for the password, and an unknown token is refused.
        string remember = (string)(await LoginRaw(server, "carol", Password, rememberMe: true))["rememberMeToken"];
        Assert.True((bool)(await LoginRaw(server, "carol", "", remember))["success"]);
        Assert.False((bool)(await LoginRaw(server, "carol", "", "not-a-token"))["success"]);

        string remote = (string)await server.Call("GetRemoteLoginToken", new { Description = "test" }, admin);
        Assert.True((bool)(await LoginRaw(server, "admin", "", remote))["success"]);
        // carol's earlier session still works for changing her password. The public-key login
        // below sends an empty password, so the change does not affect it.
        Assert.True((bool)(await server.Call("ChangeUserPassword", new { Username = "carol", OldPassword = Password, NewPassword = Password + "z", TwoFactorPIN = "" }, carol))["Status"]);

        // The key is registered as an SSH-format RSA blob in Base64. The login token is
        // "signature:data:algorithm", with the PKCS#1 v1.5 signature over SHA-256 of the data,
        // matching the rsa-sha2-256 name.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        string publicKey = Convert.ToBase64String(SshRsaBlob(rsa));
        Assert.True((bool)(await server.Call("UpdatePublicKey", new { PubKey = publicKey }, carol))["Status"]);
        // A fresh Guid in the message makes each run sign different bytes.
        byte[] data = System.Text.Encoding.UTF8.GetBytes("login " + Guid.NewGuid());
        string signature = Convert.ToBase64String(rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        Assert.True((bool)(await LoginRaw(server, "carol", "", $"{signature}:{Convert.ToBase64String(data)}:rsa-sha2-256"))["success"]);
    }

    /// <summary>
    /// Base64url without padding: the bytes FB FF give "+/8=" in Base64 and "-_8" here, and the
    /// single byte 3F gives "Pw==" and then "Pw".
    /// </summary>
    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task WebauthnCredentialsRegisterLogInAndAreRevokedOneByOne()
    {
        await using var server = new Server();
        await server.StartAsync();
        string admin = await server.Login();
        // WebAuthn authenticator data begins with the SHA-256 hash of the relying party id, here
        // the address the server is reached on.
        byte[] rpIdHash = System.Security.Cryptography.SHA256.HashData("127.0.0.1"u8.ToArray());
        // Builds clientDataJSON with the ceremony type, the challenge string's UTF-8 bytes in
        // base64url, and the origin.
        byte[] ClientData(string type, string challenge) =>
            System.Text.Encoding.UTF8.GetBytes($"{{\"type\":\"{type}\",\"challenge\":\"{B64Url(System.Text.Encoding.UTF8.GetBytes(challenge))}\",\"origin\":\"http://127.0.0.1\"}}");
        async Task<JToken> Register(System.Security.Cryptography.ECDsa key, byte[] credentialId, bool rightChallenge = true)
        {
            var point = key.ExportParameters(false).Q;
            var cose = PeterO.Cbor.CBORObject.NewMap().Add(1, 2).Add(3, -7).Add(-1, 1).Add(-2, point.X).Add(-3, point.Y);
            // Layout: 32-byte rpIdHash, then flags 0x41 (user present plus attested credential
            // data), a 4-byte sign count of 0, a 16-byte zero AAGUID, then a 2-byte big-endian id
            // length. Its high byte is fixed at 0, so ids must be under 256 bytes, and a Guid
            // gives 16. The credential id and the COSE key follow: kty 2 (EC2), alg -7 (ES256),
            // crv 1 (P-256), then x and y.
            byte[] authData = [.. rpIdHash, 0x41, 0, 0, 0, 0, .. new byte[16], 0, (byte)credentialId.Length, .. credentialId, .. cose.EncodeToBytes()];
            string challenge = (string)(await server.Call("GetWebauthnChallenge", session: admin))["Result"];
            // The "none" format with an empty statement carries no attestation signature.
            var attestation = PeterO.Cbor.CBORObject.NewMap().Add("fmt", "none").Add("attStmt", PeterO.Cbor.CBORObject.NewMap()).Add("authData", authData);
            return await server.Call("WebauthnRegister", new { attestationObject = B64Url(attestation.EncodeToBytes()),
                clientDataJSON = Convert.ToBase64String(ClientData("webauthn.create", rightChallenge ? challenge : "nope")), description = "Key" }, admin);
        }
        async Task<bool> LogIn(System.Security.Cryptography.ECDsa key)
        {
            var login = await server.Call("GetWebauthnCredentialIDs", new { username = "admin" });
            // Assertion data is rpIdHash, flags 0x01 (user present) and a big-endian sign count of
            // 1. The challenge comes from GetWebauthnCredentialIDs, which is called without a
            // session.
            byte[] assertionData = [.. rpIdHash, 0x01, 0, 0, 0, 1];
            byte[] clientData = ClientData("webauthn.get", (string)login["Challenge"]);
            // As in WebAuthn assertions, the signed bytes are the authenticator data followed by
            // the SHA-256 of clientDataJSON, and the ECDSA signature is DER-encoded.
            byte[] signature = key.SignData([.. assertionData, .. System.Security.Cryptography.SHA256.HashData(clientData)],
                System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
            // The assertion's three base64url fields go into a JSON object, which is itself
            // base64url-encoded into the login token.
            string token = B64Url(System.Text.Encoding.UTF8.GetBytes(new JObject { ["signature"] = B64Url(signature), ["authenticatorData"] = B64Url(assertionData), ["clientDataJSON"] = B64Url(clientData) }.ToString()));
            return (bool)(await LoginRaw(server, "admin", "", token))["success"];
        }

        using var first = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        using var second = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        byte[] firstId = Guid.NewGuid().ToByteArray();
        // The first key is refused with a wrong challenge and then registered with the same id.
        // The Single at the end shows that exactly two credentials were stored.
        Assert.Equal("Challenge does not match", (string)(await Register(first, firstId, false))["Reason"]);
        Assert.True((bool)(await Register(first, firstId))["Status"]);
        Assert.True((bool)(await Register(second, Guid.NewGuid().ToByteArray()))["Status"]);
        // The test revokes ids[0] and expects the first key to stop working, so it relies on the
        // summaries being listed in registration order.
        int[] ids = (await server.Call("GetWebauthnCredentialSummaries", session: admin)).Select(c => (int)c["ID"]).ToArray();
        Assert.Equal(2, ids.Distinct().Count());
        // The credential ids come back in standard Base64, not base64url, as this comparison
        // requires.
        Assert.Contains(Convert.ToBase64String(firstId), (await server.Call("GetWebauthnCredentialIDs", new { username = "admin" }))["Ids"].Select(i => (string)i));
        Assert.True(await LogIn(first));

        Assert.True((bool)(await server.Call("RevokeWebauthnCredential", new { ID = ids[0] }, admin))["Status"]);
        Assert.False(await LogIn(first));
        Assert.True(await LogIn(second));
        Assert.Equal(ids[1], (int)(await server.Call("GetWebauthnCredentialSummaries", session: admin)).Single()["ID"]);
    }

    [Fact]
    public async Task OidcLoginReachesTheProviderAndIsRefusedWithoutALicence()
    {
        // StandIn is started with the client id, secret and user name that the panel settings
        // below repeat.
        using var idp = new StandIn("oidc-server.py", "amp", "amp-secret", "olga");
        string endpoint = $"http://127.0.0.1:{idp.Port}";
        await using var server = new Server();
        // Settings are passed to StartAsync as "+key value" pairs. The redirect URI points back to
        // the panel's own /oidc path.
        await server.StartAsync("+Core.Login.OIDCAuthorizeEndpoint", endpoint + "/authorize", "+Core.Login.OIDCTokenEndpoint", endpoint + "/token",
            "+Core.Login.OIDCUserInfoEndpoint", endpoint + "/userinfo", "+Core.Login.OIDCLogoutEndpoint", endpoint + "/logout",
            "+Core.Login.OIDCClientID", "amp", "+Core.Login.OIDCClientSecret", "amp-secret", "+Core.Login.OIDCRedirectUri", $"http://127.0.0.1:{server.Port}/oidc");

        string url = (string)await server.Call("GetOIDCLoginURL");
        // Automatic redirects are off, so the provider's redirect to the redirect URI is caught
        // and the code and state are read from its Location query.
        var redirect = await new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }).GetAsync(url);
        var query = System.Web.HttpUtility.ParseQueryString(redirect.Headers.Location!.Query);
        // A forged state is refused first. The real state gets past that check only to be refused
        // for the missing licence.
        Assert.Equal("The login request is not valid or has expired.", (string)(await server.Call("OIDCLogin", new { code = query["code"], state = "forged" }))["resultReason"]);
        var login = await server.Call("OIDCLogin", new { code = query["code"], state = query["state"] });
        Assert.Equal("OIDC authentication is not available - no licence present that permits this feature.", (string)login["resultReason"]);

        string admin = await server.Login();
        Assert.StartsWith(endpoint + "/logout?client_id=amp", (string)await server.Call("GetOIDCLogoutUrl", session: admin));
        await server.Call("CreateUser", new { Username = "olga" }, admin);
        // Converting to OIDC, changing the sub and reverting all work without a licence, as Status
        // true shows.
        Assert.True((bool)(await server.Call("ConvertUserToOIDC", new { Username = "olga", OIDCSub = "sub-olga" }, admin))["Status"]);
        Assert.True((bool)(await server.Call("UpdateOIDCSub", new { Username = "olga", OIDCSub = "sub-2" }, admin))["Status"]);
        Assert.Equal("sub-2", (string)(await server.Call("GetAMPUserInfo", new { Username = "olga" }, admin))["OIDCSub"]);
        Assert.True((bool)(await server.Call("RevertUserFromOIDC", new { Username = "olga" }, admin))["Status"]);
        Assert.False((bool)(await server.Call("GetAMPUserInfo", new { Username = "olga" }, admin))["IsOIDCUser"]);
    }

    [Fact]
    public async Task LoginsFromAnAddressAreRefusedAfterTheConfiguredFailures()
    {
        await using var server = new Server();
        // With the limit set to 3: the loop runs twice and each wrong password gives result 1, the
        // third wrong password gives 2, and then even the right password gives 3.
        await server.StartAsync("+Core.Security.AuthFailureAttemptsInWindow", "3");
        for (int i = 0; i < 2; i++)
            Assert.Equal(1, (int)(await LoginRaw(server, "admin", "wrong"))["result"]);
        Assert.Equal(2, (int)(await LoginRaw(server, "admin", "wrong"))["result"]);
        Assert.Equal(3, (int)(await LoginRaw(server, "admin", Server.AdminPassword))["result"]);
    }

    /// <summary>
    /// SSH wire format: each part is preceded by a 4-byte big-endian length. ReverseEndianness
    /// turns the length into big-endian before BitConverter writes it in little-endian host order.
    /// "ssh-rsa" gives 00 00 00 07. A 2048-bit modulus of 256 bytes plus the leading zero, which
    /// keeps the integer positive when its top bit is set, gives 00 00 01 01.
    /// </summary>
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
