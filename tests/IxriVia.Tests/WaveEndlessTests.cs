using IxriVia.Core;
using TDTK;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The end of content after wave 180: endless waves, the endless run and its minute credits.</summary>
    public class WaveEndlessTests : WaveWorld
    {
        static EndOfContentController End => EndOfContentController.Instance;

        [Fact]
        public void AtTheEndOfContentEveryStandingGirlIsCreditedEachMinute()
        {
            SaveData save = NewSave(180);
            save.survivorPoints = 100;
            Continue(save);
            // The scenes up to wave 180 are filled in; the cap scene's gate still stands before the end.
            Assert.Contains("Scene_4_11", Save.unlockedStoryScenes);
            Assert.Equal("Scene_4_12", Story.PendingGate.storySceneId);
            Assert.False(End.IsAtEndOfContent);
            Assert.True(Object.FindAnyObjectByType<SpawnManager>().endlessMode);

            Story.ClearGate();
            Assert.True(End.IsAtEndOfContent);
            Advance();
            Assert.Equal(179, SpawnManager.GetCurrentWaveIndex());
            Assert.NotNull(Build("Tower2", 100));
            Seconds(59.5f);
            Assert.Equal(0, Save.GetWaveCredits("Riley"));
            Seconds(0.6f);
            Assert.Equal(1, OnDisk().endlessMinuteCounter);
            Assert.Equal(new[] { 1000001 }, OnDisk().girlWaveCredits.Find(c => c.girlId == "Riley").waves.ToArray());
        }

        [Fact]
        public void AnEndlessRunEndsInADefeatThatResumesAtTheLastWave()
        {
            Continue(NewSave(180, "Scene_4_12"));
            Assert.True(End.IsAtEndOfContent);

            EndlessSurvivalController.Instance.RequestStartRun();
            Frames(2);
            Assert.True(EndlessSurvivalController.Running);
            Assert.Equal(181, Waves.CurrentWave);
            // The wall is not staged in endless: a creep at the end of its path costs a life.
            GameControl.instance.life = 1;
            for (int i = 0; i < 40 && !WaveCheckpointController.DefeatPending; i++) Seconds(1);
            Assert.True(WaveCheckpointController.DefeatPending);
            Assert.Equal(0, Waves.KillsThisWave);
            Assert.False(EndlessSurvivalController.Running);
            SaveData disk = OnDisk();
            Assert.Equal(1, disk.endlessRunCount);
            Assert.True(disk.endlessBestSeconds > 10f);

            Seconds(3);
            Assert.Equal(179, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal(180, Save.lastWaveCompleted);
            Assert.True(Object.FindAnyObjectByType<SpawnManager>().endlessMode);
        }
    }
}
