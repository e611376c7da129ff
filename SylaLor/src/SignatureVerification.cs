/*
 * Checks that a signed executable carries a certificate whose thumbprint is in a given list. On
 * Windows the certificate comes from the file's signature. Elsewhere it is read from the PE
 * certificate table, taking the first entry whose thumbprint matches. Verify builds a chain with
 * online revocation checking and rejects chain failures other than missing revocation data. It
 * then records subject and issuer details in Info and Authority and accepts the file only when the
 * thumbprint matches. Any exception yields false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ModuleShared;
using PeNet;

namespace SylaLor;

internal partial class SignatureVerification
{
	private readonly string[] ValidThumbprints;

	public SignatureVerification(params string[] ExpectedThumbprint) => ValidThumbprints = ExpectedThumbprint;

	public SubjectInfo Info { get; private set; }

	public SubjectInfo Authority { get; private set; }

	public bool Verify(string Filename) => Verify_Certificate(Filename);

	private X509Certificate2 GetCertFromFile(string Filename)
	{
		if (OperatingSystem.IsWindows())
		{
			return new(X509Certificate.CreateFromSignedFile(Filename));
		}
		else
		{
			PeFile peFile = new(Filename);

			X509Certificate2Collection collection = [];
			collection.Import(peFile.WinCertificate?.BCertificate.ToArray());

			// Thumbprints are lowercased and stripped of spaces before an ordinal case-insensitive
			// match, so listed thumbprints may use either case but match only without spaces.
			return collection.Cast<X509Certificate2>().FirstOrDefault(cert => ValidThumbprints.Contains(cert.Thumbprint.ToLowerInvariant().Replace(" ", ""), StringComparer.OrdinalIgnoreCase));
		}
	}

	private bool Verify_Certificate(string Filename)
	{
		try
		{
			X509Certificate2 cert = GetCertFromFile(Filename);

			using X509Chain chain = new();

			chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
			chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
			chain.ChainPolicy.UrlRetrievalTimeout = new(0, 1, 0);//5s timeout is default - too low for tgp endpoint?
			// Expired or not-yet-valid certificates are accepted on every platform. Linux also
			// accepts a chain ending in an unknown root.
			chain.ChainPolicy.VerificationFlags = OperatingSystem.IsLinux() ? X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority : X509VerificationFlags.IgnoreNotTimeValid;

			// A chain that fails fails the verification, unless only its revocation status could
			// not be fetched (an offline check). The thumbprint match then decides the result.
			if (!chain.Build(cert))
			{
				Utilities.DefaultLogger.Warning($"Certificate chain is invalid!");
				foreach (var c in chain.ChainElements.OfType<X509ChainElement>().Where(e => Array.Exists(e.ChainElementStatus, s => s.Status != X509ChainStatusFlags.NoError)))
				{
					Utilities.DefaultLogger.Warning($"Bad status for {c.Certificate.Issuer} ({c.Certificate.Thumbprint}) : {c.ChainElementStatus[0].Status} - {c.ChainElementStatus[0].StatusInformation}");
				}
				// Only RevocationStatusUnknown and OfflineRevocation are tolerated. Any other
				// chain status returns false before Info and Authority are assigned.
				if (Array.Exists(chain.ChainStatus, s => s.Status is not (X509ChainStatusFlags.RevocationStatusUnknown or X509ChainStatusFlags.OfflineRevocation)))
					return false;
			}

			// These are set only once the chain check passes, so a rejected file leaves the values
			// from any earlier call in place.
			Info = SubjectInfo.FromString(cert.Subject);
			Authority = SubjectInfo.FromString(cert.IssuerName.Name);

			bool isValid = ValidThumbprints.Contains(cert.Thumbprint.ToLowerInvariant().Replace(" ", ""), StringComparer.OrdinalIgnoreCase);

			if (!isValid)
				Utilities.DefaultLogger.Warning($"Certificate contained unknown thumbprint: \"{cert.Thumbprint}\"");

			return isValid;
		}
		catch (Exception ex)
		{
			Utilities.DefaultLogger.WriteExceptionDebug(ex);
			return false;
		}
	}

	private bool HasValidThumbprint(X509Certificate2 cert) => ValidThumbprints.Contains(cert.Thumbprint.ToLowerInvariant().Replace(" ", ""), StringComparer.OrdinalIgnoreCase);

	internal partial struct SubjectInfo
	{
		public string CommonName { get; set; }
		public string Organisation { get; set; }
		public string Location { get; set; }
		public string State { get; set; }
		public string Country { get; set; }

		public static SubjectInfo FromString(string Value)
		{
			// Null or blank input gives a default value with every field null.
			if (string.IsNullOrWhiteSpace(Value))
				return default;

			// Spaces inside quoted values become non-breaking spaces, so O="Example, Inc." is not
			// split at its comma-space. The quotes are dropped below, but the non-breaking spaces
			// remain in the stored value.
			Value = SubjectInfoRegex().Replace(Value, m => m.Value.Replace(' ', '\u00A0'));
			// Each part is split at '=' and only the first two pieces are kept. A part without '='
			// or a repeated key throws, and inside Verify that exception becomes a false result.
			var parts = Value.Split(", ", StringSplitOptions.RemoveEmptyEntries)
					.Select(s => { var kvp = s.Split('='); return new KeyValuePair<string, string>(kvp[0], kvp[1].Replace("\"", "")); })
					.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

			return new SubjectInfo
			{
				CommonName = parts.ValueOrDefault("CN"),
				Organisation = parts.ValueOrDefault("O"),
				Location = parts.ValueOrDefault("L"),
				State = parts.ValueOrDefault("S"),
				Country = parts.ValueOrDefault("C")
			};
		}

		/// <summary>
		/// The lazy match covers each quoted run from one quote to the next, so several quoted
		/// values on one line are handled separately.
		/// </summary>
		[GeneratedRegex(@"\"".+?\""")]
		private static partial Regex SubjectInfoRegex();
	}
}
