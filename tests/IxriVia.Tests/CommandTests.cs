/*
 * Drives the project's own Naninovel commands from script lines and checks what each one does to
 * the UI, the background actors, the audio service and the save. Each test enters VN mode and then
 * feeds lines through Nani, which hands back an Awaitable so the test can see whether a command is
 * still running. Frames or seconds are then advanced, and the test reads back the dialogue
 * printer, the CG overlay, the timeskip card under Card, background tints and the sound effects
 * that are playing. Small helpers look up background actors by id and find which moan take is
 * sounding.
 */
using System.IO;
using System.Linq;
using IxriVia.VN;
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The project's Naninovel commands, each run from a script line in VN mode.</summary>
    public class CommandTests : VnWorld
    {
        /// <summary>
        /// Root of the timeskip card. The curtain bars, scrim, caption and video are read as
        /// children of this path, and the card counts as closed once this path is no longer shown.
        /// </summary>
        const string Card = "Canvas_Timeskip/Root";

        /// <summary>
        /// Fetches the actor by id from the Naninovel background manager on every call. It serves
        /// both the CG video actor and the tint reads.
        /// </summary>
        static IBackgroundActor Back(string id) => Service<IBackgroundManager>().GetActor(id);

        static bool SfxPlaying(string path) => Service<IAudioManager>().IsSfxPlaying(path);

        /// <summary>
        /// Gives the first of the three takes that the audio service reports as playing, or null
        /// when none is. A different result between two checks therefore shows the moan has moved
        /// to another take.
        /// </summary>
        static string PlayingTake() =>
            new[] { "moan_riley_01", "moan_riley_02", "moan_riley_03" }.FirstOrDefault(SfxPlaying);

        [Fact]
        public void CgBreakHidesThePrinterShowsTheOverlayOnItsClipAndFinishEndsIt()
        {
            EnterVn();
            Nani("Riley: Hi.");
            // The command is still running after the frames it was given, so it waits for the
            // player rather than ending on a timer.
            Awaitable run = Nani("@cgBreak CG_Riley_1_p1_a1", 30);
            Assert.False(run.IsCompleted);
            Assert.False(Shown("NaninovelUI/DialoguePrinter"));
            Assert.Equal("FINISH", TextOf("CGSceneOverlay/Buttons/Finish"));
            // The clip plays on the background actor with id CGVideo, and that actor's appearance
            // is the clip name passed to cgBreak.
            var cg = (CGVideoBackground)Back("CGVideo");
            Assert.Equal("CG_Riley_1_p1_a1", cg.Appearance);
            Assert.True(cg.CurrentVideo.isPlaying);
            // Pressing Finish is what completes the waiting command and takes the overlay buttons
            // away.
            Click("Finish");
            Frames(2);
            Assert.True(run.IsCompleted);
            Assert.False(Shown("CGSceneOverlay/Buttons"));
        }

        [Fact]
        public void SkipModePassesTheCgAndCardCommandsThrough()
        {
            EnterVn();
            Awaitable open = Nani("@cgBreak CG_Riley_1_p1_a1", 10);
            // Naninovel's skip toggle (its control panel button, hidden by the game).
            Resources.FindObjectsOfTypeAll<ControlPanelSkipButton>()[0].GetComponent<Button>().onClick.Invoke();
            Frames(2);
            // Turning skip on also completes the cgBreak that was already waiting.
            Assert.True(open.IsCompleted);
            Assert.False(Shown("CGSceneOverlay/Buttons"));
            Nani("Riley: Hi.");
            // In skip mode each of these commands completes within a single frame, leaves the
            // printer visible and never opens the timeskip card.
            foreach (string line in new[] { "@cgBreak", "@cgWatch", "@timeskip night", "@blackFade" })
            {
                // The line is passed as the message so that a failure names the command that did
                // not pass.
                Assert.True(Nani(line, 1).IsCompleted, line);
            }
            Assert.True(Shown("NaninovelUI/DialoguePrinter"));
            Assert.False(Shown(Card));
        }

        [Fact]
        public void CgWatchWaitsForTheClipAndAContinuePressSkipsAhead()
        {
            EnterVn();
            Nani("@cgBreak CG_Riley_1_p1_a1", 10);
            Click("Continue");
            Awaitable watch = Nani("@cgWatch", 30);
            Assert.False(watch.IsCompleted);
            // Space serves as the continue press that jumps the clip ahead.
            Key(KeyCode.Space);
            // The 5 s clip jumps to 0.5 s before its end and is watched out from there.
            Frames(40);
            Assert.True(watch.IsCompleted);
        }

        [Fact]
        public void CgWatchWarnsAndReturnsWhenTheAskedClipIsNotPlaying()
        {
            EnterVn();
            Nani("@cgBreak CG_Riley_1_p1_a1", 10);
            Click("Continue");
            // The clip asked for differs from the one cgBreak started, yet the command still ends
            // on its own within the next 80 frames.
            Awaitable watch = Nani("@cgWatch CG_Riley_1_p2_a1", 300);
            Assert.False(watch.IsCompleted);
            Frames(80);
            Assert.True(watch.IsCompleted);
        }

        [Fact]
        public void CurtainOpenOpensTheCurtainATimeskipHeld()
        {
            EnterVn();
            // With open:false the command completes but leaves the curtain bars up, so the card
            // stays shown until curtainOpen runs.
            Assert.True(Nani("@timeskip dawn open:false").IsCompleted);
            Assert.True(Shown(Card + "/BarTop"));
            Assert.True(Nani("@curtainOpen", 40).IsCompleted);
            Assert.False(Shown(Card));
        }

        [Fact]
        public void BlackFadeCoversTheScreenForItsDuration()
        {
            EnterVn();
            Awaitable run = Nani("@blackFade", 60);
            // The scrim is fully opaque straight after the command starts.
            Assert.Equal(1f, GameObject.Find(Card + "/Scrim").GetComponent<Image>().color.a);
            Frames(64);
            Assert.True(run.IsCompleted);
            Assert.False(Shown(Card));
            // Shorter than its two fades, it still takes both (0.9 s).
            run = Nani("@blackFade 0.2", 50);
            Assert.False(run.IsCompleted);
            Frames(6);
            Assert.True(run.IsCompleted);
        }

        [Fact]
        public void FlickerDimsTheChapterBackgroundUntilOff()
        {
            EnterVn();
            // At power 0.5 the red tint dips below 0.95 within 120 frames but never below 0.5, and
            // flicker off brings back pure white at once.
            Nani("@flicker power:0.5");
            float darkest = DarkestTint("Chapter1", 120);
            Assert.InRange(darkest, 0.5f, 0.95f);
            Nani("@flicker off");
            Assert.Equal(Color.white, Back("Chapter1").TintColor);
        }

        /// <summary>Runs the frames one by one and gives the darkest red tint the background took.</summary>
        private float DarkestTint(string background, int frames)
        {
            // Starts at full red, so a background that never dims returns 1.
            float darkest = 1f;
            for (int i = 0; i < frames; i++)
            {
                Frames(1);
                darkest = Mathf.Min(darkest, Back(background).TintColor.r);
            }
            return darkest;
        }

        [Fact]
        public void FlickerDefaultsClampingAndLeavingVn()
        {
            EnterVn();
            // With no arguments the flicker acts on Chapter1 at a mild strength, keeping red
            // between 0.92 and 0.999.
            Nani("@flicker");
            float darkest = DarkestTint("Chapter1", 120);
            Assert.InRange(darkest, 0.92f, 0.999f);
            // A power of 3 still never takes red below 0.5, so large powers are capped.
            Nani("@flicker play id:MainBackground power:3");
            Assert.True(DarkestTint("MainBackground", 120) >= 0.5f);
            // Leaving VN through the debug overlay resets the flickered background to white within
            // one frame.
            Gui("→ Gameplay");
            Frames(1);
            Assert.Equal(Color.white, Back("MainBackground").TintColor);
        }

        [Fact]
        public void MoanPlaysItsTakesOneAfterAnotherUntilStopMoan()
        {
            EnterVn();
            Nani("@moan moan_riley");
            string first = PlayingTake();
            Assert.NotNull(first);
            // After 1.2 s a different take is playing.
            Seconds(1.2f);
            Assert.NotEqual(first, PlayingTake());
            Nani("@stopMoan");
            Assert.Null(PlayingTake());
        }

        [Fact]
        public void MoanIgnoresMissingTakesAndRestartsAfterTheEngineCameBack()
        {
            EnterVn();
            // A prefix with no takes starts nothing and raises no error.
            Nani("@moan nobody");
            Assert.Null(PlayingTake());
            Nani("@moan moan_riley");
            // The engine is torn down during a moan and brought back up. A moan started afterwards
            // must play again.
            Engine.Destroy();
            Seconds(1.2f);
            Engine.HostInitialize();
            Nani("@moan moan_riley");
            Assert.NotNull(PlayingTake());
            Nani("@stopMoan");
        }

        [Fact]
        public void TimeskipPlaysTheLaterClipUnderItsCaption()
        {
            EnterVn();
            Awaitable run = Nani("@timeskip", 60);
            // With no arguments the caption reads SOME TIME LATER and the card's video is shown.
            // The card closes by itself within 320 frames.
            Assert.Equal("SOME TIME LATER", TextOf(Card + "/Caption"));
            Assert.True(Shown(Card + "/Video"));
            Frames(320);
            Assert.True(run.IsCompleted);
            Assert.False(Shown(Card));
        }

        [Fact]
        public void TimeskipHoldsTheCurtainWhenAskedAndAForgottenCurtainOpensAfterEightSeconds()
        {
            EnterVn();
            // A clip's card holds the curtain shut too, until the curtain is opened.
            Nani("@timeskip night open:false");
            Assert.True(Shown(Card + "/BarTop"));
            Assert.Equal(1f, GameObject.Find(Card + "/Scrim").GetComponent<Image>().color.a);
            Assert.True(Nani("@curtainOpen", 40).IsCompleted);
            Assert.False(Shown(Card));
            Awaitable run = Nani("@timeskip dawn open:false", 100);
            Assert.Equal("[timeskip.dawn]", TextOf(Card + "/Caption"));
            Frames(80);
            Assert.True(run.IsCompleted);
            // The command has completed, yet the top bar still has a height of 542, so the curtain
            // is still shut.
            Assert.Equal(542f, GameObject.Find(Card + "/BarTop").GetComponent<RectTransform>().sizeDelta.y);
            // Nothing opens the curtain here, and after 8.2 s the card is gone.
            Seconds(8.2f);
            Assert.False(Shown(Card));
        }

        [Fact]
        public void TrustAddsTheGirlsCreditsOncePerChoiceAndSaves()
        {
            EnterVn();
            // The same id given twice is counted once, so credits come to 2 rather than 4, and the
            // id is written to save.json on disk.
            Nani("@trust Riley amount:2 id:first_kiss");
            Nani("@trust Riley amount:2 id:first_kiss");
            Assert.Equal(2, Session.Current.GetWaveCredits("Riley"));
            Assert.Contains("first_kiss", File.ReadAllText(Path.Combine(DataDir, "save.json")));
        }

        [Fact]
        public void TrustDefaultsToOneUnderTheScriptLineKeyAndTakesCreditsBack()
        {
            EnterVn();
            // Without an amount or id the command adds one credit and records a choice key that
            // begins with the script name and a colon.
            Nani("@trust Riley");
            Assert.Equal(1, Session.Current.GetWaveCredits("Riley"));
            Assert.StartsWith("Scene_1_1:", Session.Current.consumedTrustChoices[0]);
            // With no girl named, nothing is credited and the id is not recorded. A negative
            // amount takes credit back, here from 1 to 0.
            Nani("@trust amount:3 id:nobody");
            Nani("@trust Riley amount:-1 id:slap");
            Assert.Equal(0, Session.Current.GetWaveCredits("Riley"));
            Assert.DoesNotContain("nobody", Session.Current.consumedTrustChoices);
        }
    }
}
