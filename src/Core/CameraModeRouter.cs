using System;
using System.Collections.Generic;
using TDTK;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxriVia.Core
{
    /// <summary>
    /// Scene adapter + navigation pause.
    /// Outside the modes listed in enabledInModes, the TDTK gameplay cameras are disabled, the 3D
    /// scenery roots are deactivated (unless the mode is listed in sceneryOnlyModes), pan/zoom is
    /// turned off and creep movement is FROZEN.
    ///
    /// Creeps walking the path are frozen by deactivating every active TDTK.UnitCreep and
    /// making it untargetable. On returning to a world mode the same instances are re-activated
    /// (if they are still on the active unit list) and made targetable again, so the wave resumes
    /// at the exact path position. Update() keeps freezing while the world is hidden, which picks
    /// up creeps that spawn meanwhile.
    /// </summary>
    public class CameraModeRouter : MonoBehaviour
    {
        // Cameras and scenery roots are found by their live object names.
        [Tooltip("Names of the world/gameplay cameras to control (TDTK 3D scene).")]
        [SerializeField] private string[] worldCameraNames = { "Main Camera", "OverlayCamera" };

        /// <summary>
        /// Roots are matched by exact name. Every scene object with a matching name is toggled,
        /// inactive ones included.
        /// </summary>
        [Tooltip("Names of 3D scenery root objects to DEACTIVATE during non-gameplay modes. Required because Naninovel's own object camera also renders this geometry, so disabling the TDTK camera alone won't hide it. Use the top scenery root(s).")]
        [SerializeField] private string[] worldSceneryRootNames =
            { "Environment", "Scenario", "Path_Blocks", "Towers", "Barracks" };

        [Tooltip("Modes in which the world cameras + scenery are ACTIVE. Hidden in all other modes.")]
        [SerializeField]
        private AppMode[] enabledInModes =
        {
            AppMode.Gameplay, AppMode.Barracks
        };

        [Tooltip("Modes in which the 3D SCENERY stays visible even though the gameplay cameras are off. MainMenu renders the world through the dedicated MenuCamera (live menu backdrop).")]
        [SerializeField]
        private AppMode[] sceneryOnlyModes = { AppMode.MainMenu };

        /// <summary>
        /// True whenever the mode is not in enabledInModes, scenery-only modes included. While it
        /// is set, Update keeps freezing creeps.
        /// </summary>
        private bool worldHidden;
        /// <summary>
        /// Only creeps this component deactivated, so unfreezing never wakes anything else. Cleared
        /// on every unfreeze.
        /// </summary>
        private readonly List<UnitCreep> frozenCreeps = new List<UnitCreep>();

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            Subscribe();
            if (GameSession.Instance != null) Apply(GameSession.Instance.Mode);
        }

        /// <summary>
        /// Repeats the OnEnable work for the case where GameSession.Instance did not exist yet when
        /// OnEnable ran. Subscribe removes the handler first, so running both is harmless.
        /// </summary>
        private void Start()
        {
            Subscribe();
            if (GameSession.Instance != null) Apply(GameSession.Instance.Mode);
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (GameSession.Instance != null)
                GameSession.Instance.OnModeChanged -= HandleModeChanged;
        }

        private void Subscribe()
        {
            if (GameSession.Instance == null) return;
            GameSession.Instance.OnModeChanged -= HandleModeChanged; // no double-subscribe
            GameSession.Instance.OnModeChanged += HandleModeChanged;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode loadMode)
        {
            // Re-apply after every scene load so newly loaded objects follow the current mode.
            if (GameSession.Instance != null)
                Apply(GameSession.Instance.Mode);
        }

        private void HandleModeChanged(AppMode previous, AppMode next) => Apply(next);

        private void Apply(AppMode mode)
        {
            bool show = Array.IndexOf(enabledInModes, mode) >= 0;
            // Scenery-only modes (MainMenu) keep the SCENERY visible while the gameplay cameras
            // still turn off.
            bool sceneryVisible = show || Array.IndexOf(sceneryOnlyModes, mode) >= 0;
            // Scenery-only modes also set this, so creeps stay frozen behind the menu backdrop
            // even though the scenery is visible.
            worldHidden = !show;

            // 1) Cameras: a disabled camera stops rendering the gameplay geometry.
            foreach (Camera cam in FindSceneObjects<Camera>(worldCameraNames))
                if (cam.enabled != show) cam.enabled = show;

            // 2) Scenery roots: deactivates the whole underlying 3D scene. This also hides
            //    it from Naninovel's object camera, which renders on top even with the
            //    TDTK camera disabled. Driven by worldSceneryRootNames.
            foreach (Transform root in FindSceneObjects<Transform>(worldSceneryRootNames))
                if (root.gameObject.activeSelf != sceneryVisible)
                    root.gameObject.SetActive(sceneryVisible);

            // 3) Pan/zoom: CameraControl is disabled alongside the world camera.
            foreach (CameraControl cc in FindAllSceneComponents<CameraControl>())
                if (cc.enabled != show) cc.enabled = show;

            // Creeps are FROZEN via SetActive(false) in every mode that hides the world,
            // and re-activated when switching back, so the wave resumes mid-path.
            if (show)
            {
                UnfreezeCreeps();
            }
            else
            {
                FreezeActiveCreeps();
                // Runs on every hide. Only towers whose own layer is 25 to 31 are touched; all
                // their children, inactive ones included, take that layer.
                NormalizeTowerLayers();
            }
        }

        // Towers on layers 25..31 get that layer copied onto all of their children.
        private static void NormalizeTowerLayers()
        {
            foreach (UnitTower tower in FindAllSceneComponents<UnitTower>())
            {
                int towerLayer = tower.gameObject.layer;
                if (towerLayer < 25 || towerLayer > 31) continue;
                foreach (Transform child in tower.GetComponentsInChildren<Transform>(true))
                    if (child.gameObject.layer != towerLayer)
                        child.gameObject.layer = towerLayer;
            }
        }

        private void FreezeActiveCreeps()
        {
            // Without a running GameControl there is no TDTK unit list to read, so nothing is
            // frozen.
            if (GameControl.instance == null) return;
            List<Unit> active = SpawnManager.GetActiveUnitList();
            if (active == null) return;
            for (int i = 0; i < active.Count; i++)
            {
                if (!(active[i] is UnitCreep creep)) continue;
                if (creep == null || creep.IsDestroyed()) continue;
                // Creeps that are already inactive are not recorded, so unfreezing never activates
                // something this router did not turn off.
                if (!creep.gameObject.activeSelf) continue;
                creep.gameObject.SetActive(false);
                creep.canBeTargeted = false;
                // Update calls this every frame while hidden; the Contains check keeps each creep
                // listed once.
                if (!frozenCreeps.Contains(creep)) frozenCreeps.Add(creep);
            }
        }

        private void UnfreezeCreeps()
        {
            if (frozenCreeps.Count == 0) return;
            List<Unit> active = GameControl.instance != null ? SpawnManager.GetActiveUnitList() : null;
            foreach (var creep in frozenCreeps)
            {
                if (creep == null) continue;
                // Reactivate only creeps still on the active list (rewound/recycled ones are not).
                if (active == null || !active.Contains(creep)) continue;
                creep.canBeTargeted = true;
                creep.gameObject.SetActive(true);
            }
            // Emptied even for skipped creeps; those stay inactive and are forgotten.
            frozenCreeps.Clear();
        }

        private void Update()
        {
            if (!worldHidden) return;
            // Catches creeps spawned after the mode switch. Does nothing while the world is shown.
            FreezeActiveCreeps();
        }

        /// <summary>
        /// Every loaded component of type T that belongs to a valid scene (inactive ones included).
        /// </summary>
        private static IEnumerable<T> FindAllSceneComponents<T>() where T : Component
        {
            // Same scene filter as FindSceneObjects, without the name match.
            foreach (T found in Resources.FindObjectsOfTypeAll<T>())
                if (found != null && found.gameObject.scene.IsValid()) yield return found;
        }

        private static IEnumerable<T> FindSceneObjects<T>(string[] names) where T : Component
        {
            // A null or empty name list yields nothing, so that category is simply left alone.
            if (names == null || names.Length == 0) yield break;

            // FindObjectsOfTypeAll also returns inactive objects, which lets deactivated roots and
            // disabled cameras be found again. It also returns prefab assets; the scene check
            // drops those.
            foreach (T obj in Resources.FindObjectsOfTypeAll<T>())
            {
                if (obj == null) continue;
                if (!obj.gameObject.scene.IsValid()) continue;
                if (Array.IndexOf(names, obj.gameObject.name) < 0) continue;
                yield return obj;
            }
        }
    }
}
