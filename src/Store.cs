using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace FamilyPlanner
{
    /// <summary>
    /// Files under AppDataPaths.Root: settings.json, the items file, the remote-change journal and
    /// the anniversary state. A file that cannot be read is kept as it is: items are then neither
    /// saved nor synced in this session, and the other files are copied aside before they are
    /// written again.
    /// </summary>
    internal static class Store
    {
        // items-<key>.json: found by the data-root lookup (items*.json) and by the pre-upgrade
        // backup (items-*.json).
        private const string ItemsFileName = "items-local.json";
        private const string SettingsFileName = "settings.json";
        private const string JournalFileName = "remote-changes.json";
        private const string AnniversaryFileName = "anniversary-state.json";

        private static bool currentItemsUnreadable;
        private static bool anyItemsUnreadable;
        private static bool settingsUnreadable;
        private static bool anniversaryUnreadable;

        internal static bool CurrentItemsUnreadable { get { return currentItemsUnreadable; } }
        internal static bool AnyItemsUnreadable { get { return anyItemsUnreadable; } }

        private static string PathOf(string fileName)
        {
            return Path.Combine(AppDataPaths.Root, fileName);
        }

        internal static PlannerSettings LoadSettings()
        {
            string path = PathOf(SettingsFileName);
            if (File.Exists(path))
            {
                try
                {
                    PlannerSettings loaded = Read<PlannerSettings>(path);
                    if (loaded != null) return loaded;
                    throw new InvalidDataException("settings.json holds no settings");
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Read settings", ex);
                    settingsUnreadable = true;
                }
            }
            PlannerSettings settings = new PlannerSettings();
            MinenixDefaults.Apply(settings);
            return settings;
        }

        internal static void SaveSettings(PlannerSettings settings)
        {
            string path = PathOf(SettingsFileName);
            if (settingsUnreadable) KeepUnreadable(path);
            Write(path, settings);
            settingsUnreadable = false;
        }

        /// <summary>An unreadable file gives an empty list, a kept copy and the unreadable flags.</summary>
        internal static List<PlannerItem> LoadItems()
        {
            string path = PathOf(ItemsFileName);
            if (!File.Exists(path)) return new List<PlannerItem>();
            try
            {
                List<PlannerItem> items = Read<List<PlannerItem>>(path);
                if (items == null) throw new InvalidDataException("items file holds no list");
                items.RemoveAll(x => x == null);
                return items;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Read items", ex);
                currentItemsUnreadable = true;
                anyItemsUnreadable = true;
                try { File.Copy(path, UnreadableCopyName(path), true); }
                catch (Exception copyError) { ErrorLog.Write("Keep unreadable items", copyError); }
                return new List<PlannerItem>();
            }
        }

        /// <summary>False, without writing, while the items file could not be read.</summary>
        internal static bool Save(List<PlannerItem> items)
        {
            if (currentItemsUnreadable) return false;
            Write(PathOf(ItemsFileName), items);
            return true;
        }

        /// <summary>Any row linked to a remote calendar of any service; the name is historic.</summary>
        internal static bool IsGoogleItem(PlannerItem item)
        {
            return item != null && (!string.IsNullOrWhiteSpace(item.GoogleCalendarId) || !string.IsNullOrWhiteSpace(item.GoogleEventId));
        }

        /// <summary>Empty when there is no journal; null when it exists but cannot be read.</summary>
        internal static List<RemoteChange> LoadRemoteChanges()
        {
            string path = PathOf(JournalFileName);
            if (!File.Exists(path)) return new List<RemoteChange>();
            try
            {
                return Read<List<RemoteChange>>(path) ?? new List<RemoteChange>();
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Read remote change journal", ex);
                return null;
            }
        }

        internal static void SaveRemoteChanges(List<RemoteChange> changes)
        {
            Write(PathOf(JournalFileName), changes);
        }

        /// <summary>
        /// Every saved state line; an account with nothing saved yet also gets its lines from the
        /// settings of older versions. Null when the state file cannot be read.
        /// </summary>
        internal static List<string> LoadAnniversaryState(PlannerSettings settings, string account)
        {
            List<string> state = ReadAnniversaryState();
            if (state == null) return null;
            if (!state.Any(x => AccountOf(x) == account) && settings != null && settings.SyncedAnniversaries != null)
                state.AddRange(settings.SyncedAnniversaries.Where(x => AccountOf(x) == account));
            return state;
        }

        /// <summary>Replaces the account's lines; other accounts' saved lines stay.</summary>
        internal static void SaveAnniversaryState(string account, List<string> state)
        {
            string path = PathOf(AnniversaryFileName);
            List<string> saved = ReadAnniversaryState();
            if (saved == null) KeepUnreadable(path);
            List<string> lines = (saved ?? new List<string>()).Where(x => AccountOf(x) != account).ToList();
            lines.AddRange((state ?? new List<string>()).Where(x => AccountOf(x) == account));
            Write(path, lines);
            anniversaryUnreadable = false;
        }

        /// <summary>
        /// A safety copy of the items before something is deleted. Throws when it cannot be
        /// written, so the deletion does not go ahead.
        /// </summary>
        internal static void BackupBeforeDestructiveChange(List<PlannerItem> items)
        {
            try
            {
                Directory.CreateDirectory(AppDataPaths.Backups);
                string name = "items-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-safe.json";
                Write(Path.Combine(AppDataPaths.Backups, name), items);
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Safety backup", ex);
                throw new InvalidOperationException(MinenixLocalization.T("manage.backupFailed"), ex);
            }
        }

        private static List<string> ReadAnniversaryState()
        {
            string path = PathOf(AnniversaryFileName);
            if (!File.Exists(path)) return new List<string>();
            try
            {
                return Read<List<string>>(path) ?? new List<string>();
            }
            catch (Exception ex)
            {
                if (!anniversaryUnreadable) ErrorLog.Write("Read anniversary state", ex);
                anniversaryUnreadable = true;
                return null;
            }
        }

        private static string AccountOf(string line)
        {
            return (line ?? "").Split('\t')[0];
        }

        private static T Read<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>Through a temporary file, so a failed write leaves the old file whole.</summary>
        private static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (FileStream stream = File.Create(temp))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        private static string UnreadableCopyName(string path)
        {
            return path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>Copies an unreadable file aside before it is overwritten; throws when it cannot.</summary>
        private static void KeepUnreadable(string path)
        {
            if (!File.Exists(path)) return;
            try { File.Copy(path, UnreadableCopyName(path), true); }
            catch (Exception ex)
            {
                ErrorLog.Write("Keep unreadable file", ex);
                throw new IOException("읽지 못한 파일의 사본을 두지 못해 덮지 않았다", ex);
            }
        }
    }
}
