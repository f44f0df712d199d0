using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxriVia.Core
{
    // Story-chapter arrival show. When a story gate is raised, this drives the
    // chapter's vehicle(s) along a shared route to their parking pose (their
    // authored scene transform) and holds the banner until they have parked.
    // An entry can instead start parked and drive out when its gate raises,
    // and a parked convoy can depart again after a configured wave.
    //
    // The entries are inspector data, so new chapters are configurable without
    // touching scripts.
    public class StoryArrivalCinematic : MonoBehaviour
    {
        // One convoy vehicle per entry. Its scene transform is the parking pose;
        // 'startDelay' staggers the convoy (seconds after the cinematic starts).
        [System.Serializable]
        public class Vehicle
        {
            [Tooltip("Name of the authored (inactive) vehicle object in the scene. Its scene transform IS the parking pose.")]
            public string sceneObjectName;
            [Tooltip("Seconds after the cinematic starts before this vehicle sets off (convoy spacing).")]
            public float startDelay;
        }

        /// <summary>
        /// One chapter's convoy, matched to a gate by storySceneId. TryPlay declines an entry with
        /// no vehicles or fewer than two route points, so the banner then shows without a show.
        /// </summary>
        [System.Serializable]
        public class Entry
        {
            [Tooltip("StoryUnlockController scene id whose gate raise triggers this arrival.")]
            public string storySceneId;
            [Tooltip("Once this wave is completed the convoy departs (drives back out and despawns). 0 = stays forever.")]
            public int departAfterWave;
            [Tooltip("Lab expedition: the vehicles stand PARKED from the start (as soon as their scenery root is active) and DRIVE OUT along the route when the gate raises, instead of arriving. Afterwards they stay gone.")]
            public bool leaveOnGate;
            public List<Vehicle> vehicles = new List<Vehicle>();
            [Tooltip("Shared approach route in world space (post-expansion coords). First point = where vehicles appear.")]
            public Vector3[] route = new Vector3[0];
            [Tooltip("Wall pieces temporarily deactivated while the convoy passes (searched under openPropsRoot).")]
            public string[] openProps = new string[0];
            public string openPropsRoot = "StoryCheckpoint Assets 2";
            public float speed = 6f;
            [Tooltip("Distance before the parking spot over which a vehicle eases to a stop.")]
            public float arriveEase = 2f;
        }

        [SerializeField] private List<Entry> entries = new List<Entry>();

        public static StoryArrivalCinematic Instance { get; private set; }

        private Coroutine playing;
        private bool saveHooked;
        private WaveController hookedWave;
        private Entry activeEntry;
        /// <summary>
        /// Parking transforms captured when a drive starts, so AbortDrive can put vehicles back
        /// where they were. Each drive clears it before refilling it.
        /// </summary>
        private readonly Dictionary<Transform, (Vector3 pos, Quaternion rot)> parkPoses = new Dictionary<Transform, (Vector3 pos, Quaternion rot)>();

        // A leaveOnGate vehicle stands parked until its gate has played; any other
        // vehicle stands parked once it has arrived and until it has departed.
        private static bool ShouldBeParked(SaveData save, Entry entry)
        {
            // A leaveOnGate convoy's arrival flag records that it has driven out, so the flag
            // being set means gone.
            if (entry.leaveOnGate)
                return !save.HasArrivalPlayed(entry.storySceneId);
            return save.HasArrivalPlayed(entry.storySceneId) && !HasDeparted(save, entry);
        }

        private void Awake()
        {
            // Only the duplicate component is removed; its GameObject and any other components on
            // it stay.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            // GameSession may not exist yet during OnEnable, so Start tries again. The saveHooked
            // flag keeps the handler from being added twice.
            TryHookSave();
        }

        private void Start()
        {
            TryHookSave();
        }

        // Update, not Start: the wave controller's singleton may come up later.
        private void Update()
        {
            TryHookWave();
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (saveHooked && GameSession.Instance != null)
                GameSession.Instance.OnSaveLoaded -= HandleSaveLoaded;
            // Flags are reset so a later OnEnable or Update subscribes again.
            saveHooked = false;
            if (hookedWave != null)
                hookedWave.OnWaveCompleted -= HandleWaveCompleted;
            hookedWave = null;
        }

        private void TryHookWave()
        {
            if (hookedWave == WaveController.Instance || WaveController.Instance == null) return;
            WaveController.Instance.OnWaveCompleted += HandleWaveCompleted;
            hookedWave = WaveController.Instance;
        }

        // Drives a parked convoy back out and despawns it once its departure wave is done.
        private void HandleWaveCompleted(int wave)
        {
            // Only one drive runs at a time. A departure skipped here is retried on any later
            // completed wave, because the check below is wave >= departAfterWave.
            if (playing != null) return;
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay) return;
            SaveData save = GameSession.Instance.Current;
            if (save == null) return;

            foreach (Entry entry in entries)
            {
                if (entry == null || entry.departAfterWave <= 0) continue;
                if (wave < entry.departAfterWave) continue;
                if (!save.HasArrivalPlayed(entry.storySceneId)) continue;

                List<Transform> vehicles = FindVehicles(entry, false);
                bool any = false;
                // A convoy with no active vehicle has already gone or was never shown, so it does
                // not depart again.
                foreach (Transform vt in vehicles) if (vt != null && vt.gameObject.activeSelf) { any = true; break; }
                if (!any) continue;

                activeEntry = entry;
                playing = StartCoroutine(DepartConvoy(entry, vehicles));
                Debug.Log($"[StoryArrival] '{entry.storySceneId}': convoy departing after wave {wave}.");
                break;
            }
        }

        private IEnumerator DepartConvoy(Entry entry, List<Transform> vehicles)
        {
            // Parking poses are taken before anything moves, so an abort mid-drive restores them.
            parkPoses.Clear();
            foreach (Transform t in vehicles)
                if (t != null) parkPoses[t] = (t.position, t.rotation);

            // Wall pieces open for the whole departure and close only once every vehicle is gone.
            SetPropsActive(entry, false);

            int gone = 0;
            for (int i = 0; i < vehicles.Count; i++)
                StartCoroutine(DriveOneOut(entry, vehicles[i], i * 2f, () => gone++));

            while (gone < vehicles.Count) yield return null;

            SetPropsActive(entry, true);
            playing = null;
            activeEntry = null;
        }

        // Drives one vehicle stop-to-stop back down its route, deactivates it at the end and resets its
        // transform to its authored parking pose.
        private IEnumerator DriveOneOut(Entry entry, Transform t, float delay, System.Action onGone)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // A destroyed or already hidden vehicle counts as gone at once.
            if (t == null || !t.gameObject.activeSelf) { onGone?.Invoke(); yield break; }

            Vector3 parkPos = t.position;
            Quaternion parkRot = t.rotation;

            // Walks the route backwards from its last point to its first, reversing the arrival
            // path. The parking spot itself is not a target because the vehicle starts there.
            for (int i = entry.route.Length - 1; i >= 0; i--)
            {
                if (t == null) { onGone?.Invoke(); yield break; }
                Vector3 target = entry.route[i];
                // MoveTowards lands exactly on the target once the step covers the rest of the
                // distance, so this loop ends only while speed is above zero.
                while (t != null && t.position != target)
                {
                    t.position = Vector3.MoveTowards(t.position, target, entry.speed * Time.deltaTime);
                    // The height difference is dropped so the vehicle only turns about its
                    // vertical axis. The 0.001 squared threshold, about 3 cm, keeps LookRotation
                    // off a zero vector.
                    Vector3 d0 = target - t.position; d0.y = 0f;
                    if (d0.sqrMagnitude > 0.001f)
                        t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(d0.normalized), 110f * Time.deltaTime);
                    yield return null;
                }
            }

            if (t != null)
            {
                // Hidden first, then reset to the parking pose, so a later restore shows it parked
                // in the right place.
                t.gameObject.SetActive(false);
                t.position = parkPos;
                t.rotation = parkRot;
            }
            onGone?.Invoke();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ---- Persistence ---------------------------------------------------
        private void TryHookSave()
        {
            if (saveHooked || GameSession.Instance == null) return;
            GameSession.Instance.OnSaveLoaded += HandleSaveLoaded;
            saveHooked = true;
        }

        // A save load stops any drive in progress and sets every convoy to the
        // state the new save has earned.
        private void HandleSaveLoaded(SaveData save)
        {
            // A drive from the previous save must not finish and write its flag into the new one.
            if (playing != null || activeEntry != null)
                AbortDrive();
            if (save == null) return;
            foreach (Entry entry in entries)
            {
                if (entry == null) continue;
                bool active = ShouldBeParked(save, entry);
                foreach (Transform vt in FindVehicles(entry, false))
                    if (vt != null && vt.gameObject.activeSelf != active) vt.gameObject.SetActive(active);
                // No drive is running after this point, so every convoy's wall pieces are closed.
                SetPropsActive(entry, true);
            }
        }

        private static bool HasDeparted(SaveData save, Entry entry)
        {
            // departAfterWave 0 never departs. With 12, the convoy counts as departed once
            // lastWaveCompleted reaches 12.
            return entry.departAfterWave > 0 && save != null && save.lastWaveCompleted >= entry.departAfterWave;
        }

        // Stops an in-flight drive and returns the scene to its plain state:
        // the in-transit vehicle goes back to its parking transform and hides
        // until the save's flags decide.
        private void AbortDrive()
        {
            // This stops every coroutine on this component: the per-vehicle drives and any pending
            // RestoreParkedNextFrame.
            StopAllCoroutines();
            if (activeEntry != null)
                SetPropsActive(activeEntry, true);
            foreach (KeyValuePair<Transform, (Vector3 pos, Quaternion rot)> kv in parkPoses)
            {
                Transform t = kv.Key;
                if (t == null) continue;
                t.position = kv.Value.pos;
                t.rotation = kv.Value.rot;
                // Vehicles end hidden here. The caller then sets their visibility from the save's
                // flags.
                if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
            }
            parkPoses.Clear();
            playing = null;
            activeEntry = null;
        }

        // A fresh scene load restores the parked state the save has earned.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The new scene's objects are not yet searchable in this callback, so the restore
            // waits a frame.
            StartCoroutine(RestoreParkedNextFrame());
        }

        // One frame later the new scene's vehicle objects can be found: a save
        // whose flags say "parked" must show them parked, not as the authored
        // scene default.
        private IEnumerator RestoreParkedNextFrame()
        {
            yield return null;
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay) yield break;
            SaveData save = GameSession.Instance.Current;
            if (save == null) yield break;
            foreach (Entry entry in entries)
            {
                if (entry == null) continue;
                // only entries that have played, or that start parked, need a pass
                if (!entry.leaveOnGate && !save.HasArrivalPlayed(entry.storySceneId)) continue;
                bool active = ShouldBeParked(save, entry);
                foreach (Transform vt in FindVehicles(entry, false))
                    if (vt != null && vt.gameObject.activeSelf != active) vt.gameObject.SetActive(active);
                SetPropsActive(entry, true);
            }
        }

        // ---- Play ----------------------------------------------------------
        // Returns true when an arrival cinematic owns the gate raise (the
        // banner shows after it finishes).
        public bool TryPlay(StoryUnlockController.WaveUnlock unlock, System.Action onDone)
        {
            // False means the caller shows the banner itself. True means onDone will show it.
            if (unlock == null || string.IsNullOrEmpty(unlock.storySceneId)) return false;
            Entry entry = entries.Find(e => e != null && e.storySceneId == unlock.storySceneId);
            if (entry == null || entry.vehicles.Count == 0 || entry.route == null || entry.route.Length < 2) return false;
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay) return false;
            // A repeat raise while driving is covered only if it is for the entry already playing.
            if (playing != null) return activeEntry == entry; // own banner already covering it

            // A gate whose expansion reload is still pending is not settled:
            // driving the convoy now would play it into the terrain before the
            // reload. Hold the gate until the reload lands.
            MapExpansionController me = MapExpansionController.Instance;
            // Returns true without starting a drive or calling onDone, so the banner stays held
            // for now.
            if (me != null && me.WillReloadFor(unlock.storySceneId))
            {
                Debug.Log($"[StoryArrival] '{unlock.storySceneId}': waiting for map expansion reload before the convoy arrives.");
                return true;
            }

            SaveData save = GameSession.Instance?.Current;
            List<Transform> vehicles = FindVehicles(entry, true);
            // None of the named vehicles exist in this scene, so the banner shows without a show.
            if (vehicles.Count == 0) return false;

            // The vehicles of a leaveOnGate entry already stand parked, so the gate
            // raise drives them out; the arrival is marked once they are gone.
            if (entry.leaveOnGate)
            {
                if (save != null && save.HasArrivalPlayed(unlock.storySceneId))
                {
                    // already left on a previous raise of this chapter: make sure they are out of the way, no play
                    foreach (Transform vt in vehicles) if (vt.gameObject.activeSelf) vt.gameObject.SetActive(false);
                    return false;
                }
                // Vehicles must be active before the drive, because DriveOneOut treats an inactive
                // vehicle as already gone.
                foreach (Transform vt in vehicles) if (!vt.gameObject.activeSelf) vt.gameObject.SetActive(true);
                activeEntry = entry;
                playing = StartCoroutine(LeaveOnGate(entry, vehicles, onDone));
                Debug.Log($"[StoryArrival] '{unlock.storySceneId}': {vehicles.Count} vehicle(s) leaving, banner held until they are gone.");
                return true;
            }

            // already shown in this save: settle visuals, nothing to play.
            // A vehicle that already departed stays away.
            if (save != null && save.HasArrivalPlayed(unlock.storySceneId))
            {
                bool wasParked = !HasDeparted(save, entry);
                foreach (Transform vt in vehicles) if (vt.gameObject.activeSelf != wasParked) vt.gameObject.SetActive(wasParked);
                SetPropsActive(entry, true);
                return false;
            }

            // park poses = current scene transforms (the authored parking anchors)
            parkPoses.Clear();
            // Captured before DriveOne moves the vehicles to route[0].
            foreach (Transform t in vehicles) parkPoses[t] = (t.position, t.rotation);

            activeEntry = entry;
            playing = StartCoroutine(DriveConvoy(entry, vehicles, onDone));
            Debug.Log($"[StoryArrival] '{unlock.storySceneId}': convoy arriving ({vehicles.Count} vehicles) — banner held until parked.");
            return true;
        }

        private IEnumerator DriveConvoy(Entry entry, List<Transform> vehicles, System.Action onDone)
        {
            SetPropsActive(entry, false);
            int parked = 0;
            for (int i = 0; i < vehicles.Count; i++)
            {
                // startDelay is looked up by position in the found list.
                float delay = i < entry.vehicles.Count ? entry.vehicles[i].startDelay : i * 2f;
                StartCoroutine(DriveOne(entry, vehicles[i], delay, () => parked++));
            }
            while (parked < vehicles.Count) yield return null;

            // The arrival flag is written and saved only after every vehicle has parked. An
            // aborted drive leaves it unset, so the arrival plays again on the next raise.
            SetPropsActive(entry, true);
            playing = null;
            activeEntry = null;
            // playing is cleared before onDone, so a callback that raises a new gate is not
            // refused.
            SaveData save = GameSession.Instance?.Current;
            if (save != null) { save.MarkArrivalPlayed(entry.storySceneId); GameSession.Instance.SaveToDisk(); }
            onDone?.Invoke();
        }

        private IEnumerator LeaveOnGate(Entry entry, List<Transform> vehicles, System.Action onDone)
        {
            // DepartConvoy clears playing and activeEntry itself. Only the flag, the save and the
            // callback remain.
            yield return DepartConvoy(entry, vehicles);
            SaveData save = GameSession.Instance?.Current;
            if (save != null) { save.MarkArrivalPlayed(entry.storySceneId); GameSession.Instance.SaveToDisk(); }
            onDone?.Invoke();
        }

        // Drives one vehicle stop-to-stop along the route, easing at the end,
        // then restores its authored parking transform.
        private IEnumerator DriveOne(Entry entry, Transform t, float delay, System.Action onParked)
        {
            // Read before the delay, while the object still stands at its authored pose.
            Vector3 parkPos = t.position;
            Quaternion parkRot = t.rotation;
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (t == null) { onParked?.Invoke(); yield break; }

            // appear at the first route point, facing the second
            t.position = entry.route[0];
            Vector3 d0 = entry.route[1] - entry.route[0]; d0.y = 0f;
            if (d0.sqrMagnitude > 0.001f) t.rotation = Quaternion.LookRotation(d0.normalized);
            t.gameObject.SetActive(true);

            // Runs one step past the last route index; that step's target is the parking spot.
            // With 3 route points the targets are route[1], route[2], then parkPos.
            for (int i = 1; i <= entry.route.Length; i++)
            {
                if (t == null) { onParked?.Invoke(); yield break; }
                Vector3 target = i < entry.route.Length ? entry.route[i] : parkPos;
                bool last = i == entry.route.Length;
                while (t != null && t.position != target)
                {
                    float step = entry.speed;
                    // Within arriveEase of the parking spot, speed falls in proportion to the
                    // distance left, with a floor of 0.8. At speed 6 and ease 2: 1 m left gives 3
                    // u/s; 0.2 m left gives 0.6, raised to 0.8.
                    if (last && entry.arriveEase > 0.01f)
                    {
                        float dist = Vector3.Distance(t.position, target);
                        if (dist < entry.arriveEase)
                            step = Mathf.Max(0.8f, entry.speed * (dist / entry.arriveEase));
                    }
                    t.position = Vector3.MoveTowards(t.position, target, step * Time.deltaTime);
                    Vector3 d = target - t.position; d.y = 0f;
                    if (d.sqrMagnitude > 0.001f)
                        t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(d.normalized), 110f * Time.deltaTime);
                    yield return null;
                }
            }
            // settle to the authored parking pose
            if (t != null)
            {
                // rt rises by 2 per second, so the turn into the parking rotation takes half a
                // second, smoothstepped.
                float rt = 0f;
                Quaternion from = t.rotation;
                while (rt < 1f && t != null)
                {
                    rt += Time.deltaTime * 2f;
                    t.rotation = Quaternion.Slerp(from, parkRot, Mathf.SmoothStep(0f, 1f, rt));
                    yield return null;
                }
                // Snaps exactly onto the authored pose, removing float drift from the slerp.
                if (t != null) { t.position = parkPos; t.rotation = parkRot; }
            }
            onParked?.Invoke();
        }

        // ---- Scene object resolution ---------------------------------------
        // The names point at authored, possibly inactive objects in the current
        // scene. GameObject.Find skips inactive objects - so fall back to
        // searching everything and comparing the scene.
        private List<Transform> FindVehicles(Entry entry, bool warn)
        {
            List<Transform> found = new List<Transform>();
            foreach (Vehicle vehicle in entry.vehicles)
            {
                if (vehicle == null || string.IsNullOrEmpty(vehicle.sceneObjectName)) continue;
                GameObject go = FindSceneObject(vehicle.sceneObjectName);
                if (go != null) found.Add(go.transform);
                else if (warn) Debug.LogWarning($"[StoryArrival] vehicle '{vehicle.sceneObjectName}' not found in scene.");
            }
            return found;
        }

        private void SetPropsActive(Entry entry, bool active)
        {
            // With no props configured, the root is never looked up, so no warning is logged.
            if (entry.openProps == null || entry.openProps.Length == 0) return;
            GameObject root = FindSceneObject(entry.openPropsRoot);
            if (root == null) { Debug.LogWarning($"[StoryArrival] openPropsRoot '{entry.openPropsRoot}' not found."); return; }
            // Matched by exact name. Every descendant with a listed name is toggled, duplicates
            // included.
            HashSet<string> names = new HashSet<string>(entry.openProps);
            // every descendant, inactive ones included
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (!names.Contains(child.name)) continue;
                if (child.gameObject.activeSelf != active) child.gameObject.SetActive(active);
            }
        }

        private static GameObject FindSceneObject(string name)
        {
            // GameObject.Find returns only active objects. Inactive ones come from the fallback,
            // which keeps only objects in the active scene, skipping assets that belong to no
            // scene. The first match wins.
            GameObject direct = GameObject.Find(name);
            if (direct != null) return direct;
            Scene scene = SceneManager.GetActiveScene();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go.name == name && go.scene == scene) return go;
            }
            return null;
        }
    }
}
