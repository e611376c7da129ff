/*
 * Encrypts and decrypts strings with AES under a key hashed from a passphrase. Encrypted text is
 * "enc:" plus a Base64 per-value IV, a colon and the Base64 ciphertext; DecryptValue also reads an
 * older one-part form, which uses the IV given to the constructor.
 */
using ModuleShared;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SylaLor.Providers
{
	public class AESSecureValueStore : ISecureValueProvider
	{
		private readonly byte[] Key;
		private readonly byte[] EncIV;
		private readonly ILogger log;
		private readonly Aes Crypto;

		public AESSecureValueStore(string Key, byte[] IV, ILogger log)
		{
			// SHA-256 turns a passphrase of any length into 32 bytes, so AES runs with a 256-bit
			// key.
			this.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
			this.EncIV = IV;
			this.log = log;
			this.Crypto = Aes.Create();
			Crypto.Key = this.Key;
			Crypto.IV = this.EncIV;
		}

		public string EncryptValue(string Value)
		{
			if (string.IsNullOrWhiteSpace(Value))
			{
				return string.Empty;
			}
            try
            {
                // Each value gets its own random IV, written before the ciphertext, so equal
                // values encrypt differently.
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                using MemoryStream targetstream = new MemoryStream();
                using CryptoStream cryptostream = new CryptoStream(targetstream, Crypto.CreateEncryptor(Key, iv), CryptoStreamMode.Write);
				byte[] in1 = Encoding.UTF8.GetBytes(Value);
                cryptostream.Write(in1, 0, in1.Length);
                // Without FlushFinalBlock the last padded block stays inside the CryptoStream and
                // ToArray would miss it.
                cryptostream.FlushFinalBlock();
                // A 16-byte IV is 24 Base64 characters, and Base64 never contains ':', so
                // DecryptValue can split the two parts on that character.
                return "enc:" + Convert.ToBase64String(iv) + ":" + Convert.ToBase64String(targetstream.ToArray());
			}
            catch
            {
				return Value;
            }
		}

		public string DecryptValue(string Value, bool returnEmptyOnFailure = false)
		{
            try
            {
                // Input without the prefix counts as plaintext and comes back untouched, unless
                // returnEmptyOnFailure is set, in which case decryption is still tried.
                if (Value.StartsWith("enc:"))
                {
                    Value = Value.Substring(4, Value.Length - 4);
                }
                else if (!returnEmptyOnFailure)
                {
                    return Value;
                }

                // A value with its own IV holds it before a ':'; an older one used the store's IV.
                string[] parts = Value.Split(':');
                // "IVb64:CTb64" splits into two parts and a bare "CTb64" into one, so parts[^1] is
                // the ciphertext either way.
                byte[] iv = parts.Length == 2 ? Convert.FromBase64String(parts[0]) : EncIV;
                using MemoryStream sourcestream = new MemoryStream(Convert.FromBase64String(parts[^1]));
                using MemoryStream output = new MemoryStream();
				using CryptoStream cryptostream = new CryptoStream(sourcestream, Crypto.CreateDecryptor(Key, iv), CryptoStreamMode.Read);
				int b;
                while ((b = cryptostream.ReadByte()) != -1)
                {
                    output.WriteByte((byte)b);
				}
				return Encoding.UTF8.GetString(output.ToArray());
			}
			catch (Exception ex)
			{
				log.Debug("Failed to decrypt value");
				log.WriteExceptionDebug(ex);
				// Value has already lost its "enc:" prefix at this point, so a failed prefixed
				// input comes back without it.
				return returnEmptyOnFailure ? string.Empty : Value;
			}
		}
	}
}
