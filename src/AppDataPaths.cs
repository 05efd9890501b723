/*
 * Picks once per process the folder where the planner writes all its data, and derives the backups
 * and logs folders from it. A non-blank MINENIX_DATA_ROOT wins outright. Otherwise Minenix folders
 * under local app data and the user profile are scanned, and the first that already holds data is
 * used, else the first candidate. Choice exposes that decision, how it was reached and any other
 * folders that hold data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FamilyPlanner
{
    // 쓰기 경로의 단일 진원지
    //
    // 이 뿌리에 settings.json, items*.json, backups, logs가 함께 산다
    internal static class AppDataPaths
    {
        // MINENIX_DATA_ROOT -> 데이터가 이미 있는 폴더(settings.json 또는 items*.json) -> 첫 후보(로컬)
        // 고르고 나서 데이터가 있지만 고르지 않은 폴더들을 Strays에 남긴다
        public static DataRootChoice Choice
        {
            get { return resolved; }
        }

        /// <summary>
        /// Root must stay declared before Backups and Logs, because static initializers run in text
        /// order and both combine Root; ResolveRoot also stores the full choice in resolved as a
        /// side effect.
        /// </summary>
        public static readonly string Root = ResolveRoot();
        /// <summary>
        /// Left without an initializer, since one here would run after Root's and overwrite the
        /// choice ResolveRoot stored, leaving Choice null.
        /// </summary>
        static DataRootChoice resolved;

        public static readonly string Backups = Path.Combine(Root, "backups");

        public static readonly string Logs = Path.Combine(Root, "logs");

        static string ResolveRoot()
        {
            resolved = Resolve();
            return resolved.Root;
        }

        static DataRootChoice Resolve()
        {
            var choice = Environment.GetEnvironmentVariable("MINENIX_DATA_ROOT");
            // A whitespace-only value counts as unset and falls through to the scan.
            if (!string.IsNullOrWhiteSpace(choice))
            {
                try
                {
                    // The trimmed value is made absolute against the current directory and created
                    // if missing; no scan is done, so there are never strays.
                    string forced = Path.GetFullPath(choice.Trim());
                    Directory.CreateDirectory(forced);
                    return new DataRootChoice { Root = forced, Origin = "override", Strays = new string[0] };
                }
                catch (Exception ex)
                {
                    // 지정한 곳을 못 쓰면 로컬로 떨어지지 않는다
                    // 배치로 격리를 맡긴 호출자는 실제 경로에 쓰지 않았다고 기대하고, 떨어진 프로세스는 제 데이터를 다른 곳에서 찾는다
                    throw new InvalidOperationException(
                        "MINENIX_DATA_ROOT를 쓸 수 없어 실행을 멈춥니다. 격리에 실패한 채 실제 사용자 데이터를 쓰지 않으려는 것입니다."
                        + Environment.NewLine + "값: " + choice + Environment.NewLine + "원인: " + ex.Message, ex);
                }
            }
            return Choose(Candidates());
        }

        internal static string[] Candidates()
        {
            var paths = new List<string>();
            AddCandidate(paths, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            AddCandidate(paths, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            return paths.ToArray();
        }

        static void AddCandidate(List<string> list, string parent)
        {
            if (string.IsNullOrEmpty(parent)) return;
            // A folder equal to one already listed, ignoring case, is skipped, so the local app
            // data entry keeps first place.
            string folder = Path.Combine(parent, "Minenix");
            foreach (string existing in list)
                if (string.Equals(existing, folder, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(folder);
        }

        internal static DataRootChoice Choose(string[] candidates)
        {
            if (candidates == null || candidates.Length == 0) throw new InvalidOperationException("데이터 뿌리 후보가 하나도 없습니다.");
            var found = new List<string>();
            foreach (string folder in candidates) if (HasData(folder)) found.Add(folder);
            // With candidates A and B, if only B has data, B is chosen as found with no strays. If
            // both do, A wins and B is a stray. If neither does, A is the default.
            string chosen = found.Count > 0 ? found[0] : candidates[0];
            var strays = new List<string>();
            foreach (string folder in found)
                if (!string.Equals(folder, chosen, StringComparison.OrdinalIgnoreCase)) strays.Add(folder);
            return new DataRootChoice { Root = chosen, Origin = found.Count > 0 ? "found" : "default", Strays = strays.ToArray() };
        }

        static bool HasData(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return false;
                if (File.Exists(Path.Combine(folder, "settings.json"))) return true;
                // A missing folder or any error while probing counts as no data instead of
                // stopping startup.
                return Directory.GetFiles(folder, "items*.json").Length > 0;
            }
            catch (Exception) { return false; }
        }

    }

    public sealed class DataRootChoice
    {
        public string Root;
        public string Origin;
        public string[] Strays;
    }
}
