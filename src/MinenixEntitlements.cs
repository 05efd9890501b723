using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace FamilyPlanner
{
    // Combines several entitlement sources: any true answer wins; otherwise an undecided
    // (or failing) source makes the result undecided, else the answer is false.
    public sealed class MinenixAnyEntitlementSource : IMinenixEntitlementSource
    {
        private readonly IMinenixEntitlementSource[] sources;

        public MinenixAnyEntitlementSource(params IMinenixEntitlementSource[] sources)
        {
            // A null array behaves as no sources, so the result is false.
            this.sources = sources ?? new IMinenixEntitlementSource[0];
        }

        public bool? ReadAdFree()
        {
            bool unknown = false;
            foreach (IMinenixEntitlementSource source in sources)
            {
                // Null entries are skipped and count neither as true nor undecided.
                if (source == null) continue;
                bool? adFree;
                try { adFree = source.ReadAdFree(); }
                catch (Exception ex) { ErrorLog.Write("Read entitlement source", ex); adFree = null; }
                // Stops at the first true, so later sources are not read once one grants ad-free.
                if (adFree == true) return true;
                if (adFree == null) unknown = true;
            }
            return unknown ? null : (bool?)false;
        }
    }
    // Tracks whether ads are shown. The last answer from the entitlement source is cached
    // and persisted in the settings together with a user-protected proof.
    // Development builds recognise an explicit local ad-free switch.
    public static class MinenixEntitlements
    {
        public static readonly bool IsDevelopmentBuild = ResolveDevelopmentBuild();
        private static bool developmentAdFreeOverride = ResolveDevelopmentAdFree();
        private const string ProofText = "MINENIX|adfree";
        private static readonly byte[] ProofEntropy = Encoding.UTF8.GetBytes("MINENIX entitlement proof v1");
        private static IMinenixEntitlementSource source;
        private static bool cachedAdFree, cacheLoaded;

        private static bool ResolveDevelopmentAdFree()
        {
            if (!IsDevelopmentBuild) return false;
            return string.Equals(Environment.GetEnvironmentVariable("MINENIX_DEV_ADFREE"), "1", StringComparison.Ordinal);
        }

        // A development build is marked by the assembly's file name or by a marker file
        // beside it. Missing or empty paths stay ordinary installed builds.
        private static bool ResolveDevelopmentBuild()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(path)) return false;
                if (Path.GetFileNameWithoutExtension(path).IndexOf("local-test", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                string directory = Path.GetDirectoryName(path);
                return directory != null && File.Exists(Path.Combine(directory, "MINENIX-TEST-MODE"));
            }
            catch (Exception) { return false; } // identity is unavailable: never guess
        }

        // Startup hint from the last answer, so a launch with no reachable backend still
        // renders entitled; the first successful read then overrides it.
        public static void Restore(PlannerSettings settings)
        {
            // Honour the saved ad-free flag only with a valid user-protected proof;
            // otherwise clear it.
            cachedAdFree = settings != null && settings.EntitlementAdFree && ProofMatches(settings.EntitlementProof);
            // A flag saved without a matching proof is wiped so the next save does not carry it
            // forward.
            if (settings != null && settings.EntitlementAdFree && !cachedAdFree)
            {
                settings.EntitlementAdFree = false;
                settings.EntitlementProof = null;
            }
            // Marks the cache as filled so Refresh restores it at most once.
            cacheLoaded = true;
        }

        // A compact CurrentUser-scoped witness. It contains no secret; the constant entropy
        // only ties the protected value to this purpose.
        internal static string MakeProof()
        {
            try { return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(ProofText), ProofEntropy, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) { ErrorLog.Write("Entitlement proof", ex); return null; }
        }

        internal static bool ProofMatches(string proof)
        {
            if (string.IsNullOrEmpty(proof)) return false;
            // Only the same Windows user can unprotect the value; a proof copied from another
            // account or corrupted Base64 fails and reads as not ad-free.
            try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(proof), ProofEntropy, DataProtectionScope.CurrentUser)) == ProofText; }
            catch (Exception) { return false; }
        }

        public static void UseSource(IMinenixEntitlementSource value)
        {
            source = value;
        }

        public static void SetDevelopmentAdFree(bool value)
        {
            if (!IsDevelopmentBuild) return;
            developmentAdFreeOverride = value;
        }

        public static bool DevelopmentAdFree { get { return developmentAdFreeOverride; } }

        // Development builds report Development; others report AdFree or Free from the cache.
        public static MinenixEntitlement Current
        {
            get
            {
                // Development builds always report Development here, whatever the cached answer.
                if (IsDevelopmentBuild) return MinenixEntitlement.Development;
                return cachedAdFree ? MinenixEntitlement.AdFree : MinenixEntitlement.Free;
            }
        }
        public static bool ShowsAds
        {
            get
            {
                // Outside development builds the local override is ignored even if set.
                if (!IsDevelopmentBuild) return !cachedAdFree;
                return !developmentAdFreeOverride && !cachedAdFree;
            }
        }

        public static bool CanCloseDetailPanel { get { return !ShowsAds; } }

        // Re-read the answer; persist and signal only a real change, so any trigger can
        // simply call it.
        public static bool Refresh(PlannerSettings settings)
        {
            if (!cacheLoaded) Restore(settings);
            if (source == null) return false;
            bool? answer;
            try { answer = source.ReadAdFree(); }
            catch (Exception ex) { ErrorLog.Write("Read entitlement", ex); return false; }
            // Null or a throwing source leaves both the cache and settings untouched and returns
            // false.
            if (answer == null) return false; // the backend could not decide: keep the current state
            bool adFree = answer.Value;
            // An unchanged answer returns false without touching settings, so repeated calls do
            // not rewrite the check time.
            if (adFree == cachedAdFree) return false;
            cachedAdFree = adFree;
            if (settings != null)
            {
                settings.EntitlementAdFree = adFree;
                settings.EntitlementCheckedUtc = DateTime.UtcNow;
                // If protection fails MakeProof returns null, so the next Restore treats the saved
                // flag as unproven and clears it.
                settings.EntitlementProof = adFree ? MakeProof() : null;
            }
            return true;
        }
    }

    public enum MinenixEntitlement
    {
        Free,
        AdFree,
        Development
    }

    /// <summary>true = ad-free, false = ads, null = not decided yet. May throw.</summary>
    public interface IMinenixEntitlementSource
    {
        bool? ReadAdFree();
    }
}
