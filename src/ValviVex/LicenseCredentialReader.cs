/*
 * Reads one named string from a JSON key file in the roaming application data folder, loading the
 * file through LicenseClient.ReadSmall. A missing file, bad JSON, an absent key or a null value
 * all give an empty string instead of an exception, so callers can pass the result on unchecked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Renterix.Licensing;

namespace ValviVex
{
    internal static class LicenseCredentialReader
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static string ReadToken(string fileName) { return Read(fileName, "Token"); }

        public static string ReadActivationCode(string fileName) { return Read(fileName, "ActivationCode"); }

        private static string Read(string fileName, string key)
        {
            try
            {
                var values = Json.Deserialize<Dictionary<string, string>>(LicenseClient.ReadSmall(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), fileName)));
                return values != null && values.TryGetValue(key, out string value) && value != null ? value : "";
            }
            catch { return ""; }
        }
    }
}
