/*
 * Keeps the user's name, email and booking number in a JSON file under local application data,
 * tied to one device binding. Load returns the saved state only for the matching binding, and Save
 * overwrites the file; both swallow IO and parse errors.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace ValviVex
{
    internal static class StateStore
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValviVex");
        private static readonly string PathName = Path.Combine(Folder, "state.json");

        public static LocalState Load(string deviceBinding)
        {
            try
            {
                var state = Json.Deserialize<LocalState>(File.ReadAllText(PathName)) ?? new LocalState();
                // An ordinal mismatch, as after a fingerprint change, discards the saved fields
                // and starts empty with the new binding; a missing or corrupt file does the same.
                return string.Equals(state.DeviceBinding, deviceBinding, StringComparison.Ordinal) ? state : new LocalState { DeviceBinding = deviceBinding };
            }
            catch { return new LocalState { DeviceBinding = deviceBinding }; }
        }

        public static void Save(LocalState state)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(PathName, Json.Serialize(state));
            }
            catch { }
        }
    }

    internal sealed class LocalState
    {
        public string DeviceBinding { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int BookingNumber { get; set; }
    }
}
