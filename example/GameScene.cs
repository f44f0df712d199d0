// The host's part: builds the game's scene, as the Unity scene file would hold it. The scene's
// objects and their inspector values are the prefab texts in src/Resources/Scenes/ (Level, then
// GameManager, UI and Systems); what a scene file holds beyond objects (the bootstrap kept across
// loads, Naninovel's actor configuration, a persistent click listener) is set up here.
using System;
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI;
using IxriVia.UI.Localization;
using IxriVia.VN;
using Naninovel;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace IxriVia.Example
{
    /// <summary>Creates the scene's GameObjects with the game's components.</summary>
    public static class GameScene
    {
        /// <summary>The scene's root objects, in the order they wake.</summary>
        static readonly string[] Roots = { "Level", "GameManager", "UI", "Systems" };

        /// <summary>Called for every (re)load of the scene; kept objects survive on their own.</summary>
        public static void Build(int buildIndex)
        {
            // The bootstrap is kept with DontDestroyOnLoad by the session, so it is made once; the
            // scene's components that subscribe in OnEnable find the session already there.
            if (GameSession.Instance == null)
            {
                var bootstrap = new GameObject("GameBootstrap");
                bootstrap.AddComponent<GameSession>();
                bootstrap.AddComponent<FramePacingController>();
                bootstrap.AddComponent<LanguageManager>();
            }
            StartNaninovel();
            GameObject ui = null;
            foreach (string root in Roots)
            {
                GameObject go = Object.Instantiate(Resources.Load<GameObject>("Scenes/" + root));
                go.name = root;
                if (root == "UI") ui = go;
                if (root == "Level") GiveBuiltinCube(go);
            }
            WireGalleryButton(ui);
            AddDebugOverlay();
        }

        /// <summary>
        /// Starts Naninovel's stand-in (once; again only if it was stopped) with the actors its
        /// configuration declares: the CG video background, the scene backgrounds and the girls.
        /// </summary>
        static void StartNaninovel()
        {
            if (Engine.Initialized) return;
            Engine.HostInitialize();
            var backgrounds = (BackgroundManager)Engine.GetService<IBackgroundManager>();
            backgrounds.AddActor(new CGVideoBackground(CGVideoBackground.ActorId));
            backgrounds.AddActor(new BackgroundActor("MainBackground"));
            backgrounds.AddActor(new BackgroundActor("Chapter1"));
            var characters = (CharacterManager)Engine.GetService<ICharacterManager>();
            foreach (GirlId girl in Enum.GetValues(typeof(GirlId)))
            {
                characters.AddActor(new CharacterActor(girl.ToString()));
                Register<Sprite>("Characters/" + girl);
            }
            // The resources Naninovel's resource configuration lists: CG clips and audio.
            Register<UnityEngine.Video.VideoClip>("Backgrounds/CGVideo");
            Register<AudioClip>("Audio");
        }

        /// <summary>Registers each resource of the folder as a Naninovel asset ("Audio/moan_riley_01").</summary>
        static void Register<T>(string folder) where T : Object
        {
            foreach (T asset in Resources.LoadAll<T>(folder)) Assets.Register(folder + "/" + asset.name);
        }

        /// <summary>Each MeshFilter the level left without a mesh draws Unity's built-in cube.</summary>
        static void GiveBuiltinCube(GameObject level)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            foreach (MeshFilter filter in level.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) filter.sharedMesh = cube.GetComponent<MeshFilter>().sharedMesh;
            }
            Object.DestroyImmediate(cube);
        }

        /// <summary>The HUD's gallery button opens the gallery (an inspector listener in the scene).</summary>
        static void WireGalleryButton(GameObject ui)
        {
            Transform gallery = ui.transform.Find("Canvas_HUDButtons/UIHUDButtons/ButtonGallery");
            Button button = gallery != null ? gallery.GetComponent<Button>() : null;
            if (button != null) button.onClick.AddListener(() => CGGalleryController.Instance?.Open());
        }

        /// <summary>The dev overlay, present when the game is built as a development build.</summary>
        static void AddDebugOverlay()
        {
            Type overlay = typeof(GameSession).Assembly.GetType("_DebugSaveButton");
            if (overlay != null) new GameObject("DebugOverlay", overlay);
        }
    }
}
