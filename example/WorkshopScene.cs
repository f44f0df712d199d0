// The host's part: builds the HUD design workshop scene, as its Unity scene file would hold it.
// The scene's objects are the prefab text src/Resources/Scenes/Workshop.prefab; Naninovel starts
// with the player in every scene (the workshop stops it again).
using Naninovel;
using UnityEngine;

namespace IxriVia.Example
{
    /// <summary>Creates the workshop scene's GameObjects.</summary>
    public static class WorkshopScene
    {
        /// <summary>Called when the scene is built.</summary>
        public static void Build(int buildIndex)
        {
            Engine.HostInitialize();
            GameObject go = Object.Instantiate(Resources.Load<GameObject>("Scenes/Workshop"));
            go.name = "Workshop";
        }
    }
}
