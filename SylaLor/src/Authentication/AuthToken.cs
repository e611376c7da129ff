/*
 * Represents one login token row in the AMPUserAuthTokens table, tied to a single user through
 * AuthUserID. It keeps the token as TokenHash together with TokenHashIndex, request details, an
 * optional expiry and an optional instance scope.
 */
using System;

using ModuleShared;
using Newtonsoft.Json;
using SQLite;
using BCrypt.Net;
using SQLiteNetExtensions.Attributes;

namespace SylaLor.Authentication
{
    [Serializable]
    [Table("AMPUserAuthTokens")]
    public class AuthToken : ILoginToken
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        [ForeignKey(typeof(AuthUser))]
        public Guid AuthUserID { get; set; }
        public string TokenHash { get; set; }
        public string TokenHashIndex { get; set; }
        public string IP { get; set; }
        public string RequestedByIP { get; set; }
        /// <summary>
        /// Defaults to null, so a new token carries no expiry date.
        /// </summary>
        public DateTime? Expires { get; set; } = null;
        public string UserAgent { get; set; }
        public string Description { get; set; }
        public bool DeleteImmediately { get; set; }
        public Guid? ForInstance { get; set; }
        public override string ToString()
        {
            return TokenHash;
        }
    }
}
