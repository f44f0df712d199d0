/*
 * Exercises the development overlay through its IMGUI buttons. Each button is pressed by label,
 * then a frame runs so the press is handled during OnGUI. Most tests start a new game with the
 * tutorial marked seen, act through the overlay, and check the outcome in several places: the live
 * session, TDTK's resource and perk managers, the spawner, and the save read back from disk.
 * Helpers gather every creep present over a span of frames so spawns can be counted by prefab
 * name, and test whether a UI panel path exists in the scene.
 */
using System.Collections.Generic;
using System.Linq;
using IxriVia.Abilities;
using IxriVia.Core;
using Naninovel;
using TDTK;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>
    /// The development overlay (_DebugSaveButton on the scene's DebugOverlay object), pressed through
    /// its IMGUI buttons as the example's `gui LABEL` does.
    /// </summary>
    public class DebugOverlayTests : GameWorld
    {
        /// <summary>Presses the overlay button (or toggle) with that label on the next OnGUI pass.</summary>
        static void Press(string label)
        {
            GUI.HostPress(label);
            EngineHost.Frame();
        }

        /// <summary>A new game in slot 1 whose tutorial (which pauses the game after 6 s) is already seen.</summary>
        static SaveData NewGame()
        {
            StartNewGame();
            Session.Current.tutorialSeen = true;
            // Hands back the live session so a test can edit it directly before pressing a button.
            return Session.Current;
        }

        static UnitCreep[] Creeps() => Object.FindObjectsByType<UnitCreep>(FindObjectsSortMode.None);

        /// <summary>Runs frames and returns every creep seen on the field meanwhile.</summary>
        static HashSet<UnitCreep> CreepsSeenDuring(float seconds)
        {
            var seen = new HashSet<UnitCreep>();
            // The number of frames is the seconds divided by the frame time, rounded up. For
            // example, 3 s at a frame time of 0.02 s runs 150 frames.
            for (int i = 0; i < Mathf.CeilToInt(seconds / EngineHost.FrameTime); i++)
            {
                EngineHost.Frame();
                // A creep that spawns and dies between two checks is still counted, because the
                // set keeps every creep seen and holds each one only once.
                seen.UnionWith(Creeps());
            }
            return seen;
        }

        /// <summary>
        /// Spawned creeps carry their prefab name followed by the (Clone) suffix that Unity adds on
        /// instantiation.
        /// </summary>
        static int CountNamed(IEnumerable<UnitCreep> creeps, string prefab) => creeps.Count(c => c.name == prefab + "(Clone)");

        /// <summary>
        /// GameObject.Find only returns active objects, so an inactive panel counts as hidden.
        /// </summary>
        static bool PanelShown(string path) => GameObject.Find(path) != null;

        [Fact]
        public void F8AndTheShowHideButtonToggleThePanel()
        {
            SaveData save = NewGame();
            save.survivorPoints = 11;
            // After F8 the Force Save press has no effect, so the 11 never reaches disk and the
            // save there still reads 0.
            Key(KeyCode.F8);
            Press("Force Save");
            Assert.Equal(0, SaveSystem.Load().survivorPoints);

            // Show Dev brings the buttons back, and the save now writes 11.
            Press("Show Dev");
            Press("Force Save");
            Assert.Equal(11, SaveSystem.Load().survivorPoints);

            save.survivorPoints = 22;
            // Hide Dev hides them again, so 22 is never written.
            Press("Hide Dev");
            Press("Force Save");
            Assert.Equal(11, SaveSystem.Load().survivorPoints);
        }

        [Fact]
        public void TheReadoutsShowTheLiveModeSaveAndWave()
        {
            // Before any game has started the readout reports MainMenu mode.
            Assert.Contains("Mode: MainMenu", GUI.HostDrawn);
            NewGame().survivorPoints = 7;
            Frames(1);
            Assert.Contains("Mode: Gameplay", GUI.HostDrawn);
            Assert.Contains("SP: 7", GUI.HostDrawn);
            Assert.Contains("Wave: 1  Kills: 0/10  CanAdvance: True", GUI.HostDrawn);

            // After Advance the readout shows CanAdvance as False while the wave number stays at
            // 1.
            Press("Advance Wave (summon next)");
            Frames(1);
            Assert.Contains("Wave: 1  Kills: 0/10  CanAdvance: False", GUI.HostDrawn);
        }

        [Fact]
        public void SessionButtonsSaveReloadSwitchModeAndDelete()
        {
            NewGame().survivorPoints = 1234;
            Press("Force Save");
            Session.Current.survivorPoints = 5;
            // Reload replaces the in-memory 5 with the 1234 on disk and pushes that value into
            // TDTK's first resource.
            Press("Force Reload");
            Frames(2);
            Assert.Equal(1234, Session.Current.survivorPoints);
            Assert.Equal(1234, RscManager.GetResourceList()[0]);
            // Resources that change between a load and its push into TDTK leave the loaded save alone.
            RscManager.GainRsc(new List<float> { 5f, 0f }, RscManager._GainType.Generic);
            Session.LoadFromDisk();
            RscManager.GainRsc(new List<float> { 5f, 0f }, RscManager._GainType.Generic);
            Frames(2);
            Assert.Equal(1234, Session.Current.survivorPoints);
            Assert.Equal(1234, RscManager.GetResourceList()[0]);

            Press("→ MainMenu");
            Assert.Equal(AppMode.MainMenu, Session.Mode);
            Press("→ Gameplay");
            Assert.Equal(AppMode.Gameplay, Session.Mode);

            // Delete Save clears the session and removes the save file.
            Press("Delete Save");
            Assert.Null(Session.Current);
            Assert.False(SaveSystem.SaveExists());
        }

        [Fact]
        public void TestStoryGateShowsTheBannerAndClearingItUnlocksTheScene()
        {
            NewGame();
            Press("Raise Test Story Gate");
            Frames(2);
            Assert.True(PanelShown("StoryGateBanner/Panel"));

            // A second raise while the gate stands is ignored.
            StoryUnlockController.WaveUnlock gate = StoryUnlockController.Instance.PendingGate;
            Press("Raise Test Story Gate");
            Assert.Same(gate, StoryUnlockController.Instance.PendingGate);

            // Clearing the gate lifts it, unlocks the first story scene on disk and makes prefab
            // 100 buildable.
            Press("Clear Story Gate");
            Assert.False(StoryUnlockController.Instance.IsGated);
            Assert.True(SaveSystem.Load().IsSceneUnlocked("Scene_1_1"));
            Assert.Contains(TowerManager.GetBuildableList(), t => t.prefabID == 100);
        }

        [Fact]
        public void AdvanceStartsTheNextWaveOnceUntilItClears()
        {
            NewGame();
            // Advance starts the wave. One second later creeps are on the field and the wave index
            // is 0.
            Press("Advance Wave (summon next)");
            Seconds(1f);
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
            Assert.NotEmpty(Creeps());

            // A second press while that wave is running starts nothing new, and the index stays at
            // 0.
            Press("Advance Wave (summon next)");
            Seconds(1f);
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
        }

        [Fact]
        public void TestEndOfContentOpensAndClosesTheCard()
        {
            NewGame();
            Press("Raise Test EOC");
            Frames(2);
            Assert.True(PanelShown("Canvas_EndOfContent/Panel"));

            Press("Clear EOC");
            Frames(2);
            Assert.False(PanelShown("Canvas_EndOfContent/Panel"));
        }

        [Fact]
        public void InfiniteResourcesTopsUpEveryFrameIntoTheSave()
        {
            SaveData save = NewGame();
            // With the toggle on, one frame fills both TDTK resources, the perk currency and the
            // save's survivor points to 999999999.
            Press("Infinite Resources");
            Frames(1);
            Assert.Equal(new List<int> { 999999999, 999999999 }, RscManager.GetResourceList());
            Assert.Equal(999999999, Object.FindAnyObjectByType<PerkManager>().rsc);
            Assert.Equal(999999999, save.survivorPoints);
        }

        [Fact]
        public void InfiniteResourcesRefillsOnlyBelow900MillionAndStopsWhenToggledOff()
        {
            NewGame();
            Press("Infinite Resources");
            List<int> rsc = RscManager.GetResourceList();
            // The first resource, at 950 million, is above the 900 million refill line and is left
            // as it is. The second, at 5, is topped up.
            rsc[0] = 950000000;
            rsc[1] = 5;
            Frames(1);
            Assert.Equal(new List<int> { 950000000, 999999999 }, rsc);

            // Pressing again toggles the refill off, and the second resource then stays at 5
            // across two frames.
            Press("Infinite Resources");
            rsc[1] = 5;
            Frames(2);
            Assert.Equal(5, rsc[1]);
        }

        [Fact]
        public void KillAllDestroysEveryCreepAsKills()
        {
            NewGame();
            Press("Advance Wave (summon next)");
            Seconds(3f);
            int alive = Creeps().Length;
            Assert.True(alive > 0);

            // One frame later every creep is gone, the kills label counts each one as a kill, and
            // survivor points have been earned.
            Press("Kill All Enemies");
            Frames(1);
            Assert.Empty(Creeps());
            Assert.Equal($"Kills: {alive} / 10", TextOf("KillsLabel"));
            Assert.True(Session.Current.survivorPoints > 0);
        }

        [Fact]
        public void UnlockAllMakesEveryGirlBuildableRevealsPlatformsAndLiftsPerkGates()
        {
            NewGame();
            GameObject platform = GameObject.Find("Tower2");
            // Tower2 is deactivated here so that the button's reactivation of it can be seen.
            platform.SetActive(false);
            Assert.Contains(PerkManager.GetPerkList(), p => p.lockedByGate);

            Press("Unlock All Turrets + Slots");
            Frames(4);
            Assert.True(platform.activeSelf);
            // Each girl's tower prefab id becomes buildable, and afterwards no perk is still
            // locked by a gate.
            foreach (int pid in GirlChainLevels.GirlTowerPid.Values)
            {
                Assert.Contains(TowerManager.GetBuildableList(), t => t.prefabID == pid);
            }
            Assert.DoesNotContain(PerkManager.GetPerkList(), p => p.lockedByGate);
        }

        [Fact]
        public void ResetCooldownsReadiesABuiltGirlAtOnce()
        {
            NewGame();
            Press("+10M money");
            Press("Unlock All Turrets + Slots");
            // Building prefab 100 on Tower1 fills ability slot 0. After 0.6 s that slot still has
            // cooldown time left.
            Assert.NotNull(TowerManager.HostBuild("Tower1", 100));
            Seconds(0.6f);
            Assert.True(GirlAbilityBar.TryGetSlotState(0, out _, out float remain, out _, out _));
            Assert.True(remain > 0f);

            // The reset sets the remaining time of slot 0 to exactly 0.
            Press("Reset Ability Cooldowns");
            GirlAbilityBar.TryGetSlotState(0, out _, out remain, out _, out _);
            Assert.Equal(0f, remain);
        }

        [Fact]
        public void MaxTrustCreditsEveryGirlAndUnlocksHerFiveScenesOnDisk()
        {
            NewGame();
            // Read back from disk, every girl has 60 credits and her CG scenes 1 to 5 unlocked.
            Press("Max Trust + Unlock All Scenes");
            SaveData disk = SaveSystem.Load();
            foreach (string girl in GirlChainLevels.GirlTowerPid.Keys)
            {
                Assert.Equal(60, disk.GetWaveCredits(girl));
                for (int n = 1; n <= 5; n++) Assert.True(disk.IsIntimateUnlocked($"CG_{girl}_{n}"));
            }
        }

        [Fact]
        public void MaxPerkTreeBuysEveryPerkFreeRepeatablesToTenStacksOnce()
        {
            NewGame();
            List<Perk> perks = PerkManager.GetPerkList();
            // Ids from 9000 are the upgrade system's own synthetic perks.
            List<int> synthetic = perks.Where(p => p.prefabID >= 9000).Select(p => p.purchasedCount).ToList();
            Press("Max MC Perk Tree (free)");
            // Non-repeatable perks end at one purchase and repeatable ones at ten, while the perk
            // currency stays at 0.
            Assert.All(perks.Where(p => p.prefabID < 9000), p => Assert.Equal(p.repeatable ? 10 : 1, p.purchasedCount));
            Assert.Equal(synthetic, perks.Where(p => p.prefabID >= 9000).Select(p => p.purchasedCount));
            Assert.Equal(0, Object.FindAnyObjectByType<PerkManager>().rsc);

            // A second press changes no count.
            Press("Max MC Perk Tree (free)");
            Assert.All(perks.Where(p => p.prefabID < 9000), p => Assert.Equal(p.repeatable ? 10 : 1, p.purchasedCount));
        }

        [Fact]
        public void MaxUpgradesSetsCharactersTo30AndGeneralTo10WithoutWriting()
        {
            SaveData save = NewGame();
            Press("Max Upgrades (chars L30, general L10)");
            Assert.Equal(30, UpgradeSystem.GetCharLevel(save, "MC"));
            Assert.Equal(30, UpgradeSystem.GetCharLevel(save, "Selene"));
            Assert.Equal(10, UpgradeSystem.GetGeneralLevel(save, UpgradeSystem.GeneralCol.Walls));
            // The raised levels live only in the session, so the MC on disk is still at level 0.
            Assert.Equal(0, UpgradeSystem.GetCharLevel(SaveSystem.Load(), "MC"));
        }

        [Fact]
        public void CharacterLevelButtonsKeepTheHighestGeneralLevelAndPlusTenCountsFromTheMc()
        {
            SaveData save = NewGame();
            // A general entry already sits at 12. After Chars L75, Range reads 12 as well, so the
            // higher general level is kept.
            save.generalUpgrades.Add(new SaveData.LevelEntry { id = "Damage", level = 12 });
            Press("Chars L75");
            Assert.Equal(75, UpgradeSystem.GetCharLevel(save, "Riley"));
            Assert.Equal(12, UpgradeSystem.GetGeneralLevel(save, UpgradeSystem.GeneralCol.Range));

            // +10 counts from the MC's level, so 75 becomes 85 for every character.
            Press("+10");
            Assert.Equal(85, UpgradeSystem.GetCharLevel(save, "MC"));
            Assert.Equal(85, UpgradeSystem.GetCharLevel(save, "Val"));
        }

        [Fact]
        public void AddMoneyRaisesEveryResourceAndThePerkCurrency()
        {
            SaveData save = NewGame();
            // +100K is added to both TDTK resources, the perk currency and the save's survivor
            // points.
            Press("+100K money");
            Assert.Equal(new List<int> { 100000, 100000 }, RscManager.GetResourceList());
            Assert.Equal(100000, Object.FindAnyObjectByType<PerkManager>().rsc);
            Assert.Equal(100000, save.survivorPoints);
        }

        [Fact]
        public void AddMoneyStopsAtOneBillion()
        {
            NewGame();
            RscManager.GetResourceList()[0] = 999950000;
            // The first resource stops at one billion instead of reaching 1,009,950,000, while the
            // second, starting from 0, receives the full 10 million.
            Press("+10M money");
            Assert.Equal(new List<int> { 1000000000, 10000000 }, RscManager.GetResourceList());
        }

        [Fact]
        public void StressWaveSpawnsTheScaledWaveFastWithItsDelaysCut()
        {
            NewGame();
            Press("Wave 300");
            // Started without an Advance tap, the wave still shuts the gate while it runs.
            Assert.False(WaveController.Instance.CanAdvance);
            HashSet<UnitCreep> seen = CreepsSeenDuring(3f);
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
            // 41 walkers 0.15 s apart; the 2 bosses, scaled to 8, come after 1.5 s instead of 5 s.
            Assert.True(CountNamed(seen, "Creep_Walker") >= 15);
            Assert.Equal(8, CountNamed(seen, "Creep_Boss"));
        }

        [Fact]
        public void HordeWaveSpawnsEightSquadsAsTheNextWave()
        {
            NewGame();
            // Eight Creep_Horde10 squads appear within 9.2 s, all still under wave index 0.
            Press("Horde x10");
            HashSet<UnitCreep> seen = CreepsSeenDuring(9.2f);
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
            Assert.Equal(8, CountNamed(seen, "Creep_Horde10"));
        }

        [Fact]
        public void CheckpointJumpWritesTheSaveAndReloadsIntoGameplay()
        {
            NewGame();
            GameObject level = GameObject.Find("Level");
            // The jump is pressed from the main menu, and the test checks that it still ends in
            // gameplay.
            Press("→ MainMenu");
            // W19 writes wave 19 as completed, a checkpoint of 10, 38000 survivor points and four
            // scenes, then reloads. The old Level object is destroyed, and the banner announces
            // the next story.
            Press("W19");
            Frames(5);

            SaveData disk = SaveSystem.Load();
            Assert.Equal(19, disk.lastWaveCompleted);
            Assert.Equal(10, disk.checkpointWave);
            Assert.Equal(38000, disk.survivorPoints);
            Assert.Equal(new List<string> { "Scene_1_1", "Scene_1_2", "Scene_1_3", "Scene_1_4" }, disk.unlockedStoryScenes);
            Assert.True(level == null);
            Assert.Equal(AppMode.Gameplay, Session.Mode);
            Assert.Equal("New story available: Ember arrives", TextOf("StoryGateBanner/Panel/Message"));
        }

        [Fact]
        public void CheckpointJumpKeepsHigherSpAndRoundsTheCheckpointDown()
        {
            // Survivor points above the jump's own amount are kept, and wave 5 rounds down to
            // checkpoint 0.
            NewGame().survivorPoints = 1000000;
            Press("W5");
            Frames(3);
            SaveData disk = SaveSystem.Load();
            Assert.Equal(1000000, disk.survivorPoints);
            Assert.Equal(0, disk.checkpointWave);

            // W180 keeps 180 as the checkpoint and unlocks 40 scenes, with Scene_4_12 not among
            // them.
            Press("W180");
            Frames(3);
            disk = SaveSystem.Load();
            Assert.Equal(180, disk.checkpointWave);
            Assert.Equal(40, disk.unlockedStoryScenes.Count);
            Assert.False(disk.IsSceneUnlocked("Scene_4_12"));
        }

        [Fact]
        public void SaveToolsDoNothingWithoutALoadedSave()
        {
            // With no save loaded, each of these tools is ignored: no file appears, the Level
            // stays the same object, and the mode remains MainMenu.
            GameObject level = GameObject.Find("Level");
            Press("W20");
            Press("Max Trust + Unlock All Scenes");
            Press("Chars L50");
            Press("Max Upgrades (chars L30, general L10)");
            Frames(2);
            Assert.False(SaveSystem.SaveExists());
            Assert.Same(level, GameObject.Find("Level"));
            Assert.Equal(AppMode.MainMenu, Session.Mode);
        }

        [Fact]
        public void SceneListPlaysTheStorySceneInVnMode()
        {
            NewGame();
            // A scene button switches to VN mode and plays that scene's script.
            Press("W2  Riley joins");
            Assert.Equal(AppMode.VN, Session.Mode);
            Assert.Equal("Scene_1_1", Engine.GetService<IScriptPlayer>().MainTrack.PlayedScript.Path);
        }
    }
}
