/*
 * Runs short gameplay sequences and reads back the HUD's announcements by hierarchy path, checking
 * text, colour and visibility. It covers the centre wave banner, the story-gate banner with its
 * View and Skip buttons, the next-wave terminal preview, the end-of-content card, gallery unlock
 * toasts and trust cards. Timing checks wait just past each element's hold or fade, so if those
 * durations change in the UI, the waits here must change with them.
 */
using System.Linq;
using IxriVia.Core;
using IxriVia.UI;
using IxriVia.UI.Apoc;
using Naninovel;
using TDTK;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>Centre banners, the story-gate banner, the next-wave preview and the end-of-content card.</summary>
    public class BannerTests : HudWorld
    {
        /// <summary>
        /// This is the banner's main line; the level box beside it shows the wave number, or ∞ at
        /// the end of the content.
        /// </summary>
        const string BannerText = "Banner/ApocalypseBanner/Content/Label_LevelUp";
        const string BannerBox = "Banner/ApocalypseBanner/LevelBox/Label_PlayerLevel";

        [Fact]
        public void WaveBannerAnnouncesTheWaveThenItsClearWithTheTopDamage()
        {
            Play();
            Click("dial_autofire");
            Click("plate_advance");
            Assert.Equal("THE HORDE IS COMING", TextOf(BannerText));
            Assert.Equal("1", TextOf(BannerBox));
            Assert.False(Shown("Banner/SubLine"));

            // The loop advances one frame at a time, up to 3000 frames, until the damage sub-line
            // appears, which only happens when the wave is cleared.
            for (int i = 0; i < 3000 && !Shown("Banner/SubLine"); i++) Frames(1);
            Assert.Equal("WAVE COMPLETE", TextOf(BannerText));
            // The turret dealt all of it; "MC" shows as the player's name.
            Assert.Equal("TOP DAMAGE: Marcus 100%", TextOf("Banner/SubLine/Label"));
            // Fade in, hold 1.6 s plus 1.2 s for the damage line, fade out.
            Seconds(3.2f);
            // The banner is still up at 3.2 s and gone by 3.8 s.
            Assert.True(Shown("Canvas_WaveBanner/Banner"));
            Seconds(0.6f);
            Assert.False(Shown("Canvas_WaveBanner/Banner"));
        }

        [Fact]
        public void WaveBannerShowsEndlessAndDefeatButNoWaveOutsideGameplay()
        {
            Play();
            // A wave start synced while in VN mode must not raise the banner.
            Session.SetMode(AppMode.VN);
            Waves.SyncWaveStarted(7);
            Frames(1);
            Assert.False(Shown("Canvas_WaveBanner/Banner"));
            Session.SetMode(AppMode.Gameplay);

            // The test end-of-content event switches the banner text, shows ∞ in the box and turns
            // the advance plate into a red ENDLESS.
            Gui("Raise Test EOC");
            Frames(1);
            Assert.Equal("STORY COMPLETE FOR THIS RELEASE: ENDLESS MODE UNLOCKED", TextOf(BannerText));
            Assert.Equal("∞", TextOf(BannerBox));
            Assert.Equal("ENDLESS", TextOf("plate_advance/Text"));
            TMP_Text plate = GameObject.Find("plate_advance/Text").GetComponent<TMP_Text>();
            Assert.Equal(UiSprites.TerminalRed, plate.color);
            // At the end of the content the advance plate starts an endless run.
            Click("plate_advance");
            Assert.True(EndlessSurvivalController.Running);
            // Once the endless run starts, the plate turns green.
            Assert.Equal(UiSprites.TerminalGreen, plate.color);

            // Losing all life shows the defeat line and hides the level box.
            GameControl.LostLife(GameControl.GetLife());
            Assert.Equal("DEFEAT: RETURNING TO CHECKPOINT", TextOf(BannerText));
            Assert.False(Shown("Banner/ApocalypseBanner/LevelBox"));
        }

        [Fact]
        public void StoryGateBannerViewPlaysTheChapterAndSkipClearsTheGate()
        {
            Play();
            PlayWave();
            // The first cleared wave raises Riley's chapter as a story gate, and the next-wave
            // terminal stays hidden while the gate is up.
            Assert.True(StoryUnlockController.Instance.IsGated);
            Assert.Equal("New story available: Riley joins", TextOf("StoryGateBanner/Panel/Message"));
            Assert.False(Shown("LTS_FirstWaveHint/Box_WaveTerminal"));

            Click("ViewButton");
            // Ten frames after View, play is back in gameplay with the gate cleared and the panel
            // hidden.
            Frames(10);
            Assert.Equal(AppMode.Gameplay, Session.Mode);
            Assert.False(StoryUnlockController.Instance.IsGated);
            Assert.False(Shown("StoryGateBanner/Panel"));

            // A second gate, raised from the dev menu, is dismissed with Skip and clears just as
            // View did.
            Gui("Raise Test Story Gate");
            Frames(2);
            Assert.True(Shown("StoryGateBanner/Panel"));
            Assert.Equal("Skip Story", TextOf("SkipButton/Label"));
            Click("SkipButton");
            Assert.False(StoryUnlockController.Instance.IsGated);
            Assert.False(Shown("StoryGateBanner/Panel"));
        }

        [Fact]
        public void NextWavePreviewShowsOnlyBetweenWaves()
        {
            Play();
            Frames(31);
            // The preview reports the next wave's enemy count (6); trailing underscores are
            // trimmed before comparing.
            Assert.Equal("> NEXT WAVE:\n> 6 ENEMIES", TextOf("Box_WaveTerminal/Screen/TerminalText").TrimEnd('_'));
            // Opening the gallery hides the preview, and closing it brings the preview back.
            Click("GalleryButton");
            Frames(31);
            Assert.False(Shown("LTS_FirstWaveHint/Box_WaveTerminal"));
            Click("Button_Close");
            Frames(31);
            Assert.True(Shown("LTS_FirstWaveHint/Box_WaveTerminal"));

            // The preview stays hidden while a wave runs and while the story gate that follows it
            // is up. After Skip it shows the 6-enemy preview again.
            Click("plate_advance");
            Frames(31);
            Assert.False(Shown("LTS_FirstWaveHint/Box_WaveTerminal"));
            PlayWave(false);
            Frames(31);
            Assert.False(Shown("LTS_FirstWaveHint/Box_WaveTerminal"));
            Click("SkipButton");
            Frames(31);
            Assert.Equal("> NEXT WAVE:\n> 6 ENEMIES", TextOf("Box_WaveTerminal/Screen/TerminalText").TrimEnd('_'));
        }

        [Fact]
        public void EndOfContentCardShowsOncePerSessionWithTheBestRunAndALateDismiss()
        {
            Play();
            Session.Current.endlessRunCount = 2;
            // 125.9 s is shown as 02:05, so the seconds are cut off rather than rounded up to
            // 02:06.
            Session.Current.endlessBestSeconds = 125.9f;
            Gui("Raise Test EOC");
            Assert.Equal("End of current build content", TextOf("Canvas_EndOfContent/Panel/Title"));
            Assert.Equal("BEST SURVIVAL: 02:05  ·  RUNS: 2", TextOf("Canvas_EndOfContent/Panel/RecordLine"));
            // The card opens with no dismiss button; after 3.1 s the dismiss button is shown and
            // can be clicked.
            Assert.False(Shown("Canvas_EndOfContent/Panel/SubscribeStarButton"));
            Assert.False(Shown("Canvas_EndOfContent/Panel/DismissButton"));
            Seconds(3.1f);
            Click("Canvas_EndOfContent/Panel/DismissButton");
            Assert.False(Shown("Canvas_EndOfContent/Panel"));

            // Clearing and raising the event again shows nothing, because the card shows only once
            // per session.
            Gui("Clear EOC");
            Gui("Raise Test EOC");
            Assert.False(Shown("Canvas_EndOfContent/Panel"));
        }

        [Fact]
        public void EndOfContentCardShowsOnceWhenASaveAtTheEndIsContinued()
        {
            // A save that has reached wave 180 with both tutorials seen is continued from slot 1,
            // and the card appears within 5 frames.
            SaveSystem.Save(new SaveData { lastWaveCompleted = 180, tutorialSeen = true, tutorialGirlSeen = true, unlockedStoryScenes = { "Scene_4_12" } });
            Click("NewGameButton");
            Click("Slot1/Button_CONTINUE");
            Frames(5);
            Assert.True(Shown("Canvas_EndOfContent/Panel"));

            Seconds(3.1f);
            Click("Canvas_EndOfContent/Panel/DismissButton");
            // Going back to the main menu and continuing the same slot again must not show the
            // card a second time.
            Key(KeyCode.Escape);
            Click("Button_MAIN MENU");
            Click("NewGameButton");
            Click("Slot1/Button_CONTINUE");
            Frames(5);
            Assert.False(Shown("Canvas_EndOfContent/Panel"));
        }

        [Fact]
        public void GalleryUnlockToastsQueueOneAtATime()
        {
            Play();
            Gui("Unlock All Turrets + Slots");
            Gui("+100K money");
            TowerManager.HostBuild("Tower1", 100);
            // Nine credits are given under distinct wave numbers 1000 to 1008, so the credit from
            // the played wave is Riley's tenth.
            for (int i = 0; i < 9; i++) Session.Current.CreditWave("Riley", 1000 + i);
            // The wave's credit is Riley's tenth: both her 5- and 10-credit scenes unlock.
            PlayWave();
            Assert.Equal(new[] { "NEW INTIMATE SCENE UNLOCKED: RILEY", "Open the GALLERY to watch it" },
                GameObject.Find("Canvas_GalleryToast/Toast").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            // At 4.3 s a toast is still shown, since the second scene's toast is queued behind the
            // first. By 8.5 s the whole toast canvas is gone.
            Seconds(4.3f);
            Assert.True(Shown("Canvas_GalleryToast/Toast"));
            Seconds(4.2f);
            Assert.False(Shown("Canvas_GalleryToast"));

            // The HUD switched off mid-toast and on again shows what was still queued, then ends.
            for (int i = 0; i < 10; i++) Session.Current.CreditWave("Val", 1000 + i);
            // Val's ten credits are applied directly, so her unlock is queued while the HUD is
            // toggled off and on.
            GirlWaveCreditTracker.ApplyUnlocks(Session.Current, "Val");
            Frames(1);
            GameObject hud = Object.FindAnyObjectByType<HudAlerts>().gameObject;
            hud.SetActive(false);
            hud.SetActive(true);
            Frames(30);
            Assert.Equal("NEW INTIMATE SCENE UNLOCKED: VAL", TextOf("Canvas_GalleryToast/Toast"));
            Seconds(4.3f);
            Assert.False(Shown("Canvas_GalleryToast"));
        }

        [Fact]
        public void TrustChangesSlideInAsStackedCards()
        {
            Play();
            var player = (ScriptPlayer)Engine.GetService<IScriptPlayer>();
            // Trust commands run straight through the script player, without a script file.
            player.HostRunLine("@trust Riley amount:2 id:first_kiss");
            player.HostRunLine("@trust Val amount:-1 id:cold_shoulder");
            Frames(30);
            RectTransform[] cards = GameObject.Find("LTS_TrustPopupCanvas").GetComponentsInChildren<RectTransform>()
                .Where(r => r.name == "TrustCard").ToArray();
            Assert.Equal(2, cards.Length);
            Assert.Equal(new[] { "▲", "TRUST INCREASED", "RILEY" }, cards[0].GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            Assert.Equal(new[] { "▼", "TRUST DECREASED", "VAL" }, cards[1].GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            // Cards stack 80 units apart, with the first card above the second.
            Assert.Equal(80f, cards[0].anchoredPosition.y - cards[1].anchoredPosition.y);
            Seconds(3.3f);
            // All cards are gone within 3.3 s.
            Assert.Null(GameObject.Find("LTS_TrustPopupCanvas/TrustCard"));
        }
    }
}
