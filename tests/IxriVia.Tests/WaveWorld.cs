using System.Collections.Generic;
using IxriVia.Core;
using IxriVia.UI;
using TDTK;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>
    /// Base of the wave-loop tests: the example's scene in gameplay, entered as the player enters
    /// it (a new game, or Continue of a save in the slot), with the game's own buttons to play.
    /// </summary>
    public abstract class WaveWorld : GameWorld
    {
        protected static SaveData Save => Session.Current;
        protected static WaveController Waves => WaveController.Instance;
        protected static StoryUnlockController Story => StoryUnlockController.Instance;
        protected static List<int> Rsc => RscManager.GetResourceList();

        /// <summary>A save that has seen the tutorials (their overlay pauses the game).</summary>
        protected static SaveData NewSave(int lastWave = 0, params string[] scenes)
        {
            var save = new SaveData { mcName = "Alex", tutorialSeen = true, tutorialGirlSeen = true, lastWaveCompleted = lastWave };
            save.unlockedStoryScenes.AddRange(scenes);
            return save;
        }

        /// <summary>Writes the save into the slot and continues it from the menu, into gameplay.</summary>
        protected static void Continue(SaveData save, int slot = 1)
        {
            SaveSystem.SetActiveSlot(slot);
            SaveSystem.Save(save);
            MainMenuController.Instance.OnContinueClicked();
            Frames(5);
        }

        /// <summary>The slot's save file as it is on disk.</summary>
        protected static SaveData OnDisk(int slot = 1) => SaveSystem.PeekSlot(slot);

        /// <summary>The HUD's Advance button, as TDTK's HUD hands it on.</summary>
        protected static void Advance()
        {
            UIHUDButton.onAdvanceOverrideE?.Invoke();
            Frames(1);
        }

        /// <summary>Presses a button of the dev overlay.</summary>
        protected static void Dev(string label)
        {
            GUI.HostPress(label);
            Frames(1);
        }

        /// <summary>
        /// Kills what is on the field (the dev overlay's Kill All) every second until the wave
        /// has spawned and cleared; false if it has not cleared within the given seconds.
        /// </summary>
        protected static bool KillUntilCleared(int wave, int seconds = 30)
        {
            for (int i = 0; i < seconds; i++)
            {
                Dev("Kill All Enemies");
                Seconds(1);
                if (Save.lastWaveCompleted >= wave) return true;
            }
            return false;
        }

        protected static UnitTower Build(string platform, int id)
        {
            UnitTower tower = TowerManager.HostBuild(platform, id);
            Frames(1);
            return tower;
        }
    }
}
