/*
 * Tests that a chosen language reaches three stores at once: the save slot, PlayerPrefs under
 * LanguageManager.PrefsKey, and Naninovel's selected locale. It also checks that TDTK perk and
 * tower names follow the language. Restart stands in for a second launch, so whatever PlayerPrefs
 * and slot files hold before it is what the next start reads. Dispose resets the static
 * LocalizationTable to English before the base teardown, so a test that ends in ru or fr does not
 * carry that language into the next test.
 */
using IxriVia.Core;
using IxriVia.Example;
using IxriVia.UI.Localization;
using TDTK;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The chosen language: kept in PlayerPrefs and the save, pushed to TDTK, Naninovel and the fonts.</summary>
    public class LanguageTests : GameWorld
    {
        /// <summary>
        /// Path of the title's start label; its text shows which language the title came up in.
        /// </summary>
        const string Start = "TitleUI/ButtonsPanel/NewGameButton/Label";

        /// <summary>Quits the program and starts it again over the same data folder.</summary>
        static void Restart()
        {
            // Quit, let a frame pass, clear the host, install the scene builder, then boot scene 0
            // and give it two frames before any label is read.
            Application.Quit();
            Frames(1);
            EngineHost.Reset();
            EngineHost.SceneBuilder = GameScene.Build;
            EngineHost.Boot(0);
            Frames(2);
        }

        public override void Dispose()
        {
            LocalizationTable.SetLanguage("en");
            base.Dispose();
        }

        [Fact]
        public void TheChoiceIsKeptInBothPlacesAndALoadedSaveBringsItsOwn()
        {
            StartNewGame(1, "Ann");
            Key(KeyCode.Escape);
            Click("Row_Language/Lang_ru");
            Click("Close_X");
            Assert.Equal("ru", SaveSystem.PeekSlot(1).preferredLanguage);
            Assert.Equal("ru", PlayerPrefs.GetString(LanguageManager.PrefsKey));
            Assert.Equal("ru", Naninovel.Engine.GetService<Naninovel.ILocalizationManager>().SelectedLocale);

            // The next start shows the title in it; chosen there, before a save is loaded, it goes
            // to PlayerPrefs only.
            Restart();
            Assert.Equal("НАЧАТЬ", TextOf(Start));
            Click("LTS_LangRow/Lang_es");
            Assert.Equal("INICIAR", TextOf(Start));
            // Chosen on the title with no save loaded, es leaves slot 1 at ru.
            Assert.Equal("ru", SaveSystem.PeekSlot(1).preferredLanguage);

            // Continue: the save's own language wins and is written through.
            Click("NewGameButton");
            // The button name is built from the current localized string, so the path matches the
            // language the picker is drawn in (es here).
            Click("Slot1/Button_" + LocalizationTable.Get("slots.continue"));
            Frames(5);
            // Loading slot 1 replaces the es picked on the title with the save's ru and writes ru
            // back to PlayerPrefs.
            Assert.Equal("ru", LocalizationTable.CurrentLanguage);
            Assert.Equal("ru", PlayerPrefs.GetString(LanguageManager.PrefsKey));
            Key(KeyCode.Escape);
            Assert.Equal("НАСТРОЙКИ", TextOf("Canvas_Settings/PanelRoot/Box/Label"));
        }

        [Fact]
        public void ANewGameKeepsTheLanguageChosenOnTheTitle()
        {
            Click("LTS_LangRow/Lang_fr");
            // The save is made after the title choice, so it is stamped with fr.
            StartNewGame(1, "Ann");

            Assert.Equal("fr", LocalizationTable.CurrentLanguage);
            Assert.Equal("fr", SaveSystem.PeekSlot(1).preferredLanguage);
            Assert.Equal("fr", PlayerPrefs.GetString(LanguageManager.PrefsKey));
        }

        [Fact]
        public void AnUnknownLanguageFallsBackToEnglishAndIsStoredAsEnglish()
        {
            // An unknown code; Save makes it outlast the restart.
            PlayerPrefs.SetString(LanguageManager.PrefsKey, "de");
            PlayerPrefs.Save();
            Restart();

            Assert.Equal("START", TextOf(Start));
            // The English fallback is written back, so the unknown code does not stay in
            // PlayerPrefs.
            Assert.Equal("en", PlayerPrefs.GetString(LanguageManager.PrefsKey));

            Click("LTS_LangRow/Lang_pt");
            // The pt button maps to Naninovel's pt-BR locale.
            Assert.Equal("pt-BR", Naninovel.Engine.GetService<Naninovel.ILocalizationManager>().SelectedLocale);
        }

        [Fact]
        public void CyrillicFallbackFontIsRegisteredForTextMeshPro()
        {
            // Nulls in the fallback list are skipped, so an empty entry cannot throw on f.name.
            Assert.Contains(TMP_Settings.fallbackFontAssets, f => f != null && f.name == "Inter-Regular SDF");
        }

        [Fact]
        public void TdtkPerkAndTowerNamesFollowTheLanguageAndComeBackInEnglish()
        {
            StartNewGame();
            GUI.HostPress("+100K money");
            Frames(1);
            UnitTower farm = TowerManager.HostBuild("FarmSlot1", 12);
            Frames(1);
            Key(KeyCode.Escape);
            Click("Row_Language/Lang_fr");
            Click("Close_X");

            // The live perk object, renamed in place when the language changes.
            Perk perk = Object.FindAnyObjectByType<PerkManager>().perkList.Find(p => p.prefabID == 201);
            Assert.Equal("Dégâts accrus I", perk.name);
            Assert.Equal("Ferme", farm.unitName);
            Assert.Equal(LocalizationTable.Get("hud.advance"), UIHUDButton.spawnButtonLabel);
            ClickAt(Camera.main.WorldToScreenPoint(farm.GetTargetPoint()));
            Assert.Equal("FERME", TextOf("TowerPanel/Panel/Header/Name"));

            Key(KeyCode.Escape);
            Click("Row_Language/Lang_en");
            Assert.Equal("Increase Damage I", perk.name);
            Assert.Equal("Farm", farm.unitName);
            // The PerkDB asset also reads English again, so the translation did not leave French
            // in the stored database.
            Assert.Equal("Increase Damage I", Resources.Load<Perk_DB>("DB/PerkDB").perkList.Find(p => p.prefabID == 201).name);
        }
    }
}
