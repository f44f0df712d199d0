/*
 * Checks the slot-based save store against real files: which slot is active and its file names,
 * writes that keep the previous save as a backup, loads that fall back to that backup, schema
 * migration, the clamp to the content cap, read-only slot peeks, and the one-time import of a
 * legacy data folder. SaveSystem keeps its active slot and its legacy check in private statics.
 * Two tests reset those fields by reflection so that the next read goes back to the stored
 * preferences and the file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IxriVia.Core;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    public class SaveSystemTests : World
    {
        /// <summary>
        /// Sets the private cached slot to -1, so the next ActiveSlot read has no cached value and
        /// reads the stored preference again. Without this, the value written to PlayerPrefs below
        /// would never be seen.
        /// </summary>
        static void ForgetCachedSlot() =>
            typeof(SaveSystem).GetField("activeSlot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);

        [Fact]
        public void ActiveSlotIsClampedAndPicksTheSlotFiles()
        {
            // Slots run from 1 to 4. 7 is clamped to 4, whose file carries the number. 0 is
            // clamped to 1, whose file is the unnumbered save.json, which is why -2 and 1 give the
            // same path below.
            SaveSystem.SetActiveSlot(7);
            Assert.Equal(4, SaveSystem.ActiveSlot);
            Assert.Equal("save4.json", Path.GetFileName(SaveSystem.SaveFilePath));
            SaveSystem.SetActiveSlot(0);
            Assert.Equal("save.json", Path.GetFileName(SaveSystem.SaveFilePath));

            // A stored value out of range is pulled into range when it is read back.
            PlayerPrefs.SetInt("LTS_ActiveSaveSlot", 9);
            ForgetCachedSlot();
            Assert.Equal(4, SaveSystem.ActiveSlot);
            Assert.Equal(SaveSystem.SlotFilePath(1), SaveSystem.SlotFilePath(-2));
        }

        [Fact]
        public void SaveKeepsThePreviousSaveAsBackupAndLoadReadsItBack()
        {
            var data = new SaveData { lastWaveCompleted = 12, mcName = "Ana", buildVersionLastPlayed = "old" };
            // The first save has no earlier file to keep, so no backup exists yet. The second save
            // turns the wave-12 file into the backup and leaves no temp file behind.
            Assert.True(SaveSystem.Save(data));
            Assert.False(File.Exists(SaveSystem.BackupFilePath));
            data.lastWaveCompleted = 13;
            Assert.True(SaveSystem.Save(data));

            Assert.False(File.Exists(SaveSystem.TempFilePath));
            Assert.Equal(12, JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveSystem.BackupFilePath)).lastWaveCompleted);
            SaveData back = SaveSystem.Load();
            Assert.Equal(13, back.lastWaveCompleted);
            Assert.Equal("Ana", back.mcName);
            // The stored "old" build string does not survive the round trip; the loaded save
            // carries the current build string.
            Assert.Equal("0.4.1", back.buildVersionLastPlayed);
            Assert.False(SaveSystem.Save(null));
        }

        [Fact]
        public void LoadFallsBackToTheBackupAndRepairsThePrimary()
        {
            SaveSystem.Save(new SaveData { lastWaveCompleted = 5 });
            SaveSystem.Save(new SaveData { lastWaveCompleted = 6 });

            // With the primary gone, Load returns the backup's wave 5 instead of null and writes
            // the primary again.
            File.Delete(SaveSystem.SaveFilePath);
            Assert.Equal(5, SaveSystem.Load().lastWaveCompleted);
            Assert.True(File.Exists(SaveSystem.SaveFilePath));

            // A whitespace-only primary counts as unreadable, and after the fallback it holds
            // exactly the backup text.
            File.WriteAllText(SaveSystem.SaveFilePath, "   ");
            Assert.Equal(5, SaveSystem.Load().lastWaveCompleted);
            Assert.Equal(File.ReadAllText(SaveSystem.BackupFilePath), File.ReadAllText(SaveSystem.SaveFilePath));

            // Both unreadable: no save, and the files stay as they are.
            File.WriteAllText(SaveSystem.SaveFilePath, "{not json");
            File.WriteAllText(SaveSystem.BackupFilePath, "");
            Assert.Null(SaveSystem.Load());
            Assert.Equal("{not json", File.ReadAllText(SaveSystem.SaveFilePath));
        }

        [Fact]
        public void MigrationFromSchemaTwoScalesSpAndRekeysLegacyCredits()
        {
            // Half of long.MaxValue times five would overflow, so the total saturates at
            // long.MaxValue, while 100 SP becomes 500 and supplies stay 7.
            var data = new SaveData { schemaVersion = 2, survivorPoints = 100, totalSurvivorPointsEarned = long.MaxValue / 2, supplies = 7 };
            // The expected list keeps 80, 2000081 and 1000001, drops 81 and rewrites 95 as
            // 2000095.
            data.girlWaveCredits.Add(new GirlWaveCredits { girlId = "Riley", waves = new List<int> { 80, 81, 2000081, 95, 1000001 } });

            SaveSystem.Migrate(data);

            Assert.Equal(3, data.schemaVersion);
            Assert.Equal(500, data.survivorPoints);
            Assert.Equal(long.MaxValue, data.totalSurvivorPointsEarned);
            Assert.Equal(7, data.supplies);
            Assert.Equal(new List<int> { 80, 2000081, 2000095, 1000001 }, data.girlWaveCredits[0].waves);

            // A schema newer than the current one is set back to 3 without running any step, so
            // its SP stays 100.
            var future = new SaveData { schemaVersion = 5, survivorPoints = 100 };
            SaveSystem.Migrate(future);
            Assert.Equal(3, future.schemaVersion);
            Assert.Equal(100, future.survivorPoints);
        }

        [Fact]
        public void MigrationFromSchemaOneRefundsOldPerksOnce()
        {
            var data = new SaveData { schemaVersion = 1, survivorPoints = 10, characterUpgrades = null };
            // All six entries, the repeated and unrecognised ones included, are cleared. The
            // expected SP works out to (10 + 320) × 5 = 1650, and a null characterUpgrades is
            // replaced during migration.
            data.unlockedPerks.AddRange(new[] { "201", "202", "221", "221", "999", "x" });

            SaveSystem.Migrate(data);

            // 40 + 60 + 100 + 120 SP and 20 + 24 supplies, then the SP step of v2→v3 (×5).
            Assert.Equal((10 + 40 + 60 + 100 + 120) * 5, data.survivorPoints);
            Assert.Equal(44, data.supplies);
            Assert.Empty(data.unlockedPerks);
            Assert.NotNull(data.characterUpgrades);
            Assert.Equal(3, data.schemaVersion);
        }

        [Fact]
        public void LoadClampsProgressToTheContentCap()
        {
            // Each field is clamped on its own to 180. Here wave 200 drops to 180 and checkpoint
            // 170 stays; in the second case only checkpoint 195 is cut.
            SaveSystem.Save(new SaveData { lastWaveCompleted = 200, checkpointWave = 170 });
            SaveData a = SaveSystem.Load();
            Assert.Equal(180, a.lastWaveCompleted);
            Assert.Equal(170, a.checkpointWave);

            var b = new SaveData { lastWaveCompleted = 150, checkpointWave = 195 };
            SaveSystem.ClampToContentCap(b);
            Assert.Equal(150, b.lastWaveCompleted);
            Assert.Equal(180, b.checkpointWave);
        }

        [Fact]
        public void SlotPickerHelpersReadAnySlotWithoutChangingTheActiveOne()
        {
            SaveSystem.SetActiveSlot(3);
            // Read through PeekSlot, this schema-2 save keeps 7 SP where migration would make it
            // 35.
            SaveSystem.Save(new SaveData { schemaVersion = 2, survivorPoints = 7 });
            SaveSystem.SetActiveSlot(1);

            Assert.True(SaveSystem.SlotExists(3));
            Assert.False(SaveSystem.SlotExists(2));
            Assert.Equal(7, SaveSystem.PeekSlot(3).survivorPoints);     // as stored, not migrated
            Assert.NotNull(SaveSystem.SlotLastWrite(3));
            Assert.Null(SaveSystem.SlotLastWrite(2));

            // Deleting a slot that is not active removes its file and leaves the active slot at 1.
            SaveSystem.DeleteSlot(3);
            Assert.False(SaveSystem.SlotExists(3));
            Assert.Null(SaveSystem.PeekSlot(3));
            Assert.Equal(1, SaveSystem.ActiveSlot);
        }

        [Fact]
        public void LegacyFolderIsImportedOnceOntoTheNewestSlot()
        {
            // Clears the once-only flag and the stored preferences, resets the engine host and
            // forgets the cached slot, so the import runs as on a first launch with no slot
            // chosen.
            typeof(SaveSystem).GetField("legacyChecked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            File.Delete(Path.Combine(DataDir, "PlayerPrefs.json"));
            EngineHost.Reset();
            ForgetCachedSlot();
            string legacy = Path.Combine(Path.GetDirectoryName(DataDir), "The IxriVia Standing");
            Directory.CreateDirectory(Path.Combine(legacy, "Naninovel", "Saves"));
            File.WriteAllText(Path.Combine(legacy, "save.json"), "{}");
            File.WriteAllText(Path.Combine(legacy, "save2.json"), "{}");
            // Backdating save.json leaves save2.json as the newest file, which makes 2 the active
            // slot after the import.
            File.SetLastWriteTime(Path.Combine(legacy, "save.json"), DateTime.Now.AddDays(-2));
            File.WriteAllText(Path.Combine(legacy, "Player.log"), "log");
            File.WriteAllText(Path.Combine(legacy, "save3.tmp"), "tmp");
            File.WriteAllText(Path.Combine(legacy, "Naninovel", "Saves", "GameSave1.json"), "vn");

            SaveSystem.MigrateLegacyDataDir();

            Assert.True(File.Exists(Path.Combine(DataDir, "save.json")));
            Assert.True(File.Exists(Path.Combine(DataDir, "save2.json")));
            Assert.True(File.Exists(Path.Combine(DataDir, "Naninovel", "Saves", "GameSave1.json")));
            Assert.False(File.Exists(Path.Combine(DataDir, "Player.log")));
            Assert.False(File.Exists(Path.Combine(DataDir, "save3.tmp")));
            Assert.Equal(2, SaveSystem.ActiveSlot);

            // A second call copies nothing: the deleted save2.json stays gone although the legacy
            // folder still holds it.
            File.Delete(Path.Combine(DataDir, "save2.json"));
            SaveSystem.MigrateLegacyDataDir();
            Assert.False(File.Exists(Path.Combine(DataDir, "save2.json")));
        }
    }
}
