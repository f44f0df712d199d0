/*
 * Drives the spotlight tutorial through the HUD: opening it by hand and paging with Next or Skip,
 * the timed auto-show on a fresh save, and the three girl steps after the first story gate. Card
 * reads the visible texts of the card, whose first two are title and progress, and Part reaches
 * the overlay's dim and frame pieces so their sizes and placement can be checked. Time scale is
 * read around each run to show the overlay pauses play and gives back the speed set before it.
 */
using System.IO;
using System.Linq;
using IxriVia.Core;
using IxriVia.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The spotlight tutorial: its steps, its auto-show and the girl steps after the first story gate.</summary>
    public class TutorialTests : HudWorld
    {
        /// <summary>Title, progress and body of the tutorial card, as shown.</summary>
        static string[] Card() =>
            GameObject.Find("Canvas_Tutorial/Card").GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

        /// <summary>
        /// Transform.Find also reaches inactive children, which the checks on a hidden Frame0 need.
        /// </summary>
        static RectTransform Part(string name) => (RectTransform)GameObject.Find("Canvas_Tutorial").transform.Find(name);

        [Fact]
        public void TutorialStepsThroughOnItsClicksAndGivesTimeBack()
        {
            Play();
            // The speed dial is changed first so the final 2 shows the tutorial gives back the
            // chosen speed rather than 1.
            Click("dial_speed");
            Click("btn_help");
            Assert.True(TutorialOverlayController.IsOpen);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(new[] { "YOUR TURRET", "1 / 10" }, Card().Take(2));
            Assert.Null(GameObject.Find("Canvas_TutorialHelp"));

            Click("Card/Next");
            Click("Card/Next");
            // Step 3 lights the first girl tower: none is built, so the whole screen dims.
            Assert.Equal(new[] { "TOWERS", "3 / 10" }, Card().Take(2));
            // One dim piece the size of the 1920 by 1080 reference screen covers everything.
            Assert.Equal(new Vector2(1920f, 1080f), Part("Dim0").sizeDelta);
            Assert.False(Part("Frame0").gameObject.activeSelf);
            for (int i = 0; i < 5; i++) Click("Card/Next");
            // Step 8 lights the utility block at the right: the card sits left of the hole.
            Assert.Equal("8 / 10", Card()[1]);
            Assert.True(Part("Frame0").gameObject.activeSelf);
            RectTransform card = Part("Card");
            // The card's right edge must sit 40 left of the frame's x plus 3, to two decimals.
            Assert.Equal(Part("Frame2").anchoredPosition.x + 3f - 40f, card.anchoredPosition.x + card.sizeDelta.x, 2);
            Click("Card/Next");
            Click("Card/Next");
            // On the last step Next reads GOT IT and closes the overlay.
            Assert.Equal("GOT IT", TextOf("Card/Next/Text"));
            Click("Card/Next");
            Assert.False(TutorialOverlayController.IsOpen);
            Assert.Equal(2f, Time.timeScale);

            Click("HelpButton");
            // Skip closes it at once, with the same time restore.
            Click("Card/Skip");
            Assert.False(TutorialOverlayController.IsOpen);
            Assert.Equal(2f, Time.timeScale);
        }

        [Fact]
        public void TutorialShowsItselfAfterSixQuietSecondsOncePerSave()
        {
            StartNewGame(1, "Marcus");
            Seconds(3f);
            // A screen opening restarts the count.
            Click("GalleryButton");
            Click("Button_Close");
            Seconds(5f);
            Assert.False(TutorialOverlayController.IsOpen);
            Seconds(1.2f);
            Assert.True(TutorialOverlayController.IsOpen);
            Assert.Equal("1 / 10", Card()[1]);
            // The seen flag reaches the save file right away.
            Assert.Contains("\"tutorialSeen\": true", File.ReadAllText(Path.Combine(DataDir, "save.json")));

            Click("Card/Skip");
            // After a skip, 6.5 quiet seconds bring nothing, since the flag is already set.
            Seconds(6.5f);
            Assert.False(TutorialOverlayController.IsOpen);
        }

        [Fact]
        public void GirlStepsOpenShortlyAfterTheFirstStoryGateClears()
        {
            Play();
            // The flag is cleared so the girl steps are due.
            Session.Current.tutorialGirlSeen = false;
            PlayWave();
            Seconds(2f);
            Assert.False(TutorialOverlayController.IsOpen);
            // Ending the scene starts the wait; the steps open between 1.4 and 1.6 seconds later.
            Click("SkipButton");
            Seconds(1.4f);
            Assert.False(TutorialOverlayController.IsOpen);
            Seconds(0.2f);
            Assert.True(TutorialOverlayController.IsOpen);
            Assert.Equal(new[] { "THE GIRLS", "1 / 3" }, Card().Take(2));
            Assert.True(Session.Current.tutorialGirlSeen);
            Click("Card/Next");
            Click("Card/Next");
            Assert.Equal("GOT IT", TextOf("Card/Next/Text"));
        }
    }
}
