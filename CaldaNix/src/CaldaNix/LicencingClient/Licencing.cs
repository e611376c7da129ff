/*
 * Works out a set of machine identifiers from the network interfaces, with a disk UUID or fixed
 * string as a last resort, and uses them to activate, refresh, requery and check a licence held by
 * a SOAP licensing service. The candidate hashes are built in priority order and the first one is
 * sent when activating. Each candidate is then tried against the saved licence file until one
 * decrypts and passes the RSA signature check. CheckCurrentActivationData sets the shared state
 * Info, ActivatedMachineHash and LicenceIsModern. Refresh and requery rely on that state, so the
 * licence should be checked first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CaldaNix.LicencingClient
{
	public class Licencing
	{
		/// <summary>
		/// Read once in the constructor, so changing it only affects Licencing instances created
		/// afterwards.
		/// </summary>
		public static string ServerUri { get; set; } = "https://auth.licensing.example/v2/service.svc";

		public string LicenceFile { get; set; } = "licence.dat";
		/// <summary>
		/// Set by CheckCurrentActivationData to the hash that unlocked the licence file; it is null
		/// when there is no file or the check failed, and an empty string when no hash matched.
		/// </summary>
		public string ActivatedMachineHash { get; private set; } = null;
		/// <summary>
		/// Public key blob, turned into an RSA key by CspKeyBlob.ToRsa each time a licence file is
		/// verified.
		/// </summary>
		private readonly byte[] CSP;
		private readonly ActivationService.ServiceClient LSClient;
		private static void EmptyMethod(string a) { return; }
		private readonly Action<string> Log = EmptyMethod;
		/// <summary>
		/// Adapters whose description contains any of these words, in any case, are never used as
		/// hash sources.
		/// </summary>
		private readonly string[] excludeAdapterKeywords = new string[] { "tunnel", "bluetooth", "loopback", "docker" };
		/// <summary>
		/// Built lazily by GetAllMachineHashes and then reused, so that every caller sees the same
		/// candidate order.
		/// </summary>
		private IEnumerable<string> CachedMachineHashes = null;

		/// <summary>
		/// Info starts as an empty LicenceData rather than null, so RefreshActivation will not
		/// return InvalidKey before any check has run.
		/// </summary>
		public Licencing(byte[] PubKey, IPAddress outgoingIPBinding = null, Action<string> LogOutput = null)
		{
			Info = new LicenceData();

			CSP = PubKey;
			Log = LogOutput ?? EmptyMethod;

			string addr = ServerUri;

			BasicHttpBinding Binding = new()
			{
				Security =
				{
					Mode = addr.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None
				},
				SendTimeout = new(0, 0, 30),
				ReceiveTimeout = new(0, 0, 30),
			};

			// No client credentials are sent; the service is called anonymously at the transport
			// level.
			Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

			LSClient = new(Binding, new EndpointAddress(addr));
		}

        /// <summary>
        /// Prepended to the machine hash for SHA-256 licences, both when it is sent to the server
        /// and when the decryption key is derived. SHA-1 licences use the bare hash.
        /// </summary>
        private const string ModernCryptoPrefix = "SHA256:";

		/// <summary>
		/// Gets the current system's UUID on Linux if available
		/// </summary>
		private static bool TryGetLinuxFallbackUUID(out string UUID)
		{
			try
			{
				// Any failure, such as blkid not being present, is caught and reported as false,
				// so the Windows path simply falls back to the constant below.
				Process p = Process.Start(new ProcessStartInfo()
				{
					FileName = "/sbin/blkid",
					Arguments = "",
					RedirectStandardOutput = true,
					UseShellExecute = false
				});

				p.WaitForExit();

				string Output = p.StandardOutput.ReadToEnd();
				// Takes the first UUID="..." value blkid prints, for example UUID="ab12-cd34"
				// becomes "ab12-cd34". Spaces inside the captured value are then removed.
				Match match = Regex.Match(Output, "UUID=\"([\\w -]+)\"", RegexOptions.Multiline);

				if (match.Success)
				{
					UUID = match.Groups[1].Value.Replace(" ", "");
					return true;
				}
				else
				{
					UUID = "";
					return false;
				}

			}
			catch
			{
				UUID = "";
				return false;
			}
		}

		private static string GetFallbackUUID()
		{
			if (TryGetLinuxFallbackUUID(out string UUID)) return UUID;
			// Fixed last-resort identifier, used when blkid gives no UUID.
			return "AMPFALLBACKUUID";
		}

		/// <summary>
		/// Returns the first interface that has the given unicast address, or null. This includes
		/// the case where ipAddress is null.
		/// </summary>
		private static NetworkInterface GetPhysicalInterface(IPAddress ipAddress) => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(i => i.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(ipAddress)));

		private List<NetworkInterface> GetViableInterfaces()
		{
			// Orders adapters by operational status value ascending, then by interface type
			// descending, then by description, and keeps only Ethernet or Unknown types.
			IEnumerable<NetworkInterface> SortedInterfaces = (from iface in NetworkInterface.GetAllNetworkInterfaces().Where(n => !excludeAdapterKeywords.Any(k => n.Description.Contains(k, StringComparison.InvariantCultureIgnoreCase))) orderby iface.OperationalStatus, iface.NetworkInterfaceType descending, iface.Description ascending where iface.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Unknown select iface);

			// Virtual adapters are dropped only if at least one non-virtual adapter remains; if
			// every candidate is virtual, they are all kept.
			if (!SortedInterfaces.All(p => p.Description.Contains("virtual", StringComparison.InvariantCultureIgnoreCase))) SortedInterfaces = SortedInterfaces.Where(n => !n.Description.Contains("virtual", StringComparison.InvariantCultureIgnoreCase));

			return SortedInterfaces.ToList();
		}

		private IEnumerable<string> CalculatemachineHashes()
		{
			// The presence of /sbin/ip is the test for the Linux path. On Linux two
			// primary-adapter hashes may be yielded: one built from the device node name and one
			// from the matching .NET interface Id.
			if (File.Exists("/sbin/ip"))
			{
				if (TryGetPrimaryLinuxAdapterHash(out string hash))
				{
					yield return hash;
				}

				var iface = GetLinuxPrimaryNetworkInterface();

				if (iface != null)
				{
					Log.Invoke($"Primary network interface node is {iface.Name} with physical address {iface.GetPhysicalAddress()}");

					yield return GetInterfaceHash(iface);
				}
			}
			else
			{
				if (TryGetPrimaryWindowsAdapterHash(out string hash))
				{
					yield return hash;
				}
			}

			// The primary-adapter hashes come first because GetMachineHash takes only the first
			// candidate. Distinct in GetAllMachineHashes removes repeats when the primary adapter
			// also appears here.
			foreach (NetworkInterface i in GetViableInterfaces())
				yield return GetInterfaceHash(i);

			// Always yielded last, so the sequence is never empty and GetMachineHash never returns
			// null.
			yield return GetFallbackUUID();
		}

		private IEnumerable<string> GetAllMachineHashes()
		{
			// Distinct keeps the first occurrence of each hash, so the priority order is
			// preserved.
			if (CachedMachineHashes == null) CachedMachineHashes = CalculatemachineHashes().Distinct();
			return CachedMachineHashes;
		}

		private string GetMachineHash() => GetAllMachineHashes().FirstOrDefault();

		private static IPAddress GetWindowsPriaryInterfaceIP()
		{
			// This address always parses, so the DNS branch is not reached. Connecting a UDP
			// socket sends nothing; it only makes the OS choose the local address of the route to
			// this destination.
			string internetAddress = "1.0.0.0";
			if (!IPAddress.TryParse(internetAddress, out var internetAddressParsed))
			{
				internetAddressParsed = Dns.GetHostEntry(internetAddress).AddressList[0];
			}

			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				socket.Connect(internetAddressParsed, 80);

				var endpoint = socket.LocalEndPoint as System.Net.IPEndPoint;

				return endpoint!.Address;
			}
		}

		private sealed class LinuxNetworkDevice
		{
			public string DeviceNode { get; set; }
			public System.Net.NetworkInformation.PhysicalAddress PhysicalAddress { get; set; }
			public IPAddress IPAddress { get; set; }

			public override string ToString()
			{
				return $"{DeviceNode} {PhysicalAddress} ({IPAddress})";
			}
		}

		private static IPAddress GetLinuxPrimaryInterfaceIP(out string DeviceNode)
		{
			Process p = Process.Start(new ProcessStartInfo() { FileName = "/sbin/ip", Arguments = "r g 1.0.0.0", RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });

			if (!p.WaitForExit(5000))
			{
				p.Kill();
			}

			string ip_Output = p.StandardOutput.ReadToEnd();

			Regex linuxMACAddressRegex = new("1.0.0.0 via (.+?) dev (.+?) src (.+?) uid");

			Match match = linuxMACAddressRegex.Match(ip_Output);

			if (!match.Success)
			{
				DeviceNode = null;
				return null;
			}

			DeviceNode = match.Groups[2].Value;

			return IPAddress.Parse(match.Groups[3].Value);
		}

		private static string GetIPLinuxDeviceNode(IPAddress IPAddress)
		{
			Process p = Process.Start(new ProcessStartInfo() { FileName = "/sbin/ip", Arguments = "-br addr", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });

			if (!p.WaitForExit(5000))
			{
				p.Kill();
			}

			string ip_Output = p.StandardOutput.ReadToEnd();

			string[] lines = ip_Output.Split(new string[] { Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries);

			foreach (string line in lines)
			{
				// Brief output has the form "name state addresses"; the third part, which keeps
				// its inner spaces, is searched for the IP text. The name is returned lowercased.
				string[] split = line.ToLower().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);

				if (split.Length != 3)
					continue;

				if (split[2].Contains(IPAddress.ToString(), StringComparison.CurrentCultureIgnoreCase))
				{
					return split[0];
				}
			}

			return null;
		}

		private static bool TryParsePhysicalAddress(string input, out System.Net.NetworkInformation.PhysicalAddress address)
		{
			try
			{
				// Colons and dashes are removed because PhysicalAddress.Parse here receives plain
				// hex such as "AABBCCDDEEFF". Any parse error becomes false.
				address = PhysicalAddress.Parse(Regex.Replace(input.ToUpperInvariant(), "[:-]", string.Empty));
				return true;
			}
			catch
			{
				address = null;
				return false;
			}
		}

		private PhysicalAddress GetLinuxDeviceNodeMAC(string DeviceNode)
		{
			Process p = Process.Start(new ProcessStartInfo() { FileName = "/sbin/ip", ArgumentList = { "-br", "link", "show", DeviceNode }, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });

			if (!p.WaitForExit(5000))
			{
				p.Kill();
			}

			string ip_Output = p.StandardOutput.ReadToEnd();

			// Finds the first six-octet MAC surrounded by whitespace in the "ip -br link show"
			// line. The separators are optional.
			Regex linuxMACAddressRegex = new("\\s((?:[0-9a-f]{2}[:-]?){5}[0-9a-f]{2})\\s", RegexOptions.IgnoreCase);

			Match match = linuxMACAddressRegex.Match(ip_Output);

			if (!match.Success)
			{
				return null;
			}

			string DeviceMac = match.Groups[1].Value;


			if (!TryParsePhysicalAddress(DeviceMac, out PhysicalAddress address))
			{
				Log.Invoke($"Unable to parse {DeviceMac} as a MAC address from {DeviceNode}");
				return null;
			}

			return address;
		}

		private LinuxNetworkDevice GetLinuxPrimaryInterfaceInfo()
		{
			IPAddress ip = GetLinuxPrimaryInterfaceIP(out string DeviceNode);

			if (ip == null)
			{
				Log.Invoke("No primary IP found.");
				return null;
			}

			PhysicalAddress mac = GetLinuxDeviceNodeMAC(DeviceNode);

			if (mac == null)
			{
				Log.Invoke("No MAC address found for " + DeviceNode);
				return null;
			}

			return new() { IPAddress = ip, DeviceNode = DeviceNode, PhysicalAddress = mac };
		}

		private bool TryGetPrimaryLinuxAdapterHash(out string value)
		{
			value = null;

			var info = GetLinuxPrimaryInterfaceInfo();

			if (info == null) return false;

			var macBytes = info.PhysicalAddress.GetAddressBytes();

			// For node "eth0" and MAC bytes 00-11-22-33-44-55 the text is "eth0001122334455",
			// which is then Base64-encoded from UTF-8. The result is an encoding, not a hash.
			string idToUse = info.DeviceNode + BitConverter.ToString(macBytes).Replace("-", "");

			string interfaceB64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(idToUse));

			value = interfaceB64;

			Log.Invoke($"Primary network interface node is {info.DeviceNode} with physical address {info.PhysicalAddress}");

			return true;
		}

		private bool TryGetPrimaryWindowsAdapterHash(out string value)
		{
			value = null;

			IPAddress ip = GetWindowsPriaryInterfaceIP();

			if (ip == null)
			{
				Log.Invoke("No primary IP found.");

				return false;
			}

			NetworkInterface iface = GetPhysicalInterface(ip);

			if (iface == null)
			{
				Log.Invoke($"No MAC address found for {ip}");

				return false;
			}

			var macBytes = iface.GetPhysicalAddress().GetAddressBytes();

			// Same scheme as the Linux path, but using the .NET interface Id in place of the
			// device node name.
			string idToUse = iface.Id + BitConverter.ToString(macBytes).Replace("-", "");

			string interfaceB64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(idToUse));

			value = interfaceB64;

			Log.Invoke($"Primary network interface ID is {iface.Id} with physical address {iface.GetPhysicalAddress()}");

			return true;
		}

		private static NetworkInterface GetLinuxPrimaryNetworkInterface()
		{
			// Gets the source IP of the default route and maps it to a .NET interface; the result
			// is null when the route cannot be parsed or no interface has that address.
			IPAddress ip = GetLinuxPrimaryInterfaceIP(out _);

			NetworkInterface iface = GetPhysicalInterface(ip);

			return iface;
		}

		private static string GetInterfaceHash(NetworkInterface Net)
		{
			byte[] macBytes = Net.GetPhysicalAddress().GetAddressBytes();
			// An interface with an empty physical address contributes only its Id to the text
			// before encoding.
			string idToUse = Net.Id + BitConverter.ToString(macBytes).Replace("-", "");

			string interfaceB64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(idToUse)).Trim();
			return interfaceB64;
		}

		public LicenceData Info { get; private set; }
		public bool LicenceIsModern { get; private set; }

		public async Task<LicenceInfo> GetLicenceInfo(string LicenceKey)
		{
			// Throws rather than returning a result, unlike PerformActivation, which reports a bad
			// key through InvalidKey.
			if (!Guid.TryParse(LicenceKey, out Guid LK)) throw new ArgumentException("Not a valid licence key");

			ActivationService.LicenceSummary result = await LSClient.GetLicenceSummaryAsync(LK).ConfigureAwait(false);

			return LicenceInfo.FromResponse(result);
		}

		public async Task<IEnumerable<LicenceInfo>> GetLicenceInfos(IEnumerable<String> LicenceKeys)
		{
			// Keys that fail to parse become Guid.Empty and are filtered out, so the length
			// comparison rejects the whole batch. A literal all-zero GUID is rejected the same
			// way.
			Guid[] Keys = LicenceKeys.Select(l => Guid.TryParse(l, out Guid k) ? k : Guid.Empty).Where(g => !g.Equals(Guid.Empty)).ToArray();

			if (Keys.Length != LicenceKeys.Count()) throw new ArgumentException("One or more invalid licence keys");

			// The synchronous service call runs on a pool thread so that the caller is not
			// blocked.
			ActivationService.LicenceSummary[] result = await Task.Run(() => LSClient.GetLicenceSummaries(Keys)).ConfigureAwait(false);

			return result.Select(l => LicenceInfo.FromResponse(l));
		}

		public async Task<ActivationResult> PerformActivation(string LicenceKey, int Port)
		{
			// Activation always uses the SHA-256 prefix, so a newly issued licence is a modern
			// one.
			if (!Guid.TryParse(LicenceKey.Trim(), out Guid LK))
			{
				Log.Invoke("Invalid licence key specified");
				return ActivationResult.InvalidKey;
			}

			string machineHash = GetMachineHash();

			Log.Invoke("Performing activation with machine hash " + machineHash);

			ActivationService.ActivationResult result = await LSClient.PerformActivationAsync(ModernCryptoPrefix + machineHash, LK, Port).ConfigureAwait(false);

			// The server state is cast directly, so the numeric values of the ActivationResult
			// enum must match the service's ActivationState values.
			ActivationResult actResult = (ActivationResult)result.State;

			if (result.ActivationSuccessful)
			{
				File.WriteAllBytes(LicenceFile, result.Data);
				// Rereads the file just written, which sets Info, ActivatedMachineHash and
				// LicenceIsModern. A hash mismatch is only logged; the result depends solely on
				// whether a valid licence was found.
				bool dataIsValid = CheckCurrentActivationData(out string hash) == LicenceState.Valid;

				if (hash != machineHash)
				{
					Log.Invoke("Activation was successful but machine hash didn't match. Got " + hash + " expected " + machineHash);
				}

				return dataIsValid ? actResult : ActivationResult.VerificationFailed;
			}

			return actResult;
		}

		public async Task<ActivationResult> RefreshActivation(int Port)
		{
			// Info becomes null only after CheckCurrentActivationData hits an unexpected failure.
			if (Info == null) return ActivationResult.InvalidKey;

			// Use the machine hash that activated this machine if we have one, otherwise default.

			string machineHash = ActivatedMachineHash ?? GetMachineHash();

			Log.Invoke("Performing refresh with machine hash " + machineHash);

			// Resends the hash in the same form the current licence was decrypted with, so that an
			// older SHA-1 licence is refreshed as it was issued.
			string sendHash = LicenceIsModern ? ModernCryptoPrefix + machineHash : machineHash;

			ActivationService.ActivationResult result = await LSClient.RefreshActivationAsync(sendHash, Info.ActivationID, Port).ConfigureAwait(false);

			ActivationResult actResult = (ActivationResult)result.State;

			if (result.ActivationSuccessful)
			{
				File.WriteAllBytes(LicenceFile, result.Data);
				bool dataIsValid = CheckCurrentActivationData(out string hash) == LicenceState.Valid;

				if (hash != machineHash)
				{
					Log.Invoke("Reactivation was successful but machine hash didn't match. Got " + hash + " expected " + machineHash);
				}

				return dataIsValid ? actResult : ActivationResult.VerificationFailed;
			}

			return actResult;
		}

		public async Task<bool> Requery(int Port)
		{
			try
			{
				// Builds the hash the same way as RefreshActivation, and reads Info.ActivationID
				// from the last check.
				string hash = ((LicenceIsModern) ? ModernCryptoPrefix : string.Empty) + (ActivatedMachineHash ?? GetMachineHash());
				bool res = await LSClient.UpdateActivationAsync(Info.ActivationID, hash, Port).ConfigureAwait(false);

				if (!res)
				{
					// Clears attributes such as read-only so the delete can succeed when the
					// server says the activation is no longer valid.
					File.SetAttributes(LicenceFile, FileAttributes.Normal);
					File.Delete(LicenceFile);
				}

				return res;
			}
			catch
			{
				// Any exception, including an unreachable server, counts as still activated and
				// leaves the licence file in place.
				return true;
			}
		}

		private LicenceState CheckCurrentActivationData(out string MachineHash)
		{
			// Resets Info on every call, so a failed check never leaves data from an earlier
			// licence behind.
			Info = new LicenceData();
			MachineHash = "";

			if (!File.Exists(LicenceFile))
			{
				ActivatedMachineHash = null;
				return LicenceState.NoLicenceFile;
			}
			else
			{
				try
				{
					LicenceState success = LicenceState.NoMatchingMachineId;

					// Each candidate is tried with SHA-256 first and then SHA-1. The first one
					// whose decryption and signature both succeed wins. Exceptions other than
					// cryptographic ones, such as a truncated file, are logged and the next
					// candidate is tried.
					List<string> hashesTried = GetAllMachineHashes().ToList();

					foreach (var hash in hashesTried)
					{
						try
						{
							var info = TryGetLicenceData(hash);

							// If we failed with the new crypto, try with SHA1 too.
							info ??= TryGetLicenceData(hash, false);

							if (info == null) continue;

							Info = info;
							MachineHash = hash;

							// Expiry is compared in UTC; a null Expires means the licence never
							// expires.
							success = Info.Expires.HasValue && Info.Expires < DateTime.UtcNow ? LicenceState.Expired : LicenceState.Valid;
							break;
						}
						catch (Exception ex)
						{
							Log.Invoke(ex.GetType().Name + ": " + ex.Message);
						}
					}

					// When no candidate matched, this stores the empty string from above, not
					// null.
					ActivatedMachineHash = MachineHash;

					if (success == LicenceState.NoMatchingMachineId)
					{
						Log.Invoke("Failed to find a matching machine ID, available IDs:");
						hashesTried.ForEach(Log);
					}

					return success;
				}
				catch
				{
					// Reached only if gathering the candidate hashes throws. All licence state is
					// cleared.
					Info = null;
					ActivatedMachineHash = null;
					return LicenceState.UnknownFailure;
				}
			}
		}

		private LicenceData TryGetLicenceData(string MachineHash, bool UseModernCrypto = true)
		{
			try
			{
				// A new RSA key and TripleDES instance are created for each attempt and disposed
				// when it finishes.
				using (RSA Decoder = CspKeyBlob.ToRsa(CSP))
				using (TripleDES Crypto = TripleDES.Create())
				{
					HashAlgorithmName hashAlgorithm = UseModernCrypto ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;

					// The 16-byte MD5 of the UTF-16 text (prefix plus hash) becomes the TripleDES
					// key, so only the hash that the server encrypted for can decrypt the file.
					Crypto.Key = MD5.HashData(Encoding.Unicode.GetBytes(((UseModernCrypto) ? ModernCryptoPrefix : string.Empty) + MachineHash));
					Crypto.Padding = PaddingMode.PKCS7;

					byte[] fileBytes = File.ReadAllBytes(LicenceFile);

					using (var memStream = new MemoryStream(fileBytes))
					using (var binReader = new BinaryReader(memStream))
					{
						// File layout: three Int32 lengths (ciphertext, signature, IV), followed
						// by those three byte blocks in the same order.
						int cryptLen = binReader.ReadInt32();
						int signLen = binReader.ReadInt32();
						int ivLength = binReader.ReadInt32();
						byte[] cryptText = binReader.ReadBytes(cryptLen);
						byte[] signature = binReader.ReadBytes(signLen);
						byte[] iv = binReader.ReadBytes(ivLength);
						Crypto.IV = iv;

						ICryptoTransform decryptAlgorithm = Crypto.CreateDecryptor();
						byte[] outputBytes = decryptAlgorithm.TransformFinalBlock(cryptText, 0, cryptText.Length);

						// Decryption runs first and throws on a wrong key through the padding
						// check. The signature covers the ciphertext, not the decrypted plaintext.
						if (!Decoder.VerifyData(cryptText, signature, hashAlgorithm, RSASignaturePadding.Pkcs1))
							return null;

						string JSON = Encoding.Unicode.GetString(outputBytes);
						LicenceData licData = JsonConvert.DeserializeObject<LicenceData>(JSON);
						// Set only when a licence fully validates, which records which crypto mode
						// the later server calls must match.
						LicenceIsModern = UseModernCrypto;
						return licData;
					}
				}
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Public entry point; it also refreshes Info, ActivatedMachineHash and LicenceIsModern as
		/// a side effect.
		/// </summary>
		public LicenceState CheckActivationState(out string MachineHash) => CheckCurrentActivationData(out MachineHash);

		/// <summary>
		/// Returns the hash that unlocked the current licence if there is one, otherwise the first
		/// candidate. An empty string left by a failed match is returned as is.
		/// </summary>
		public string GetPreferredMachineHash() => ActivatedMachineHash ?? GetMachineHash();

		[Serializable]
		public class LicenceData
		{
			public string Owner { get; set; }
			public DateTime? Expires { get; set; }
			public DateTime? RequeryBy { get; set; }
			public Guid Grade { get; set; }
			public string GradeName { get; set; }
			public Guid ActivationID { get; set; }
		}

		[Serializable]
		public class LicenceInfo
		{
			public Guid LicenceKey { get; set; }
			public Guid Grade { get; set; }
			public string GradeName { get; set; }
			public Guid Product { get; set; }
			public string ProductName { get; set; }
			public DateTime? Expires { get; set; }
			public int Usage { get; set; }

			/// <summary>
			/// A null summary maps to null, so callers of GetLicenceInfos may receive null entries.
			/// </summary>
			internal static LicenceInfo FromResponse(ActivationService.LicenceSummary Original)
			{
				if (Original == null) return null;

				return new LicenceInfo()
				{
					Expires = Original.Expires,
					Grade = Original.Grade,
					GradeName = Original.GradeName,
					LicenceKey = Original.LicenceKey,
					Product = Original.Product,
					ProductName = Original.ProductName,
					Usage = Original.Usage
				};
			}
		}

		/// <summary>
		/// Values below 100 mirror the server's ActivationState through a direct cast.
		/// ServerUnavailable, InvalidKey and VerificationFailed are produced on the client.
		/// </summary>
		public enum ActivationResult
		{
			Success = 0,
			NoSuchKey = 1,
			ExpiredKey = 2,
			DisabledKey = 3,
			LimitReached = 4,
			IsGiftKey = 5,
			NotValidForThisHost = 6,
			ServerUnavailable = 100,
			InvalidKey = 110,
			VerificationFailed = 500,
			KeyIsGift = 1000,
		}

		/// <summary>
		/// Values are spaced by ten; the result of CheckActivationState is one of these.
		/// </summary>
		public enum LicenceState
		{
			Valid = 0,
			NoLicenceFile = 10,
			NoMatchingMachineId = 20,
			UnknownFailure = 30,
			Expired = 40,
		}
	}
}
