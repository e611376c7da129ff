// Stand-in for the Google.Authenticator library (not served by the package registry): the setup code
// and PIN check that SylaLor's InternalAuth and AuthUser call. The TOTP maths is Otp.NET's.
using System;
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class SetupCode
    {
        public string Account { get; init; }
        public string ManualEntryKey { get; init; }
        /// <summary>An otpauth:// URI that an authenticator app reads (from a QR code or as text).</summary>
        public string QrCodeSetupImageUrl { get; init; }
    }

    public class TwoFactorAuthenticator
    {
        private static byte[] KeyBytes(string secret, bool secretIsBase32) =>
            secretIsBase32 ? Base32Encoding.ToBytes(secret) : Encoding.UTF8.GetBytes(secret);

        public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey, bool secretIsBase32, int qrPixelsPerModule = 3)
        {
            string key = Base32Encoding.ToString(KeyBytes(accountSecretKey, secretIsBase32)).TrimEnd('=');
            string account = accountTitleNoSpaces.Replace(" ", "");
            return new SetupCode
            {
                Account = account,
                ManualEntryKey = key,
                QrCodeSetupImageUrl = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}?secret={key}&issuer={Uri.EscapeDataString(issuer)}"
            };
        }

        /// <summary>Accepts the code of the current 30-second step or of one step either side.</summary>
        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32 = true)
        {
            if (string.IsNullOrEmpty(accountSecretKey) || string.IsNullOrEmpty(twoFactorCodeFromClient))
                return false;
            var totp = new Totp(KeyBytes(accountSecretKey, secretIsBase32));
            return totp.VerifyTotp(twoFactorCodeFromClient.Trim(), out _, new VerificationWindow(1, 1));
        }
    }
}
