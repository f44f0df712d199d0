using IxriVia.Core;
using TDTK;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    public class StoryGateTests : WaveWorld
    {
        static Perk PerkOf(int id) => PerkManager.GetPerkList().Find(p => p.prefabID == id);

        [Fact]
        public void AGateRaisedAfterItsWaveHoldsPlayUntilItIsClearedIntoTheSave()
        {
            StartNewGame(1, "Alex");
            Save.tutorialSeen = Save.tutorialGirlSeen = true;
            Session.SaveToDisk();
            Advance();
            Seconds(4);

            // While a gate is up every unit stands still; a second test gate is refused.
            Story.RaiseTestGate("test_scene");
            StoryUnlockController.WaveUnlock test = Story.PendingGate;
            Transform creep = SpawnManager.GetActiveUnitList()[0].transform;
            Vector3 at = creep.position;
            Seconds(1);
            Assert.Equal(at, creep.position);
            Story.RaiseTestGate("other_scene");
            Assert.Same(test, Story.PendingGate);
            // The test gate belongs to no save: the next reconcile drops it and play goes on.
            Session.LoadFromDisk();
            Assert.False(Story.IsGated);
            Seconds(1);
            Assert.NotEqual(at, creep.position);

            Assert.True(KillUntilCleared(1));
            Assert.Equal("Scene_1_1", Story.PendingGate.storySceneId);
            Assert.Equal(2, Story.PendingGate.wave);
            Assert.True(PerkOf(101).lockedByGate);
            Assert.Equal("Riley has not joined the base yet", PerkOf(101).lockedByGateText);
            Assert.Null(Build("Tower2", 100));

            Story.ClearGate();
            Assert.False(Story.IsGated);
            Assert.Contains("Scene_1_1", OnDisk().unlockedStoryScenes);
            Assert.NotNull(Build("Tower2", 100));
            Seconds(0.5f);
            Assert.False(PerkOf(101).lockedByGate);
            Assert.True(PerkOf(111).lockedByGate);
        }

        [Fact]
        public void GatesAreReconciledWithEveryLoadedSave()
        {
            // Past Val's gate without its scene: it is unlocked silently, and the gate after wave 10 is raised.
            Continue(NewSave(10, "Scene_1_1"));
            Assert.Contains("Scene_1_2", OnDisk().unlockedStoryScenes);
            Assert.Equal("Scene_1_3", Story.PendingGate.storySceneId);

            // A save further on does not own that gate: it is dropped, and none is raised for wave 13.
            bool dropped = false;
            Story.OnStoryGateDropped += () => dropped = true;
            Continue(NewSave(12, "Scene_1_1", "Scene_1_2", "Scene_1_3"), 2);
            Assert.True(dropped);
            Assert.False(Story.IsGated);

            // Outside gameplay a loaded save raises nothing.
            Session.SetMode(AppMode.MainMenu);
            SaveSystem.Save(NewSave(14, "Scene_1_1", "Scene_1_2", "Scene_1_3"));
            Session.LoadFromDisk();
            Frames(2);
            Assert.False(Story.IsGated);
        }
    }
}
