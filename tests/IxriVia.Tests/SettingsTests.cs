/*
 * Drives the pause and settings menu through simulated keys, clicks and frames in a running game.
 * For each control it checks both the live effect (time scale, audio channel, screen mode, V-Sync
 * count, language) and what slot 1 holds on disk afterwards, read through PeekSlot. Most tests
 * start a new game and open the menu with Escape. Buttons are found by object names that stay
 * fixed while their labels change, so "Button_COMBAT V-SYNC: ON" is still clicked after it reads
 * OFF. Settings kept in statics are reset in Dispose so they do not carry into later tests.
 */
using System;
using System.IO;
using IxriVia.Audio;
using IxriVia.Core;
using IxriVia.UI;
using IxriVia.VN;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The pause / settings menu: Escape and the clock, sliders, language, display and gameplay toggles, bottom row.</summary>
    public class SettingsTests : GameWorld
    {
        /// <summary>
        /// Prefix of the settings content columns; rows are found by appending a column and a row
        /// name.
        /// </summary>
        const string Col = "Canvas_Settings/PanelRoot/Box/Content/";

        /// <summary>Escape pressed and released (a key held on into the next frame is no new press).</summary>
        static void Escape()
        {
            Key(KeyCode.Escape);
            // Without this frame, two Escape calls in a row would read as one held key, and the
            // second would not close the menu.
            Frames(1);
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so this is false both when the panel is
        /// hidden and when it does not exist.
        /// </summary>
        static bool SettingsOpen => GameObject.Find("Canvas_Settings/PanelRoot") != null;

        public override void Dispose()
        {
            // Settings chosen with no save loaded are kept in statics (as in one run of the game).
            FramePacingController.CombatVsync = true;
            VnTextSpeed.Instant = false;
            base.Dispose();
        }

        [Fact]
        public void EscapePausesTheRunInSettingsAndClosingRestoresTheSpeed()
        {
            StartNewGame();
            Click("dial_speed");
            // The speed dial sets the time scale to 2, which lets the test tell a restored speed
            // from a reset to 1.
            Assert.Equal(2f, Time.timeScale);

            Escape();
            Assert.True(SettingsOpen);
            Assert.Equal("SETTINGS", TextOf("Canvas_Settings/PanelRoot/Box/Label"));
            // Opening settings in a run pauses at 0, and closing restores the earlier speed of 2,
            // not 1.
            Assert.Equal(0f, Time.timeScale);
            Escape();
            Assert.False(SettingsOpen);
            Assert.Equal(2f, Time.timeScale);

            // The X saves too.
            Escape();
            Session.Current.totalKills = 7;
            Click("Close_X");
            Assert.False(SettingsOpen);
            Assert.Equal(2f, Time.timeScale);
            // PeekSlot reads the file, so the 7 kills show that the X wrote the session to disk.
            Assert.Equal(7, SaveSystem.PeekSlot(1).totalKills);

            // On the title Escape opens nothing; the title's SETTINGS opens it without pausing.
            Escape();
            // The Escape above reopened settings in the run, so MAIN MENU can be clicked here.
            Click("Button_MAIN MENU");
            Escape();
            Assert.False(SettingsOpen);
            Click("SettingsButton");
            Assert.True(SettingsOpen);
            Assert.Equal(1f, Time.timeScale);
            Escape();
            Assert.False(SettingsOpen);
        }

        [Fact]
        public void EscapeClosesAnOpenConfirmBeforeItOpensSettings()
        {
            StartNewGame();
            bool confirmed = false;
            ConfirmDialogController.Instance.Show("T", "M", "Y", "N", () => confirmed = true);

            // The first Escape only dismisses the dialog, without running its confirm action; a
            // second press is needed to open settings.
            Escape();
            Assert.False(ConfirmDialogController.Instance.IsOpen);
            Assert.False(SettingsOpen);
            Assert.False(confirmed);
            Escape();

            Assert.True(SettingsOpen);
        }

        [Fact]
        public void HudPauseButtonOpensSettingsAndTheOptionsButtonIsGone()
        {
            StartNewGame();
            Transform hud = GameObject.Find("Canvas_HUDButtons/UIHUDButtons").transform;

            Assert.Null(hud.Find("ButtonOptions"));
            hud.Find("ButtonPause").GetComponent<Button>().onClick.Invoke();
            Assert.True(SettingsOpen);
        }

        [Fact]
        public void AVolumeSliderShowsItsPercentAndGoesIntoTheSave()
        {
            StartNewGame();
            Escape();

            GameObject.Find(Col + "Col_SoundLang/Row_MUSIC/Slider").GetComponent<Slider>().value = 0.456f;
            // The row's second text is the percent. 0.456 shows as 46%, while the channel keeps
            // the unrounded value.
            Assert.Equal("46%", GameObject.Find(Col + "Col_SoundLang/Row_MUSIC").GetComponentsInChildren<TMP_Text>()[1].text);
            Assert.Equal(0.456f, AudioChannels.Music);
            Click("Close_X");
            Assert.Equal(0.456f, SaveSystem.PeekSlot(1).musicVolume);

            // Reopened, the slider reads the channel back.
            Escape();
            Assert.Equal(0.456f, GameObject.Find(Col + "Col_SoundLang/Row_MUSIC/Slider").GetComponent<Slider>().value);
        }

        [Fact]
        public void ThePointerPressedOnAVolumeSliderSetsItAndTheSave()
        {
            StartNewGame();
            Escape();
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 span the track's width and height.
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(Col + "Col_SoundLang/Row_MUSIC/Slider").transform).GetWorldCorners(corners);

            // Pressed a quarter of the way along the track, the slider jumps there.
            EngineHost.SetMousePosition(new Vector3(Mathf.Lerp(corners[0].x, corners[2].x, 0.25f), (corners[0].y + corners[2].y) / 2f, 0f));
            EngineHost.PressKey(KeyCode.Mouse0);
            // Two frames let the press reach the slider and update its label. The saved volume is
            // compared to two decimals because a pointer position only approximates 0.25.
            Frames(2);
            Assert.Equal("25%", GameObject.Find(Col + "Col_SoundLang/Row_MUSIC").GetComponentsInChildren<TMP_Text>()[1].text);
            Click("Close_X");
            Assert.Equal(0.25f, SaveSystem.PeekSlot(1).musicVolume, 2);
        }

        [Fact]
        public void TheLanguageRowRelabelsTheMenuHighlightsTheChoiceAndKeepsIt()
        {
            StartNewGame();
            Escape();

            Click("Row_Language/Lang_ru");
            Assert.Equal("НАСТРОЙКИ", TextOf("Canvas_Settings/PanelRoot/Box/Label"));
            Assert.Equal("ГЛАВНОЕ МЕНЮ", TextOf("Button_MAIN MENU/Label"));
            // The chosen chip turns green and the other is greyed; on close the choice goes both
            // into the save and into PlayerPrefs.
            Assert.Equal(UiKit.Green, LabelOf("Row_Language/Lang_ru").color);
            Assert.Equal(UiKit.Greyed, LabelOf("Row_Language/Lang_en").color);
            Click("Close_X");
            Assert.Equal("ru", SaveSystem.PeekSlot(1).preferredLanguage);
            Assert.Equal("ru", PlayerPrefs.GetString("LTS_Language"));
        }

        static TMP_Text LabelOf(string path) => GameObject.Find(path).GetComponentInChildren<TMP_Text>();

        [Fact]
        public void DisplayButtonsSwitchTheScreenAndTheQualityButtonCyclesTheTiers()
        {
            StartNewGame();
            Escape();

            Click("Button_FULLSCREEN");
            Assert.True(Screen.fullScreen);
            Click("Button_WINDOWED");
            Assert.False(Screen.fullScreen);
            Click("Button_RESOLUTION");
            // Each click moves on to the next resolution, first 2560×1440 and then 1280×720, and
            // Screen.width follows.
            Assert.Equal("RESOLUTION: 2560×1440", TextOf("Button_RESOLUTION/Label"));
            Assert.Equal(2560, Screen.width);
            Click("Button_RESOLUTION");
            Assert.Equal("RESOLUTION: 1280×720", TextOf("Button_RESOLUTION/Label"));

            // High → Very low → Low → Medium → High, each kept in PlayerPrefs.
            string[] cycle = { "GRAPHICS: HIGH", "GRAPHICS: VERY LOW", "GRAPHICS: LOW", "GRAPHICS: MEDIUM" };
            const string quality = "Col_Visual/Button_PERFORMANCE MODE: OFF";
            // The cycle starts wherever the current tier sits and returns there after four clicks.
            // For example, from HIGH (at = 0) the labels read VERY LOW, LOW, MEDIUM, HIGH.
            int at = Array.IndexOf(cycle, TextOf(quality + "/Label"));
            Assert.True(at >= 0);
            for (int i = 1; i <= 4; i++)
            {
                Click(quality);
                Assert.Equal(cycle[(at + i) % 4], TextOf(quality + "/Label"));
                // After every click, the tier stored in PlayerPrefs matches the live
                // PerformanceMode.Quality.
                Assert.Equal((int)PerformanceMode.Quality, PlayerPrefs.GetInt("LTS_QualityTier"));
            }
        }

        [Fact]
        public void CombatVsyncAndInstantTextAreKeptInTheSave()
        {
            StartNewGame();
            Escape();

            Click("Button_COMBAT V-SYNC: ON");
            Click("Button_VN INSTANT TEXT: OFF");
            Assert.Equal("COMBAT V-SYNC: OFF", TextOf("Button_COMBAT V-SYNC: ON/Label"));
            Assert.Equal("VN INSTANT TEXT: ON", TextOf("Button_VN INSTANT TEXT: OFF/Label"));
            // The toggle is written to the save at once, before the menu closes, and V-Sync turns
            // off immediately.
            Assert.False(SaveSystem.PeekSlot(1).combatVsync);
            Assert.Equal(0, QualitySettings.vSyncCount);

            // The menu keeps V-Sync on; the continued run has it off again, as saved.
            Click("Button_MAIN MENU");
            Assert.True(SaveSystem.PeekSlot(1).vnInstantText);
            Frames(1);
            // One frame in the menu turns V-Sync back on. Continuing slot 1 and running five
            // frames applies the saved OFF again.
            Assert.Equal(1, QualitySettings.vSyncCount);
            Click("NewGameButton");
            Click("Slot1/Button_CONTINUE");
            Frames(5);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Escape();
            Assert.Equal("COMBAT V-SYNC: OFF", TextOf("Button_COMBAT V-SYNC: ON/Label"));
        }

        [Fact]
        public void MainMenuSavesAndReturnsToTheTitle()
        {
            StartNewGame(1, "Ann");
            Escape();
            Session.Current.totalKills = 3;

            Click("Button_MAIN MENU");

            // Leaving for the menu saves the session, unpauses to 1, closes settings and disables
            // the HUD canvas.
            Assert.Equal(AppMode.MainMenu, Session.Mode);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(SettingsOpen);
            Assert.Equal("START", TextOf("NewGameButton/Label"));
            Assert.False(GameObject.Find("Canvas_HUD").GetComponent<Canvas>().enabled);
            Assert.Equal(3, SaveSystem.PeekSlot(1).totalKills);
        }

        [Fact]
        public void MainMenuFromTheStoryTellsItsListenersBeforeLeavingTheVn()
        {
            StartNewGame();
            int abandoned = 0;
            Action listener = () => abandoned++;
            SettingsMenuController.BeforeVnAbandonedForMenu += listener;
            // The event is static, so the listener is removed in finally; otherwise it would keep
            // counting in later tests, even if a step here throws.
            try
            {
                Session.SetMode(AppMode.VN);
                // What the VN control panel's rerouted SETTINGS button does.
                SettingsMenuController.Instance.Show();
                Click("Button_MAIN MENU");
                Frames(2);
            }
            finally
            {
                SettingsMenuController.BeforeVnAbandonedForMenu -= listener;
            }

            // The listener fires exactly once for one trip from the story to the menu.
            Assert.Equal(1, abandoned);
            Assert.Equal(AppMode.MainMenu, Session.Mode);
            Assert.Equal("START", TextOf("NewGameButton/Label"));
        }

        [Fact]
        public void BugReportAndPatreonOpenTheirLinksAndExitSavesAndQuits()
        {
            StartNewGame();
            Escape();
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // The host writes an "OpenURL:" line to the console for each opened link. Capturing
            // Console.Out lets the test read those lines, and finally restores it.
            Console.SetOut(log);
            try
            {
                Click("Button_REPORT A BUG");
                Click("Button_JOIN PATREON");
                Session.Current.totalKills = 5;
                Click("Button_EXIT GAME");
            }
            finally
            {
                Console.SetOut(console);
            }

            // The bug-report mail link carries the build and the current language,
            // percent-encoded.
            Assert.Contains("OpenURL: mailto:contact@studio.example?subject=%5BLTS%200.4.1%5D%20Bug%20report&body=Describe%20the%20bug", log.ToString());
            Assert.Contains("Language%3A%20en", log.ToString());
            Assert.Contains("OpenURL: https://patreon.com/examplestudio", log.ToString());
            // EXIT asks the host to quit and saves first, as the 5 kills on disk show.
            Assert.True(EngineHost.QuitRequested);
            Assert.Equal(5, SaveSystem.PeekSlot(1).totalKills);
        }

        [Fact]
        public void ThePatreonButtonSweepsASheenEveryFewSeconds()
        {
            StartNewGame();
            Escape();
            Transform patreon = GameObject.Find("Button_JOIN PATREON").transform;
            Transform sheen = patreon.Find("Sheen");

            // Traced here: the sheen is hidden half a second in, shown by 0.8 s, moves right over
            // the next 0.3 s, and is hidden again by 1.8 s.
            Seconds(0.5f);
            Assert.False(sheen.gameObject.activeSelf);
            Seconds(0.3f);
            Assert.True(sheen.gameObject.activeSelf);
            float x = ((RectTransform)sheen).anchoredPosition.x;
            Seconds(0.3f);
            Assert.True(((RectTransform)sheen).anchoredPosition.x > x);
            Seconds(1f);
            Assert.False(sheen.gameObject.activeSelf);
            Assert.Null(patreon.Find("GlowBar0"));
        }
    }
}
