// The host's part: builds the game's scene, as the Unity scene file would hold it.
using IxriVia.Core;
using UnityEngine;

namespace IxriVia.Example
{
    /// <summary>Creates the scene's GameObjects with the game's components.</summary>
    public static class GameScene
    {
        /// <summary>Called for every (re)load of the scene; kept objects survive on their own.</summary>
        public static void Build(int buildIndex)
        {
            // The bootstrap object: the session lives here and is kept across scene loads.
            new GameObject("GameBootstrap").AddComponent<GameSession>();
        }
    }
}
