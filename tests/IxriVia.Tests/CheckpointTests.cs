/*
 * Checks the wave checkpoint. A boss-wave clear writes the checkpoint to disk, a later defeat
 * rolls play back to it, and an explicit restart trims saved progress to it. SpawnManager's index
 * is one less than the wave number, so a restore to wave 10 reads as index 9.
 */
using IxriVia.Core;
using TDTK;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    public class CheckpointTests : WaveWorld
    {
        [Fact]
        public void ABossWaveClearSetsTheCheckpointAndADefeatResumesThere()
        {
            Continue(NewSave(9, "Scene_1_1", "Scene_1_2"));
            Assert.Equal(8, SpawnManager.GetCurrentWaveIndex());

            Advance();
            Assert.Equal(GamePhase.Boss, GameStateMachine.Instance.CurrentPhase);
            // Clearing the boss wave 10 writes 10 as the checkpoint in the save on disk.
            Assert.True(KillUntilCleared(10));
            Assert.Equal(10, OnDisk().checkpointWave);

            Story.ClearGate();
            Advance();
            Assert.Equal(11, Waves.CurrentWave);
            // With one life left, the next creep that reaches the base causes a defeat; the test
            // waits up to 40 s for it.
            GameControl.instance.life = 1;
            for (int i = 0; i < 40 && !WaveCheckpointController.DefeatPending; i++) Seconds(1);
            Assert.True(WaveCheckpointController.DefeatPending);
            // The clear of the wave that overran the base is not progress.
            Dev("Kill All Enemies");
            Seconds(1.5f);
            // Progress stays at 10, and the cover names wave 11, the wave that was lost.
            Assert.Equal(10, Save.lastWaveCompleted);
            Assert.Contains(GameObject.Find("Canvas_CheckpointCover/Cover").GetComponentsInChildren<TMP_Text>(), t => t.text.Contains("11"));

            // Two seconds later play is back at wave 10, with life refilled to 20.
            Seconds(2);
            Assert.False(WaveCheckpointController.DefeatPending);
            Assert.Equal(9, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal(10, Waves.CurrentWave);
            Assert.Equal(20, GameControl.GetLife());
        }

        [Fact]
        public void RestartFromTheCheckpointDropsTheWavesSinceIt()
        {
            SaveData save = NewSave(14, "Scene_1_1", "Scene_1_2", "Scene_1_3");
            save.checkpointWave = 10;
            Continue(save);
            Assert.Equal(13, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal(14, Waves.CurrentWave);

            // Time is frozen first to show that the restart sets timeScale back to 1; it also
            // rewrites the save on disk to wave 10.
            Time.timeScale = 0f;
            WaveCheckpointController.RestartFromCheckpoint();
            Assert.Equal(10, OnDisk().lastWaveCompleted);
            Assert.Equal(1f, Time.timeScale);
            Frames(5);
            Assert.Equal(9, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal(10, Waves.CurrentWave);

            // A restart that lands outside gameplay starts nothing.
            WaveCheckpointController.RestartFromCheckpoint();
            Session.SetMode(AppMode.MainMenu);
            Frames(5);
            // An index of −1 means no wave was started after the switch to the main menu.
            Assert.Equal(-1, SpawnManager.GetCurrentWaveIndex());
        }
    }
}
