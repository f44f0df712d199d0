using System.Collections;
using System.Collections.Generic;
using IxriVia.Bridge;
using IxriVia.Towers;
using TDTK;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxriVia.Core
{
    /// <summary>
    /// Story-driven map expansion. Level design publishes one or more <see cref="Stage"/> entries — each
    /// keyed to a StoryUnlockController scene id and a delta (the amount the play area advances on Z). When
    /// that story gate clears (or raises, for gate-raise stages), placed walls are refunded and the scene is
    /// reloaded. On load every stage the save has reached is applied: platform roots are set to their
    /// authored Z plus the summed deltas (absolute positions), extra objects are shifted by the same amount,
    /// scenery is toggled or faded, and the camera takes the latest reached stage's Z bounds.
    /// </summary>
    public class MapExpansionController : MonoBehaviour
    {
        /// <summary>
        /// First instance wins: Awake only claims the slot when it is empty, and OnDestroy clears
        /// it only if this instance holds it.
        /// </summary>
        public static MapExpansionController Instance { get; private set; }

        [Tooltip("Standard-shader Fade material used as the template for Fade Scenery. It must be an ASSET " +
                 "so the transparent shader variant ships in builds; each faded renderer gets a copy carrying " +
                 "its own albedo texture.")]
        [SerializeField] private Material fadeTemplate;

        [SerializeField] private List<Stage> stages = new List<Stage>();
        /// <summary>
        /// Set while a reload is pending so both gate handlers ignore further events. Cleared just
        /// before LoadScene.
        /// </summary>
        private bool reloading;
        /// <summary>
        /// Awake and sceneLoaded both call TryApply for the same scene; comparing scene handles
        /// makes the second call a no-op.
        /// </summary>
        private int lastAppliedSceneHandle;
        /// <summary>
        /// StoryUnlockController.Instance may not exist yet in OnEnable, so Start retries. This
        /// flag keeps the handlers from being added twice.
        /// </summary>
        private bool gateHooked;
        /// <summary>
        /// Rebuilt on every ApplyFromSave. WillReloadFor and OnGateRaised use it to skip stages the
        /// loaded map already shows.
        /// </summary>
        private readonly HashSet<string> appliedSceneIds = new HashSet<string>();

        [Tooltip("Seconds (realtime) between the story gate clearing and the expansion reload.")]
        [SerializeField] private float reloadDelay = 1.5f;

        /// <summary>True when a gate-raise stage exists for this scene and has not been applied yet, so
        /// raising its gate will reload the map.</summary>
        public bool WillReloadFor(string sceneId) =>
            !string.IsNullOrEmpty(sceneId) &&
            stages.Exists(s => s != null && s.applyOnGateRaise && s.storySceneId == sceneId) &&
            !appliedSceneIds.Contains(sceneId);

        /// <summary>
        /// A stage counts as reached if its scene is in the content and unlocked in the save. A
        /// gate-raise stage with applyAfterWave &gt; 0 also counts once that wave is completed. For
        /// example, applyAfterWave 50 is reached at lastWaveCompleted 50.
        /// </summary>
        private static bool StageReached(Stage s, SaveData save)
        {
            // The target scene is in the content and unlocked in the save.
            if (GirlTowerUnlocker.SceneInContent(s.storySceneId) && save.IsSceneUnlocked(s.storySceneId))
                return true;
            // Gate-raise stages also count as reached once the wave that raises the gate is done.
            return s.applyOnGateRaise && s.applyAfterWave > 0 && save.lastWaveCompleted >= s.applyAfterWave;
        }

        void Awake()
        {
            if (Instance == null) Instance = this;
            // Applying here and on sceneLoaded is harmless because of the scene-handle check in
            // TryApply.
            TryApply();
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            TryHookGate();
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (StoryUnlockController.Instance != null)
            {
                StoryUnlockController.Instance.OnStoryGateCleared -= OnGateCleared;
                StoryUnlockController.Instance.OnStoryGateRaised -= OnGateRaised;
            }
            gateHooked = false;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Start() => TryHookGate();

        private void TryHookGate()
        {
            if (gateHooked || StoryUnlockController.Instance == null) return;
            StoryUnlockController.Instance.OnStoryGateCleared += OnGateCleared;
            StoryUnlockController.Instance.OnStoryGateRaised += OnGateRaised;
            gateHooked = true;
        }

        private void OnGateCleared(StoryUnlockController.WaveUnlock unlock)
        {
            if (reloading) return;
            // Only the first stage with a matching id decides. If it is a gate-raise stage, later
            // entries with the same id are never checked.
            foreach (var s in stages)
            {
                if (s.storySceneId != unlock.storySceneId) continue;
                if (s.applyOnGateRaise) return; // gate-raise stages expand at raise time, not here
                // Set before the refund and the coroutine so gate events during the delay cannot
                // schedule a second reload.
                reloading = true;
                RefundWalls();
                Debug.Log($"[MapExpansion] Stage '{s.storySceneId}' unlocked — expanding the base (reload in {reloadDelay}s).");
                StartCoroutine(ReloadSoon());
                return;
            }
        }

        private void OnGateRaised(StoryUnlockController.WaveUnlock unlock)
        {
            if (reloading || unlock == null) return;
            foreach (var s in stages)
            {
                if (s == null || !s.applyOnGateRaise || s.storySceneId != unlock.storySceneId) continue;
                if (appliedSceneIds.Contains(s.storySceneId)) return; // already applied from the save
                reloading = true;
                RefundWalls();
                Debug.Log($"[MapExpansion] Stage '{s.storySceneId}' gate raised — expanding the base BEFORE the scene (reload in {reloadDelay}s).");
                StartCoroutine(ReloadSoon());
                return;
            }
        }

        /// <summary>Full refund of every placed wall at the moment of expansion; the session is saved
        ///   afterwards.</summary>
        private static void RefundWalls()
        {
            var active = TowerManager.GetActiveTowerList();
            if (active == null) return;
            // Matches are copied out first, so the refund loop never walks the manager's list
            // while towers are being destroyed.
            var walls = new List<UnitTower>();
            foreach (var t in active)
                if (t != null && !t.IsDestroyed() && t.prefabID == WallCapacityController.WallPid)
                    walls.Add(t);
            if (walls.Count == 0) return;
            foreach (var w in walls)
            {
                RscManager.GainRsc(w.GetCost(-1), RscManager._GainType.Generic);
                w.Destroyed(false, false);
            }
            Debug.Log($"[MapExpansion] Refunded {walls.Count} wall(s) at full cost before expansion.");
            GameSession.Instance?.SaveToDisk();
        }

        private IEnumerator ReloadSoon()
        {
            // Realtime wait, so the delay still elapses when timeScale is 0.
            yield return new WaitForSecondsRealtime(reloadDelay);
            // Cleared before the load so a controller that survives the reload can react to the
            // next gate.
            reloading = false;
            Time.timeScale = 1f; // a gate may be raised while paused; don't reload into frozen time
            // A reload gets a new scene handle even with the same build index, so TryApply applies
            // the save again.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryApply();
        }

        /// <summary>Applies the save's expansion once per loaded gameplay scene.</summary>
        private void TryApply()
        {
            // Nothing is applied outside gameplay mode, and the handle is not recorded in that
            // case.
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay) return;
            int handle = SceneManager.GetActiveScene().handle;
            if (handle == lastAppliedSceneHandle) return;
            lastAppliedSceneHandle = handle;
            ApplyFromSave();
        }

        /// <summary>Applies every stage the save has reached: deltas are summed onto each platform root's
        /// authored Z, and the latest reached stage supplies the camera bounds. Unreached stages keep their
        /// activated scenery hidden.</summary>
        private void ApplyFromSave()
        {
            SaveData save = GameSession.Instance?.Current;
            // Falls back to the save on disk when the session holds none.
            if (save == null && SaveSystem.SaveExists())
                save = SaveSystem.Load();

            if (stages.Count == 0) return;
            if (save == null)
            {
                // No save: no stage is reached, so every stage's activated scenery stays hidden.
                appliedSceneIds.Clear();
                foreach (var skipped in stages)
                    if (skipped != null) Toggle(skipped.activateScenery, false);
                return;
            }

            float totalDelta = 0f;
            Stage target = null;
            var authoredZByRoot = new Dictionary<string, float>();
            var alsoMove = new HashSet<string>();
            appliedSceneIds.Clear();
            // Stages are walked in list order, so "latest reached" means the last reached entry in
            // the list. Keep the list ordered by progression.
            foreach (var s in stages)
            {
                // A stage with an empty id is treated as unreached and its activated scenery is
                // hidden.
                if (s == null || string.IsNullOrEmpty(s.storySceneId) || !StageReached(s, save))
                {
                    if (s != null) Toggle(s.activateScenery, false);
                    continue;
                }

                appliedSceneIds.Add(s.storySceneId);
                // Every platform root receives the full total, not just the deltas of stages that
                // name it. Example: two reached stages of 12 give 24, and a root authored at -26
                // ends at -2.
                totalDelta += s.deltaZ;
                target = s;
                // The first reached stage naming a root supplies its authored Z. Later stages'
                // platformAuthoredZ for that root is ignored.
                if (!authoredZByRoot.ContainsKey(s.platformRootName))
                    authoredZByRoot[s.platformRootName] = s.platformAuthoredZ;
                // Unlike platform roots, these objects are shifted relative to their current
                // position. They depend on the once-per-scene guard to avoid being moved twice.
                foreach (string name in s.alsoMove)
                    alsoMove.Add(name);
                // Toggles run in list order, so when stages name the same object, the last stage
                // processed wins. This includes the hiding done for unreached stages.
                Toggle(s.activateScenery, true);
                Toggle(s.deactivateScenery, false);
                Fade(s.fadeScenery, s.fadeAlpha);
            }
            // With no reached stage, no root, extra object or camera setting is changed.
            if (target == null) return;

            // Platform roots are set absolutely (authored Z + summed deltas), so applying twice never
            // double-moves; alsoMove objects are shifted by the summed delta.
            foreach (var platform in authoredZByRoot)
            {
                GameObject root = FindSceneObject(platform.Key);
                if (root == null)
                {
                    Debug.LogWarning($"[MapExpansion] '{platform.Key}' not found in scene.");
                    continue;
                }
                Vector3 p = root.transform.position;
                root.transform.position = new Vector3(p.x, p.y, platform.Value + totalDelta);
                // World-space particles keep already-emitted particles at the old location; restart them
                // at the moved one.
                RestartWorldSpaceParticles(root);
            }
            foreach (string extra in alsoMove)
            {
                GameObject root = FindSceneObject(extra);
                if (root != null) root.transform.position = AddZ(root.transform.position, totalDelta);
                else Debug.LogWarning($"[MapExpansion] '{extra}' not found in scene.");
            }

            CameraControl cam = Object.FindAnyObjectByType<CameraControl>(FindObjectsInactive.Include);
            if (cam != null)
            {
                cam.minPosZ = target.cameraMinZ;
                cam.maxPosZ = target.cameraMaxZ;
                Vector3 p = cam.transform.position;
                // The camera is shifted with the map, then clamped. Example: z -15 plus 12 gives
                // -3, which is clamped to -8 within [-22, -8].
                cam.transform.position = new Vector3(
                    p.x, p.y, Mathf.Clamp(p.z + totalDelta, target.cameraMinZ, target.cameraMaxZ));
            }
            // Runs after every move so TDTK reads the new platform and path positions.
            RebakeTDTKIfInitialized();
            Debug.Log($"[MapExpansion] Applied — advance +{totalDelta}Z, camera Z[{target.cameraMinZ},{target.cameraMaxZ}].");
        }

        private static void RestartWorldSpaceParticles(GameObject root)
        {
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.main.simulationSpace != ParticleSystemSimulationSpace.World) continue;
                // A play-on-awake system in an active hierarchy counts as running even if it does
                // not report playing yet.
                bool wasRunning = ps.isPlaying ||
                    (ps.main.playOnAwake && ps.gameObject.activeInHierarchy);
                // Clears only this system; child systems are visited by this same loop.
                ps.Clear(false);
                if (!wasRunning) continue;
                // restart = true resets the system's time before it plays again at the moved
                // position.
                ps.Simulate(0f, false, true);
                ps.Play(false);
            }
        }

        /// <summary>Once TDTK is initialised, its tower manager and paths keep the positions they read at
        /// initialisation even if the GameObjects move; re-bake both after a platform move.</summary>
        private static void RebakeTDTKIfInitialized()
        {
            if (GameControl.instance == null) return; // fresh scene — Start-time Init will read the moved positions
            TowerManager.Init();
            Path.Init();
            Debug.Log("[MapExpansion] Re-baked TDTK platforms + paths at moved positions.");
        }

        private void Toggle(string[] names, bool active)
        {
            if (names == null) return;
            foreach (var n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                GameObject go = FindSceneObject(n);
                if (go != null)
                {
                    // SetActive is only called when the state actually differs.
                    if (go.activeSelf != active)
                        go.SetActive(active);
                }
                else
                    Debug.LogWarning($"[MapExpansion] scenery '{n}' not found.");
            }
        }

        private void Fade(string[] names, float alpha)
        {
            if (names == null || names.Length == 0) return;
            if (fadeTemplate == null)
            {
                Debug.LogWarning("[MapExpansion] Fade Scenery set but no Fade Template material assigned.");
                return;
            }
            // FindObjectsOfTypeAll also returns prefab assets and objects in other scenes; the
            // active-scene filter excludes them.
            var activeScene = SceneManager.GetActiveScene();
            foreach (var n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                bool found = false;
                // Every same-named object in the scene is faded, not only the first one found.
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go.name != n || go.scene != activeScene) continue;
                    found = true;
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        var originals = r.sharedMaterials;
                        // Renderers already given faded copies are skipped, so a second Fade in
                        // the same scene does not copy the copies.
                        if (originals.Length > 0 && originals[0] != null && originals[0].name.EndsWith("(faded)")) continue;
                        var faded = new Material[originals.Length];
                        for (int i = 0; i < originals.Length; i++)
                        {
                            // One fresh copy per material slot keeps the slot count, and the
                            // shared original materials are left untouched.
                            var m = new Material(fadeTemplate) { name = (originals[i] != null ? originals[i].name : "null") + " (faded)" };
                            Texture tex = null;
                            if (originals[i] != null)
                            {
                                // Prefers _Albedo_Map, then _MainTex. If neither is present, the
                                // template's own texture stays.
                                if (originals[i].HasProperty("_Albedo_Map")) tex = originals[i].GetTexture("_Albedo_Map");
                                else if (originals[i].HasProperty("_MainTex")) tex = originals[i].GetTexture("_MainTex");
                            }
                            if (tex != null) m.mainTexture = tex;
                            Color c = m.color;
                            // Only alpha changes; the RGB comes from the template.
                            c.a = alpha;
                            m.color = c;
                            faded[i] = m;
                        }
                        r.sharedMaterials = faded;
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    // Includes colliders on inactive children.
                    foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                }
                if (!found) Debug.LogWarning($"[MapExpansion] fade scenery '{n}' not found.");
            }
        }

        private static GameObject FindSceneObject(string name)
        {
            // GameObject.Find only sees active objects; the scan below is the fallback.
            GameObject go = GameObject.Find(name);
            if (go != null) return go;
            // GameObject.Find skips inactive objects; scenery may be baked inactive — scene-filter the scan.
            var scene = SceneManager.GetActiveScene();
            foreach (var g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g.name == name && g.scene == scene) return g;
            return null;
        }

        private static Vector3 AddZ(Vector3 v, float dz) => new Vector3(v.x, v.y, v.z + dz);

        [System.Serializable]
        public class Stage
        {
            [Tooltip("StoryUnlockController scene id that triggers this expansion when cleared.")]
            public string storySceneId;
            [Tooltip("Apply this stage when the story gate RAISES (wave defeated) instead of when the "
                + "scene clears — the beat happens ON the expanded map (e.g. Nova's convoy arrives at the "
                + "NEW wall).")]
            public bool applyOnGateRaise;
            [Tooltip("Only for Apply On Gate Raise stages: the stage counts as reached once "
                + "lastWaveCompleted >= this (the wave whose defeat raises the gate, e.g. 50 for a wave-51 "
                + "scene). 0 = disabled.")]
            public int applyAfterWave;
            [Tooltip("How far the play area advances on Z when this stage applies.")]
            public float deltaZ = 12f;
            [Tooltip("Root object holding platforms/paths/fortifications (moved by deltaZ).")]
            public string platformRootName = "Setting7_Platform";
            /// <summary>
            /// Must match the root's Z as placed in the scene. A wrong value shifts the platforms
            /// on every apply.
            /// </summary>
            [Tooltip("The root's scene-authored (unmoved) Z. The expansion sets position ABSOLUTELY to "
                + "authoredZ + summed deltas, so applying twice can never double-move.")]
            public float platformAuthoredZ = -26f;
            [Tooltip("Extra root objects moved by the same delta. Only for objects OUTSIDE the platform "
                     + "root — anything parented under it (like MC_Tower) moves with it and would "
                     + "be DOUBLE-moved if also listed here.")]
            public string[] alsoMove = { };
            [Tooltip("Absolute camera Z bounds once this stage is active (CameraControl.minPosZ/maxPosZ).")]
            public float cameraMinZ = -22f;
            public float cameraMaxZ = -8f;
            [Tooltip("Scenery to SetActive(true) — e.g. new forward barricades. May start inactive.")]
            public string[] activateScenery = { };
            [Tooltip("Scenery to SetActive(false) — e.g. old rear fortifications left behind.")]
            public string[] deactivateScenery = { };
            [Tooltip("Scenery that stays but must stop blocking the view once this stage is active "
                + "(e.g. the bridge that ends up in front of the camera after the third advance). Its "
                + "renderers switch to a see-through copy of their materials, shadows off, colliders off.")]
            public string[] fadeScenery = { };
            /// <summary>
            /// The range keeps faded scenery from becoming fully invisible.
            /// </summary>
            [Range(0.02f, 1f), Tooltip("Opacity of Fade Scenery (0.1 = 90% transparent).")]
            public float fadeAlpha = 0.10f;
        }
    }
}
