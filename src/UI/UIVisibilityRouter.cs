using System;
using System.Collections.Generic;
using IxriVia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxriVia.UI
{
    /// <summary>
    /// Toggles UI roots/canvases based on current AppMode. Attach to any persistent
    /// GO (e.g. UIRoot in MainGame). Inspector-configure which targets belong to
    /// which modes, e.g.:
    ///   MainMenu canvases       → visibleIn = [MainMenu]
    ///   Gameplay canvases       → visibleIn = [Gameplay]
    ///
    /// Multi-scene HUD persistence: GameObjects parented to DontDestroyOnLoad
    /// persistent root survive scene transitions with their Inspector references intact, but
    /// which scene's canvases get rendered visible is the persistent component's job. This
    /// component scans the active scene for rule targets on every sceneLoaded event and
    /// re-resolves visibility against the new scene's matching canvases.
    /// </summary>
    public class UIVisibilityRouter : MonoBehaviour
    {
        [Serializable]
        public class Rule
        {
            [Tooltip("Human-readable label for inspector clarity.")]
            public string label;

            [Tooltip("Primary target. Kept for backward-compat. Prefer the targets list below for multi-canvas rules so a single rule can hide every TDTK canvas at once.")]
            public GameObject target;

            [HideInInspector]
            public string cachedTargetName;

            [Tooltip("Additional targets toggled by the same rule. Use this when canvases aren't all children of a single parent (e.g. TDTK has 11 separate Canvas_* roots).")]
            public GameObject[] additionalTargets = new GameObject[0];

            [Tooltip("AppModes in which the target(s) should be visible.")]
            public AppMode[] visibleIn = new AppMode[0];

            [Tooltip("If true, SetActive(false) when not visible. If false, only disables the Canvas component (preserves coroutines).")]
            public bool deactivateGameObject = true;

            [HideInInspector]
            public List<string> cachedAdditionalTargetNames = new List<string>();
        }

        [SerializeField] private Rule[] rules = new Rule[0];

        [Tooltip("Mode to apply on Start, before GameSession.OnModeChanged fires. Useful when this scene is loaded directly without going through MainMenu.")]
        [SerializeField] private AppMode initialModeOverride = AppMode.Gameplay;

        [Tooltip("If true, force GameSession.SetMode(initialModeOverride) at Start. If false, just apply the current mode without changing it.")]
        [SerializeField] private bool forceInitialMode = true;

        void Awake()
        {
            // Names are captured once, in Awake, while the serialized refs still point at live
            // objects. Later edits to the targets are not re-cached.
            CaptureNames();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void Start()
        {
            if (GameSession.Instance != null)
            {
                GameSession.Instance.OnModeChanged += HandleModeChanged;
                // Only a session still in MainMenu is moved to the override, so a mode already set
                // by an earlier scene is kept.
                if (forceInitialMode && GameSession.Instance.Mode == AppMode.MainMenu)
                {
                    GameSession.Instance.SetMode(initialModeOverride);
                }
                ApplyMode(GameSession.Instance.Mode);
            }
            else
            {
                Debug.LogWarning("[UIVisibilityRouter] GameSession.Instance is null at Start. Make sure GameBootstrap runs first.");
                ApplyMode(initialModeOverride);
            }
        }

        void OnDestroy()
        {
            // sceneLoaded is a static event; without this, a destroyed router would still be
            // invoked on later loads.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (GameSession.Instance != null)
                GameSession.Instance.OnModeChanged -= HandleModeChanged;
        }

        // Scene swap: re-resolve targets against the newly active scene's objects, then re-apply mode.
        // This is what makes persistent UIRoot work across MainMenu ↔ MainGame ↔ OpenWorld transitions:
        // each scene brings its own canvases, and only the ones in the active scene should be visible.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ReresolveTargets();
            // sceneLoaded can fire while GameSession.Instance is null; the override mode is used
            // then, without calling SetMode.
            ApplyMode(GameSession.Instance != null ? GameSession.Instance.Mode : initialModeOverride);
        }

        private void HandleModeChanged(AppMode previous, AppMode next)
        {
            ApplyMode(next);
        }

        private void ApplyMode(AppMode mode)
        {
            for (int i = 0; i < rules.Length; i++)
            {
                var rule = rules[i];
                if (rule == null) continue;
                // An empty or null visibleIn means the targets are hidden in every mode.
                bool show = ContainsMode(rule.visibleIn, mode);

                if (rule.target != null)
                    ApplyVisibility(rule, rule.target, show);

                if (rule.additionalTargets != null)
                {
                    for (int j = 0; j < rule.additionalTargets.Length; j++)
                    {
                        var go = rule.additionalTargets[j];
                        if (go == null) continue;
                        ApplyVisibility(rule, go, show);
                    }
                }
            }
        }

        // Cache human-readable names so we can reconnect serialized refs to new scene
        // instances after a scene transition (Inspector refs may be stale or empty if
        // this component lived in a different scene's GameObject).
        private void CaptureNames()
        {
            for (int i = 0; i < rules.Length; i++)
            {
                var rule = rules[i];
                if (rule == null) continue;

                if (rule.target != null)
                    rule.cachedTargetName = rule.target.name;

                if (rule.cachedAdditionalTargetNames == null)
                    rule.cachedAdditionalTargetNames = new List<string>();

                if (rule.additionalTargets != null)
                {
                    // Keep list parallel to additionalTargets — add nulls for missing entries.
                    while (rule.cachedAdditionalTargetNames.Count < rule.additionalTargets.Length)
                        rule.cachedAdditionalTargetNames.Add(null);
                    // Trims extra names so index j in both lists refers to the same slot;
                    // ReresolveTargets relies on this pairing.
                    while (rule.cachedAdditionalTargetNames.Count > rule.additionalTargets.Length)
                        rule.cachedAdditionalTargetNames.RemoveAt(rule.cachedAdditionalTargetNames.Count - 1);

                    for (int j = 0; j < rule.additionalTargets.Length; j++)
                    {
                        var go = rule.additionalTargets[j];
                        if (go != null)
                            rule.cachedAdditionalTargetNames[j] = go.name;
                    }
                }
            }
        }

        // Walk the active scene's GameObjects once and reconnect any null Inspector refs
        // by name. Preserves user-assigned references when they still resolve correctly.
        private void ReresolveTargets()
        {
            // Build a name → GameObject index from the active scene only. Use Resources.FindObjectsOfTypeAll
            // to also catch inactive objects (which FindObjectsOfType skips).
            var byName = new Dictionary<string, GameObject>();
            Scene active = SceneManager.GetActiveScene();
            var all = Resources.FindObjectsOfTypeAll<GameObject>();
            foreach (var go in all)
            {
                // FindObjectsOfTypeAll also returns prefab assets and objects from other loaded
                // scenes; only objects in the active scene are indexed, so additively loaded
                // scenes are never searched.
                if (go.scene != active) continue;
                // When several objects in the active scene share a name, the later one in the
                // returned array overwrites the earlier, so duplicate names make the rebound
                // target depend on enumeration order.
                byName[go.name] = go;
            }

            for (int i = 0; i < rules.Length; i++)
            {
                var rule = rules[i];
                if (rule == null) continue;

                if (rule.target == null && !string.IsNullOrEmpty(rule.cachedTargetName)
                    && byName.TryGetValue(rule.cachedTargetName, out var t))
                {
                    rule.target = t;
                }

                if (rule.additionalTargets != null && rule.cachedAdditionalTargetNames != null)
                {
                    // Bounded by the shorter list so a targets array resized after CaptureNames
                    // cannot index past the cached names.
                    int count = Math.Min(rule.additionalTargets.Length, rule.cachedAdditionalTargetNames.Count);
                    for (int j = 0; j < count; j++)
                    {
                        // Only null slots are rebound. A destroyed Unity object compares equal to
                        // null, so stale refs are replaced, while live refs pointing at another
                        // scene are kept.
                        if (rule.additionalTargets[j] != null) continue;
                        var name = rule.cachedAdditionalTargetNames[j];
                        if (!string.IsNullOrEmpty(name) && byName.TryGetValue(name, out var resolved))
                            rule.additionalTargets[j] = resolved;
                    }
                }
            }
        }

        private static bool ContainsMode(AppMode[] modes, AppMode target)
        {
            if (modes == null) return false;
            for (int i = 0; i < modes.Length; i++)
                if (modes[i] == target) return true;
            return false;
        }

        private static void ApplyVisibility(Rule rule, GameObject go, bool show)
        {
            if (rule.deactivateGameObject)
            {
                // Compares activeSelf, not activeInHierarchy, so a target under an inactive parent
                // keeps its own flag set correctly.
                if (go.activeSelf != show) go.SetActive(show);
                return;
            }
            var canvas = go.GetComponent<Canvas>();
            // With deactivateGameObject false and no Canvas on the object, this falls back to
            // SetActive, so a plain root still toggles.
            if (canvas != null) { canvas.enabled = show; return; }
            if (go.activeSelf != show) go.SetActive(show);
        }

        /// <summary>
        /// Reapplies visibility only; null targets are not rebound here.
        /// </summary>
        public void RefreshNow()
        {
            ApplyMode(GameSession.Instance != null ? GameSession.Instance.Mode : initialModeOverride);
        }
    }
}
