/*
 * Holds a user account row for the AMPUsers table with its login credentials: a password hash, a
 * two-factor secret, an IP whitelist and WebAuthn credentials, with tokens and credentials linked
 * back by user ID. SetPassword replaces the hash with a freshly salted bcrypt one and resets the
 * second factors. VerifyPassword checks a candidate against whichever scheme HashType records.
 * Roles, the default role and several flags are marked Ignore and JsonIgnore, so they live only in
 * memory.
 */
using Google.Authenticator;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ModuleShared;
using BCrypt.Net;
namespace SylaLor.Authentication
{
    [Serializable]
    [Table("AMPUsers")]
    public class AuthUser : IAuthUser
    {
        /// <summary>
        /// Starts every new user with empty token and whitelist lists and a fresh ID; a row loaded
        /// from the database replaces these through the setters.
        /// </summary>
        public AuthUser()
        {
            Tokens = new List<AuthToken>();
            IPWhitelist = new List<string>();
            ID = Guid.NewGuid();
        }
        [PrimaryKey]
        public Guid ID { get; set; }
        public string OIDCSub { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public string PasswordHash { get; set; }
        public DateTime PasswordExpiryDate { get; set; }
        public bool UsesTwoFactor { get; set; } = false;
        public string TwoFactorSecret { get; set; }

        [JsonIgnore, Ignore] public bool CanLoginWithToken => true;

        [OneToMany]
        public List<AuthToken> Tokens { get; set; }
        public DateTime LastLogin { get; set; }
        /// <summary>
        /// Serialized into IPWhitelistList by TextBlob; UseIPWhitelist is a separate switch.
        /// </summary>
        [TextBlob("IPWhitelistList")]
        public List<string> IPWhitelist { get; set; }
        public string IPWhitelistList { get; set; }
        public bool UseIPWhitelist { get; set; } = false;
        public bool Disabled { get; set; }
        public bool MustChangePassword { get; set; }
        public bool CannotChangePassword { get; set; }
        public bool LocalLoginOnly { get; set; }
        public bool PasswordExpires { get; set; }
        public bool IsSuperAdmin { get; set; } = false;
        public bool IsLDAPUser { get; set; } = false;
        public bool IsOIDCUser { get; set; } = false;
        /// <summary>
        /// Defaults to bcrypt, and SetPassword always sets it back to bcrypt, so a SHA256_CRYPT
        /// hash is replaced at the next password change.
        /// </summary>
        public HashType HashType { get; set; } = HashType.Bcrypt;
        public Guid? OwnedByInstance { get; set; }
        public Guid? CreatedByUser { get; set; }
        public string AvatarBase64 { get; set; }
        public string PublicKeyBase64 { get; set; }

        [Ignore, JsonIgnore] public bool Hidden { get; set; }
        [Ignore, JsonIgnore] public bool Internal { get; set; }
        [Ignore, JsonIgnore] public bool NoStore { get; set; }
        [Ignore, JsonIgnore] public IAuthRole DefaultRole { get; set; }
        [Ignore, JsonIgnore] public IEnumerable<IAuthRole> Roles { get; set; } = Array.Empty<IAuthRole>();
        public string WebauthnChallenge { get; set; } = null;
        [Ignore, JsonIgnore] public string WebauthnLoginChallenge { get; set; } = null;
        [OneToMany]
        public List<WebauthnCredential> WebauthnCredentials { get; set; } = [];
        
        /// <summary>
        /// Fails without touching any field when complexity is enforced and the strength check
        /// rejects the password. Otherwise it stores a bcrypt hash with a new salt and sets the
        /// expiry from UtcNow; for example, the default of 90 gives a date 90 days ahead. It also
        /// clears MustChangePassword, switches off two-factor and removes all WebAuthn credentials,
        /// so a reset leaves only the password. TwoFactorSecret itself is kept.
        /// </summary>
        public ActionResult SetPassword(string newPassword, bool enforceComplexity = true, int passwordLifetimeDays = 90) 
        {
            if (enforceComplexity && !CryptoHelpers.CheckPasswordStrength(newPassword, 4))
            {
                return ActionResult.FailureReason((RawString)"The supplied password does not meet the password complexity requirements, or is a common password.");
            }
            HashType = HashType.Bcrypt;
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword, BCrypt.Net.BCrypt.GenerateSalt());
            PasswordExpiryDate = DateTime.UtcNow.AddDays(passwordLifetimeDays);
            MustChangePassword = false;
            UsesTwoFactor = false;
            WebauthnCredentials.Clear();
            return ActionResult.Success;
        }

        /// <summary>
        /// Dispatches on HashType, so the stored hash must have been written under the scheme
        /// recorded there.
        /// </summary>
        public bool VerifyPassword(string password)
        {
            switch (HashType) 
            {
                case HashType.Bcrypt:
                    // An empty or whitespace hash is refused before Verify is called, so an
                    // account with no password set cannot log in. Hash types other than Bcrypt
                    // and SHA256_CRYPT always fail.
                    return !string.IsNullOrWhiteSpace(PasswordHash) && BCrypt.Net.BCrypt.Verify(password, PasswordHash, hashType:BCrypt.Net.HashType.SHA384);
                case HashType.SHA256_CRYPT:
                    return CryptoHelpers.VerifySha256Crypt(password, PasswordHash);
                default: 
                    return false;
            }
        }

        /// <summary>
        /// Checks a code against TwoFactorSecret with the Google.Authenticator validator. It does
        /// not look at UsesTwoFactor, so the caller decides whether two-factor applies.
        /// </summary>
        internal bool VerifyTwoFactorToken(string token) 
        {
            TwoFactorAuthenticator auth = new();
            return auth.ValidateTwoFactorPIN(TwoFactorSecret, token, false);
        }
        /// <summary>
        /// Gives the name alone when EmailAddress is null or blank, otherwise the form Name
        /// (EmailAddress).
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(EmailAddress))
            {
                return Name;
            }

            return $"{Name} ({EmailAddress})";
        }
    }
}
