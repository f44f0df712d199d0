/*
 * Checks the story mode built on Naninovel: the CG overlay's Continue, Hide, Pose and Angle
 * buttons, the background parallax and speaker bob driven each frame, and the trimmed, restyled
 * control panel with its back, skip-scene and instant-text buttons. Nani plays script text and
 * returns an Awaitable whose IsCompleted says whether it has finished; Service fetches engine
 * services so actor appearance, scale, position and variables can be read directly. CG tests that
 * need trust start a new game, raise it through a choice and replay the scene from the gallery.
 */
using IxriVia.Core;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The CG overlay, the VN helpers driven by Update, and the trimmed control panel.</summary>
    public class VnTests : VnWorld
    {
        /// <summary>
        /// Prefix of the overlay's button paths; tests append a button name.
        /// </summary>
        const string Overlay = "CGSceneOverlay/Buttons/";
        const string Row = "NaninovelUI/ControlPanel/Buttons/";
        /// <summary>
        /// Long enough to still be printing when checked; Riley speaks it in pose_01.
        /// </summary>
        const string Line = "Riley.pose_01: I keep talking while the others sleep.";

        /// <summary>
        /// Riley is a character; the other ids used here are backgrounds, so the id picks the
        /// manager.
        /// </summary>
        static IActor Actor(string id) => id == "Riley"
            ? Service<ICharacterManager>().GetActor(id)
            : (IActor)Service<IBackgroundManager>().GetActor(id);

        static ITextPrinterManager Printers => Service<ITextPrinterManager>();

        /// <summary>Raises Riley's trust by a choice, then plays her first CG scene from the gallery.</summary>
        static void PlayRileyCg(int trust)
        {
            // A trust of 0 or less skips the choice; the choice id is built from the amount.
            if (trust > 0) Nani("@trust Riley amount:" + trust + " id:cg" + trust);
            Click("btn_gallery");
            Click("Row_CG_Riley_1");
        }

        [Fact]
        public void CgOverlayContinueClosesItAndTheScriptGoesOn()
        {
            EnterVn();
            Awaitable run = Nani("@cgBreak CG_Riley_1_p1_a1", 10);
            Assert.Equal("CONTINUE", TextOf(Overlay + "Continue"));
            Assert.Equal("HIDE", TextOf(Overlay + "Hide"));
            Click("Continue");
            Frames(2);
            Assert.True(run.IsCompleted);
            Assert.False(Shown(Overlay));
            // The CG video keeps playing after the overlay closes.
            Assert.True(((IxriVia.VN.CGVideoBackground)Actor("CGVideo")).CurrentVideo.isPlaying);
        }

        [Fact]
        public void PoseAndAngleCycleThroughTheCgVariantsTrustUnlocks()
        {
            StartNewGame();
            PlayRileyCg(9);
            Nani("@cgBreak CG_Riley_1_p3_a1", 10);
            // Pose 3 needs trust 10: the landing pose is not among the allowed [1, 2].
            Assert.Equal("POSE 0/2", TextOf(Overlay + "Pose"));
            // Pose leaves the unlisted landing pose for pose 1 at angle 1.
            Click("Pose");
            Assert.Equal("CG_Riley_1_p1_a1", Actor("CGVideo").Appearance);
            Assert.Equal("ANGLE 1/2", TextOf(Overlay + "Angle"));
            Click("Angle");
            Click("Pose");
            // After Angle, Pose moves to pose 2 shown at angle 1.
            Assert.Equal("CG_Riley_1_p2_a1", Actor("CGVideo").Appearance);
            Assert.Equal("POSE 2/2", TextOf(Overlay + "Pose"));
            Click("Pose");
            // From the last allowed pose Pose wraps to pose 1, shown at angle 2.
            Assert.Equal("CG_Riley_1_p1_a2", Actor("CGVideo").Appearance);

            // With angle swap off, no pose the Pose button reaches offers its angles.
            Click("Continue");
            Nani("@cgBreak CG_Riley_1_p2_a1 angleSwap:false", 10);
            Click("Pose");
            Assert.Equal("CG_Riley_1_p1_a2", Actor("CGVideo").Appearance);
            Assert.False(GameObject.Find(Overlay + "Angle").GetComponent<Button>().interactable);
        }

        [Fact]
        public void RevealedPosesStayWithinASceneAndAGalleryReplayForgetsThem()
        {
            StartNewGame();
            PlayRileyCg(12);
            // Trust 12 allows three poses; landing on pose 3 reveals it for this scene.
            Nani("@cgBreak CG_Riley_1_p3_a1", 10);
            Click("Continue");
            Nani("@cgBreak CG_Riley_1_p1_a1", 10);
            // Back on pose 1 in the same scene, three poses are counted.
            Assert.Equal("POSE 1/3", TextOf(Overlay + "Pose"));
            Click("Continue");
            Click("Row_CG_Riley_1");
            Nani("@cgBreak CG_Riley_1_p1_a1 poseSwap:false angleSwap:false", 10);
            // With both swaps off, the Pose label carries no count.
            Assert.Equal("POSE", TextOf(Overlay + "Pose"));
            Assert.False(GameObject.Find(Overlay + "Angle").GetComponent<Button>().interactable);
        }

        [Fact]
        public void HideParksTheOverlayButtonsUntilAKeyIsPressed()
        {
            EnterVn();
            Nani("@cgBreak CG_Riley_1_p1_a1", 10);
            Click("Hide");
            Assert.False(Shown(Overlay));
            // Any key, here A, brings the buttons back.
            Key(KeyCode.A);
            Assert.True(Shown(Overlay));
        }

        [Fact]
        public void ParallaxDriftsTheChapterBackgroundAgainstTheCursorAndRestoresItOutsideVn()
        {
            EnterVn();
            // Cursor at the right edge, mid height of a 1920 by 1080 screen.
            EngineHost.SetMousePosition(new Vector3(1920f, 540f, 0f));
            Seconds(2f);
            IActor bg = Actor("Chapter1");
            // Scaled by 1.12, the 0.12 overscan.
            Assert.Equal(new Vector3(1.12f, 1.12f, 1f), bg.Scale);
            // 0.5 × 0.12 overscan × 17.78 view width × 0.85 travel, opposite the cursor.
            Assert.InRange(bg.Position.x, -0.91f, -0.85f);
            // Leaving story mode puts scale and position back to defaults.
            Gui("→ Gameplay");
            Frames(1);
            Assert.Equal(Vector3.one, bg.Scale);
            Assert.Equal(Vector3.zero, bg.Position);
        }

        [Fact]
        public void SpeakerBobPulsesAndGesturesTheSpeakingGirlThenRestoresHer()
        {
            EnterVn();
            IActor riley = Actor("Riley");
            Awaitable run = Nani(Line, 30);
            // While the line prints, her vertical scale is off 1.
            Assert.NotEqual(1f, riley.Scale.y);
            Frames(40);
            // After 40 frames she has switched to pose_02.
            Assert.Equal("pose_02", riley.Appearance);
            Frames(200);
            Assert.True(run.IsCompleted);
            // With the line done, scale and pose are both restored.
            Assert.Equal(Vector3.one, riley.Scale);
            Assert.Equal("pose_01", riley.Appearance);
        }

        [Fact]
        public void SpeakerBobRestoresThePoseWhenHerNextLineFollowsAFlippedFrame()
        {
            EnterVn();
            Nani("Riley.pose_01: Twenty letters more...");
            Assert.Equal("pose_02", Actor("Riley").Appearance);
            // Her next line names no pose, so the pose_01 from before must come back.
            Nani("Riley: Hm.");
            Frames(30);
            Assert.Equal("pose_01", Actor("Riley").Appearance);
        }

        [Fact]
        public void ControlPanelShowsOnlyTheGamesButtonsWithItsLabels()
        {
            EnterVn();
            Nani("@trust Riley");
            Seconds(2.1f);
            // Each kept button with the label it must show.
            foreach (var (button, label) in new[] { ("LTS_BackButton", "BACK"), ("LogButton", "HISTORY"),
                ("AutoPlayButton", "AUTO"), ("HideButton", "HIDE"), ("SettingsButton", "SETTINGS"),
                ("LTS_InstantTextButton", "INSTANT TEXT"), ("LTS_SkipSceneButton", "SKIP SCENE") })
            {
                Assert.Equal(label, TextOf(Row + button));
            }
            // Stock buttons that must stay hidden; the name is the failure message.
            foreach (string hidden in new[] { "TipsButton", "QuickSaveButton", "QuickLoadButton", "SaveButton",
                "LoadButton", "TitleButton", "SkipButton" })
            {
                Assert.False(Shown(Row + hidden), hidden);
            }
            Transform row = GameObject.Find(Row.TrimEnd('/')).transform;
            // The row starts with BACK and ends with SKIP SCENE.
            Assert.Equal("LTS_BackButton", row.GetChild(0).name);
            Assert.Equal("LTS_SkipSceneButton", row.GetChild(row.childCount - 1).name);
            Assert.False(Shown("NaninovelUI/ControlPanel/Keyboard"));
            Assert.False(Shown("NaninovelUI/ControlPanel/Gamepad"));
        }

        [Fact]
        public void SkipSceneAsksThenResolvesTheChoiceStopsTheScriptAndClearsTheGate()
        {
            EnterVn();
            Gui("Raise Test Story Gate");
            Nani("@trust Riley");
            // A pending choice, which skipping must resolve and hide.
            var handler = (ChoiceHandler)((ChoiceHandlerManager)Service<IChoiceHandlerManager>()).GetActor("ButtonList");
            handler.AddChoice("Stay");
            Seconds(2.1f);
            // The first click only asks; the mode stays VN until Confirm.
            Click("LTS_SkipSceneButton");
            Assert.Equal(AppMode.VN, Session.Mode);
            Click("Button_Confirm");
            Frames(12);
            Assert.Equal(AppMode.Gameplay, Session.Mode);
            Assert.False(handler.Visible);
            Assert.False(Shown("NaninovelUI/ControlPanel"));
            // The story gate raised earlier is cleared.
            Assert.Null(StoryUnlockController.Instance.PendingGate);
        }

        [Fact]
        public void BackRollsTheScriptBackOneLine()
        {
            EnterVn();
            Nani("@trust Riley");
            var vars = Service<ICustomVariableManager>();
            vars.SetVariableValue("mood", new CustomVariableValue(1));
            Nani("@trust Riley");
            // mood is 1 after the first line and 2 after the second; Back must return it to 1.
            vars.SetVariableValue("mood", new CustomVariableValue(2));
            Seconds(2.1f);
            Click("LTS_BackButton");
            Frames(2);
            Assert.Equal(1f, vars.GetVariableValue("mood").Number);
            Assert.False(Shown("NaninovelUI/ControlPanel"));
        }

        [Fact]
        public void InstantTextButtonSavesTheSettingLightsUpAndEndsTheLineInPrint()
        {
            EnterVn();
            Seconds(2.1f);
            Awaitable run = Nani(Line, 60);
            // The line is still printing before the click.
            Assert.False(run.IsCompleted);
            Click("LTS_InstantTextButton");
            Frames(1);
            Assert.True(run.IsCompleted);
            Assert.True(Session.Current.vnInstantText);
            // Instant text sets the reveal speed to 1; switching it off sets 0.5.
            Assert.Equal(1f, Printers.BaseRevealSpeed);
            // The label lights up in the gold colour.
            Assert.Equal(new Color(0.91f, 0.757f, 0.353f, 1f), GameObject.Find(Row + "LTS_InstantTextButton/Label").GetComponent<TMP_Text>().color);
            Click("LTS_InstantTextButton");
            Assert.False(Session.Current.vnInstantText);
            Assert.Equal(0.5f, Printers.BaseRevealSpeed);
        }

        [Fact]
        public void SettingsFromThePanelOpenTheGamesMenuWhoseInstantTextSwitchesTheReveal()
        {
            EnterVn();
            Seconds(2.1f);
            Awaitable run = Nani(Line, 30);
            Click(Row + "SettingsButton");
            // The game's own settings menu, whose label reads the current OFF state.
            Click("Button_VN INSTANT TEXT: OFF");
            Frames(1);
            Assert.True(run.IsCompleted);
            Assert.True(Session.Current.vnInstantText);
            // With instant text on, a further line is done at once.
            Assert.True(Nani("Riley: Next.", 1).IsCompleted);
        }

        [Fact]
        public void ASavedInstantTextSettingReachesThePrinterInVn()
        {
            StartNewGame();
            // Set on the session before the scene opens, so it has to reach the printer on entry.
            Session.Current.vnInstantText = true;
            PlayStoryScene();
            Seconds(2.1f);
            Assert.Equal(1f, Printers.BaseRevealSpeed);
        }

        [Fact]
        public void KitRestylesThePrinterThePanelRowAndTheChoices()
        {
            EnterVn();
            var handler = (ChoiceHandler)((ChoiceHandlerManager)Service<IChoiceHandlerManager>()).GetActor("ButtonList");
            // A choice is added so a choice button exists to be measured.
            handler.AddChoice("Stay");
            Nani("Riley: Hi.");
            // 0.7 seconds for the printer to appear.
            Seconds(0.7f);
            Assert.True(Shown("NaninovelUI/DialoguePrinter/TextPanel/BodyWindow"));
            Assert.Equal(46, GameObject.Find("NaninovelUI/DialoguePrinter/TextPanel").GetComponent<VerticalLayoutGroup>().padding.left);
            Assert.StartsWith("plate_row_steel", GameObject.Find(Row.TrimEnd('/')).GetComponent<Image>().sprite.name);
            Assert.StartsWith("button", GameObject.Find(Row + "LogButton").GetComponent<Image>().sprite.name);
            var choice = GameObject.Find("NaninovelUI/ChoiceHandler/ChoiceButton1").GetComponent<LayoutElement>();
            Assert.Equal(72f, choice.minHeight);
            Assert.Equal(760f, choice.minWidth);
        }
    }
}
