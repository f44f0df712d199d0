// Stand-in for UnityEngine.Application (UnityEngine.CoreModule): paths, quitting, URLs.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Application paths and lifetime.</summary>
    public static partial class Application
    {
        public static event Action quitting;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        /// <summary>$IXRIVIA_DATA_PATH if set (read on every access), else $XDG_DATA_HOME/IxriVia or ~/.local/share/IxriVia; created if missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("IXRIVIA_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                    if (string.IsNullOrEmpty(xdg)) xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                    path = Path.Combine(xdg, "IxriVia");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The folder of the running program.</summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        /// <summary>Sends OnApplicationQuit, raises quitting, saves PlayerPrefs and sets EngineHost.QuitRequested.</summary>
        public static void Quit()
        {
            if (EngineHost.QuitRequested) return;
            EngineHost.QuitRequested = true;
            foreach (Behaviour b in EngineHost.behaviours.ToArray())
            {
                if (!b.destroyed && b.awoken) Messages.Send(b, Messages.Of(b).OnApplicationQuit);
            }
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        /// <summary>Only logs the URL.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }
}
