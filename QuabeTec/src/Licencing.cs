/*
 * Activates and checks a product licence that is tied to this machine through a SOAP licensing
 * service. Each machine hash comes from a network interface's Id and MAC address, or from a disk
 * or system UUID when no usable interface is found. PerformActivation sends the first hash to the
 * service, writes the returned blob to LicenceFile, and then rereads it through
 * CheckCurrentActivationData. That check tries every candidate hash until one verifies the RSA
 * signature and decrypts the payload into Info. Requery later sends the stored ActivationID and
 * the activated hash, and deletes the file when the service rejects them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace QuabeTec
{
    /// <summary>
    /// Info and ActivatedMachineHash are shared state. They are rewritten by every check and by a
    /// rejected requery, so callers should read them only after one of those calls returns.
    /// </summary>
    public class Licencing
    {
        private const string serverURI = "https://auth.caldanix.example/Service.svc";
        /// <summary>
        /// Set only by CheckCurrentActivationData. It is null when the licence file is missing or
        /// the check failed. It is an empty string when the file exists but no hash produced a
        /// valid, unexpired licence.
        /// </summary>
        public string ActivatedMachineHash { get; private set; }
        private void Log(string message) => logOutput?.Invoke(message);

        /// <summary>
        /// A relative name, so it resolves against the process's current working directory.
        /// </summary>
        public string LicenceFile { get; set; } = "licence.dat";

        /// <summary>
        /// Matched case-insensitively as substrings of each adapter's Description.
        /// </summary>
        private readonly string[] excludeAdapterKeywords = new[] { "tunnel", "bluetooth", "loopback", "docker" };

        /// <summary>
        /// Public key blob, imported by RSA in TryGetLicenceData to verify the licence file's
        /// signature.
        /// </summary>
        readonly byte[] CSP;
        readonly Action<string> logOutput;
        readonly LicencingClient.ServiceClient LSClient;

        /// <summary>
        /// Info starts as an empty LicenceData, so Requery can read Info.ActivationID even before
        /// any check has run.
        /// </summary>
        public Licencing(byte[] PubKey, IPAddress outgoingIPBinding = null, Action<string> LogOutput = null)
        {
            Info = new LicenceData();

            CSP = PubKey;
            logOutput = LogOutput;

            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport mode means the endpoint must be HTTPS, and no client credentials are sent.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.SendTimeout = new TimeSpan(0, 0, 30);
            binding.ReceiveTimeout = binding.SendTimeout;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            LSClient = new LicencingClient.ServiceClient(binding, new EndpointAddress(serverURI));
            // The wildcard addresses mean "any interface", so binding only happens when a specific
            // address was given.
            if (outgoingIPBinding != null && outgoingIPBinding != IPAddress.Any && outgoingIPBinding != IPAddress.IPv6Any)
            {
                try
                {
                    // BindIPEndPointDelegate is called for each connection attempt to pick the
                    // local endpoint. Port 0 lets the operating system choose the source port.
                    ServicePoint p = ServicePointManager.FindServicePoint(serverURI, null);
                    if (p != null)
                    {
                        p.BindIPEndPointDelegate = (ServicePoint sp, IPEndPoint remote, int retryCount) =>
                        {
                            // A local address can only bind to a remote of the same family. For
                            // example, an IPv4 binding facing an IPv6 remote falls back to the
                            // IPv6 wildcard.
                            if (outgoingIPBinding.AddressFamily == remote.AddressFamily)
                                return new IPEndPoint(outgoingIPBinding, 0);
                            else if (remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                return new IPEndPoint(IPAddress.IPv6Any, 0);
                            else
                                return new IPEndPoint(IPAddress.Any, 0);
                        };
                    }
                }
                catch { }
            }
        }

        private bool TryGetMacOSFallbackUUID(out string UUID)
        {
            try
            {
                // Any failure to start the process or read its output falls into the catch and
                // yields false.
                Process p = Process.Start(new ProcessStartInfo { FileName = "lshal", Arguments = "-u computer -l", RedirectStandardOutput = true, UseShellExecute = false });
                p.WaitForExit();
                // The non-greedy group captures the text between the single quotes after the
                // smbios.system.uuid key.
                Match m = Regex.Match(p.StandardOutput.ReadToEnd(), @"smbios\.system\.uuid = '(.+?)'");
                if (m.Success)
                {
                    UUID = m.Groups[1].Value;
                    return true;
                }
                UUID = "";
                return false;
            }
            catch
            {
                UUID = "";
                return false;
            }
        }

        private bool TryGetLinuxFallbackUUID(out string UUID)
        {
            try
            {
                Process p = Process.Start(new ProcessStartInfo { FileName = "/sbin/blkid", Arguments = "", RedirectStandardOutput = true, UseShellExecute = false });
                p.WaitForExit();
                // Multiline makes $ match at the end of each line, so the first line ending in a
                // quoted PARTUUID wins. Spaces are then removed, so "ab cd" becomes "abcd".
                Match m = Regex.Match(p.StandardOutput.ReadToEnd(), "PARTUUID=\\\"([\\w -]+)\\\"$", RegexOptions.Multiline);
                if (m.Success)
                {
                    UUID = m.Groups[1].Value.Replace(" ", "");
                    return true;
                }
                UUID = "";
                return false;
            }
            catch
            {
                UUID = "";
                return false;
            }
        }

        /// <summary>
        /// Tries the Linux source first, then the macOS one, then a fixed constant, so it always
        /// returns a non-empty string.
        /// </summary>
        private string GetFallbackUUID()
        {
            if (TryGetLinuxFallbackUUID(out string uuid))
                return uuid;
            else if (TryGetMacOSFallbackUUID(out uuid))
                return uuid;
            return "AMPFALLBACKUUID";
        }

        /// <summary>
        /// Returns the first interface that has the given address among its unicast addresses, or
        /// null when none does.
        /// </summary>
        private static NetworkInterface GetPhysicalInterface(IPAddress ipAddress) => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(i => i.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(ipAddress)));

        private IEnumerable<NetworkInterface> ViableInterfaces
        {
            get
            {
                // Sorting runs before the type filter. OperationalStatus ascending puts Up before
                // Down, and ties are broken by interface type descending and then by description.
                // The final Where keeps only Ethernet and Unknown adapters.
                IEnumerable<NetworkInterface> query = NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => !excludeAdapterKeywords.Any(k => n.Description.Contains(k, StringComparison.InvariantCultureIgnoreCase)))
                     .OrderBy(n => n.OperationalStatus)
                     .ThenByDescending(n => n.NetworkInterfaceType)
                     .ThenBy(n => n.Description)
                     .Where(iface => iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || iface.NetworkInterfaceType == NetworkInterfaceType.Unknown);

                // "Virtual" adapters are dropped only when at least one non-virtual adapter
                // remains, so a machine with only virtual adapters still gets hashes. An empty
                // query passes All, and nothing is removed.
                if (!query.All(p => p.Description.Contains("virtual", StringComparison.InvariantCultureIgnoreCase)))
                {
                    query = query.Where(n => !n.Description.Contains("virtual", StringComparison.InvariantCultureIgnoreCase));
                }

                // ToList fixes the order and the contents at the moment the property is read.
                return query.ToList();
            }
        }

        /// <summary>
        /// The sequence is lazy and ordered: the Linux primary interface (when /sbin/ip exists),
        /// then each viable interface, then the fallback UUID. Because the fallback always comes
        /// last, the sequence is never empty, and that interface may also reappear among the viable
        /// ones.
        /// </summary>
        private IEnumerable<string> GetAllMachineHashes()
        {
            if (File.Exists("/sbin/ip"))
            {
                NetworkInterface linuxPrimaryInterface = GetLinuxPrimaryNetworkInterface();

                if (linuxPrimaryInterface != null)
                {
                    Log($"Primary network interface node is {linuxPrimaryInterface} with physical address {linuxPrimaryInterface.GetPhysicalAddress()}");
                    yield return GetInterfaceHash(linuxPrimaryInterface);
                }
            }

            foreach (NetworkInterface iface in ViableInterfaces)
                yield return GetInterfaceHash(iface);

            yield return GetFallbackUUID();
        }

        /// <summary>
        /// The hash for new activations is the first candidate. Only later checks look at the
        /// others.
        /// </summary>
        private string GetMachineHash() => GetAllMachineHashes().FirstOrDefault();

        private static IPAddress GetLinuxPrimaryInterfaceIP()
        {
            // The output is not read to the end of the process before parsing. Only the address
            // after "via" is used.
            Process p = Process.Start(new ProcessStartInfo { FileName = "/sbin/ip", Arguments = "r g 1.0.0.0", RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            string output = p.StandardOutput.ReadToEnd();
            Regex rgx = new Regex(@"1.0.0.0 via (.+?) dev");
            Match ter = rgx.Match(output);
            // Returns null when no route line matches. GetPhysicalInterface then finds no
            // interface, and the Linux step is skipped.
            if (!ter.Success)
                return null;

            return IPAddress.Parse(ter.Groups[1].Value);
        }

        private static NetworkInterface GetLinuxPrimaryNetworkInterface() => GetPhysicalInterface(GetLinuxPrimaryInterfaceIP());

        private static string GetInterfaceHash(NetworkInterface Net)
        {
            byte[] mac = Net.GetPhysicalAddress().GetAddressBytes();

            // Id plus the MAC in hex without dashes, UTF-8 encoded, then Base64. For example, Id
            // "eth0" with MAC 00-11-22-33-44-55 gives "eth0001122334455", which encodes to
            // "ZXRoMDAwMTEyMjMzNDQ1NQ==".
            string hashstring = Net.Id + BitConverter.ToString(mac).Replace("-", "");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(hashstring));
        }

        /// <summary>
        /// Filled from the decrypted JSON in the licence file. A null Expires means no expiry.
        /// </summary>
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
            /// Passes null through, so a missing summary becomes a null LicenceInfo instead of an
            /// exception.
            /// </summary>
            internal static LicenceInfo FromResponse(LicencingClient.LicenceSummary Original)
            {
                if (Original == null) return null;
                return new LicenceInfo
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

        public async Task<LicenceInfo> GetLicenceInfo(string LicenceKey)
        {
            if (!Guid.TryParse(LicenceKey, out Guid LK))
                throw new ArgumentException("Not a valid licence key");

            // The synchronous service call is run on the thread pool so the caller is not blocked.
            return LicenceInfo.FromResponse(await Task.Run(() => LSClient.GetLicenceSummary(LK)));
        }

        public async Task<IEnumerable<LicenceInfo>> GetLicenceInfos(IEnumerable<string> LicenceKeys)
        {
            // Unparseable keys and the all-zero GUID both become Guid.Empty and are removed. For
            // example, ["abc", a valid key] leaves one key, which differs from the count of two
            // and throws.
            Guid[] keys = LicenceKeys.Select(l => Guid.TryParse(l, out Guid key) ? key : Guid.Empty).Where(g => !g.Equals(Guid.Empty)).ToArray();

            if (keys.Length != LicenceKeys.Count())
                throw new ArgumentException("One or more invalid licence keys");

            LicencingClient.LicenceSummary[] result = await LSClient.GetLicenceSummariesAsync(keys);

            return result.Select(l => LicenceInfo.FromResponse(l));
        }

        /// <summary>
        /// Replaced by every check. It becomes null after expiry, an unexpected failure, or a
        /// rejected requery.
        /// </summary>
        public LicenceData Info { get; private set; }
        public async Task<ActivationResult> PerformActivation(string LicenceKey, int Port)
        {
            try
            {
                if (!Guid.TryParse(LicenceKey, out Guid LK))
                    return ActivationResult.InvalidKey;

                string machineHash = GetMachineHash();
                Log($"Performing activation with machine hash {machineHash}");

                LicencingClient.ActivationResult result = await Task.Run(() => LSClient.PerformActivation(machineHash, LK, Port));

                // Cast by numeric value. The service enum and this enum share the values 0 to 4.
                ActivationResult r = (ActivationResult)result.State;

                if (result.ActivationSuccessful)
                {
                    // The file is overwritten before verification. If the reread does not come
                    // back Valid, the call reports VerificationFailed even though the service
                    // reported success.
                    File.WriteAllBytes(LicenceFile, result.Data);
                    LicenceState state = CheckCurrentActivationData(out _);
                    return state == LicenceState.Valid ? r : ActivationResult.VerificationFailed;
                }
                else
                    return r;
            }
            catch
            {
                throw;
            }
        }

        public async Task<bool> Requery(int Port)
        {
            try
            {
                // Needs Info.ActivationID from an earlier successful check. It prefers the hash
                // that actually decrypted the file over the current first candidate.
                bool result = await LSClient.UpdateActivationAsync(Info.ActivationID, ActivatedMachineHash ?? GetMachineHash(), Port);

                if (!result)
                {
                    Info = null;
                    // Resets attributes such as ReadOnly, which would otherwise make File.Delete
                    // fail.
                    File.SetAttributes(LicenceFile, FileAttributes.Normal);
                    File.Delete(LicenceFile);
                }
                return result;
            }
            catch { return true; } // TLS handshake issue / timeout, let the user continue
        }

        /// <summary>
        /// Values 0 to 4 mirror the service's states. InvalidKey is returned locally for a non-GUID
        /// key, and VerificationFailed when the written file does not check out.
        /// </summary>
        public enum ActivationResult
        {
            Success = 0,
            NoSuchKey = 1,
            ExpiredKey = 2,
            DisabledKey = 3,
            LimitReached = 4,
            ServerUnavailable = 100,
            InvalidKey = 110,
            VerificationFailed = 500,
            KeyIsGift = 1000
        }

        public enum LicenceState
        {
            Valid = 0,
            NoLicenceFile = 10,
            NoMatchingMachineId = 20,
            UnknownFailure = 30,
            Expired = 40
        }

        /// <summary>
        /// Tries each candidate hash in order, and the first one that verifies and decrypts decides
        /// the result. An expired licence stops the search at once. Exceptions for a single hash
        /// are swallowed, so the state stays NoMatchingMachineId when nothing matches.
        /// </summary>
        private LicenceState CheckCurrentActivationData(out string MachineHash)
        {
            Info = new LicenceData();
            MachineHash = "";

            if (!File.Exists(LicenceFile))
            {
                ActivatedMachineHash = null;
                return LicenceState.NoLicenceFile;
            }

            try
            {
                LicenceState state = LicenceState.NoMatchingMachineId;
                // ToList runs every hash source, including the external processes, before the loop
                // starts.
                foreach (string machineHash in GetAllMachineHashes().ToList())
                {
                    try
                    {
                        if (TryGetLicenceData(machineHash))
                        {
                            if (Info.Expires.HasValue)
                            {
                                // Compared against UtcNow. A licence with no Expires value never
                                // expires.
                                if (Info.Expires < DateTime.UtcNow)
                                {
                                    state = LicenceState.Expired;
                                    Info = null;
                                    ActivatedMachineHash = null;
                                    break;
                                }
                            }
                            state = LicenceState.Valid;
                            MachineHash = machineHash;
                            break;
                        }
                    }
                    catch { }
                }

                // Ends as the matching hash, or as an empty string when nothing matched or the
                // licence expired.
                ActivatedMachineHash = MachineHash;

                return state;
            }
            catch
            {
                Info = null;
                ActivatedMachineHash = null;
                return LicenceState.UnknownFailure;
            }
        }

        /// <summary>
        /// The file starts with three Int32 lengths, followed by that many bytes of ciphertext,
        /// then signature, then IV. It returns false when the signature fails or the hash is the
        /// wrong key.
        /// </summary>
        private bool TryGetLicenceData(string MachineHash)
        {
            try
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                using (TripleDESCryptoServiceProvider TDES = new TripleDESCryptoServiceProvider())
                using (MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider())
                {
                    RSA.ImportCspBlob(CSP);
                    // MD5 gives 16 bytes, a valid two-key TripleDES key. The hash is encoded as
                    // UTF-16, so it must match the encoding the issuer used.
                    TDES.Key = MD5.ComputeHash(Encoding.Unicode.GetBytes(MachineHash));
                    TDES.Padding = PaddingMode.PKCS7;

                    using (MemoryStream s = new MemoryStream(File.ReadAllBytes(LicenceFile)))
                    using (BinaryReader r = new BinaryReader(s))
                    {
                        int len = r.ReadInt32();
                        int sigLen = r.ReadInt32();
                        int ivLen = r.ReadInt32();

                        byte[] encData = r.ReadBytes(len);
                        byte[] encSig = r.ReadBytes(sigLen);
                        byte[] iv = r.ReadBytes(ivLen);

                        TDES.IV = iv;

                        using (SHA1CryptoServiceProvider SHA1 = new SHA1CryptoServiceProvider())
                        {
                            // The signature covers the ciphertext and does not depend on the
                            // machine hash. A tampered file is therefore rejected before any
                            // decryption is tried.
                            if (!RSA.VerifyData(encData, SHA1, encSig))
                                return false;
                        }

                        // A wrong key normally fails the PKCS7 padding check with a
                        // CryptographicException. If the padding passes by chance, the JSON parse
                        // throws instead, and the caller's per-hash catch absorbs it.
                        byte[] decData = TDES.CreateDecryptor().TransformFinalBlock(encData, 0, encData.Length);

                        String jsonData = Encoding.Unicode.GetString(decData);

                        Info = JsonConvert.DeserializeObject<LicenceData>(jsonData);

                        return true;
                    }
                }
            }
            catch (CryptographicException)
            {
                // Any other exception propagates to CheckCurrentActivationData.
                return false; // RSA/TDES thinks there isn't a matching set of components present
            }
            catch
            {
                throw;
            }
        }

        public LicenceState CheckActivationState(out string MachineHash)
        {
            return CheckCurrentActivationData(out MachineHash);
        }

        /// <summary>
        /// An empty ActivatedMachineHash is not null, so it is returned as it is and no new hash is
        /// computed.
        /// </summary>
        public string GetPreferredMachineHash() => ActivatedMachineHash ?? GetMachineHash();
    }
}
