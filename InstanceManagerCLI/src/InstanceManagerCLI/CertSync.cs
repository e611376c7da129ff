using Mono.Security.X509;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace InstanceManagerCLI
{
	/// <summary>
	/// A class that handles syncing a .NET X509Store with a system certificate store.
	/// </summary>
	public class CertSync
	{
		/// <summary>
		/// Checked in list order and the first existing file wins, so a custom path appended later
		/// is used only when none of these exist.
		/// </summary>
		private readonly List<string> knownCertStorePaths = new List<string> {
			//debian
			"/etc/ssl/certs/ca-certificates.crt",
			//redhat (works on CentOS at least)
			"/etc/pki/tls/certs/ca-bundle.crt",
			//arch linux
			"/var/lib/ca-certificates/ca-bundle.pem",
			};
		private readonly ILogger log;
		private readonly string certPath;
		public CertSync(ILogger log, string CustomCertPath = "")
		{
			this.log = log;

			if (!string.IsNullOrWhiteSpace(CustomCertPath))
			{
				knownCertStorePaths.Add(CustomCertPath);
			}
			// Stays null when no candidate exists; SyncSystemStoreCertificates checks for this and
			// returns false.
			certPath = knownCertStorePaths.FirstOrDefault(File.Exists);
		}

		private Mono.Security.X509.X509Certificate DecodeCertificate(string s)
		{
			// Expects the PEM body with header, footer and line breaks removed; invalid Base64
			// throws FormatException.
			return new Mono.Security.X509.X509Certificate(Convert.FromBase64String(s));
		}

		private string Thumbprint(string algorithm, Mono.Security.X509.X509Certificate certificate)
		{
			// Yields hyphen-separated hex pairs of the hash over the raw certificate bytes, used
			// only in log messages.
			using (var hash = HashAlgorithm.Create(algorithm))
				return BitConverter.ToString(hash.ComputeHash(certificate.RawData));
		}

		/// <summary>
		/// Collects only PEM CERTIFICATE blocks; other text between blocks is ignored and an
		/// unterminated final block is dropped.
		/// </summary>
		private X509CertificateCollection DecodeSystemCertStore(string inputFile)
		{

			var certificateCollection = new X509CertificateCollection();
			var certBuilder = new StringBuilder();
			var isCert = false;
			using (var reader = new StreamReader(inputFile))
			{
				while (!reader.EndOfStream)
				{

					var line = reader.ReadLine();
					if (line == null)
						break;

					if (isCert)
					{
						if (line.StartsWith("-----END CERTIFICATE-----"))
						{
							isCert = false;
							var cert = DecodeCertificate(certBuilder.ToString());
							//Ignore any expired certificates. The x509Store class won't accept adding those.
							if (cert.ValidUntil > DateTime.UtcNow) certificateCollection.Add(cert);
							//Now, clear out the cert builder.
							certBuilder = new StringBuilder();
						}
						else certBuilder.Append(line);
					}
					else
					{
						// Assigned on every line outside a block, so only a BEGIN marker line
						// starts collecting.
						isCert = line.StartsWith("-----BEGIN CERTIFICATE-----");
					}

				}
				return certificateCollection;
			}
		}
		/// <summary>
		/// Syncs the current user's .NET X509Store with the certificates from the system certificate store.
		/// </summary>
		/// <returns></returns>
		public bool SyncSystemStoreCertificates(bool ToSystemStore = false)
		{
			// Missing store file is reported as failure instead of throwing.
			if (certPath == null)
			{
				log.Error("Could not find system certificate store to sync with.");
				return false;
			}

			log.Debug($"Syncing certificate store using {certPath}");

			var roots = DecodeSystemCertStore(certPath);
			//Now we need to get the list of current roots and sync the two sets.
			var store = ToSystemStore ? X509StoreManager.NewLocalMachine.TrustedRoot : X509StoreManager.NewCurrentUser.TrustedRoot;

			// The sync goes one way: the target store is made to match the system bundle, both
			// adding and removing.
			SyncWithStore(roots, store);
			return true;
		}

		private void SyncWithStore(X509CertificateCollection roots, X509Store store)
		{
			var existing = store.Certificates;
			log.Debug($"Current certificate store contains {existing.Count} items, system store contains {roots.Count}");

			//we cannot store things by key because depending on the string some certs from microsoft have duplicate subject names with different keys.
			//some certificates have the same key parameters but are actually different certs (eg in the baltimore cyberthust set, there are two certs with same key but different names)

			int importCount = 0, removeCount = 0;

			// Copied to a list first so the store and collection can change while the loop runs.
			foreach (var cert in roots.OfType<Mono.Security.X509.X509Certificate>().ToList())
			{
				try
				{
					// Already present certificates are skipped, so repeated runs import nothing
					// new.
					if (existing.Contains(cert)) continue;
					store.Import(cert);
					importCount++;
				}
				catch (Exception ex) { log.Debug($"Failed to import certificate {cert.SubjectName} ({Thumbprint("SHA1", cert)}): {ex.Message}"); }
			}

			// Every store entry missing from the bundle is removed, including ones added by hand
			// or expired ones the parser dropped.
			foreach (var cert in existing.OfType<Mono.Security.X509.X509Certificate>().ToList())
			{
				try
				{
					if (roots.Contains(cert)) continue;
					store.Remove(cert);
					removeCount++;
				}
				catch (Exception ex) { log.Debug($"Failed to remove certificate {cert.SubjectName} ({Thumbprint("SHA1", cert)}): {ex.Message}"); }
			}
			// Counts are logged only when something changed.
			if (importCount > 0 || removeCount > 0)
			{
				log.Debug($"Imported {importCount} certificates.");
				log.Debug($"Removed {removeCount} certificates.");
			}
			log.Debug("Sync process completed.");

		}
	}
}
