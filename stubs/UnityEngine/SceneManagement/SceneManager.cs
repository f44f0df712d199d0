// Stand-in for UnityEngine.SceneManagement (UnityEngine.CoreModule): the active scene, LoadScene and sceneLoaded.
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene: a new handle for every load; the DontDestroyOnLoad scene has build index -1.</summary>
    public partial struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        readonly int m_BuildIndex;

        internal Scene(int handle, int buildIndex)
        {
            m_Handle = handle;
            m_BuildIndex = buildIndex;
        }

        public int handle => m_Handle;

        public int buildIndex => m_BuildIndex;

        public string name => m_Handle == 0 ? null : m_BuildIndex < 0 ? "DontDestroyOnLoad" : "Scene" + m_BuildIndex;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;

        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;

        public override bool Equals(object other) => other is Scene s && Equals(s);

        public override int GetHashCode() => m_Handle;
    }

    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    /// <summary>Scene loading: LoadScene takes effect at the end of the frame, then sceneLoaded fires.</summary>
    public static partial class SceneManager
    {
        static int lastHandle = 1;
        static Scene active = new Scene(1, 0);
        internal static readonly Scene keptScene = new Scene(-1, -1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>At the end of the frame: destroys every object not kept by DontDestroyOnLoad, has EngineHost.SceneBuilder build the scene, raises sceneLoaded.</summary>
        public static void LoadScene(int sceneBuildIndex) => EngineHost.pendingScene = sceneBuildIndex;

        internal static void NewScene(int buildIndex)
        {
            active = new Scene(++lastHandle, buildIndex);
            Time.LevelLoaded();
        }

        internal static void RaiseLoaded()
        {
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    handler(active, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
