/*
 * Reads the hardware snapshot once on first use; the fingerprint is the first stored identity
 * found for either product name, else one derived from the snapshot.
 */
using System;
using Renterix.Licensing;

namespace ValviVex
{
    internal static class DeviceIdentity
    {
        private static readonly Lazy<HardwareSnapshot> Current = new Lazy<HardwareSnapshot>(HardwareReader.Read);

        public static HardwareSnapshot Snapshot { get { return Current.Value; } }

        public static string GetWindowsFingerprint()
        {
            return LicenseClient.Identity("RENTERIX-BEAM", Snapshot)?.StoredRaw
                ?? LicenseClient.Identity("RENTERIX-QS", Snapshot)?.StoredRaw
                ?? DeviceContract.Primary(Snapshot);
        }

        public static string GetDeviceBinding(string fingerprint)
        {
            // Trim and upper-case first so case or spacing differences give the same binding.
            return DeviceContract.Hash(fingerprint.Trim().ToUpperInvariant()).ToUpperInvariant();
        }
    }
}
