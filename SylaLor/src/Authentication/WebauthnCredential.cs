/*
 * Stores one registered WebAuthn credential per row, linked to its user by AuthUserID, and defines
 * the shape of the client data JSON that a browser returns during a WebAuthn ceremony.
 */
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Security.Cryptography;

namespace SylaLor.Authentication
{
    public class WebauthnCredential
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        [ForeignKey(typeof(AuthUser))]
        public Guid AuthUserID { get; set; }

        public string CredentialId { get; set; }

        public string PublicKey { get; set; }

        public string RPIDHash { get; set; }

        /// <summary>
        /// Unsigned, matching the 32-bit signature counter carried in WebAuthn authenticator data.
        /// </summary>
        public uint SignCount { get; set; }
        public string Description { get; set; }

        public bool UserWasPresent { get; set; } = false;

        public DateTime CreatedUTC { get; set; }
        public DateTime LastUsedUTC { get; set; }

        /// <summary>
        /// Copies only the ID, description and timestamps, leaving out the public key, credential
        /// ID and counter.
        /// </summary>
        public WebauthnCredentialSummary ToSummary() 
        {
            return new WebauthnCredentialSummary()
            {
                ID = ID,
                Description = Description,
                CreatedUTC = CreatedUTC,
                LastUsedUTC = LastUsedUTC,
            };
        }
    }

    /// <summary>
    /// The JsonProperty names match the keys of the WebAuthn clientDataJSON object.
    /// </summary>
    class WebauthnClientData 
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }
        [JsonProperty("origin")]
        public string Origin { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("crossOrigin")]
        public bool CrossOrigin { get; set; }
    }
}
