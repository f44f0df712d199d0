/*
 * Tests the wave loop end to end. Advance starts a wave, a wave already running or a story gate
 * blocks the next one, and kills and the cleared wave reach the save and the slot on disk.
 * Clearing a wave credits the girls whose towers stand, fires OnIntimateUnlocked as credit
 * thresholds are crossed, and records the unlocked CGs. A tracker kept through a scene reload
 * still credits through the reloaded scene's WaveController.
 */
using System.Collections.Generic;
using IxriVia.Core;
using TDTK;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace IxriVia.Tests
{
    public class WaveLoopTests : WaveWorld
    {
        [Fact]
        public void AdvanceStartsAWaveWhoseKillsAndClearGoIntoTheSave()
        {
            StartNewGame(1, "Alex");
            Save.tutorialSeen = true;
            Assert.True(Waves.CanAdvance);

            // The spawn index counts from 0 while CurrentWave counts from 1, so wave 1 reads as
            // index 0.
            Advance();
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal(1, Waves.CurrentWave);
            // The gate is shut while the wave runs: a second tap starts nothing.
            Assert.False(Waves.CanAdvance);
            Advance();
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal("Wave 1", TextOf("UI/Canvas_HUD/RunStats/WaveLabel"));

            // KillUntilCleared returns once lastWaveCompleted reaches 1; the six or more kills
            // show the wave's spawns all went into totalKills.
            Assert.True(KillUntilCleared(1));
            Assert.Equal(1, Save.lastWaveCompleted);
            Assert.True(Save.totalKills >= 6);
            Assert.Equal(GamePhase.Flow, GameStateMachine.Instance.CurrentPhase);
            Assert.True(Waves.CanAdvance);
            // Riley's gate holds the next wave until it is cleared.
            Assert.True(Story.IsGated);
            // Advance with the gate up leaves the spawn index at 0.
            Advance();
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
            // The explicit save is what the disk check reads; OnDisk peeks the slot file, not
            // Session.Current.
            Session.SaveToDisk();
            Assert.Equal(1, OnDisk().lastWaveCompleted);
        }

        [Fact]
        public void EveryStandingGirlIsCreditedPerClearedWaveAndUnlocksHerCgs()
        {
            SaveData save = NewSave(5, "Scene_1_1", "Scene_1_2");
            save.survivorPoints = 500;
            // Nine earlier credits on wave numbers far from any real wave, so clearing wave 6
            // brings Riley to exactly 10.
            for (int w = 2000000; w < 2000009; w++) save.CreditWave("Riley", w);
            Continue(save);
            // The towers built here are what make their girls standing when wave 6 clears.
            Build("Tower2", 100);
            Build("Tower3", 110);
            var unlocks = new List<(string, int)>();
            System.Action<string, int> onUnlock = (girl, n) => unlocks.Add((girl, n));
            GirlWaveCreditTracker.OnIntimateUnlocked += onUnlock;
            // The finally unsubscribes the static handler even when an assertion inside throws.
            try
            {
                Advance();
                Assert.True(KillUntilCleared(6));
            }
            finally
            {
                GirlWaveCreditTracker.OnIntimateUnlocked -= onUnlock;
            }

            SaveData disk = OnDisk();
            Assert.Equal(10, disk.GetWaveCredits("Riley"));
            Assert.Equal(new List<int> { 6 }, disk.girlWaveCredits.Find(c => c.girlId == "Val").waves);
            // Ten credits reach both of Riley's first thresholds at once.
            Assert.Equal(new List<(string, int)> { ("Riley", 1), ("Riley", 2) }, unlocks);
            Assert.Equal(new List<string> { "CG_Riley_1", "CG_Riley_2" }, disk.unlockedIntimateScenes);

            // A tracker kept across a reload credits through the reloaded scene's wave controller.
            var kept = new GameObject("KeptTracker").AddComponent<GirlWaveCreditTracker>();
            // Kept across the reload, so it outlives the scene it was created in.
            Object.DontDestroyOnLoad(kept.gameObject);
            // Tops up SP for the tower built after the reload.
            Save.survivorPoints = 1000;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            Frames(2);
            // Removes the tracker the reloaded scene carries on the wave controller, so only the
            // kept tracker can credit wave 7.
            Object.Destroy(Waves.GetComponent<GirlWaveCreditTracker>());
            Build("Tower3", 110);
            // Reports wave 7 cleared directly instead of playing it.
            Waves.SyncWaveCleared(7);
            // Val now holds 7 next to 6, read back from disk, so the kept tracker wrote through
            // the reloaded controller.
            Assert.Equal(new List<int> { 6, 7 }, OnDisk().girlWaveCredits.Find(c => c.girlId == "Val").waves);
        }
    }
}
