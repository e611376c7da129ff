/*
 * Describes a role stored as a row in the AMPRoles SQLite table, holding its member user IDs and
 * permission strings. Both lists are persisted as text in companion string columns, while the
 * resolved member objects are kept only in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using ModuleShared;
using Newtonsoft.Json;
using SQLite;
using BCrypt.Net;
using SQLiteNetExtensions.Attributes;

namespace SylaLor.Authentication
{
    [Serializable]
    [Table("AMPRoles")]
    public class AuthRole : IAuthRole
    {
        [PrimaryKey]
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// TextBlob stores this list serialized into the MemberIDList column, which exists only to
        /// back it.
        /// </summary>
        [TextBlob("MemberIDList")]
        public List<Guid> MemberIDs { get; set; } = new();

        public string MemberIDList { get; set; }

        [TextBlob("PermissionsIDList")]
        public List<string> Permissions { get; set; } = new();

        public string PermissionsIDList { get; set; }

        /// <summary>
        /// Neither stored nor serialized, so a loaded role starts with an empty list.
        /// </summary>
        [Ignore, JsonIgnore]
        public IEnumerable<IAuthUser> Members { get; set; } = new List<AuthUser>();

        public bool Hidden { get; set; }
        public bool IsDefault { get; set; } = false;
        public string Color { get; set; }
        public bool IsInternal { get; set; }
        public Guid? OwnedByInstance { get; set; }
        public Guid? CreatedByUser { get; set; }
        public bool IsCommonRole { get; set; }
        public bool DisableEdits { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
