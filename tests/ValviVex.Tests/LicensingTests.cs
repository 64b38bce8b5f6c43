/*
 * Tests the Renterix.Licensing device contract, lease parsing and signature checks,
 * LicenseClient.EnsureAsync against a local server, and HardwareReader through the WMI machine
 * file. Machine gives a fixed snapshot with one USB disk and one SCSI disk, and NewLease gives a
 * lease bound to that snapshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Renterix.Licensing;
using Xunit;

namespace ValviVex.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// The BIOS value has spaces, lowercase letters and a trailing dot to exercise
        /// normalization, and the USB disk comes first to show that it gets skipped.
        /// </summary>
        private static HardwareSnapshot Machine() => new HardwareSnapshot
        {
            Cpu = new[] { "BFEBFBFF000906EA" }, Bios = new[] { " 5cg9281xyz. " }, Uuid = new[] { "4C4C4544-0042-3510-8052-B4C04F4B4E32" },
            Disks = new[] { new DiskIdentity { Serial = "USB-0001", Interface = "USB" }, new DiskIdentity { Serial = "WD-WX41A", Interface = "SCSI" } }
        };

        /// <summary>
        /// Issued a day ago, expiring in 30 days, usable offline for 10 days, with both raw device
        /// strings set to the snapshot's primary string.
        /// </summary>
        private static Lease NewLease(HardwareSnapshot s) => new Lease
        {
            Product = "RENTERIX-BEAM", OrderId = 9, IssuedUtc = DateTime.UtcNow.AddDays(-1), ExpiresUtc = DateTime.UtcNow.AddDays(30), OfflineUntilUtc = DateTime.UtcNow.AddDays(10),
            DeviceRaw = DeviceContract.Primary(s), StoredRaw = DeviceContract.Primary(s), Anchors = DeviceContract.Anchors(s), Nonce = Guid.NewGuid().ToString("N")
        };

        [Fact]
        public void NormalizeAndMeaningfulRejectFillerValues()
        {
            // Spaces and the dot are dropped and the letters uppercased: " 5cg 9281xyz. " becomes
            // "5CG9281XYZ".
            Assert.Equal("5CG9281XYZ", DeviceContract.Normalize(" 5cg 9281xyz. "));
            // Vendor placeholders, all-zero and all-F values, the short "abc" and null must all
            // count as not meaningful.
            foreach (string filler in new[] { "To be filled by O.E.M.", "Default string", "0000-0000", "FFFFFFFF", "abc", "System Serial Number", null })
                Assert.False(DeviceContract.Meaningful(filler), filler);
            Assert.True(DeviceContract.Meaningful("WD-WX41A"));
        }

        [Fact]
        public void PrimaryAndAnchorsLeaveUsbDisksOut()
        {
            HardwareSnapshot s = Machine();
            // The format is CPU-BIOS$DISK, using the first non-USB disk.
            Assert.Equal("BFEBFBFF000906EA-5CG9281XYZ$WD-WX41A", DeviceContract.Primary(s));
            // Anchors are hashes of "renterix-device-v3|" plus the BIOS, the UUID and the non-USB
            // disk, sorted ordinally; the CPU is not among them.
            Assert.Equal(new[] { "5CG9281XYZ", "4C4C4544-0042-3510-8052-B4C04F4B4E32", "WD-WX41A" }.Select(v => DeviceContract.Hash("renterix-device-v3|" + v)).OrderBy(x => x, StringComparer.Ordinal), DeviceContract.Anchors(s));
            // Missing values become "0" in each of the three slots.
            Assert.Equal("0-0$0", DeviceContract.Primary(new HardwareSnapshot { Cpu = null }));
            Assert.Equal("0-0$0", DeviceContract.Primary(new HardwareSnapshot()));
        }

        [Fact]
        public void RawBindingNeedsTwoOfThreeValues()
        {
            HardwareSnapshot s = Machine();
            Assert.True(DeviceContract.ContainsRaw(s, "BFEBFBFF000906EA-5CG9281XYZ$WD-WX41A"));
            // ContainsRaw needs the exact non-USB disk, so a USB serial there fails.
            Assert.False(DeviceContract.ContainsRaw(s, "BFEBFBFF000906EA-5CG9281XYZ$USB-0001"));
            // LegacyBoundTo accepts two of the three parts: CPU and BIOS with another disk pass,
            // the CPU alone or an empty disk part do not.
            Assert.True(DeviceContract.LegacyBoundTo(s, "BFEBFBFF000906EA-5CG9281XYZ$OTHERDISK"));
            Assert.False(DeviceContract.LegacyBoundTo(s, "BFEBFBFF000906EA-OTHERBIOS$OTHERDISK"));
            Assert.False(DeviceContract.LegacyBoundTo(s, "BFEBFBFF000906EA-5CG9281XYZ$"));
            // Placeholder zeros do not count as a matching part.
            Assert.False(DeviceContract.ContainsRaw(s, "0-0$WD-WX41A"));
        }

        [Fact]
        public void BoundToFallsBackOnTwoAnchors()
        {
            HardwareSnapshot s = Machine();
            string[] anchors = DeviceContract.Anchors(s);
            // The raw string here matches nothing, so two stored anchors are enough, while one
            // anchor or null is not.
            Assert.True(DeviceContract.BoundTo(s, "OTHERCPU-OTHERBIOS$OTHERDISK", anchors.Take(2).ToArray()));
            Assert.False(DeviceContract.BoundTo(s, "OTHERCPU-OTHERBIOS$OTHERDISK", anchors.Take(1).ToArray()));
            Assert.False(DeviceContract.BoundTo(s, "OTHERCPU-OTHERBIOS$OTHERDISK", null));
        }

        [Fact]
        public void LeaseParseEnforcesItsBounds()
        {
            Lease lease = NewLease(Machine());
            Assert.Equal(lease.Canonical(), Lease.Parse(lease.Canonical()).Canonical());
            // Each change must make Parse throw: a zero order id, a short nonce, an unknown
            // product, a malformed anchor, and, in both of the last two cases, an offline end
            // later than the expiry.
            foreach (Action<Lease> breakIt in new Action<Lease>[] { l => l.OrderId = 0, l => l.Nonce = "abc", l => l.Product = "OTHER", l => l.Anchors = new[] { "xyz" },
                l => l.OfflineUntilUtc = l.ExpiresUtc.AddDays(1), l => l.OfflineUntilUtc = l.IssuedUtc.AddDays(32) })
            {
                Lease broken = NewLease(Machine()); breakIt(broken);
                Assert.Throws<FormatException>(() => Lease.Parse(broken.Canonical()));
            }
        }

        [Fact]
        public void VerifyAndUsableCheckSignatureTimeAndDevice()
        {
            HardwareSnapshot s = Machine();
            Lease lease = NewLease(s);
            using (var key = new RSACryptoServiceProvider(2048))
            {
                byte[] data = Encoding.UTF8.GetBytes(lease.Canonical());
                // The envelope is a header line, the base64 canonical lease and a base64 RSA
                // SHA-256 PKCS#1 signature, separated by newlines.
                string envelope = "#ALIBM3\n" + Convert.ToBase64String(data) + "\n" + Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Lease verified = SignedLicense.Verify(envelope, key.ToXmlString(false));
                Assert.Equal(lease.Canonical(), verified.Canonical());
                // A wrong header or a different public key yields null rather than an exception.
                Assert.Null(SignedLicense.Verify(envelope.Replace("#ALIBM3", "#ALIBM2"), key.ToXmlString(false)));
                using (var other = new RSACryptoServiceProvider(2048)) Assert.Null(SignedLicense.Verify(envelope, other.ToXmlString(false)));

                // Usable needs the lease's product, a time inside the offline window (11 days
                // exceeds the 10 granted) and a matching device.
                Assert.True(SignedLicense.Usable(verified, s, "RENTERIX-BEAM", DateTime.UtcNow));
                Assert.False(SignedLicense.Usable(verified, s, "RENTERIX-QS", DateTime.UtcNow));
                Assert.False(SignedLicense.Usable(verified, s, "RENTERIX-BEAM", DateTime.UtcNow.AddDays(11)));
                Assert.False(SignedLicense.Usable(verified, new HardwareSnapshot { Cpu = new[] { "OTHERCPU1" } }, "RENTERIX-BEAM", DateTime.UtcNow));
            }
        }

        [Fact]
        public async Task EnsureAsyncAnswersEachServerOutcome()
        {
            try
            {
                // An empty snapshot gives NO_HWID before the URL is pointed at any test server.
                Assert.Equal("NO_HWID", (await LicenseClient.EnsureAsync("RENTERIX-BEAM", new HardwareSnapshot())).Status);
                using (var server = new TestServer { Status = 403 })
                {
                    Environment.SetEnvironmentVariable("RENTERIX_LICENSE_URL", server.Url + "api/license-v3/lease");
                    Assert.Equal("NOT_AUTHORIZED", (await LicenseClient.EnsureAsync("RENTERIX-BEAM", Machine(), true)).Status);
                    // A 403 reply leaves a ".denied" file next to the product's cache path.
                    Assert.True(File.Exists(LicenseClient.CachePath("RENTERIX-BEAM") + ".denied"));
                    Assert.StartsWith("/api/license-v3/lease\n", server.Requests.Single());
                    server.Status = 200; server.Body = "not a signed lease";
                    Assert.Equal("INVALID_RESPONSE", (await LicenseClient.EnsureAsync("RENTERIX-QS", Machine(), true)).Status);
                }
                // FreeUrl's port has no listener, so the request cannot connect and EnsureAsync
                // reports NEED_ONLINE.
                Environment.SetEnvironmentVariable("RENTERIX_LICENSE_URL", TestProfile.FreeUrl() + "api/license-v3/lease");
                Assert.Equal("NEED_ONLINE", (await LicenseClient.EnsureAsync("RENTERIX-QS", Machine(), true)).Status);
            }
            finally { Environment.SetEnvironmentVariable("RENTERIX_LICENSE_URL", null); }
        }

        [Fact]
        public void HardwareReaderReadsTheMachineFile()
        {
            string file = Path.GetTempFileName();
            // The second disk's serial is padded with spaces, and the asserts expect it trimmed;
            // the USB disk stays in Disks but is left out of Primary.
            File.WriteAllLines(file, new[] { "Win32_Processor ProcessorId=BFEBFBFF000906EA", "Win32_BIOS SerialNumber=5CG9281XYZ", "Win32_ComputerSystemProduct UUID=4C4C4544-0042",
                "Win32_DiskDrive SerialNumber=USB-0001;InterfaceType=USB", "Win32_DiskDrive SerialNumber= WD-WX41A ;InterfaceType=SCSI" });
            try
            {
                Environment.SetEnvironmentVariable("RENTERIX_WMI_FILE", file);
                HardwareSnapshot s = HardwareReader.Read();
                Assert.Equal(new[] { "4C4C4544-0042" }, s.Uuid);
                Assert.Equal(new[] { "USB:USB-0001", "SCSI:WD-WX41A" }, s.Disks.Select(d => d.Interface + ":" + d.Serial));
                Assert.Equal("BFEBFBFF000906EA-5CG9281XYZ$WD-WX41A", DeviceContract.Primary(s));
            }
            finally { Environment.SetEnvironmentVariable("RENTERIX_WMI_FILE", null); }
        }
    }
}
