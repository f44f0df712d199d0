/*
 * Drives the title's slot picker and its dialogs by clicking UI paths as a player would. It then
 * checks the results in SaveSystem, the session and the on-screen labels. NewGameByClicks walks
 * START, a slot's NEW GAME, a difficulty and the name field. BackToTheSlotPicker goes from
 * gameplay through Settings' MAIN MENU back to the picker, so one test can fill several slots in a
 * row. Covered are name cleaning and its 20-character cap, the overwrite and delete confirms,
 * continue, and the SP-priced upgrade screen opened from the tower panel.
 */
using IxriVia.Bridge;
using IxriVia.Core;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The title's start button, the four-slot picker, new game, continue, delete and the upgrade screen.</summary>
    public class MenuTests : GameWorld
    {
        /// <summary>START → NEW GAME on a slot → difficulty → typed name, as the player does it.</summary>
        static void NewGameByClicks(int slot, string difficultyButton, string typed)
        {
            Click("NewGameButton");
            Click($"Slot{slot}/Button_NEW GAME");
            Click(difficultyButton);
            // HostType is false when no field has focus, so the difficulty click must focus the
            // name box; five frames let the name commit and gameplay start.
            Assert.True(TMP_InputField.HostType(typed), "the name field has no focus");
            Frames(5);
        }

        /// <summary>Settings' MAIN MENU, then START: the slot picker over the title.</summary>
        static void BackToTheSlotPicker()
        {
            Key(KeyCode.Escape);
            Click("Button_MAIN MENU");
            Click("NewGameButton");
        }

        [Fact]
        public void NewGameFromTheTitleEntersGameplayWithTheNameAndDifficultyInTheSave()
        {
            NewGameByClicks(2, "Button_EASY", "Riley");

            Assert.Equal(AppMode.Gameplay, Session.Mode);
            Assert.Equal(2, SaveSystem.ActiveSlot);
            SaveData saved = SaveSystem.PeekSlot(2);
            Assert.Equal("Riley", saved.mcName);
            Assert.Equal("Riley", McNameBridge.CurrentName);
            // EASY is stored as difficulty 1; NORMAL, in later tests, as 0.
            Assert.Equal(1, saved.difficulty);
            Assert.Equal("Wave 1", TextOf("Canvas_HUD/RunStats/WaveLabel"));
            // No PanelRoot under Canvas_SaveSlots means the picker closed when gameplay began.
            Assert.Null(GameObject.Find("Canvas_SaveSlots/PanelRoot"));
        }

        [Fact]
        public void AClickInsideAMenuBoxKeepsItOpenAndOnlyTheBackdropClosesIt()
        {
            Click("NewGameButton");
            // Header plates lie inside each box, so these clicks keep the dialog open, unlike the
            // backdrop click below.
            ClickAt(Centre("Canvas_SaveSlots/PanelRoot/Box/HeaderPlate"));
            Assert.NotNull(GameObject.Find("Canvas_SaveSlots/PanelRoot"));
            Click("Slot1/Button_NEW GAME");
            ClickAt(Centre("DifficultyRoot/Box/HeaderPlate"));
            Click("Button_NORMAL");
            ClickAt(Centre("NameRoot/Box/HeaderPlate"));
            Assert.NotNull(GameObject.Find("NameRoot"));

            // (100, 100) in screen pixels is near the lower-left corner, outside the name box, so
            // it lands on the backdrop.
            ClickAt(new Vector3(100f, 100f, 0f));
            Assert.Null(GameObject.Find("NameRoot"));
        }

        [Fact]
        public void TypedNamesAreSanitisedClampedToTwentyAndABlankNameBecomesMarcus()
        {
            // Removing <, >, {, }, [, ] and the backslash from "  Ri<ley>{} [x]\ " and trimming
            // the outer spaces leaves "Riley x".
            NewGameByClicks(1, "Button_NORMAL", "  Ri<ley>{} [x]\\ ");
            Assert.Equal("Riley x", SaveSystem.PeekSlot(1).mcName);
            Assert.Equal(0, SaveSystem.PeekSlot(1).difficulty);

            BackToTheSlotPicker();
            // CLOSE shuts the picker so the helper's START click opens it afresh.
            Click("Button_CLOSE");
            NewGameByClicks(2, "Button_NORMAL", "Abcdefghijklmnopqrstuvwxyz");
            // 26 letters are cut to the first 20, a through t.
            Assert.Equal("Abcdefghijklmnopqrst", SaveSystem.PeekSlot(2).mcName);

            BackToTheSlotPicker();
            Click("Button_CLOSE");
            // " <> " is empty once the brackets and spaces go, so the default name is stored and
            // also handed to McNameBridge.
            NewGameByClicks(3, "Button_NORMAL", " <> ");
            Assert.Equal(GameSession.DefaultMcName, SaveSystem.PeekSlot(3).mcName);
            Assert.Equal(GameSession.DefaultMcName, McNameBridge.CurrentName);
        }

        [Fact]
        public void AnOccupiedSlotAsksBeforeItIsOverwritten()
        {
            NewGameByClicks(1, "Button_EASY", "Old");
            BackToTheSlotPicker();
            // An occupied slot's label shows its name in capitals.
            Assert.Equal("OLD", TextOf("Slot1/Label"));

            Click("Slot1/Button_NEW GAME");
            // An occupied slot opens the confirm instead of the difficulty step.
            Assert.Equal("START A NEW GAME IN SLOT 1?", TextOf("Canvas_ConfirmDialog/PanelRoot/Box/HeaderPlate/Label"));
            Assert.Null(GameObject.Find("Canvas_SaveSlots/DifficultyRoot"));
            Click("Button_Cancel");
            Assert.Null(GameObject.Find("Canvas_SaveSlots/DifficultyRoot"));
            Assert.Equal("Old", SaveSystem.PeekSlot(1).mcName);

            Click("Slot1/Button_NEW GAME");
            Click("Button_Confirm");
            // After Confirm the usual difficulty and name steps follow and replace slot 1.
            Click("Button_NORMAL");
            TMP_InputField.HostType("New");
            Frames(5);
            Assert.Equal("New", SaveSystem.PeekSlot(1).mcName);
            Assert.Equal(0, SaveSystem.PeekSlot(1).difficulty);
        }

        [Fact]
        public void DeleteEmptiesTheSlotOnlyAfterTheConfirm()
        {
            NewGameByClicks(2, "Button_NORMAL", "Two");
            BackToTheSlotPicker();
            Click("Button_CLOSE");
            NewGameByClicks(1, "Button_NORMAL", "One");
            BackToTheSlotPicker();

            // Escape closes the confirm, Cancel too: the slot stays.
            Click("Slot2/Button_Delete");
            Assert.Equal("DELETE SAVE IN SLOT 2?", TextOf("Canvas_ConfirmDialog/PanelRoot/Box/HeaderPlate/Label"));
            // Escape alone closes the confirm without deleting.
            Key(KeyCode.Escape);
            Assert.Null(GameObject.Find("Canvas_ConfirmDialog/PanelRoot"));
            Click("Slot2/Button_Delete");
            Click("Button_Cancel");
            Assert.True(SaveSystem.SlotExists(2));

            Click("Slot2/Button_Delete");
            Click("Button_Confirm");
            Assert.False(SaveSystem.SlotExists(2));
            // The row's second text reads EMPTY and CONTINUE is gone, so the row is redrawn right
            // after the delete.
            Assert.Equal("EMPTY", GameObject.Find("Slot2").GetComponentsInChildren<TMP_Text>()[1].text);
            Assert.Null(GameObject.Find("Slot2/Button_CONTINUE"));

            // The active slot goes through the session, which forgets the loaded save.
            Click("Slot1/Button_Delete");
            Click("Button_Confirm");
            Assert.False(SaveSystem.SlotExists(1));
            Assert.Null(Session.Current);
        }

        [Fact]
        public void ContinueLoadsTheSlotIntoGameplayAgain()
        {
            NewGameByClicks(3, "Button_EASY", "Kay");
            BackToTheSlotPicker();
            Click("Button_CLOSE");
            // Set to 1 so that continuing slot 3 has to switch the active slot.
            SaveSystem.SetActiveSlot(1);

            Click("NewGameButton");
            Click("Slot3/Button_CONTINUE");
            Frames(5);

            Assert.Equal(AppMode.Gameplay, Session.Mode);
            Assert.Equal(3, SaveSystem.ActiveSlot);
            Assert.Equal("Kay", Session.Current.mcName);
            Assert.Equal(1, Session.Current.difficulty);
            // The game is not left paused after the load.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void TheTowerPanelOpensTheUpgradeScreenWhichBuysALevelWithSp()
        {
            StartNewGame(1, "Ann");
            GUI.HostPress("+100K money");
            Frames(2);
            TDTK.UnitTower turret = TDTK.TowerManager.GetActiveTowerList().Find(t => t.prefabID == 22);
            // Prefab 22 is the turret selected; the mouse is placed on its target point in screen
            // space before the left button is pressed.
            EngineHost.SetMousePosition(Camera.main.WorldToScreenPoint(turret.GetTargetPoint()));
            Key(KeyCode.Mouse0);
            Frames(2);

            Click("TowerPanel/Panel/Buttons/UpgradeButton");
            // The upgrade screen pauses the game at timeScale 0 and sets it back to 1 on close.
            Assert.Equal(0f, Time.timeScale);
            // While it is open Escape does not open Settings over it.
            Key(KeyCode.Escape);
            Assert.Null(GameObject.Find("Canvas_Settings/PanelRoot"));
            Assert.Equal("Level 0", GameObject.Find("Row_MC").GetComponentsInChildren<TMP_Text>()[1].text);
            long sp = Session.Current.survivorPoints;
            Click("Row_MC/Button_Buy");

            Assert.Equal("Level 1", GameObject.Find("Row_MC").GetComponentsInChildren<TMP_Text>()[1].text);
            Assert.Equal(1, UpgradeSystem.GetCharLevel(SaveSystem.PeekSlot(1), UpgradeSystem.McId));
            // The price charged is CharCost(0), the cost from level 0, read from slot 1's save.
            Assert.Equal(sp - UpgradeSystem.CharCost(0), SaveSystem.PeekSlot(1).survivorPoints);
            Click("Canvas_Upgrades/PanelRoot/Box/Button_Close");
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
