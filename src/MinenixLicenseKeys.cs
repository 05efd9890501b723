/*
 * Checks license keys and stores them in PlannerSettings. Input is normalized and must match the
 * MINENIX-XXXX-XXXX-XXXX-XXXX shape, and its SHA-256 hex hash must appear in a fixed list. Apply
 * stores the key, its hash and its last four characters. HasKey checks the stored key again on
 * every call. MinenixLicenseKeySource reports that check as the ad-free entitlement.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FamilyPlanner
{
    public static class MinenixLicenseKeys
    {
        // SHA256 of normalized keys. Raw keys never ship in source.
        private static readonly string[] AcceptedHashes = {
"668D206567E3941965947D32AB030322690EC44648EEF706512D908B3C8B875F","24F2407D644AC89060569E43D0211530E0CDC5A21B81C01FAEBE3D6E2304C7A6","04F9510308FB74002F4A40A4AFC8A2D9646D3C56B69813FA5A8D04F4C7E7024A","BF05A5837DD87EB27E40BD6F5F02833513747F4408535BC70092A11DA0E91476",
"8FCCB3C8E4C18B5FE9B9703AFE0B1B478811AE47D6914B8B24430F66105594B6","8DBF38992C1DCBEB28537D4DEFC16D838ABAC5A2F5B2C48EF356A49F4DF48FC0","2ABFA25BC7451967CE9E912D7328894C6A15C1B7A60784EE20C2C43BDC1F8566","477D8BCC888D066EB672606C2726C59ADED247BA8B0427233B73538063094FC0",
"C1047E7C0E6B4E17A9BF92BE2E58CE8EFFD7E4452735B8C86316601102E1E680","0C802C74EDB37AD1843B6BD6DC5402705D849425D3E7F0A827DD6894652824FC","15B669CA3CD81FBA22938EBFB7ABC3B185FBF9C12C74974D774447134795A8FC","26A9DB18AC8EE735D04DC47B790248AF9A38BC819F5355BDF266C23C31E58D0B",
"480D867209E5D1AA18CF4CD64C004A51AE40448E7725AF9B9E64990284D6CC24","06BAA5F55441424BF428D3B3B42E7A5E1976799DCA1E96327F1F6AC2035B8A4A","25743DB052ECA83735F70E351EC45D11ECB7098882BFC66D16C7537FAAFB29C9","951FF22F6105D52F065BA6EBA3DFEEDB9DB3267383AF23206EA42A2AA1B173F5",
"E83488763FC122C7D91D441CEE31D3B992F071DAFF7D275EA27383B04CF32710","62F0E5A844D285E6E9E0BA3520A47041AA24C2EC0E74C13A1DDEE19C42795C5A","A6AE4A860AEB015C8A48A553033ADA694DF5B26AF5FB18B957485B10EA9EBFD7","316A6CB6CDE92B3AB1FBDA5EBF113AE1D7CE26F8F099A6EA7E084DBFC1AC1C31","99D588777C4002F0FA3B33F98823EF94C05CB4259A6D146BE09A9B1937F84A2F"};
        private static readonly Regex KeyShape = new Regex("^MINENIX-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");
        /// <summary>
        /// Null or blank input gives "", which fails the shape check. For other input, the text is
        /// trimmed and uppercased, and en dashes, em dashes and "ー" become hyphens. Spaces, tabs
        /// and line breaks are removed, so " minenix–abcd ..." becomes "MINENIX-ABCD...".
        /// </summary>
        public static string Normalize(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            var value = input.Trim().ToUpperInvariant()
                .Replace("–", "-").Replace("—", "-").Replace("ー", "-");
            return new string(value.Where(c => c != ' ' && c != '\t' && c != '\r' && c != '\n').ToArray());
        }

        public static bool IsValid(string input)
        {
            var normalized = Normalize(input);
            // The && short-circuits, so input of the wrong shape is rejected without being hashed.
            return KeyShape.IsMatch(normalized)
                && AcceptedHashes.Contains(Hash(normalized), StringComparer.OrdinalIgnoreCase);
        }

        public static bool Apply(PlannerSettings settings, string input)
        {
            if (settings == null || !IsValid(input)) return false;
            var normalized = Normalize(input);
            settings.LicenseKeyHash = Hash(normalized);
            // A key that passed validation is 27 characters long, so Substring always succeeds and
            // keeps the last group.
            settings.LicenseKeyTail = normalized.Substring(normalized.Length - 4);
            settings.LicenseKey = normalized;
            return true;
        }

        public static void Clear(PlannerSettings settings)
        {
            if (settings == null) return;
            settings.LicenseKeyHash = null;
            settings.LicenseKeyTail = null;
            settings.LicenseKey = null;
        }

        /// <summary>
        /// Returns false unless a hash is stored, the stored key itself validates, and the key's
        /// recomputed hash equals the stored hash. The stored tail is not checked.
        /// </summary>
        public static bool HasKey(PlannerSettings settings)
        {
            return settings != null && !string.IsNullOrWhiteSpace(settings.LicenseKeyHash)
                && IsValid(settings.LicenseKey)
                && string.Equals(Hash(Normalize(settings.LicenseKey)), settings.LicenseKeyHash, StringComparison.OrdinalIgnoreCase);
        }

        public static string Stored(PlannerSettings settings) { return HasKey(settings) ? Normalize(settings.LicenseKey) : ""; }
        private static string Hash(string key)
        {
            // ASCII encoding is enough because the shape check allows only A–Z, 0–9 and hyphens.
            // The result is 64 uppercase hex characters with no separators, the same form as the
            // accepted list.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(key))).Replace("-", "");
        }
    }

    public sealed class MinenixLicenseKeySource : IMinenixEntitlementSource
    {
        private readonly PlannerSettings settings;
        public MinenixLicenseKeySource(PlannerSettings settings) { this.settings = settings; }
        /// <summary>
        /// Never returns null. Settings are read on each call, so a later Apply or Clear on the
        /// same object shows here.
        /// </summary>
        public bool? ReadAdFree() { return MinenixLicenseKeys.HasKey(settings); }
    }
}
