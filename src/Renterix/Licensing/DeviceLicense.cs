/*
 * Decides whether a signed lease lets this machine run a product, and renews the lease from a
 * license service when needed. HardwareReader reads processor, BIOS, system UUID and disk
 * identifiers through WMI into a HardwareSnapshot. DeviceContract normalizes those values and
 * matches them against a lease's raw device string and hashed anchors. SignedLicense checks an
 * RSA-signed envelope and parses it into a Lease. LicenseClient returns a recent cached lease, or
 * posts the snapshot with the cached envelope, checks the reply, and saves it atomically. A single
 * semaphore makes renewals run one at a time, so the cache and denial files are never written
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renterix.Licensing
{
    /// <summary>
    /// The interface text is used only to leave USB-attached drives out of device binding.
    /// </summary>
    public sealed class DiskIdentity { public string Serial { get; set; } = ""; public string Interface { get; set; } = ""; }
    public sealed class HardwareSnapshot
    {
        public string[] Cpu { get; set; } = Array.Empty<string>();
        public string[] Bios { get; set; } = Array.Empty<string>();
        public string[] Uuid { get; set; } = Array.Empty<string>();
        public DiskIdentity[] Disks { get; set; } = Array.Empty<DiskIdentity>();
    }

    public static class DeviceContract
    {
        /// <summary>
        /// Removes every whitespace character, trims trailing dots and upper-cases with the
        /// invariant culture, and treats null as empty, so " ab c1. " becomes "ABC1".
        /// </summary>
        public static string Normalize(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).TrimEnd('.').ToUpperInvariant();
        public static bool Meaningful(string s)
        {
            // Keeps only letters and digits, so "00-00-00" compacts to "000000" and fails the
            // all-zeros test.
            string compact = new string(Normalize(s).Where(char.IsLetterOrDigit).ToArray());
            if (compact.Length < 4 || compact.All(c => c == '0') || compact.All(c => c == 'F')) return false;
            // Any placeholder word found inside the value rejects it, so "TOBEFILLEDBYOEM" is
            // rejected because it contains "TOBEFILLED".
            return !new[] { "DEFAULT", "OEM", "NONE", "TOBEFILLED", "SYSTEMSERIALNUMBER", "UNKNOWN", "INVALID", "NOTSPECIFIED", "NOTAPPLICABLE", "SERIALNUMBER" }.Any(compact.Contains);
        }
        /// <summary>
        /// Every other check depends on this guard: no null arrays or entries, at most 8 CPU, BIOS
        /// and UUID values and 32 disks, and length limits. Control characters are rejected
        /// everywhere except in the disk interface.
        /// </summary>
        public static bool Valid(HardwareSnapshot s)
        {
            return s != null && s.Cpu != null && s.Bios != null && s.Uuid != null && s.Disks != null
                && s.Cpu.Length <= 8 && s.Bios.Length <= 8 && s.Uuid.Length <= 8 && s.Disks.Length <= 32
                && s.Cpu.Concat(s.Bios).Concat(s.Uuid).All(x => x != null && x.Length <= 256 && !x.Any(char.IsControl))
                && s.Disks.All(x => x != null && x.Serial != null && x.Interface != null && x.Serial.Length <= 256 && x.Interface.Length <= 64 && !x.Serial.Any(char.IsControl));
        }
        public static IEnumerable<string> Disks(HardwareSnapshot s) => s.Disks.Where(d => d.Interface.IndexOf("USB", StringComparison.OrdinalIgnoreCase) < 0).Select(d => d.Serial);
        /// <summary>
        /// Picks one value deterministically: normalize, keep meaningful values, remove duplicates,
        /// sort ordinally and take the first. For example, ["xyz9", "abc1"] gives "ABC1", and no
        /// usable value gives "0".
        /// </summary>
        private static string Pick(IEnumerable<string> values) => values.Select(Normalize).Where(Meaningful).Distinct().OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault() ?? "0";
        /// <summary>
        /// Builds "cpu-bios$disk", for example "CPU1-BIOS2$DISK3". An invalid snapshot, or one with
        /// no meaningful values, yields "0-0$0".
        /// </summary>
        public static string Primary(HardwareSnapshot s) => Valid(s) ? Pick(s.Cpu) + "-" + Pick(s.Bios) + "$" + Pick(Disks(s)) : "0-0$0";
        public static string Hash(string s)
        {
            // Produces 64 lowercase hex characters, which is the anchor format Lease.Parse
            // accepts.
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }
        public static string[] Anchors(HardwareSnapshot s)
        {
            if (!Valid(s)) return Array.Empty<string>();
            // Anchors cover the BIOS, UUID and non-USB disk values but not the CPU. Each value is
            // prefixed with a fixed domain string before hashing, and the results are sorted so
            // the same hardware always produces the same array.
            return s.Bios.Concat(s.Uuid).Concat(Disks(s)).Select(Normalize).Where(Meaningful).Distinct(StringComparer.Ordinal).Select(v => Hash("renterix-device-v3|" + v)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
        public static bool ContainsRaw(HardwareSnapshot s, string raw)
        {
            if (!Valid(s) || string.IsNullOrEmpty(raw)) return false;
            int first = raw.IndexOf('-');
            int second = raw.IndexOf('$', Math.Max(0, first + 1));
            // Needs a nonempty CPU part before the first '-', a nonempty BIOS part before the next
            // '$', and a nonempty disk part after it. For "A-B$C", first is 1 and second is 3, so
            // the string passes.
            if (first <= 0 || second <= first + 1 || second == raw.Length - 1) return false;
            string cpu = Normalize(raw.Substring(0, first));
            string bios = Normalize(raw.Substring(first + 1, second - first - 1));
            string disk = Normalize(raw.Substring(second + 1));
            // At least two of the parts must be real identifiers, so a string like "0-0$X" cannot
            // bind on placeholders alone.
            if (new[] { cpu, bios, disk }.Count(Meaningful) < 2) return false;
            return Has(s.Cpu, cpu) && Has(s.Bios, bios) && Has(Disks(s), disk);
        }
        private static bool Has(IEnumerable<string> values, string wanted)
        {
            // A "0" part also matches a source with no meaningful value, which mirrors the
            // fallback in Pick.
            if (values.Select(Normalize).Contains(wanted, StringComparer.Ordinal)) return true;
            return wanted == "0" && !values.Any(Meaningful);
        }
        /// <summary>
        /// Accepts an exact triple first. Otherwise it tolerates one changed component: if the CPU
        /// and BIOS still match but the disk was replaced, two parts match and the lease stays
        /// bound.
        /// </summary>
        public static bool LegacyBoundTo(HardwareSnapshot s, string raw)
        {
            if (ContainsRaw(s, raw)) return true;
            if (!Valid(s) || string.IsNullOrEmpty(raw)) return false;
            int first = raw.IndexOf('-');
            int second = raw.IndexOf('$', Math.Max(0, first + 1));
            if (first <= 0 || second <= first + 1 || second == raw.Length - 1) return false;
            string[] wanted = { Normalize(raw.Substring(0, first)), Normalize(raw.Substring(first + 1, second - first - 1)), Normalize(raw.Substring(second + 1)) };
            // A set is used so that two identical part strings count only once toward the two
            // needed.
            HashSet<string> matched = new HashSet<string>(StringComparer.Ordinal);
            if (Meaningful(wanted[0]) && Has(s.Cpu, wanted[0])) matched.Add(wanted[0]);
            if (Meaningful(wanted[1]) && Has(s.Bios, wanted[1])) matched.Add(wanted[1]);
            if (Meaningful(wanted[2]) && Has(Disks(s), wanted[2])) matched.Add(wanted[2]);
            return matched.Count >= 2;
        }
        public static bool BoundTo(HardwareSnapshot s, string raw, string[] anchors)
            => LegacyBoundTo(s, raw) || (Valid(s) && Anchors(s).Intersect(anchors ?? Array.Empty<string>(), StringComparer.Ordinal).Count() >= 2);
    }

    public static class HardwareReader
    {
        public static HardwareSnapshot Read()
        {
            // Each query fails on its own and yields an empty array instead of throwing, so a
            // snapshot is always returned.
            var s = new HardwareSnapshot { Cpu = ReadValues("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"), Bios = ReadValues("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"), Uuid = ReadValues("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") };
            var disks = new List<DiskIdentity>();
            // The 32-disk cap matches Valid. A bad row is skipped, and rows read before a query
            // failure are kept.
            try { using (var searcher = Query("SELECT SerialNumber, InterfaceType FROM Win32_DiskDrive")) using (var rows = searcher.Get()) foreach (ManagementObject row in rows) using (row) { if (disks.Count >= 32) break; try { disks.Add(new DiskIdentity { Serial = Value(row, "SerialNumber"), Interface = Value(row, "InterfaceType") }); } catch { } } }
            catch { }
            s.Disks = disks.ToArray(); return s;
        }
        /// <summary>
        /// Every query runs in root\cimv2 with a three-second timeout.
        /// </summary>
        private static ManagementObjectSearcher Query(string query) => new ManagementObjectSearcher(@"root\cimv2", query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false });
        /// <summary>
        /// A missing property value becomes an empty string, trimmed of surrounding spaces.
        /// </summary>
        private static string Value(ManagementObject row, string key) => (row[key]?.ToString() ?? "").Trim();
        private static string[] ReadValues(string query, string key)
        {
            var values = new List<string>();
            // Values are capped at 8 and longer than 256 characters are dropped, matching the
            // limits in Valid.
            try { using (var searcher = Query(query)) using (var rows = searcher.Get()) foreach (ManagementObject row in rows) using (row) { if (values.Count >= 8) break; try { string v = Value(row, key); if (v.Length <= 256) values.Add(v); } catch { } } }
            catch { }
            return values.ToArray();
        }
    }

    public sealed class LeaseRequest { public string Product { get; set; } = "RENTERIX-BEAM"; public string Nonce { get; set; } = ""; public HardwareSnapshot Hardware { get; set; } = new HardwareSnapshot(); public string Lease { get; set; } = ""; public string[] LegacyFiles { get; set; } = Array.Empty<string>(); }
    /// <summary>
    /// With no other status set, the result means the service must be reached.
    /// </summary>
    public sealed class LicenseResult { public string Status { get; set; } = "NEED_ONLINE"; public Lease Lease { get; set; } }

    public static class LicenseClient
    {
        /// <summary>
        /// Every product code except the QS code maps to the BEAM file name.
        /// </summary>
        public static string FileName(string product) => product == "RENTERIX-QS" ? "Renterix_QS_License.key" : "Renterix_BEAM_License.key";
        public static string CachePath(string product) => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FileName(product) + ".v3");
        /// <summary>
        /// Returns an empty string when the file is missing, larger than max bytes, or unreadable,
        /// and callers treat an empty string as absent.
        /// </summary>
        public static string ReadSmall(string path, int max=32768) { try { return System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length <= max ? System.IO.File.ReadAllText(path) : ""; } catch { return ""; } }
        /// <summary>
        /// Sends the contents of the legacy key file and its two backups to the service, skipping
        /// any that are empty.
        /// </summary>
        public static string[] LegacyFiles(string product) { string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FileName(product)); return new[] { path, path + ".bak", path + ".assistant-backup" }.Select(p => ReadSmall(p)).Where(s => s.Length > 0).ToArray(); }
        public static Lease Identity(string product, HardwareSnapshot hardware)
        {
            // Checks signature, product and hardware binding but not expiry or the offline window,
            // which only Usable checks.
            Lease lease = SignedLicense.Verify(ReadSmall(CachePath(product), 16384), PublicKey);
            return lease != null && lease.Product == product && DeviceContract.BoundTo(hardware, lease.DeviceRaw, lease.Anchors) ? lease : null;
        }
        public static string Envelope(string product) { return ReadSmall(CachePath(product), 16384); }
        /// <summary>
        /// Only checks that one of the files exists, not that its content verifies.
        /// </summary>
        public static bool HasLocalIdentity(string product) { string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FileName(product)); return new[] { path, path + ".bak", path + ".assistant-backup", CachePath(product) }.Any(System.IO.File.Exists); }
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Passing force skips the cached fast path and always contacts the service.
        /// </summary>
        public static async Task<LicenseResult> EnsureAsync(string product, HardwareSnapshot hardware, bool force=false)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try { return await EnsureCoreAsync(product, hardware, force).ConfigureAwait(false); }
            finally { Gate.Release(); }
        }
        private static async Task<LicenseResult> EnsureCoreAsync(string product, HardwareSnapshot hardware, bool force)
        {
            DateTime now = DateTime.UtcNow;
            string cached = Envelope(product);
            Lease lease = SignedLicense.Verify(cached, PublicKey);
            string denialPath = CachePath(product) + ".denied";
            // The denial marker stores the hash of the envelope the service refused, so it blocks
            // only that exact envelope. A newer cached envelope is not affected.
            bool denied = ReadSmall(denialPath, 128) == DeviceContract.Hash(cached);
            bool usable = !denied && SignedLicense.Usable(lease, hardware, product, now);
            // A usable lease issued less than 15 days ago is granted with no network call. For
            // example, a lease issued on day 0 is served from cache until day 15 and is renewed
            // after that.
            if (!force && usable && now < lease.IssuedUtc.AddDays(15)) return new LicenseResult { Status = "GRANT", Lease = lease };
            // A machine without identifiers gets NO_HWID before any request is sent.
            if (!DeviceContract.Valid(hardware) || DeviceContract.Primary(hardware) == "0-0$0") return new LicenseResult { Status = "NO_HWID" };
            // The nonce is 32 hex characters and must come back in the reply. The cached envelope
            // is sent only if it verified.
            LeaseRequest request = new LeaseRequest { Product = product, Nonce = Guid.NewGuid().ToString("N"), Hardware = hardware, Lease = lease == null ? "" : cached, LegacyFiles = LegacyFiles(product) };
            // Request, timeout and IO failures fall back to the cached lease: GRANT_OFFLINE if it
            // was usable, otherwise NEED_ONLINE. Other exceptions propagate.
            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing any.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) }) using (var stream = new System.IO.MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(LeaseRequest)).WriteObject(stream, request);
                    // The RENTERIX_LICENSE_URL environment variable overrides the built-in
                    // endpoint.
                    using (var content = new System.Net.Http.ByteArrayContent(stream.ToArray())) { content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"); using (var response = await http.PostAsync(Environment.GetEnvironmentVariable("RENTERIX_LICENSE_URL") ?? "https://licensing.example/api/license-v3/lease", content).ConfigureAwait(false)) {
                        // A 401 or 403 marks the current envelope as denied, so a later offline
                        // fallback cannot use it.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) { AtomicSave(denialPath, DeviceContract.Hash(cached)); return new LicenseResult { Status = "NOT_AUTHORIZED" }; }
                        // Any other failure is raised as a request exception so it reaches the
                        // offline fallback.
                        if (!response.IsSuccessStatusCode) throw new System.Net.Http.HttpRequestException("License service unavailable");
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false); Lease received = SignedLicense.Verify(text, PublicKey);
                        // A reply is accepted only if it verifies, names this product, echoes this
                        // nonce, binds to this hardware, is issued no more than 5 minutes in the
                        // future, and keeps the previous lease's order id.
                        if (received == null || received.Product != product || received.Nonce != request.Nonce || !DeviceContract.BoundTo(hardware, received.DeviceRaw, received.Anchors) || DateTime.UtcNow < received.IssuedUtc.AddMinutes(-5) || (lease != null && received.OrderId != lease.OrderId)) return new LicenseResult { Status = "INVALID_RESPONSE" };
                        bool persisted = AtomicSave(CachePath(product), text);
                        // The denial marker is cleared only after the new envelope is saved.
                        if (persisted) { try { if (System.IO.File.Exists(denialPath)) System.IO.File.Delete(denialPath); } catch { } }
                        // A verified lease can still come back as EXPIRED. GRANT_UNSAVED means it
                        // is usable now but will not be found in the cache later.
                        return new LicenseResult { Status = SignedLicense.Usable(received, hardware, product, DateTime.UtcNow) ? (persisted ? "GRANT" : "GRANT_UNSAVED") : "EXPIRED", Lease = received };
                    } }
                }
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is System.IO.IOException) { return usable ? new LicenseResult { Status = "GRANT_OFFLINE", Lease = lease } : new LicenseResult { Status = "NEED_ONLINE" }; }
        }
        public static bool AtomicSave(string target, string text)
        {
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Writes to a unique temp file, reads it back to confirm the text, then swaps it in.
            // An existing target is kept as ".previous". Any leftover temp file is deleted in
            // finally, and IO or access errors return false.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)); System.IO.File.WriteAllText(temp, text, new UTF8Encoding(false)); if (System.IO.File.ReadAllText(temp) != text) return false; if (System.IO.File.Exists(target)) System.IO.File.Replace(temp, target, target + ".previous", true); else System.IO.File.Move(temp, target); return true; }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { return false; }
            finally { try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { } }
        }
        /// <summary>
        /// Only the public key is held here. Verify also rejects keys shorter than 2048 bits.
        /// </summary>
        private const string PublicKey = @"<RSAKeyValue><Modulus>yHmJH3gyq5q7OZdXxPvGCQD6sTcy1ThoNG6fPhEqmI0XVA2DBfO2kmJ01Kc6czynPC8irGv+dyU+pFck1Jq3k1S5RyJS+INHvCowQJX5U71+/HsaEb3vclrbuvMTzKv4YV50Q8lFojli4S7tFSyO55xKqMnVq6Q1oOlLdkDIsi8gh22hnTOmzg+gCMXq7s7cWK0kLDMU6sEv5dpXkLxlddjVMIlmCBFuWgWyNH10crBiyR7SRxxwWWrANj0EMPUsQF4idF0IwfcNCW5Syp5HiN4piPMxqhZROXzwcgXDbzdshbdm2amq3ViS9l6lETd57fHKRKTulPgWLdH66tLTe46U+AxjFijZ163nC0d6K9fqgagvPySDzu/41Ft0rNatj+nquV4whc6N7fiJ0VSJMYp1EyklEnUZ3uUFeNPe4Uh5K1N1wxFPM8oZUlLqsO70wofYq06KhjKFB0KMFMfReUnZFbmVeoY+yaxu+VA4zwq5l2hVqdVmyYy3DlTwm4Lp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    public sealed class Lease
    {
        public string Product { get; set; } = "";
        public int OrderId { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public DateTime IssuedUtc { get; set; }
        public DateTime OfflineUntilUtc { get; set; }
        public string DeviceRaw { get; set; } = "";
        public string StoredRaw { get; set; } = "";
        public string[] Anchors { get; set; } = Array.Empty<string>();
        public string Nonce { get; set; } = "";
        /// <summary>
        /// Joins ten fields with '|' after the "ALIB3" header, writing dates as UTC ticks. Base64
        /// keeps a '|' inside a raw string from splitting the record. Parse reverses this layout
        /// exactly.
        /// </summary>
        public string Canonical() => string.Join("|", new[] { "ALIB3", Product, OrderId.ToString(CultureInfo.InvariantCulture), Ticks(ExpiresUtc), Ticks(IssuedUtc), Ticks(OfflineUntilUtc), B64(DeviceRaw), B64(StoredRaw), string.Join(",", Anchors), Nonce });
        private static string Ticks(DateTime d) => d.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        public static Lease Parse(string text)
        {
            // Requires exactly ten fields, the header, and one of the two product codes.
            string[] p = text.Split('|'); if (p.Length != 10 || p[0] != "ALIB3" || (p[1] != "RENTERIX-BEAM" && p[1] != "RENTERIX-QS")) throw new FormatException("Invalid license payload");
            Lease l = new Lease { Product = p[1], OrderId = int.Parse(p[2], CultureInfo.InvariantCulture), ExpiresUtc = Date(p[3]), IssuedUtc = Date(p[4]), OfflineUntilUtc = Date(p[5]), DeviceRaw = Encoding.UTF8.GetString(Convert.FromBase64String(p[6])), StoredRaw = Encoding.UTF8.GetString(Convert.FromBase64String(p[7])), Anchors = p[8].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), Nonce = p[9] };
            // Enforces a positive order id, a 32-hex nonce, at most 48 anchors of 64 hex each, raw
            // strings of 800 characters or fewer, and an offline deadline no later than expiry or
            // 31 days after issue. For example, a deadline 40 days after issue is rejected.
            if (l.OrderId <= 0 || l.Nonce.Length != 32 || !l.Nonce.All(Uri.IsHexDigit) || l.Anchors.Length > 48 || l.Anchors.Any(x => x.Length != 64 || !x.All(Uri.IsHexDigit)) || l.DeviceRaw.Length > 800 || l.StoredRaw.Length > 800 || l.OfflineUntilUtc > l.ExpiresUtc || l.OfflineUntilUtc > l.IssuedUtc.AddDays(31)) throw new FormatException("Invalid license bounds");
            return l;
        }
        /// <summary>
        /// Ticks are read as UTC to match how Canonical writes them.
        /// </summary>
        private static DateTime Date(string s) => new DateTime(long.Parse(s, CultureInfo.InvariantCulture), DateTimeKind.Utc);
    }
    public static class SignedLicense
    {
        public static Lease Verify(string envelope, string publicXml)
        {
            // The envelope is three lines: a marker, a base64 payload and a base64 signature. The
            // signature is RSA PKCS#1 SHA-256 over the payload bytes, and strict UTF-8 decoding
            // throws on invalid bytes. Any failure returns null.
            try { if (envelope == null || envelope.Length > 16384) return null; string[] p = envelope.Trim().Split('\n').Select(x => x.Trim()).ToArray(); if (p.Length != 3 || p[0] != "#ALIBM3") return null; byte[] data = Convert.FromBase64String(p[1]), sig = Convert.FromBase64String(p[2]); using (RSA key = RSA.Create()) { key.FromXmlString(publicXml); if (key.KeySize < 2048 || !key.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null; } return Lease.Parse(new UTF8Encoding(false, true).GetString(data)); }
            catch { return null; }
        }
        /// <summary>
        /// Allows five minutes of clock skew before the issue time, and requires the current time
        /// to be before both expiry and the offline deadline.
        /// </summary>
        public static bool Usable(Lease l, HardwareSnapshot hardware, string product, DateTime now) => l != null && l.Product == product && now >= l.IssuedUtc.AddMinutes(-5) && now < l.ExpiresUtc && now < l.OfflineUntilUtc && DeviceContract.BoundTo(hardware, l.DeviceRaw, l.Anchors);
    }
}
