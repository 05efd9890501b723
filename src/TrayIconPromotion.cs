/*
 * Reads and changes whether Windows keeps this program's notification-area icon visible on the
 * taskbar, by finding the registry entries whose path matches the running executable. A separate
 * value under the program's own HKCU key records whether installation gave consent for this. The
 * public methods stop at the Store package check and otherwise pass the current executable path to
 * internal overloads that take the path explicitly. All registry failures are logged and turned
 * into null or false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace FamilyPlanner {
    // Windows keeps a per-executable record for notification-area icons under
    //   HKCU\Control Panel\NotifyIconSettings\<guid> { ExecutablePath, IsPromoted }
    // where IsPromoted 1 keeps the icon visible on the taskbar and 0 hides it.
    // Nothing is read or written for the Store package.
    internal static class TrayIconPromotion {
        /// <summary>
        /// The consent flag lives in this HKCU key, and a missing value counts as 0.
        /// </summary>
        const string ConsentRoot = @"Software\MINENIX";
        const string ConsentValue = "TrayPromoteConsent";
        const string Root = @"Control Panel\NotifyIconSettings";
        // Settings URI for Windows Settings > Personalization > Taskbar.
        public const string WindowsTaskbarSettings = "ms-settings:taskbar";

        /// <summary>
        /// Gives null when the process module path can't be read. MyEntries then returns no
        /// entries, so reads give null and writes give false.
        /// </summary>
        static string? ExePath {
            get {
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch (Exception ex) { ErrorLog.Write("Read own executable path", ex); return null; }
            }
        }

        // Only entries whose ExecutablePath matches this exact executable.
        static List<string> MyEntries(RegistryKey? root, string? exe) {
            var list = new List<string>();
            // A missing settings key (root null) or a blank path gives an empty list.
            if (root == null || String.IsNullOrWhiteSpace(exe)) return list;
            foreach (string guid in root.GetSubKeyNames()) {
                using (RegistryKey? key = root.OpenSubKey(guid)) {
                    if (key == null) continue;
                    string? path = key.GetValue("ExecutablePath") as string;
                    // The comparison ignores case, so the same path with different letter case
                    // still matches.
                    if (!String.IsNullOrWhiteSpace(path) &&
                        String.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) list.Add(guid);
                }
            }
            return list;
        }

        // Consent recorded at install time; never reported for the Store package
        // or a development build.
        public static bool InstallConsent() {
            // Returns false without touching the registry for the Store package or a development
            // build.
            if (MinenixDistribution.IsRealStorePackage || MinenixEntitlements.IsDevelopmentBuild) {
                return false;
            }
            return ReadInstallConsent();
        }

        internal static bool ReadInstallConsent() {
            try {
                using (RegistryKey? k = Registry.CurrentUser.OpenSubKey(ConsentRoot)) {
                    if (k == null) return false;
                    // A missing value reads as 0, which is false, and any nonzero number is true.
                    // A value that can't be converted throws and ends up in the catch as false.
                    return Convert.ToInt32(k.GetValue(ConsentValue, 0)) != 0;
                }
            } catch (Exception ex) {
                ErrorLog.Write("Read tray promotion consent", ex);
                return false;
            }
        }

        /// <summary>
        /// Null means one of three things: the Store package, no entry for this executable, or a
        /// read failure. True means at least one matching entry is promoted. False means entries
        /// exist but none is promoted.
        /// </summary>
        public static bool? Current() {
            return MinenixDistribution.IsRealStorePackage ? null : Current(ExePath);
        }

        internal static bool? Current(string? exe) {
            try {
                using (RegistryKey? root = Registry.CurrentUser.OpenSubKey(Root)) {
                    List<string> list = MyEntries(root, exe);
                    if (list.Count == 0) return null;
                    foreach (string guid in list) {
                        // The list is non-empty only when root was non-null, which is what the
                        // null-forgiving operator relies on.
                        using (RegistryKey? key = root!.OpenSubKey(guid)) {
                            if (key != null && Convert.ToInt32(key.GetValue("IsPromoted", 0)) != 0) return true;
                        }
                    }
                    return false;
                }
            } catch (Exception ex) { ErrorLog.Write("Read tray icon promotion", ex); return null; }
        }

        public static bool Apply(bool promoted) {
            return !MinenixDistribution.IsRealStorePackage && Apply(ExePath, promoted);
        }

        internal static bool Apply(string? exe, bool promoted) {
            try {
                using (RegistryKey? root = Registry.CurrentUser.OpenSubKey(Root, writable: true)) {
                    List<string> list = MyEntries(root, exe);
                    // With no matching entry, nothing is written and the method reports false.
                    if (list.Count == 0) return false;
                    foreach (string guid in list) {
                        using (RegistryKey? key = root!.OpenSubKey(guid, writable: true)) {
                            // Writes a DWORD 1 or 0 to every matching entry. An entry that can't
                            // be opened is skipped and still counts toward the true result.
                            if (key != null) key.SetValue("IsPromoted", promoted ? 1 : 0, RegistryValueKind.DWord);
                        }
                    }
                    return true;
                }
            } catch (Exception ex) { ErrorLog.Write("Write tray icon promotion", ex); return false; }
        }
    }
}
