/*
 * Checks the title screen in a fresh game world: localized button labels and the credits panel,
 * and language chips that relabel the title before and after a visit to gameplay. It also covers
 * the router that shows HUD canvases only in gameplay, and the kit skin with its sprites, press
 * and flash effects, shrink-to-fit labels and opacity guard. Objects are found by scene path, and
 * effects are checked after stepping frames or seconds on the engine host.
 */
using System;
using System.IO;
using IxriVia.Core;
using IxriVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The restyled title, its language chips, the canvas router and the kit skin with its button effects.</summary>
    public class TitleTests : GameWorld
    {
        const string Buttons = "TitleUI/ButtonsPanel/";

        /// <summary>
        /// Needs a child named Label directly under the given object, unlike a search through all
        /// children.
        /// </summary>
        static TMP_Text LabelOf(string path) => GameObject.Find(path + "/Label").GetComponent<TMP_Text>();

        [Fact]
        public void TheTitleIsRestyledWithKeyedButtonsCreditsAndThePatreonCard()
        {
            Assert.Equal("START", TextOf(Buttons + "NewGameButton/Label"));
            Assert.Equal("SETTINGS", TextOf(Buttons + "SettingsButton/Label"));
            Assert.Equal("CREDITS", TextOf(Buttons + "LTS_CreditsButton/Label"));
            Assert.Equal("QUIT", TextOf(Buttons + "ExitButton/Label"));
            Assert.Null(GameObject.Find(Buttons + "ContinueButton"));
            Assert.Equal(UiKit.Red, LabelOf(Buttons + "ExitButton").color);
            Assert.Equal("v0.4.1", TextOf("TitleUI/LTS_Version"));
            Assert.Equal("Visit my Patreon for free updates & support me", TextOf("LTS_Patreon/CaptionStrip/Caption"));

            Click(Buttons + "LTS_CreditsButton");
            Assert.Equal("CREDITS", TextOf("Canvas_Credits/PanelRoot/Box/HeaderPlate/Label"));
            Click("Canvas_Credits/PanelRoot/Box/Button_Close");

            // The card pops while hovered and opens the Patreon page.
            EngineHost.SetMousePosition(Centre("TitleUI/LTS_Patreon"));
            Seconds(1f);
            // After a second of hover the card has grown to 1.045; after a second away it is back
            // to 1. Both are checked to three decimals.
            Assert.Equal(1.045f, GameObject.Find("TitleUI/LTS_Patreon").transform.localScale.x, 3);
            EngineHost.SetMousePosition(Vector3.zero);
            Seconds(1f);
            Assert.Equal(1f, GameObject.Find("TitleUI/LTS_Patreon").transform.localScale.x, 3);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // The host logs opened links to the console, so Console.Out is captured only for this
            // click and restored in finally.
            try { Click("TitleUI/LTS_Patreon"); }
            finally { Console.SetOut(console); }
            Assert.Contains("OpenURL: https://www.patreon.com/c/ExampleStudio", log.ToString());
        }

        [Fact]
        public void LanguageChipsRelabelTheTitleAlsoAfterAVisitToTheGame()
        {
            Click("LTS_LangRow/Lang_es");
            Assert.Equal("INICIAR", TextOf(Buttons + "NewGameButton/Label"));
            Assert.Equal("AJUSTES", TextOf(Buttons + "SettingsButton/Label"));
            Assert.Equal("Visita mi Patreon: actualizaciones gratis y apóyame", TextOf("LTS_Patreon/CaptionStrip/Caption"));
            Assert.Equal(UiKit.Green, LabelOf("LTS_LangRow/Lang_es").color);
            Assert.Equal(UiKit.Greyed, LabelOf("LTS_LangRow/Lang_en").color);
            // The chip stores the language in PlayerPrefs as well as relabelling the title; green
            // marks the chosen chip and grey the rest.
            Assert.Equal("es", PlayerPrefs.GetString("LTS_Language"));

            // The title outlives the reloaded scene, and its chips still relabel it afterwards.
            StartNewGame();
            MainMenuController.Instance.OnReturnToMainMenuClicked();
            // Two frames let the return to the menu finish before the French chip is clicked.
            Frames(2);
            Click("LTS_LangRow/Lang_fr");
            Assert.Equal("DÉMARRER", TextOf(Buttons + "NewGameButton/Label"));
            Assert.Equal("QUITTER", TextOf(Buttons + "ExitButton/Label"));
            Assert.Equal(UiKit.Green, LabelOf("LTS_LangRow/Lang_fr").color);
        }

        [Fact]
        public void TheRouterShowsTheHudCanvasesOnlyInGameplay()
        {
            // Outside gameplay the HUD canvas exists but is disabled, and the HUD buttons canvas
            // cannot be found at all.
            Assert.False(GameObject.Find("UI/Canvas_HUD").GetComponent<Canvas>().enabled);
            Assert.Null(GameObject.Find("UI/Canvas_HUDButtons"));

            StartNewGame();
            Assert.True(GameObject.Find("UI/Canvas_HUD").GetComponent<Canvas>().enabled);
            Assert.NotNull(GameObject.Find("UI/Canvas_HUDButtons"));

            MainMenuController.Instance.OnReturnToMainMenuClicked();
            // One frame after the return to the menu is enough for both canvases to be hidden
            // again.
            Frames(1);
            Assert.False(GameObject.Find("UI/Canvas_HUD").GetComponent<Canvas>().enabled);
            Assert.Null(GameObject.Find("UI/Canvas_HUDButtons"));
        }

        [Fact]
        public void KitButtonsShrinkWhilePressedAndFlashOnClick()
        {
            // Pressed and released elsewhere: it shrinks, then springs back without a click.
            string exit = Buttons + "ExitButton";
            Transform exitBtn = GameObject.Find(exit).transform;
            EngineHost.SetMousePosition(Centre(exit));
            // Right after the press the button is at 0.955. Moving the pointer away and stepping a
            // frame springs it back to 1 without a click, so no quit is requested.
            Key(KeyCode.Mouse0);
            Assert.Equal(0.955f, exitBtn.localScale.x, 3);
            EngineHost.SetMousePosition(Vector3.zero);
            Frames(1);
            Assert.Equal(1f, exitBtn.localScale.x, 3);
            Assert.False(EngineHost.QuitRequested);

            Click(Buttons + "LTS_CreditsButton");
            Image flash = GameObject.Find(Buttons + "LTS_CreditsButton/Flash").GetComponent<Image>();
            // The flash starts at 0.45 alpha and fades 2.6 per second, so one frame after the
            // click it reads 0.45 minus 2.6 frame times. Since 0.45 / 2.6 ≈ 0.17 s, it is fully
            // gone by 0.2 s.
            Assert.Equal(0.45f - 2.6f * EngineHost.FrameTime, flash.color.a, 3);
            Seconds(0.2f);
            Assert.Equal(0f, flash.color.a);
        }

        [Fact]
        public void KitSkinsButtonsAndPanelsWithItsSprites()
        {
            Button start = GameObject.Find(Buttons + "NewGameButton").GetComponent<Button>();
            // Kit buttons use a sliced sprite with sprite swap for hover and press, and the exit
            // button uses the red variant. Each button carries exactly one effect component and
            // one alpha guard.
            Assert.Equal("button", start.GetComponent<Image>().sprite.name);
            Assert.Equal(Image.Type.Sliced, start.GetComponent<Image>().type);
            Assert.Equal(Selectable.Transition.SpriteSwap, start.transition);
            Assert.Equal("button_hover", start.spriteState.highlightedSprite.name);
            Assert.Equal("button_pressed", start.spriteState.pressedSprite.name);
            Assert.Equal("button_red", GameObject.Find(Buttons + "ExitButton").GetComponent<Image>().sprite.name);
            Assert.Single(start.GetComponentsInChildren<KitButtonFx>(true));
            Assert.Single(start.GetComponentsInChildren<KitAlphaGuard>(true));
            Assert.Equal(UiKit.Green, LabelOf(Buttons + "NewGameButton").color);

            Click(Buttons + "SettingsButton");
            // The settings panel gets the taupe plate with a header plate and stripes, and no
            // Outline.
            Assert.Equal("plate_taupe", GameObject.Find("Canvas_Settings/PanelRoot/Box").GetComponent<Image>().sprite.name);
            Assert.NotNull(GameObject.Find("Canvas_Settings/PanelRoot/Box/HeaderPlate"));
            Assert.NotNull(GameObject.Find("Canvas_Settings/PanelRoot/Box/Stripes"));
            Assert.Null(GameObject.Find("Canvas_Settings/PanelRoot/Box").GetComponent<Outline>());
        }

        [Fact]
        public void KitLabelsShrinkToFitLongerTranslations()
        {
            // A filled slot's NEW GAME button takes a narrow band of its laid-out row.
            StartNewGame();
            MainMenuController.Instance.OnReturnToMainMenuClicked();
            Frames(2);
            Click(Buttons + "NewGameButton");
            // Slot buttons are named after their localized labels, so the same button is
            // Button_NEW GAME in English and Button_NOUVELLE PARTIE in French.
            TMP_Text label = GameObject.Find("Slot1/Button_NEW GAME/Label").GetComponent<TMP_Text>();
            TextFit fit = label.GetComponent<TextFit>();
            // One frame lets the fit run. The English label keeps its base size, while the longer
            // French one shrinks but stays at or above the minimum.
            Frames(1);
            float english = label.fontSize;
            Assert.Equal(fit.baseSize, english);

            Click("Button_CLOSE");
            Click("LTS_LangRow/Lang_fr");
            Click(Buttons + "NewGameButton");
            label = GameObject.Find("Slot1/Button_NOUVELLE PARTIE/Label").GetComponent<TMP_Text>();
            Frames(1);
            Assert.True(label.fontSize < english, label.fontSize + " !< " + english);
            Assert.True(label.fontSize >= fit.minSize);
        }

        [Fact]
        public void KitButtonsStayOpaqueWhileInteractable()
        {
            Image start = GameObject.Find(Buttons + "NewGameButton").GetComponent<Image>();
            // While the button is interactable, the guard restores alpha 1 and a white colour
            // within a frame. Once it is not interactable, the lowered alpha is left in place.
            start.canvasRenderer.SetAlpha(0.3f);
            start.canvasRenderer.SetColor(new Color(0.5f, 0.5f, 0.5f));
            Frames(1);
            Assert.Equal(1f, start.canvasRenderer.GetAlpha());
            Assert.Equal(Color.white, start.canvasRenderer.GetColor());

            start.GetComponent<Button>().interactable = false;
            start.canvasRenderer.SetAlpha(0.3f);
            Frames(1);
            Assert.Equal(0.3f, start.canvasRenderer.GetAlpha());
        }
    }
}
