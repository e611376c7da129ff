/*
 * Stores user and role dictionaries keyed by Guid as whole-file JSON, in two files named relative
 * to the process's working directory. A save serializes the entire dictionary and passes it to
 * Utilities.SaveFileWithBackup, and a load reads and parses the entire file. Each file has its own
 * static lock, so all instances in the process share it, and user and role operations never wait
 * on each other. Errors are caught and logged rather than thrown, and a failed load returns an
 * empty dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System;
using ModuleShared;
using Utilities = ModuleShared.Utilities;

namespace SylaLor.Authentication
{
    internal class JSONAuthStore : IInternalAuthStore
    {
        /// <summary>
        /// This class provides a simple file-based storage solution for user and role data in JSON format.
        /// </summary>
        private readonly ILogger log;
        public JSONAuthStore(ILogger log)
        {
            this.log = log;
        }

        private const string UsersDataFile = "UserData.json";
        public void SaveUsers(Dictionary<Guid, AuthUser> UserData)
        {
            lock (_userDataFileLock)
            {
                try
                {
                    string data = UserData.SerializeToJSON();
                    Utilities.SaveFileWithBackup(UsersDataFile, data).UnwrapTask();
                }
                catch (Exception e)
                {
                    log.Error($"Error writing users file: {e.Message}");
                }
            }
        }
        public Dictionary<Guid, AuthUser> LoadUsers()
        {
            lock (_userDataFileLock)
            {
                if (!File.Exists(UsersDataFile))
                    return new Dictionary<Guid, AuthUser>();
                // A null result from Deserialize is replaced by an empty dictionary, so callers
                // never get null. A read or parse exception is logged and also returns an empty
                // one, which looks to the caller like a first run with no file.
                try { return Serialization.Deserialize<Dictionary<Guid, AuthUser>>(File.ReadAllText(UsersDataFile)) ?? new Dictionary<Guid, AuthUser>(); }
                catch (Exception e) { log.Error($"Unable to load User data : {e}"); return new Dictionary<Guid, AuthUser>(); }
            }
        }

        private const string RolesDataFile = "RoleData.json";
        public void SaveRoles(Dictionary<Guid, AuthRole> RoleData)
        {
            lock (_roleDataFileLock)
            {
                try
                {
                    string data = RoleData.SerializeToJSON();
                    Utilities.SaveFileWithBackup(RolesDataFile, data).UnwrapTask();
                }
                catch (Exception e)
                {log.Error($"Error writing user data : {e}");}
            }
        }

        private static readonly object _userDataFileLock = new object();
        private static readonly object _roleDataFileLock = new object();

        public Dictionary<Guid, AuthRole> LoadRoles()
        {
            lock (_roleDataFileLock)
            {
                if (!File.Exists(RolesDataFile))
                    return new Dictionary<Guid, AuthRole>();
                // Same fallback as LoadUsers, except that the exception itself is not written to
                // the log.
                try { return Serialization.Deserialize<Dictionary<Guid, AuthRole>>(File.ReadAllText(RolesDataFile)) ?? new Dictionary<Guid, AuthRole>(); }
                catch { log.Error("Unable to load User data. This is normal upgrading from AMP 1.0.0.5 to newer versions."); return new Dictionary<Guid, AuthRole>(); }
            }
        }
    }
}
