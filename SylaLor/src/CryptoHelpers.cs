/*
 * Password helpers: a zxcvbn strength check, and SHA-256 crypt hashing with a verifier. The
 * verifier rehashes the candidate with the salt taken from the stored hash and compares the two
 * full strings in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace SylaLor;

public static class CryptoHelpers
{
    /// <summary>True when zxcvbn scores the password at least minimumScore (0 to 4).</summary>
    public static bool CheckPasswordStrength(string password, int minimumScore) =>
        !string.IsNullOrEmpty(password) && Zxcvbn.Zxcvbn.MatchPassword(password).Score >= minimumScore;

    private const string CryptAlphabet = "./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary>The SHA-256 crypt hash ("$5$salt$hash") of a password, with a new random salt unless one is given.</summary>
    public static string Sha256Crypt(string password, string salt = null)
    {
        // 16 characters drawn from the 64-character crypt alphabet, which has no '$', so the salt
        // never breaks the four-part split.
        salt ??= new string(RandomNumberGenerator.GetItems(CryptAlphabet.AsSpan(), 16));
        byte[] p = Encoding.UTF8.GetBytes(password), s = Encoding.UTF8.GetBytes(salt);
        static byte[] Repeat(byte[] block, int length) => Enumerable.Range(0, length).Select(i => block[i % block.Length]).ToArray();
        byte[] b = SHA256.HashData([.. p, .. s, .. p]);
        var a = new List<byte>([.. p, .. s, .. Repeat(b, p.Length)]);
        // Walks the bits of the password's length from the lowest up, adding b for a set bit and p
        // for a clear one. A 5-byte password (binary 101) adds b, then p, then b.
        for (int n = p.Length; n > 0; n >>= 1)
            a.AddRange((n & 1) != 0 ? b : p);
        byte[] c = SHA256.HashData(a.ToArray());
        byte[] pSeq = Repeat(SHA256.HashData(Repeat(p, p.Length * p.Length)), p.Length);
        byte[] sSeq = Repeat(SHA256.HashData(Repeat(s, s.Length * (16 + c[0]))), s.Length);
        for (int i = 0; i < 5000; i++)
        {
            var round = new List<byte>((i & 1) != 0 ? pSeq : c);
            if (i % 3 != 0) round.AddRange(sSeq);
            if (i % 7 != 0) round.AddRange(pSeq);
            round.AddRange((i & 1) != 0 ? c : pSeq);
            c = SHA256.HashData(round.ToArray());
        }
        var hash = new StringBuilder($"$5${salt}$");
        void Add(int b2, int b1, int b0, int n)
        {
            for (int w = (b2 << 16) | (b1 << 8) | b0; n-- > 0; w >>= 6) hash.Append(CryptAlphabet[w & 0x3f]);
        }
        // Each group packs three bytes, taken in a fixed interleaved order, into 24 bits and
        // writes four 6-bit characters from the low end. Bytes 30 and 31 give the last three
        // characters, 43 in all.
        for (int i = 0; i < 10; i++)
            Add(c[i * 21 % 30], c[(i * 21 + 10) % 30], c[(i * 21 + 20) % 30], 4);
        Add(0, c[31], c[30], 3);
        return hash.ToString();
    }

    public static bool VerifySha256Crypt(string password, string hash)
    {
        // A null hash gives no parts and fails the length check. "$5$salt$hash" splits into an
        // empty string, "5", the salt and the hash.
        string[] parts = hash?.Split('$') ?? [];
        return parts.Length == 4 && parts[1] == "5" && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Sha256Crypt(password, parts[2])), Encoding.UTF8.GetBytes(hash));
    }
}
