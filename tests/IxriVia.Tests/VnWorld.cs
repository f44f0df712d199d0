using System.Linq;
using Naninovel;
using UnityEngine;

namespace IxriVia.Tests
{
    /// <summary>
    /// Base of the VN tests: the game booted as the example boots it, with helpers to reach VN mode
    /// (the dev overlay's "Play VN Scene" list) and to hand Naninovel script lines as `nani` does.
    /// </summary>
    public abstract class VnWorld : GameWorld
    {
        protected static void Gui(string label)
        {
            GUI.HostPress(label);
            EngineHost.Frame();
        }

        /// <summary>A new game, then Riley's story scene played from the dev overlay: VN mode.</summary>
        protected static void EnterVn()
        {
            StartNewGame();
            PlayStoryScene();
        }

        /// <summary>Plays Riley's story scene from the dev overlay's "Play VN Scene" list: VN mode.</summary>
        protected static void PlayStoryScene()
        {
            Gui("Show Dev");
            Gui("W2  Riley joins");
            EngineHost.Frame();
        }

        /// <summary>Hands one script line to the script player and runs frames until it is done (or the frames run out).</summary>
        protected static Awaitable Nani(string line, int frames = 600)
        {
            Awaitable run = ((ScriptPlayer)Engine.GetService<IScriptPlayer>()).HostRunLine(line);
            for (int i = 0; i < frames && !run.IsCompleted; i++) EngineHost.Frame();
            return run;
        }

        protected static T Service<T>() where T : class => Engine.GetService<T>();

        protected static bool Shown(string path) => GameObject.Find(path) != null;

        /// <summary>The TDTK sound source now playing that clip (its name or numbered variation), or null.</summary>
        protected static AudioSource Sound(string clip) => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.isPlaying && s.clip != null && s.GetComponentInParent<TDTK.AudioManager>() != null
                && (s.clip.name == clip || s.clip.name.StartsWith(clip + "_")));
    }
}
