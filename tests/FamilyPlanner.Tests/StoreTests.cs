/*
 * Checks Store's file handling in the test data folder. Items and settings round-trip, and a
 * missing settings file gives defaults. An unreadable items file is set aside and blocks saving,
 * safety backups can be read back, the remote-change journal round-trips, and anniversary state
 * merges across accounts. The collection attribute keeps these tests from running in parallel with
 * other SharedState classes that use the same folder and static flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace FamilyPlanner.Tests
{
    [Collection(SharedState.Name)]
    public class StoreTests
    {
        /// <summary>
        /// Data files sit directly under AppDataPaths.Root, which the first test asserts is the
        /// test environment's data root.
        /// </summary>
        private static string DataFile(string name)
        {
            return Path.Combine(AppDataPaths.Root, name);
        }

        [Fact]
        public void ItemsAndSettingsAreSavedAndReadBack()
        {
            Assert.Equal(TestEnvironment.DataRoot, AppDataPaths.Root);
            List<PlannerItem> items = Store.LoadItems();
            items.Add(new PlannerItem { Id = "store-1", Title = "Dentist", Start = new DateTime(2026, 3, 2, 9, 0, 0) });
            Assert.True(Store.Save(items));
            Assert.Contains(Store.LoadItems(), x => x.Id == "store-1" && x.Title == "Dentist");
            // Exactly one items-*.json must exist after saving, so Save replaces the current file
            // rather than adding another.
            Assert.Single(Directory.GetFiles(AppDataPaths.Root, "items-*.json"));

            PlannerSettings settings = Store.LoadSettings();
            settings.ThemeId = "classic";
            Store.SaveSettings(settings);
            Assert.Equal("classic", Store.LoadSettings().ThemeId);
        }

        [Fact]
        public void MissingSettingsFileGivesTheDefaults()
        {
            File.Delete(DataFile("settings.json"));
            PlannerSettings settings = Store.LoadSettings();
            Assert.Equal(SettingsMigration.SettingsVersion, settings.Version);
            Assert.Equal("dark", settings.ThemeId);
            Assert.NotNull(settings.GoogleCalendars);
        }

        [Fact]
        public void CorruptItemsFileIsKeptAndNeverOverwritten()
        {
            string[] items = Directory.GetFiles(AppDataPaths.Root, "items-*.json");
            // Falls back to a local file name when none exists yet. The old text, or null, is kept
            // so the finally block can restore or delete the file.
            string path = items.Length > 0 ? items[0] : DataFile("items-local.json");
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                File.WriteAllText(path, "{ not json");
                Assert.Empty(Store.LoadItems());
                // Two separate flags: one for the file in use, one for any items file seen this
                // run.
                Assert.True(Store.CurrentItemsUnreadable);
                Assert.True(Store.AnyItemsUnreadable);
                // Save refuses while the store is unreadable. The broken file keeps its exact
                // text, and a copy named with an ".unreadable-" suffix is left beside it.
                Assert.False(Store.Save(new List<PlannerItem> { new PlannerItem { Id = "x" } }));
                Assert.Equal("{ not json", File.ReadAllText(path));
                Assert.Contains(Directory.GetFiles(AppDataPaths.Root), x => Path.GetFileName(x).StartsWith(Path.GetFileName(path) + ".unreadable-"));
            }
            finally
            {
                // The flags live for the process; the other tests need a readable store back.
                typeof(Store).GetField("currentItemsUnreadable", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                typeof(Store).GetField("anyItemsUnreadable", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                if (before == null) File.Delete(path); else File.WriteAllText(path, before);
            }
        }

        [Fact]
        public void SafetyBackupIsReadable()
        {
            Store.BackupBeforeDestructiveChange(new List<PlannerItem> { new PlannerItem { Id = "b1", Title = "Keep" } });
            // The backup is read with DataContractJsonSerializer directly, without going through
            // Store, to show its format is plain readable JSON.
            string newest = Directory.GetFiles(AppDataPaths.Backups, "items-*-safe.json").OrderBy(x => x).Last();
            using (FileStream stream = File.OpenRead(newest))
            {
                List<PlannerItem> back = (List<PlannerItem>)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<PlannerItem>)).ReadObject(stream);
                Assert.Equal("Keep", back.Single().Title);
            }
        }

        [Fact]
        public void JournalRoundTripsAndUnreadableJournalIsNull()
        {
            Store.SaveRemoteChanges(new List<RemoteChange> { new RemoteChange { Id = "r1", ItemId = "i1", After = new PlannerItem { Title = "After" }, Created = DateTime.Now } });
            RemoteChange back = Store.LoadRemoteChanges().Single();
            Assert.Equal("After", back.After.Title);
            File.WriteAllText(DataFile("remote-changes.json"), "[{");
            // A corrupt journal gives null while a missing one gives an empty list, so callers can
            // tell "unreadable" from "nothing pending".
            Assert.Null(Store.LoadRemoteChanges());
            File.Delete(DataFile("remote-changes.json"));
            Assert.Empty(Store.LoadRemoteChanges());
        }

        [Fact]
        public void AnniversaryStateKeepsOtherAccountsAndFallsBackToLegacyLines()
        {
            // State lines are tab-separated with the account first; SyncedAnniversaries holds the
            // older lines kept in settings.
            PlannerSettings settings = new PlannerSettings { SyncedAnniversaries = new List<string> { "legacy\tk1\tshape\t", "other\tk9\ts\t" } };
            // With no saved state yet, loading falls back to the settings lines, but only those of
            // the requested account.
            List<string> legacy = Store.LoadAnniversaryState(settings, "legacy");
            Assert.Contains("legacy\tk1\tshape\t", legacy);
            Assert.DoesNotContain("other\tk9\ts\t", legacy);
            Store.SaveAnniversaryState("a", new List<string> { "a\tk1\ts1\tref" });
            Store.SaveAnniversaryState("b", new List<string> { "b\tk2\ts2\t", "a\tstale\tx\t" });
            // Loading for "a" returns a's own saved line plus other accounts' lines. It skips an
            // "a" line that was saved under "b", and ignores the legacy settings lines once saved
            // state exists.
            List<string> state = Store.LoadAnniversaryState(settings, "a");
            Assert.Contains("a\tk1\ts1\tref", state);
            Assert.Contains("b\tk2\ts2\t", state);
            Assert.DoesNotContain("a\tstale\tx\t", state);
            Assert.DoesNotContain(state, x => x.StartsWith("legacy"));
        }
    }
}
