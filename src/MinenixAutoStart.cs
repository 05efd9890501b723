/*
 * Reads and changes whether the app starts at sign-in, using the first route that applies: a
 * development override from an environment variable, the packaged StartupTask for a real Store
 * package, or shortcut files in the user's Startup folder when the running executable is named
 * MINENIX.exe. GetAsync reports the current state. SetAsync changes it and returns the state read
 * back afterwards, and after an error it falls back to GetAsync. Apply wraps SetAsync for callers
 * that do not await. On the shortcut route, a shortcut under any of several known names counts as
 * on, and turning it off deletes every known name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace FamilyPlanner
{
    internal static partial class MinenixAutoStart
    {
        /// <summary>
        /// Identifier passed to StartupTask.GetAsync, which must match the startup task declared in
        /// the package manifest.
        /// </summary>
        internal const string StoreTaskId = "MinenixStartup";

        /// <summary>
        /// COM interop declarations rely on member order matching the interface vtable, so
        /// reordering or removing members here would call the wrong native slots.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relPath, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// Used only to write the configured link to disk; the same vtable-order rule applies.
        /// </summary>
        [ComImport]
        [Guid("0000010b-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPersistFile
        {
            void GetClassID(out Guid classId);
            [PreserveSig]
            int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.Bool)] bool remember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string fileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
        }

        /// <summary>
        /// Shortcut names that count as auto start being on; SetAsync deletes each of them when
        /// turning auto start off.
        /// </summary>
        private static readonly string[] ShortcutFileNames = { "온하루 (PC).lnk", "MINENIX (PC).lnk", "MINENIX.lnk" };

        /// <summary>
        /// Only plain On and Off may be toggled; Unavailable and states decided by the user or by
        /// policy are reported as fixed.
        /// </summary>
        internal static bool CanChange(MinenixAutoStartState state)
        {
            return state == MinenixAutoStartState.On || state == MinenixAutoStartState.Off;
        }

        /// <summary>
        /// OnByPolicy counts as on for display even though CanChange rejects it.
        /// </summary>
        internal static bool IsOn(MinenixAutoStartState state)
        {
            return state == MinenixAutoStartState.On || state == MinenixAutoStartState.OnByPolicy;
        }

        /// <summary>
        /// Returns null outside development builds, or for an empty or unrecognized value, which
        /// lets the real lookup run; input is trimmed and lowercased, so " Policy " yields
        /// OnByPolicy.
        /// </summary>
        private static MinenixAutoStartState? DevelopmentState()
        {
            if (!MinenixEntitlements.IsDevelopmentBuild) return null;
            string value = (Environment.GetEnvironmentVariable("MINENIX_DEV_AUTOSTART") ?? "")
                .Trim().ToLowerInvariant();
            switch (value)
            {
                case "on":
                    return MinenixAutoStartState.On;
                case "off":
                    return MinenixAutoStartState.Off;
                case "user":
                    return MinenixAutoStartState.OffByUser;
                case "policy":
                    return MinenixAutoStartState.OnByPolicy;
                default:
                    return null;
            }
        }

        /// <summary>
        /// An exception escaping an async void method could not reach the caller, so every failure
        /// is caught and logged here.
        /// </summary>
        internal static async void Apply(bool on)
        {
            try
            {
                await SetAsync(on);
            }
            catch (Exception exception)
            {
                ErrorLog.Write("Apply auto start", exception, null);
            }
        }

        internal static async Task<MinenixAutoStartState> GetAsync()
        {
            // A development override wins over every real source.
            MinenixAutoStartState? development = DevelopmentState();
            if (development != null)
            {
                return development.Value;
            }
            try
            {
                // When IsStorePackage is true but IsRealStorePackage is false, HomepageInstall
                // also returns false, so the result is Unavailable.
                if (MinenixDistribution.IsRealStorePackage)
                {
                    StartupTask task = await StartupTask.GetAsync(StoreTaskId);
                    return Map(task.State);
                }
                if (!HomepageInstall()) return MinenixAutoStartState.Unavailable;
                // Any one existing known shortcut is enough to report On.
                return ExistingShortcuts().Any() ? MinenixAutoStartState.On : MinenixAutoStartState.Off;
            }
            catch (Exception exception)
            {
                ErrorLog.Write("Read auto start", exception, null);
                return MinenixAutoStartState.Unavailable;
            }
        }

        internal static async Task<MinenixAutoStartState> SetAsync(bool on)
        {
            MinenixAutoStartState? development = DevelopmentState();
            if (development != null)
            {
                // With an override active, the request is echoed as On or Off and nothing is
                // changed, whatever the override value.
                return on ? MinenixAutoStartState.On : MinenixAutoStartState.Off;
            }
            try
            {
                if (MinenixDistribution.IsRealStorePackage)
                {
                    StartupTask task = await StartupTask.GetAsync(StoreTaskId);
                    MinenixAutoStartState result;
                    if (on)
                    {
                        // RequestEnableAsync returns the state after the request, which may be
                        // DisabledByUser or a policy state instead of Enabled.
                        result = Map(await task.RequestEnableAsync());
                    }
                    else
                    {
                        task.Disable();
                        // The state is read again after Disable so that the result reflects what
                        // the system kept.
                        result = Map(task.State);
                    }
                    return result;
                }
                if (!HomepageInstall()) return MinenixAutoStartState.Unavailable;
                if (on)
                {
                    // A shortcut under any known name is left in place, so repeated enabling does
                    // not create duplicates.
                    if (!ExistingShortcuts().Any())
                    {
                        // The new shortcut takes a localized file name, not one taken from
                        // ShortcutFileNames.
                        string path = Path.Combine(StartupFolder(), MinenixLocalization.T("autostart.shortcutName") + ".lnk");
                        CreateShortcut(path);
                    }
                }
                else
                {
                    foreach (string path in ExistingShortcuts()) File.Delete(path);
                }
                // The result is read back from the folder instead of being assumed from the
                // request.
                return ExistingShortcuts().Any() ? MinenixAutoStartState.On : MinenixAutoStartState.Off;
            }
            catch (Exception exception)
            {
                ErrorLog.Write("Change auto start", exception, on ? "on" : "off");
                // Reports the state as it now stands; GetAsync logs its own failures and returns
                // Unavailable.
                return await GetAsync();
            }
        }

        private static MinenixAutoStartState Map(StartupTaskState state)
        {
            switch (state)
            {
                case StartupTaskState.Enabled:
                    return MinenixAutoStartState.On;
                case StartupTaskState.DisabledByUser:
                    return MinenixAutoStartState.OffByUser;
                case StartupTaskState.DisabledByPolicy:
                    return MinenixAutoStartState.OffByPolicy;
                case StartupTaskState.EnabledByPolicy:
                    return MinenixAutoStartState.OnByPolicy;
                default:
                    // Plain Disabled and any unlisted state map to Off.
                    return MinenixAutoStartState.Off;
            }
        }

        private static bool HomepageInstall()
        {
            // Store and development builds never use the shortcut path, even when run from an
            // executable named MINENIX.exe.
            if (MinenixDistribution.IsStorePackage || MinenixEntitlements.IsDevelopmentBuild) return false;
            string path = ExecutablePath();
            // The name must be exactly MINENIX.exe, compared case-insensitively; an unknown path
            // returns false.
            return path != null && string.Equals(Path.GetFileName(path), "MINENIX.exe", StringComparison.OrdinalIgnoreCase);
        }

        private static string ExecutablePath()
        {
            try
            {
                // MainModule can throw, for example when access is denied. Null is returned
                // instead, which makes HomepageInstall return false and CreateShortcut throw.
                return Process.GetCurrentProcess().MainModule.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string StartupFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        }

        private static IEnumerable<string> ExistingShortcuts()
        {
            string folder = StartupFolder();
            // ToList takes a snapshot, so SetAsync's delete loop runs over a fixed list rather
            // than rechecking existence while it deletes.
            return ShortcutFileNames.Select(name => Path.Combine(folder, name)).Where(File.Exists).ToList();
        }

        /// <summary>
        /// The link targets the running executable and uses its folder as working directory. It
        /// throws when the executable path is unknown, and SetAsync catches that.
        /// </summary>
        private static void CreateShortcut(string path)
        {
            string exe = ExecutablePath();
            if (exe == null) throw new InvalidOperationException("Executable path is unknown.");
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(exe);
                link.SetWorkingDirectory(Path.GetDirectoryName(exe));
                ((IPersistFile)link).Save(path, true);
            }
            finally
            {
                // Releases the COM object at once rather than at finalization; it runs even when
                // Save throws.
                Marshal.FinalReleaseComObject(link);
            }
        }
    }

    /// <summary>
    /// Unavailable is the zero value, so a default-initialized state reads as Unavailable.
    /// </summary>
    internal enum MinenixAutoStartState
    {
        Unavailable,
        Off,
        On,
        OffByUser,
        OffByPolicy,
        OnByPolicy
    }
}
