/*
 * Checks GameSession's mode tracking, its survival as a single instance across scene reloads, and
 * its save-slot operations. Each test spawns or boots its own session through the World base. Mode
 * changes are observed through OnModeChanged, and save operations through OnSaveLoaded. The save
 * test relies on SaveSystem's active slot being set before StartNewSave.
 */
using System.Collections.Generic;
using IxriVia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace IxriVia.Tests
{
    public class GameSessionTests : World
    {
        [Fact]
        public void SessionStartsInTheMenuAndReportsEveryModeChange()
        {
            var session = Spawn<GameSession>();
            var changes = new List<(AppMode, AppMode)>();
            // Every SetMode call should append one (previous, next) pair, so the list records the
            // order of transitions.
            session.OnModeChanged += (previous, next) => changes.Add((previous, next));

            Assert.Equal(AppMode.MainMenu, session.Mode);
            session.SetMode(AppMode.Gameplay);
            session.SetMode(AppMode.VN);

            Assert.Equal(new List<(AppMode, AppMode)> { (AppMode.MainMenu, AppMode.Gameplay), (AppMode.Gameplay, AppMode.VN) }, changes);
        }

        [Fact]
        public void SessionSurvivesSceneLoadsAndASecondBootstrapRemovesItself()
        {
            // The builder spawns a GameSession named "Bootstrap" for any scene index, so reloading
            // scene 0 creates a second one that must remove itself.
            EngineHost.SceneBuilder = index => Spawn<GameSession>("Bootstrap");
            EngineHost.Boot(0);
            GameSession session = GameSession.Instance;
            session.SetMode(AppMode.Gameplay);

            SceneManager.LoadScene(0);
            // Two frames give the reload and the duplicate's removal time to finish before
            // anything is counted.
            EngineHost.Frames(2);

            Assert.Same(session, GameSession.Instance);
            Assert.Equal(AppMode.Gameplay, session.Mode);
            Assert.Single(Object.FindObjectsByType<GameSession>(FindObjectsSortMode.None));
        }

        [Fact]
        public void SaveLoadAndDeleteFollowTheActiveSlot()
        {
            var session = Spawn<GameSession>();
            var loads = new List<SaveData>();
            session.OnSaveLoaded += loads.Add;
            SaveSystem.SetActiveSlot(2);

            // An empty pending name is expected to fall back to "Marcus" in the new save.
            GameSession.SetPendingMcName("");
            session.StartNewSave(1);
            Assert.Equal("Marcus", session.Current.mcName);
            Assert.Equal(1, session.Current.difficulty);
            session.Current.lastWaveCompleted = 9;
            session.SaveToDisk();
            session.LoadFromDisk();

            // Index 1 is the LoadFromDisk event, because one raise comes before it during start or
            // save.
            Assert.Equal(9, loads[1].lastWaveCompleted);
            Assert.True(SaveSystem.SlotExists(2));
            Assert.True(session.HasSave());

            session.DeleteSave();
            Assert.Null(session.Current);
            Assert.False(session.HasSave());
            session.LoadFromDisk();
            // After deletion, loading still raises OnSaveLoaded but with null, so the list's third
            // entry is null.
            Assert.Null(loads[2]);
        }
    }
}
