using IxriVia.Core;
using IxriVia.Example;
using IxriVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>
    /// Base of the tests that play the game: the example's scene is booted as the program boots it
    /// and comes up in the main menu.
    /// </summary>
    public abstract class GameWorld : World
    {
        protected GameWorld()
        {
            EngineHost.SceneBuilder = GameScene.Build;
            EngineHost.Boot(0);
            EngineHost.Frames(2);
        }

        protected static GameSession Session => GameSession.Instance;

        protected static void Frames(int n) => EngineHost.Frames(n);

        /// <summary>Runs frames for the given game seconds (at time scale 1).</summary>
        protected static void Seconds(float s) => EngineHost.Frames(Mathf.CeilToInt(s / EngineHost.FrameTime));

        /// <summary>Clicks the active button by name or path, as the player would, then runs a frame.</summary>
        protected static void Click(string nameOrPath)
        {
            Assert.True(EventSystem.HostClick(nameOrPath), "no clickable " + nameOrPath);
            EngineHost.Frame();
        }

        protected static void Key(KeyCode key)
        {
            EngineHost.PressKey(key);
            EngineHost.Frame();
        }

        /// <summary>The screen centre of the UI object at that path (or name).</summary>
        protected static Vector3 Centre(string path)
        {
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find(path).transform).GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2f;
        }

        /// <summary>A left click at that screen point, as the player's mouse gives it.</summary>
        protected static void ClickAt(Vector3 screen)
        {
            EngineHost.SetMousePosition(screen);
            Key(KeyCode.Mouse0);
            EngineHost.Frame();
        }

        /// <summary>The text of the active object at that path (or name).</summary>
        protected static string TextOf(string path)
        {
            GameObject go = GameObject.Find(path);
            Assert.True(go != null, "no object " + path);
            return go.GetComponentInChildren<TMP_Text>().text;
        }

        /// <summary>
        /// Starts a new game in the slot straight through the menu flow's own entry (as the slot
        /// picker does once a name and difficulty are chosen) and lands in gameplay.
        /// </summary>
        protected static void StartNewGame(int slot = 1, string name = "", int difficulty = 0)
        {
            SaveSystem.SetActiveSlot(slot);
            DifficultyController.SetPendingNewGame(difficulty);
            GameSession.SetPendingMcName(name);
            MainMenuController.Instance.ConfirmAndStartNewGame();
            EngineHost.Frames(5);
        }
    }
}
