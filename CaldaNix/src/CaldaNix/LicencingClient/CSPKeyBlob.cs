/*
 * Translates RSA keys between .NET RSAParameters, which hold big-endian byte arrays, and the
 * Windows CryptoAPI key blob layout. That layout is a 20-byte little-endian header (type, version,
 * algorithm id, magic, bit length, public exponent) followed by little-endian key fields.
 * ToParameters parses and validates a blob, and FromParameters builds one. ToRsa, Import and
 * Export wrap these two around an RSA instance. ReverseCopy and WriteLittleEndian flip byte order
 * in each direction, and TrimLeadingZeros normalises big-endian inputs.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CaldaNix.LicencingClient
{
    /// <summary>
    /// Converts between <see cref="RSAParameters"/> and the CAPI
    /// <c>PUBLICKEYBLOB</c>/<c>PRIVATEKEYBLOB</c> binary blobs.
    /// </summary>
    internal static class CspKeyBlob
    {
        private const byte PublicKeyBlob = 0x06;
        private const byte PrivateKeyBlob = 0x07;
        private const byte CurrentBlobVersion = 0x02;

        private const uint CalgRsaKeyX = 0x0000A400;
        private const uint MagicRsa1 = 0x31415352; // "RSA1"
        private const uint MagicRsa2 = 0x32415352; // "RSA2"

        /// <summary>
        /// Checks only the type byte and validates nothing else in the blob; ToParameters does the
        /// full checks.
        /// </summary>
        public static bool IsPrivate(byte[] blob) => blob is { Length: > 0 } && blob[0] == PrivateKeyBlob;

        /// <summary>
        /// Loads a blob into a freshly created <see cref="RSA"/> instance.
        /// </summary>
        public static RSA ToRsa(byte[] blob)
        {
            // If the import throws, the new instance is disposed before the exception is rethrown,
            // so a failed call leaves the caller nothing to dispose.
            var rsa = RSA.Create();

            try
            {
                rsa.ImportParameters(ToParameters(blob));
                return rsa;
            }
            catch
            {
                rsa.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Imports a blob into an existing <see cref="RSA"/> instance.
        /// </summary>
        public static void Import(RSA rsa, byte[] blob) => rsa.ImportParameters(ToParameters(blob));

        /// <summary>
        /// Exports an <see cref="RSA"/> instance as a blob, containing private key
        /// components only when <paramref name="includePrivate"/> is true.
        /// </summary>
        public static byte[] Export(RSA rsa, bool includePrivate) => FromParameters(rsa.ExportParameters(includePrivate), includePrivate);

        public static RSAParameters ToParameters(byte[] blob)
        {
            // Twenty bytes is the fixed header: eight for the blob header and twelve for the RSA
            // key header holding magic, bit length and exponent.
            if (blob == null || blob.Length < 20)
            {
                throw new CryptographicException("CSP key blob is too short.");
            }

            var blobType = blob[0];

            if (blobType != PublicKeyBlob && blobType != PrivateKeyBlob)
            {
                throw new CryptographicException($"Unsupported CSP blob type 0x{blobType:X2}.");
            }

            if (blob[1] != CurrentBlobVersion)
            {
                throw new CryptographicException($"Unsupported CSP blob version {blob[1]}.");
            }

            // Bytes 2 and 3, between the version and the algorithm id, are not checked here.
            if (BitConverter.ToUInt32(blob, 4) != CalgRsaKeyX)
            {
                throw new CryptographicException("CSP blob is not an RSA key.");
            }

            var magic = BitConverter.ToUInt32(blob, 8);
            var isPrivate = blobType == PrivateKeyBlob;

            // A public blob must carry the RSA1 magic and a private one RSA2, so a blob whose type
            // byte and magic disagree is rejected.
            if (magic != (isPrivate ? MagicRsa2 : MagicRsa1))
            {
                throw new CryptographicException("CSP blob magic does not match its type.");
            }

            var bitLen = (int)BitConverter.ToUInt32(blob, 12);
            var exponent = BitConverter.ToUInt32(blob, 16);

            // Field sizes follow from the bit length. For 2048 bits, keyBytes is 256 and halfBytes
            // 128, so a public blob needs 20+256 = 276 bytes. A private blob adds five 128-byte
            // fields and a 256-byte D, 1172 bytes in all. Extra trailing bytes are accepted.
            var keyBytes = bitLen / 8;
            var halfBytes = bitLen / 16;
            var expectedLength = 20 + keyBytes + (isPrivate ? (halfBytes * 5) + keyBytes : 0);

            if (blob.Length < expectedLength)
            {
                throw new CryptographicException("CSP key blob is truncated.");
            }

            var offset = 20;

            // The exponent is stored as a 32-bit value; it is flipped to big-endian and trimmed,
            // so 65537 becomes the three bytes 01 00 01.
            var parameters = new RSAParameters
            {
                Exponent = TrimLeadingZeros(ReverseCopy(BitConverter.GetBytes(exponent), 0, 4)),
                Modulus = ReverseCopy(blob, offset, keyBytes)
            };

            offset += keyBytes;

            // Private fields follow the modulus in this fixed order. Each is copied to a
            // big-endian array of its full field width, so leading zero bytes are kept.
            if (isPrivate)
            {
                parameters.P = ReverseCopy(blob, offset, halfBytes);
                offset += halfBytes;
                parameters.Q = ReverseCopy(blob, offset, halfBytes);
                offset += halfBytes;
                parameters.DP = ReverseCopy(blob, offset, halfBytes);
                offset += halfBytes;
                parameters.DQ = ReverseCopy(blob, offset, halfBytes);
                offset += halfBytes;
                parameters.InverseQ = ReverseCopy(blob, offset, halfBytes);
                offset += halfBytes;
                parameters.D = ReverseCopy(blob, offset, keyBytes);
            }

            return parameters;
        }

        public static byte[] FromParameters(RSAParameters parameters, bool includePrivate)
        {
            if (parameters.Modulus == null || parameters.Exponent == null)
            {
                throw new CryptographicException("RSA parameters lack a public key.");
            }

            if (includePrivate && (parameters.D == null || parameters.P == null || parameters.Q == null || parameters.DP == null || parameters.DQ == null || parameters.InverseQ == null))
            {
                throw new CryptographicException("RSA parameters lack the private key components.");
            }

            // The key size comes from the trimmed modulus, so a modulus padded with leading zero
            // bytes still gives the true bit length, and the prime-sized fields are half of it.
            var modulus = TrimLeadingZeros(parameters.Modulus);
            var keyBytes = modulus.Length;
            var halfBytes = keyBytes / 2;
            var bitLen = keyBytes * 8;

            var exponent = TrimLeadingZeros(parameters.Exponent);

            if (exponent.Length > 4)
            {
                throw new CryptographicException("CSP blobs only support public exponents up to 32 bits.");
            }

            // Big-endian bytes are folded into one number; for example, 01 00 01 gives 0x10001.
            var exponentValue = 0u;

            foreach (var exponentByte in exponent)
            {
                exponentValue = (exponentValue << 8) | exponentByte;
            }

            // The new array is zero-filled, which leaves reserved bytes 2 and 3 and the unused
            // high-order bytes of short fields at zero.
            var blob = new byte[20 + keyBytes + (includePrivate ? (halfBytes * 5) + keyBytes : 0)];

            blob[0] = includePrivate ? PrivateKeyBlob : PublicKeyBlob;
            blob[1] = CurrentBlobVersion;
            Write(blob, 4, CalgRsaKeyX);
            Write(blob, 8, includePrivate ? MagicRsa2 : MagicRsa1);
            Write(blob, 12, (uint)bitLen);
            Write(blob, 16, exponentValue);

            var offset = 20;

            // Each call advances offset by the full field width, which keeps later fields at the
            // positions ToParameters reads them from.
            WriteLittleEndian(blob, ref offset, modulus, keyBytes);

            if (includePrivate)
            {
                WriteLittleEndian(blob, ref offset, parameters.P, halfBytes);
                WriteLittleEndian(blob, ref offset, parameters.Q, halfBytes);
                WriteLittleEndian(blob, ref offset, parameters.DP, halfBytes);
                WriteLittleEndian(blob, ref offset, parameters.DQ, halfBytes);
                WriteLittleEndian(blob, ref offset, parameters.InverseQ, halfBytes);
                WriteLittleEndian(blob, ref offset, parameters.D, keyBytes);
            }

            return blob;
        }

        /// <summary>
        /// Writes value little-endian, lowest byte first, whatever the host byte order.
        /// </summary>
        private static void Write(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Trimming first lets a zero-padded parameter fit its field. Bytes are written lowest
        /// first, so a value shorter than the field leaves its top bytes zero.
        /// </summary>
        private static void WriteLittleEndian(byte[] buffer, ref int offset, byte[] bigEndian, int fieldLength)
        {
            var trimmed = TrimLeadingZeros(bigEndian);

            if (trimmed.Length > fieldLength)
            {
                throw new CryptographicException("RSA parameter is larger than the CSP field it must fit in.");
            }

            for (var i = 0; i < trimmed.Length; i++)
            {
                buffer[offset + i] = trimmed[trimmed.Length - 1 - i];
            }

            offset += fieldLength;
        }

        /// <summary>
        /// Reverses length bytes starting at offset into a new array, turning a little-endian field
        /// into big-endian form.
        /// </summary>
        private static byte[] ReverseCopy(byte[] source, int offset, int length)
        {
            var result = new byte[length];

            for (var i = 0; i < length; i++)
            {
                result[i] = source[offset + length - 1 - i];
            }

            return result;
        }

        /// <summary>
        /// Always keeps at least one byte, so an all-zero array shrinks to a single zero. The input
        /// array itself is returned when nothing is removed, including when it is empty.
        /// </summary>
        private static byte[] TrimLeadingZeros(byte[] value)
        {
            var start = 0;

            while (start < value.Length - 1 && value[start] == 0)
            {
                start++;
            }

            if (start == 0)
            {
                return value;
            }

            var trimmed = new byte[value.Length - start];
            Array.Copy(value, start, trimmed, 0, trimmed.Length);
            return trimmed;
        }
    }
}
