/*
 * Unit tests of core pieces, run in-process with no server: SHA-256 crypt hashing, settings files
 * with encrypted fields, schedule trigger matching, the SQLite, JSON and in-memory data providers,
 * and permission node evaluation. This class carries no [Collection("server")] attribute.
 */
using ModuleShared;
using SylaLor;
using SylaLor.Providers;

namespace Tests;

public class CoreRuleTests
{
    [Fact]
    public void Sha256CryptMatchesTheStandardAlgorithm()
    {
        // The reference value from the SHA-crypt specification's test vectors.
        Assert.Equal("$5$saltstring$5B8vYYiY.CVt1RlTTf8KbXBH3hsxY/GNooZaBBGWEc5", CryptoHelpers.Sha256Crypt("Hello world!", "saltstring"));
        // The one-argument overload is used here, so verification must work from the stored hash
        // and HashType alone.
        var user = new SylaLor.Authentication.AuthUser { HashType = SylaLor.Authentication.HashType.SHA256_CRYPT, PasswordHash = CryptoHelpers.Sha256Crypt("right") };
        Assert.True(user.VerifyPassword("right"));
        Assert.False(user.VerifyPassword("wrong"));
    }

    /// <summary>
    /// A minimal setting store whose one section holds the three kinds of value the file test
    /// writes and reads back: an int, an encrypted string and a list.
    /// </summary>
    public class TestStore : SettingStore
    {
        public Section Main = new();
        public class Section : SettingSectionStore
        {
            public int Count = 3;
            [StoreEncrypted] public string Secret = "";
            public List<string> Names = [];
        }
    }

    [Fact]
    public void SettingsFileKeepsValuesAndEncryptsMarkedFields()
    {
        string file = Path.GetTempFileName();
        // ValueCrypto is set through the type, so it applies to every later settings read and
        // write in the process.
        Settings.ValueCrypto = new AESSecureValueStore("passphrase", new byte[16], Utilities.DefaultLogger);
        var store = new TestStore();
        store.Main.Count = 42;
        store.Main.Secret = "hidden value";
        store.Main.Names = ["a", "b"];
        Settings.WriteToFile(file, store);
        // The field marked StoreEncrypted must not appear as plain text in the file.
        Assert.DoesNotContain("hidden value", File.ReadAllText(file));

        var read = new TestStore();
        Settings.ReadFromFile(file, read);
        Assert.Equal(42, read.Main.Count);
        Assert.Equal("hidden value", read.Main.Secret);
        Assert.Equal(["a", "b"], read.Main.Names);

        // A file written with headings is read back with HasHeaders: true; both the list and the
        // int must survive.
        Settings.WriteToFile(file, store, WriteHeadings: true);
        var headed = new TestStore();
        Settings.ReadFromFile(file, headed, HasHeaders: true);
        Assert.Equal(["a", "b"], headed.Main.Names);
        Assert.Equal(42, headed.Main.Count);

        var crypto = new AESSecureValueStore("passphrase", new byte[16], Utilities.DefaultLogger);
        // Encrypting the same value twice gives different output, so ciphertexts cannot be
        // compared to tell whether two values are equal.
        Assert.NotEqual(crypto.EncryptValue("same"), crypto.EncryptValue("same"));
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = System.Security.Cryptography.SHA256.HashData("passphrase"u8.ToArray());
        // Builds a value by hand as "enc:" plus base64 AES-CBC ciphertext keyed by the SHA-256 of
        // the passphrase; DecryptValue must accept this form.
        string older = "enc:" + Convert.ToBase64String(aes.EncryptCbc("saved before"u8.ToArray(), new byte[16]));
        Assert.Equal("saved before", crypto.DecryptValue(older));
    }

    [Fact]
    public void IntervalTriggerMatchesMinuteHourAndWeekday()
    {
        // The test date is a Monday and matches MatchDays = [0], while the Tuesday does not. Day 0
        // here therefore means Monday, unlike DayOfWeek, where Monday is 1.
        var trigger = new Scheduler.TimeIntervalTrigger("t", "test") { MatchMinutes = [30], MatchHours = [14], MatchDays = [0] };
        Assert.True(trigger.Test(new DateTime(2026, 12, 14, 14, 30, 0)));   // a Monday
        Assert.False(trigger.Test(new DateTime(2026, 12, 15, 14, 30, 0)));  // Tuesday
        Assert.False(trigger.Test(new DateTime(2026, 12, 14, 14, 31, 0)));
        // A trigger with no match lists set matches any time.
        Assert.True(new Scheduler.TimeIntervalTrigger("any", "every minute").Test(DateTime.Now));
    }

    [Fact]
    public void DataProviderStoresUsersWithTheirChildRows()
    {
        // GetTempFileName creates an empty file, which the provider opens as its database.
        var db = new SQLiteDataProvider(Path.GetTempFileName());
        var store = new SylaLor.Authentication.DatastoreAuthStore(db);
        var user = new SylaLor.Authentication.AuthUser { Name = "bob", IPWhitelist = ["10.0.0.1"] };
        user.Tokens = [new SylaLor.Authentication.AuthToken { Description = "remember me" }];
        // The IP whitelist and tokens are stored apart from the user record, and LoadUsers must
        // attach them again.
        store.SaveUsers(new() { [user.ID] = user });

        var loaded = store.LoadUsers()[user.ID];
        Assert.Equal("bob", loaded.Name);
        Assert.Equal(["10.0.0.1"], loaded.IPWhitelist);
        Assert.Equal("remember me", Assert.Single(loaded.Tokens).Description);

        var twice = new SylaLor.Authentication.AuthUser { Name = "carl" };
        // Passing the same user twice breaks the key and throws. The next assert shows bob is
        // still the only user, so the failed write changed nothing.
        Assert.ThrowsAny<SQLite.SQLiteException>(() => db.Set<SylaLor.Authentication.AuthUser>([twice, twice]));
        Assert.Equal("bob", Assert.Single(store.LoadUsers()).Value.Name);

        // Saving an empty dictionary removes every stored user.
        store.SaveUsers([]);
        Assert.Empty(store.LoadUsers());
    }

    public class Row
    {
        /// <summary>
        /// Update and the uniqueness of rows are keyed on this property.
        /// </summary>
        [SQLite.PrimaryKey] public int Key { get; set; }
        public string Name { get; set; }
    }

    [Theory]
    [InlineData(typeof(JSONDataProvider))]
    [InlineData(typeof(MemoryDataProvider))]
    public void JsonAndMemoryProvidersUpdateListAndDeleteRecords(Type provider)
    {
        // Each provider is built with its parameterless constructor, and the type is registered
        // before any record is added.
        var db = (IDataStoreProvider)Activator.CreateInstance(provider);
        db.RegisterRecordType<Row>();
        db.AddRange([new Row { Key = 1, Name = "a" }, new Row { Key = 2, Name = "b" }, new Row { Key = 3, Name = "b" }]);
        db.Update(new Row { Key = 1, Name = "c" });
        // After the update, key 1 holds "c", so only keys 2 and 3 match and the count is 2. The
        // single row left, named "c", shows Update replaced the row rather than adding one.
        Assert.Equal(2, db.DeleteRange<Row>(r => r.Name == "b"));
        Assert.Equal("c", Assert.Single(db.Table<Row>()).Name);
    }

    [Fact]
    public void PermissionNodesHonourWildcardsAndDenials()
    {
        Assert.True(RequiresPermissionsAttribute.CalculatePermissionState("Core.UserManagement.CreateNewUser", ["Core.UserManagement.*"]));
        // An explicit "-" denial overrides the broader "*" grant.
        Assert.False(RequiresPermissionsAttribute.CalculatePermissionState("Core.UserManagement.CreateNewUser", ["*", "-Core.UserManagement.CreateNewUser"]));
        // A node no entry covers gives null, which is distinct from the false returned for a
        // denial.
        Assert.Null(RequiresPermissionsAttribute.CalculatePermissionState("Core.RoleManagement.ViewRoles", ["Core.UserManagement.*"]));
        Assert.Equal("Core.UserManagement.CreateNewUser", RequiresPermissionsAttribute.EnumToNode(SylaLor.WebServer.WebMethods.UserManagementPermissions.CreateNewUser));
    }
}
