/*
 * Tests the panel for a selected tower and the classic HUD labels, acting through clicks on screen
 * and object paths under TowerPanel/Panel. Select clicks the tower's target point projected to the
 * screen. Texts collects every TMP text under a path in hierarchy order, and Built finds a live
 * tower of a prefab ID. The tests cover girl-tower stats and actions, the player turret's
 * auto-fire toggle, wall demolition, wave and kill labels, Space on the perk screen, and the story
 * archive with its replays.
 */
using System.Linq;
using IxriVia.Bridge;
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI;
using TDTK;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The selected-tower panel with its actions, and the classic HUD labels.</summary>
    public class PanelTests : HudWorld
    {
        const string Panel = "TowerPanel/Panel/";

        /// <summary>Left-clicks where the tower is drawn, as the player selects it.</summary>
        static void Select(UnitTower tower)
        {
            ClickAt(Camera.main.WorldToScreenPoint(tower.GetTargetPoint()));
        }

        static string[] Texts(string path) =>
            GameObject.Find(path).GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();

        /// <summary>
        /// Null and destroyed entries are skipped, so a tower just sold reads as null even while
        /// the list still holds it.
        /// </summary>
        static UnitTower Built(int prefabId) =>
            TowerManager.GetActiveTowerList().FirstOrDefault(t => t != null && !t.IsDestroyed() && t.prefabID == prefabId);

        [Fact]
        public void GirlTowerPanelShowsItsStatsAndItsActionsAct()
        {
            Play();
            Gui("Unlock All Turrets + Slots");
            Gui("+100K money");
            // Prefab 100 built on Tower1 is Riley's tower.
            UnitTower riley = TowerManager.HostBuild("Tower1", 100);
            Select(riley);
            Assert.Equal(("RILEY", "TRUST 0"), (TextOf(Panel + "Header/Name"), TextOf(Panel + "Header/Level")));
            // Under construction the upgrade and sell buttons are off.
            Assert.False(GameObject.Find(Panel + "Buttons/UpgradeButton").GetComponent<Button>().interactable);
            // 1.2 s lets construction finish so the stats fill in.
            Seconds(1.2f);
            Assert.Equal("8 – 12", TextOf(Panel + "Stats/Damage/Value"));
            Assert.Equal(("15%", "2.00×", "11.0", "0.60s"), (TextOf(Panel + "Stats/Crit/Value"), TextOf(Panel + "Stats/CritDmg/Value"),
                TextOf(Panel + "Stats/Range/Value"), TextOf(Panel + "Stats/Rate/Value")));
            // Average 10 × (1 − 0.15 + 0.15 × 2) / 0.6 s.
            Assert.Equal("~19.2", TextOf(Panel + "Stats/Dps/Value"));
            Assert.StartsWith("Adrenaline Rush: ", TextOf(Panel + "AbilityRow/Value"));
            // Selling Riley refunds 12 SP, checked against resource 0 below.
            Assert.Equal("+12 SP", TextOf(Panel + "Buttons/SellButton/SubLabel"));

            Assert.Equal("FIRST AT THE WALL", TextOf(Panel + "TargetingRow/Value"));
            Click("TargetingRow");
            Assert.Equal("CLOSEST TO TOWER", TextOf(Panel + "TargetingRow/Value"));
            // The targeting choice is saved per girl; CLOSEST TO TOWER is stored as 1.
            Assert.Equal(1, TargetPriorityController.GetSaved((int)GirlId.Riley));

            Click("UpgradeButton");
            Assert.True(UpgradeScreenController.Instance.IsOpen);
            Assert.False(Shown(Panel));
            Click("Button_Close");

            Select(riley);
            // Resource 0 holds SP.
            int sp = RscManager.GetResourceList()[0];
            Click("SellButton");
            Assert.Null(Built(100));
            Assert.Equal(sp + 12, RscManager.GetResourceList()[0]);
            Assert.False(Shown(Panel));
        }

        [Fact]
        public void TurretPanelTogglesAutoFireAndWallPanelDemolishes()
        {
            Play();
            Select(PlayerTurretController.Instance.GetComponent<UnitTower>());
            // On the player turret the sell button serves as the auto-fire toggle.
            Assert.Equal("AUTO-FIRE: OFF", TextOf(Panel + "Buttons/SellButton/Label"));
            Assert.Equal("manual aim, full damage", TextOf(Panel + "Buttons/SellButton/SubLabel"));
            Assert.StartsWith("×1.00 damage from 0 perks", TextOf(Panel + "CombatLinkRow/Value"));
            string manualDps = TextOf(Panel + "Stats/Dps/Value");
            Click("SellButton");
            Assert.True(PlayerTurretController.Instance.AutoFire);
            Assert.Equal("AUTO-FIRE: ON", TextOf(Panel + "Buttons/SellButton/Label"));
            // With auto-fire on, the sub-label shows a damage cut as a percentage.
            Assert.Matches(@"^-\d+% damage$", TextOf(Panel + "Buttons/SellButton/SubLabel"));
            Frames(2);
            // Two frames let the DPS label take the cut into account.
            Assert.NotEqual(manualDps, TextOf(Panel + "Stats/Dps/Value"));

            Gui("+100K money");
            Click("Row0");
            UnitTower wall = Built(WallCapacityController.WallPid);
            Select(wall);
            // A wall's panel shows a # monogram, and its sell button reads DEMOLISH.
            Assert.Equal(("#", "BARRICADE", "DEMOLISH"), (TextOf(Panel + "Header/Portrait/Monogram"),
                TextOf(Panel + "Header/Name"), TextOf(Panel + "Buttons/SellButton/Label")));
            // Walls show no stats block.
            Assert.False(Shown(Panel + "Stats"));
            Click("SellButton");
            Assert.Null(Built(WallCapacityController.WallPid));
            Assert.False(Shown(Panel));
        }

        [Fact]
        public void ClassicHudShowsTheRunAndItsButtonAdvancesUntilGated()
        {
            Play();
            // A new run opens at wave 1 with a 10-kill target and 0 SP.
            Assert.Equal(("Wave 1", "Kills: 0 / 10", "SP: 0"), (TextOf("RunStats/WaveLabel"), TextOf("RunStats/KillsLabel"),
                TextOf("RunStats/SurvivorPointsLabel")));
            Gui("+100K money");
            Frames(1);
            // 100000 is shown as 100K.
            Assert.Equal(("SP: 100K", "Supplies: 100K"), (TextOf("RunStats/SurvivorPointsLabel"), TextOf("RunStats/SuppliesLabel")));
            Click("Canvas_HUD/AdvanceWaveButton");
            Assert.Equal(1, Waves.CurrentWave);
            PlayWave(false);
            Assert.Equal("Kills: " + Waves.KillsThisWave + " / 10", TextOf("RunStats/KillsLabel"));
            // PlayWave(false) leaves the wave short: at least 6 kills, yet the advance button
            // stays off until SKIP.
            Assert.True(Waves.KillsThisWave >= 6);
            Assert.False(GameObject.Find("Canvas_HUD/AdvanceWaveButton").GetComponent<Button>().interactable);
            Click("SkipButton");
            Frames(1);
            Assert.True(GameObject.Find("Canvas_HUD/AdvanceWaveButton").GetComponent<Button>().interactable);
        }

        [Fact]
        public void SpaceBuysTheSelectedPerkOnThePerkScreen()
        {
            Play();
            Gui("+100K money");
            Key(KeyCode.Space);
            int sp = RscManager.GetResourceList()[0];
            // Space before the perk screen opens spends nothing.
            Assert.Equal(100000, sp);
            Click("PerksButton");
            Key(KeyCode.Space);
            Assert.True(RscManager.GetResourceList()[0] < sp);
            UIPerkScreen.Hide();
        }

        [Fact]
        public void StoryArchiveListsWitnessedScenesAndReplaysThem()
        {
            Play();
            PlayWave();
            Click("ViewButton");
            Frames(5);
            Click("StoryButton");
            Assert.Equal(0f, Time.timeScale);
            // After one wave the bar reads wave 1 of 181 and one of 41 scenes is witnessed.
            Assert.Equal("WAVE 1 OF 181", TextOf("Canvas_Story/PanelRoot/Box/ProgressBar/Label"));
            Assert.Contains("1 / 41 STORY SCENES WITNESSED", Texts("Canvas_Story"));
            Assert.Equal(new[] { "W2", "Riley joins", "REPLAY" }, Texts("Row_Scene_1_1"));
            // An unseen scene shows its wave and ??? with no REPLAY button.
            Assert.Equal(new[] { "W6", "???" }, Texts("Row_Scene_1_2"));

            // A click on a row's text stays inside the archive.
            ClickAt(Centre("Row_Scene_1_1/Label"));
            Assert.True(StoryReplayController.Instance.IsOpen);

            Click("Row_Scene_1_1/Button_Replay");
            Frames(5);
            // The chapter plays (at once here) and the archive comes back; the backdrop closes it.
            Assert.Equal(AppMode.Gameplay, Session.Mode);
            Assert.True(StoryReplayController.Instance.IsOpen);
            // (100, 100) in screen pixels lies outside the archive box, on its backdrop.
            ClickAt(new Vector3(100f, 100f, 0f));
            Assert.False(StoryReplayController.Instance.IsOpen);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void StoryButtonBesideTheGalleryButtonOpensTheArchive()
        {
            Play();
            // The twin is cloned from TDTK's gallery button while that shows; the top bar hides both
            // here, so they are shown again as a HUD without the top bar would.
            Transform buttons = GameObject.Find("UIHUDButtons").transform;
            buttons.Find("ButtonGallery").gameObject.SetActive(true);
            Seconds(2.1f);
            Transform story = buttons.Find("ButtonStory");
            story.gameObject.SetActive(true);
            Assert.Equal("Story", TextOf("UIHUDButtons/ButtonStory/Label"));
            // The story button sits right after the gallery button among its siblings.
            Assert.Equal(buttons.Find("ButtonGallery").GetSiblingIndex() + 1, story.GetSiblingIndex());
            Click("UIHUDButtons/ButtonStory");
            Assert.True(StoryReplayController.Instance.IsOpen);
            // The clone opens the story archive, not the gallery it was copied from.
            Assert.False(CGGalleryController.Instance.IsOpen);
        }
    }
}
