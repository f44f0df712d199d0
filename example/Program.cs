// The host's part: this console program stands where the Unity player and the game's scene
// would. It builds the scene's objects, runs frames at 1/60 s and feeds the player's input.
using System;
using System.Globalization;
using Naninovel;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxriVia.Example
{
    /// <summary>Reads one command a line from standard input and plays it into the running game.</summary>
    public static class Program
    {
        /// <summary>Frames the host waits for a `nani` line; a longer one (waiting for a click) goes on.</summary>
        const int NaniFrameLimit = 600;

        public static void Main(string[] args)
        {
            // One argument, `workshop`, starts the HUD design workshop scene instead of the game.
            EngineHost.SceneBuilder = args.Length > 0 && args[0] == "workshop" ? WorkshopScene.Build : GameScene.Build;
            EngineHost.Boot(0);
            EngineHost.Frame();
            string line;
            while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (!Run(line.Trim())) break;
            }
            Application.Quit();
            EngineHost.Frame();
        }

        /// <summary>Runs one command; false ends the program.</summary>
        static bool Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "frames":
                    EngineHost.Frames(int.Parse(rest));
                    break;
                case "key":
                    EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest));
                    EngineHost.Frame();
                    break;
                case "mouse":
                    EngineHost.SetMousePosition(new Vector3(Number(words[0]), Number(words[1]), 0f));
                    EngineHost.Frame();
                    break;
                case "click":
                    if (!EventSystem.HostClick(rest)) Console.WriteLine("No active button: " + rest);
                    EngineHost.Frame();
                    break;
                case "gui":
                    GUI.HostPress(rest);
                    EngineHost.Frame();
                    break;
                case "type":
                    if (!TMP_InputField.HostType(rest)) Console.WriteLine("No focused input field.");
                    EngineHost.Frame();
                    break;
                case "drag":
                    TDTK.TowerManager.HostDrag(words.Length > 0 ? int.Parse(words[0]) : -1);
                    EngineHost.Frame();
                    break;
                case "build":
                    if (TDTK.TowerManager.HostBuild(words[0], int.Parse(words[1])) == null)
                        Console.WriteLine("Nothing built on " + words[0] + ".");
                    EngineHost.Frame();
                    break;
                case "nani":
                    RunScriptLine(rest);
                    break;
                case "dump":
                    Dump();
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }
            return true;
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Hands one script line to Naninovel's player and runs frames until it is done.</summary>
        static void RunScriptLine(string line)
        {
            if (!Engine.Initialized)
            {
                Console.WriteLine("Naninovel is not initialized.");
                return;
            }
            Awaitable run = ((ScriptPlayer)Engine.GetService<IScriptPlayer>()).HostRunLine(line);
            for (int i = 0; i < NaniFrameLimit && !run.IsCompleted; i++) EngineHost.Frame();
            if (!run.IsCompleted) Console.WriteLine("Still running after " + NaniFrameLimit + " frames (it goes on with the next frames): " + line);
        }

        /// <summary>
        /// Prints each active GameObject's path, with its text where it shows one and, for an active
        /// Selectable, the screen point at its centre; what sits under a disabled Canvas is not drawn,
        /// so it is left out. Then what the last IMGUI pass drew, one text a line.
        /// </summary>
        static void Dump()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                if (go.transform.parent != null) continue;
                DumpTree(go.transform, go.name);
            }
            foreach (string drawn in GUI.HostDrawn) Console.WriteLine("GUI  \"" + drawn.Replace("\n", "\\n") + "\"");
        }

        static void DumpTree(Transform t, string path)
        {
            if (!t.gameObject.activeInHierarchy) return;
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return;
            TMP_Text tmp = t.GetComponent<TMP_Text>();
            Text text = t.GetComponent<Text>();
            string shown = tmp != null ? tmp.text : text != null ? text.text : null;
            string line = string.IsNullOrEmpty(shown) ? path : path + "  \"" + shown.Replace("\n", "\\n") + "\"";
            Selectable selectable = t.GetComponent<Selectable>();
            if (selectable != null && selectable.isActiveAndEnabled && t is RectTransform rect)
            {
                // The screen point at the control's centre, for `mouse X Y` + `key Mouse0`.
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                Vector3 centre = (corners[0] + corners[2]) * 0.5f;
                line += "  @(" + Mathf.RoundToInt(centre.x) + "," + Mathf.RoundToInt(centre.y) + ")";
            }
            Console.WriteLine(line);
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                DumpTree(child, path + "/" + child.name);
            }
        }
    }
}
