// The host's part: this console program stands where the Unity player and the game's scene
// would. It builds the scene's objects, runs frames at 1/60 s and feeds the player's input.
using System;
using UnityEngine;

namespace IxriVia.Example
{
    /// <summary>Reads one command a line from standard input and plays it into the running game.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            EngineHost.SceneBuilder = GameScene.Build;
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
            switch (verb)
            {
                case "frames":
                    EngineHost.Frames(int.Parse(rest));
                    break;
                case "key":
                    EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest));
                    EngineHost.Frame();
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

        /// <summary>Prints each active GameObject's path, with its text where it shows one.</summary>
        static void Dump()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                if (go.transform.parent != null) continue;
                DumpTree(go.transform, go.name);
            }
        }

        static void DumpTree(Transform t, string path)
        {
            if (!t.gameObject.activeInHierarchy) return;
            Console.WriteLine(path);
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                DumpTree(child, path + "/" + child.name);
            }
        }
    }
}
