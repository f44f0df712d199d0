using System;
using System.IO;
using System.Linq;
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI;
using IxriVia.UI.Apoc;
using TDTK;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>Base of the HUD tests: a new game in gameplay with the tutorial already seen.</summary>
    public abstract class HudWorld : GameWorld
    {
        protected static WaveController Waves => WaveController.Instance;

        /// <summary>Starts a new game and marks the tutorials seen, so they do not pause the run.</summary>
        protected static void Play()
        {
            StartNewGame(1, "Marcus");
            Session.Current.tutorialSeen = true;
            Session.Current.tutorialGirlSeen = true;
            Frames(2);
        }

        /// <summary>What the game logs while the action runs.</summary>
        protected static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>Runs frames until the condition holds (at most the given count); false if it never does.</summary>
        protected static bool FramesUntil(Func<bool> condition, int max = 3000)
        {
            for (int i = 0; i < max && !condition(); i++) Frames(1);
            return condition();
        }

        /// <summary>Presses a button of the debug overlay (the development build's own), then runs a frame.</summary>
        protected static void Gui(string label)
        {
            GUI.HostPress(label);
            EngineHost.Frame();
        }

        protected static bool Shown(string path) => GameObject.Find(path) != null;

        /// <summary>Starts the next wave from the top bar (unless started) and kills it off with the cheat until it clears.</summary>
        protected static void PlayWave(bool start = true)
        {
            bool cleared = false;
            Action<int> done = _ => cleared = true;
            Waves.OnWaveCompleted += done;
            if (start) Click("plate_advance");
            for (int i = 0; i < 40 && !cleared; i++)
            {
                Frames(60);
                Gui("Kill All Enemies");
            }
            Waves.OnWaveCompleted -= done;
            Assert.True(cleared, "the wave did not clear");
            Frames(1);
        }
    }

    /// <summary>The top bar, the kit HUD elements and the gameplay overlays.</summary>
    public class HudTests : HudWorld
    {
        [Fact]
        public void TopBarShowsLiveStateAndItsDialsAct()
        {
            Assert.False(Shown("Canvas_ApocTopBar"));
            Play();
            Assert.Equal("Advance Wave", TextOf("WavePanel/plate_advance/Text"));
            Assert.Equal("OFF", TextOf("dial_speed/Text"));
            // Parts built under a tagged element carry its id, so a layout can reach them.
            Assert.Equal("btn_settings/Frame", GameObject.Find("btn_settings/Frame").GetComponent<LayoutTag>().elementId);

            Click("dial_speed");
            Assert.Equal(2f, Time.timeScale);
            Assert.Equal("ON", TextOf("dial_speed/Text"));
            Assert.True(Shown("dial_speed/Light0/Glow"));
            Click("dial_speed");
            Assert.Equal(1f, Time.timeScale);

            Click("dial_autofire");
            Assert.True(PlayerTurretController.Instance.AutoFire);
            Assert.True(Shown("dial_autofire/LightTop/Glow"));

            Click("dial_autowave");
            Assert.True(Session.Current.autoAdvance);
            Click("plate_advance");
            Assert.Equal(1, Waves.CurrentWave);
        }

        [Fact]
        public void OldTdtkButtonsAreHiddenAndTheHudHidesBehindFullScreens()
        {
            Play();
            foreach (string old in new[] { "ButtonSpawn", "ButtonFF", "ButtonPause", "ButtonPerkScreen", "ButtonGallery" })
                Assert.False(Shown("UIHUDButtons/" + old), old);
            Assert.True(Shown("Canvas_ButtonColumn/ButtonColumn"));

            Click("GalleryButton");
            Assert.True(CGGalleryController.Instance.IsOpen);
            Frames(1);
            foreach (string hud in new[] { "Canvas_ApocTopBar", "Canvas_ButtonColumn", "Canvas_CounterPlate", "Canvas_UtilityBlock", "Canvas_LiveHudDeco" })
                Assert.False(Shown(hud), hud);
        }

        [Fact]
        public void ButtonColumnOpensEachScreen()
        {
            Play();
            Assert.Equal("STORY", TextOf("StoryButton/Label"));
            Click("StoryButton");
            Assert.True(StoryReplayController.Instance.IsOpen);
            StoryReplayController.Instance.Close();
            Frames(1);

            Click("PerksButton");
            Assert.True(UIPerkScreen.IsVisible());
            UIPerkScreen.Hide();

            Click("HelpButton");
            Assert.True(TutorialOverlayController.IsOpen);
            Assert.Equal(0f, Time.timeScale);
            Click("Card/Skip");

            Click("SettingsButton");
            Assert.True(Shown("Canvas_Settings/PanelRoot"));
        }

        [Fact]
        public void CounterPlateAndUtilityBlockShowLiveFigures()
        {
            Play();
            Gui("+100K money");
            Frames(20);
            Assert.Equal("100K", TextOf("CounterPlate/ValSP"));
            Assert.Equal("100K", TextOf("CounterPlate/ValSupplies"));
            Assert.Equal("x5", TextOf("UtilityBlock/ReadoutText0"));
            Assert.Equal("-", TextOf("UtilityBlock/ReadoutText1"));
            // The hotbar's own SP and supplies boxes give way to the plate.
            Assert.False(GameObject.Find("GirlHotbar/ActionBar").transform.Find("Box_SP").gameObject.activeSelf);

            Click("Row0");
            Frames(20);
            Assert.Equal("x4", TextOf("UtilityBlock/ReadoutText0"));
            // 100,000 less the wall's 25 SP: 99.975K rounds to "100K".
            Assert.Equal(99975, Session.Current.survivorPoints);
            Assert.Equal("100K", TextOf("CounterPlate/ValSP"));

            Click("Row2");
            Frames(20);
            Assert.True(PlayerTurretController.Instance.AutoFire);
            Assert.Equal("lamp_on", GameObject.Find("UtilityBlock/Lamp").GetComponent<Image>().sprite.name);
        }

        [Fact]
        public void AutoAdvanceCountsDownAfterAClearAndStartsTheNextWave()
        {
            Play();
            // A run is under way, so switching it on arms the countdown at once.
            Click("dial_autowave");
            Assert.InRange(AutoAdvanceController.CountdownSeconds, 19.9f, 20f);
            PlayWave();
            // Riley's story gate holds the countdown at its start; switching off cancels it.
            Seconds(1f);
            Assert.Equal("20", TextOf("dial_autowave/Text"));
            Click("dial_autowave");
            Assert.Equal((-1f, "Auto Wave"), (AutoAdvanceController.CountdownSeconds, TextOf("dial_autowave/Text")));
            Click("dial_autowave");
            Assert.Equal(20f, AutoAdvanceController.CountdownSeconds);

            // It runs on game time: at 2x, 2.5 s take 5 off.
            Click("SkipButton");
            Click("dial_speed");
            Seconds(2.5f);
            Assert.Equal("15", TextOf("dial_autowave/Text"));
            Session.SetMode(AppMode.VN);
            Seconds(1f);
            Session.SetMode(AppMode.Gameplay);
            Frames(1);
            Assert.Equal("15", TextOf("dial_autowave/Text"));
            Seconds(7.6f);
            Assert.Equal(2, Waves.CurrentWave);
            Assert.Equal(-1f, AutoAdvanceController.CountdownSeconds);
            Session.SaveToDisk();
            Assert.Contains("\"autoAdvance\": true", File.ReadAllText(System.IO.Path.Combine(DataDir, "save.json")));
        }

        [Fact]
        public void AutoAdvanceSwitchedOnIsArmedAgainOnContinue()
        {
            Play();
            Click("dial_autowave");
            Key(KeyCode.Escape);
            Click("Button_MAIN MENU");
            Click("NewGameButton");
            Click("Slot1/Button_CONTINUE");
            Frames(5);

            Assert.InRange(AutoAdvanceController.CountdownSeconds, 19.8f, 20f);
            Assert.Equal(-1, SpawnManager.GetCurrentWaveIndex());
            Seconds(20.5f);
            Assert.Equal(0, SpawnManager.GetCurrentWaveIndex());
        }

        [Fact]
        public void AutoFireToggleYieldsToTheDialButWorksOnItsOwn()
        {
            Play();
            Assert.Null(GameObject.Find("AutoFireHudToggle"));
            // A HUD without the top bar lets the toggle show.
            AutoFireHudToggle.Suppressed = false;
            try
            {
                Session.SetMode(AppMode.VN);
                Session.SetMode(AppMode.Gameplay);
                Frames(1);
                Assert.Equal("AUTO-FIRE: OFF", TextOf("AutoFireButton/Label"));
                Assert.False(Shown("AutoFireButton/Bulb/Valve_Active"));
                Click("AutoFireButton");
                Assert.True(PlayerTurretController.Instance.AutoFire);
                Assert.Equal("AUTO-FIRE: ON", TextOf("AutoFireButton/Label"));
                Assert.True(Shown("AutoFireButton/Bulb/Valve_Active"));

                // The hover tooltip names the damage cost of firing on its own.
                Assert.Matches(@"^AUTO-FIRE: ON\n.*-\d+% damage",
                    GameObject.Find("AutoFireHudToggle").transform.Find("Tooltip/Text").GetComponent<TMPro.TMP_Text>().text);
                Key(KeyCode.F);
                Frames(1);
                Assert.Equal("AUTO-FIRE: OFF", TextOf("AutoFireButton/Label"));
            }
            finally { AutoFireHudToggle.Suppressed = true; }
        }

        [Fact]
        public void BossBarFollowsTheBossOfABossWave()
        {
            Play();
            Gui("W19");
            Frames(30);
            Click("SkipButton");
            Click("plate_advance");
            Assert.Equal("BOSS WAVE: HOLD THE LINE!", TextOf("Banner/ApocalypseBanner/Content/Label_LevelUp"));
            Assert.True(FramesUntil(() => Shown("Canvas_BossBar/BossBar"), 900));
            Assert.Equal("EliteBoss", TextOf("BossBar/Label_BossName"));
            Assert.Equal("5.27K / 5.27K HP", TextOf("BossBar/SliderBox/Label_HP"));
            Assert.Equal(5270f, GameObject.Find("BossBar/SliderBox/Slider").GetComponent<Slider>().maxValue, 0);
            Gui("Kill All Enemies");
            Seconds(0.3f);
            Assert.False(Shown("Canvas_BossBar/BossBar"));
        }

        [Fact]
        public void AimBeamsMarkTheFreeCellsWhileATowerIsDragged()
        {
            Play();
            Gui("Unlock All Turrets + Slots");
            Gui("+100K money");
            int Marks(string name) => UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Count(r => r.name == name);
            // Riley picked up from the build menu: the four free tower cells get a beam and a ring
            // (wall cells do not take her, farm plots are not cleared).
            TowerManager.HostDrag(100);
            Frames(1);
            Assert.Equal((4, 4), (Marks("BuildAimBeam"), Marks("BuildAimRing")));
            TowerManager.HostBuild("Tower1", 100);
            Frames(1);
            Assert.Equal(0, Marks("BuildAimRing"));
            TowerManager.HostDrag(110);
            Frames(1);
            Assert.Equal(3, Marks("BuildAimBeam"));
        }

        [Fact]
        public void KillsAndHarvestsFloatTheirGainsAndBreachesFlashRed()
        {
            Play();
            Gui("+100K money");
            string log = Log(() =>
            {
                TowerManager.HostBuild("Tower2", 10);
                Click("plate_advance");
                CanvasGroup flash = null;
                Assert.True(FramesUntil(() => (flash = GameObject.Find("Canvas_BreachFlash/Flash")?.GetComponent<CanvasGroup>()) != null));
                // It fades out over 0.45 s (a new breach starts it again).
                Frames(13);
                Assert.InRange(flash.alpha, 0.4f, 0.6f);
                Assert.True(FramesUntil(() => !Shown("Canvas_BreachFlash/Flash"), 120));
                Gui("Kill All Enemies");
            });
            Assert.Matches(@"\[UIOverlayText\] \+[45] SP", log);
            Assert.Contains("[UIOverlayText] +10 SP", log);
        }

        [Fact]
        public void CommsMonitorShowsTheCasterThenGoesBackToIdle()
        {
            Play();
            Gui("Unlock All Turrets + Slots");
            Gui("+100K money");
            TowerManager.HostBuild("Tower1", 100);
            Click("dial_speed");
            // Riley's ability cools down 30 s after she is built.
            Seconds(15.2f);
            Key(KeyCode.Alpha1);
            Assert.Equal("RILEY", TextOf("CommsMonitor/Name/Label"));
            Assert.Equal(GirlColors.Of(GirlId.Riley), GameObject.Find("CommsMonitor/Name/Label").GetComponent<TMPro.TMP_Text>().color);
            Assert.Equal("Riley", GameObject.Find("Comms_Contents/SPR_Portrait").GetComponent<Image>().sprite.name);
            Seconds(3.5f);
            Assert.Equal("COMMS", TextOf("CommsMonitor/Name/Label"));
            Assert.False(GameObject.Find("Comms_Contents/SPR_Portrait").GetComponent<Image>().enabled);
        }
    }
}
