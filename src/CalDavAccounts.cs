/*
 * Keeps at most one CalDAV login per provider kind in one file under the data root, loaded once
 * into a static cache that every read and write goes through. The bytes pass through
 * OAuthLoopback.Unprotect and Protect around a JSON list. A load failure leaves an empty cache and
 * sets unreadable, and the next write first copies the old file aside so saving cannot silently
 * destroy it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace FamilyPlanner
{
    [System.Runtime.Serialization.DataContract]
    internal sealed class CalDavAccount
    {
        [System.Runtime.Serialization.DataMember] public string Kind;
        [System.Runtime.Serialization.DataMember] public string Server;
        [System.Runtime.Serialization.DataMember] public string User;
        [System.Runtime.Serialization.DataMember] public string Password;
    }

    internal static class CalDavAccounts
    {
        internal const string Naver = "naver";
        internal const string ICloud = "icloud";

        internal static readonly string[] Kinds = new string[] { "naver", "icloud" };

        static List<CalDavAccount> cache;
        static bool unreadable;

        static string FilePath
        {
            get { return Path.Combine(AppDataPaths.Root, "caldav-accounts.dat"); }
        }

        internal static bool IsKind(string providerId)
        {
            // Matching ignores case, unlike the exact comparisons in PresetServer, DisplayName and
            // LoginNote.
            return providerId != null && Kinds.Contains(providerId, StringComparer.OrdinalIgnoreCase);
        }

        internal static string PresetServer(string kind)
        {
            // Only the exact lowercase constants get a preset; any other kind returns null.
            if (kind == Naver) return "https://caldav.calendar.naver.com/";
            if (kind == ICloud) return "https://caldav.icloud.com/";
            return null;
        }

        internal static string DisplayName(string kind)
        {
            // Any kind other than exactly naver, including null, gets the iCloud text.
            return MinenixLocalization.T(kind == Naver ? "caldav.kind.naver" : "caldav.kind.icloud");
        }

        internal static string LoginNote(string kind)
        {
            return MinenixLocalization.T(kind == Naver ? "caldav.loginNote.naver" : "caldav.loginNote.icloud");
        }

        internal static CalDavAccount Get(string kind)
        {
            return All().FirstOrDefault(x => string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool Unreadable
        {
            // All runs first so the flag reflects an attempted load.
            get { All(); return unreadable; }
        }

        internal static List<CalDavAccount> All()
        {
            // Once filled, the cache is returned as is; later changes to the file are not read
            // again.
            if (cache != null) return cache;
            cache = new List<CalDavAccount>();
            try
            {
                if (!File.Exists(FilePath)) return cache;
                string json = OAuthLoopback.Unprotect(File.ReadAllBytes(FilePath));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var list = (List<CalDavAccount>)new DataContractJsonSerializer(typeof(List<CalDavAccount>)).ReadObject(stream);
                    // Entries that are null, of an unknown kind or with a blank user are dropped
                    // here, and so vanish from the file at the next Write.
                    if (list != null) cache = list.Where(x => x != null && IsKind(x.Kind) && !string.IsNullOrWhiteSpace(x.User)).ToList();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Read CalDAV accounts", ex);
                // A failed read still leaves an empty cache, so callers see no accounts instead of
                // retrying the file.
                cache = new List<CalDavAccount>();
                unreadable = true;
            }
            return cache;
        }

        internal static void Save(CalDavAccount account)
        {
            // Dropping any entry of the same kind first keeps one account per kind; saving naver
            // twice keeps only the second.
            var list = All().Where(x => !string.Equals(x.Kind, account.Kind, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Add(account);
            Write(list);
        }

        internal static void Remove(string kind)
        {
            Write(All().Where(x => !string.Equals(x.Kind, kind, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        // 풀지 못한 파일은 덮기 전에 시각을 붙인 옆 파일로 비켜 둔다 — 사본을 못 두면 덮지 않는다
        static void Write(List<CalDavAccount> list)
        {
            // The copy name carries a local timestamp to the second and overwrites a copy from the
            // same second; if copying fails, the file, cache and flag stay as they were.
            if (unreadable && File.Exists(FilePath))
            {
                try { File.Copy(FilePath, FilePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture), true); }
                catch (Exception ex) { ErrorLog.Write("Keep unreadable CalDAV accounts", ex); throw new IOException("풀지 못한 자격 증명 파일의 사본을 두지 못해 덮지 않았다", ex); }
            }
            // An empty list deletes the file instead of writing an empty one.
            if (list.Count == 0)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            else
            {
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(List<CalDavAccount>)).WriteObject(stream, list);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Writing a side file and then swapping it in keeps the previous file whole if
                    // writing fails midway.
                    string temp = FilePath + ".tmp";
                    File.WriteAllBytes(temp, OAuthLoopback.Protect(Encoding.UTF8.GetString(stream.ToArray())));
                    if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                    else File.Move(temp, FilePath);
                }
            }
            // Cache and flag change only after the file step succeeded.
            cache = list;
            unreadable = false;
        }
    }
}
