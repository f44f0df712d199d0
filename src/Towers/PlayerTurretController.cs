using UnityEngine;
using UnityEngine.EventSystems;
using IxriVia.Core;
using TDTK;

namespace IxriVia.Towers
{
    /// <summary>
    /// The motorcycle's weapon. The cursor aims the turret and the turret fires — so this
    /// is direct fire, not TDTK's standard auto-target.
    ///
    /// <para>The tower is put into <c>manualFireOverride</c>, so it stops acquiring creeps
    /// on its own. This controller yaws it at the point under the cursor and launches
    /// <see cref="PlayerTurretProjectile"/>s from the tower's shoot points.</para>
    ///
    /// <para>Cooldown and range come straight from TDTK: <c>UnitTower.GetCooldown()</c>
    /// and <c>GetAttackRange()</c>, so fire-rate and range upgrades apply here too.</para>
    ///
    /// <para>An optional auto-fire assist targets the nearest enemy in range and fires by
    /// itself at reduced damage.</para>
    /// </summary>
    [RequireComponent(typeof(UnitTower))]
    public class PlayerTurretController : MonoBehaviour
    {
        [Header("Aiming (turret yaws to the ground point under the cursor)")]
        [Tooltip("Transform to rotate horizontally. Defaults to the tower's turretPivot, then self.")]
        [SerializeField] Transform yawPivot;
        [Tooltip("Layers the cursor raycast treats as ground/terrain. If nothing is hit, falls back to the plane below.")]
        [SerializeField] LayerMask groundMask = ~0;
        [Tooltip("0 = snap instantly to cursor. >0 = degrees/second turn rate.")]
        [SerializeField] float turnSpeed = 0f;
        [Tooltip("Aim-plane height RELATIVE to the turret base (the road is level with it). Used when the cursor ray hits no ground collider, or only something far below the road.")]
        [SerializeField] float groundPlaneY = 0f; // relative to the turret base — the road is level with it
        [Tooltip("Cursor over a zombie's body aims AT that zombie (not at the ground behind it). Extra pick radius around the body, world units.")]
        [SerializeField] float bodyAimMargin = 0.06f;

        [Header("Firing")]
        [Tooltip("Projectile prefab — its own component defines speed/radius/pierce, so swapping it changes the whole weapon feel.")]
        [SerializeField] PlayerTurretProjectile projectilePrefab;
        [Tooltip("Hold the button to fire continuously (respecting fire rate). Off = one shot per click.")]
        [SerializeField] bool holdToFire = true;
        [Tooltip("Mouse button: 0 = left, 1 = right.")]
        [SerializeField] int fireButton = 0;
        [Tooltip("Muzzle flash spawned per shot. Grows with the Combat Link multiplier (McPerkBoost) so the turret visibly becomes a monster.")]
        [SerializeField] GameObject muzzleFlashFx;

        [Header("Auto-fire assist")]
        [Tooltip("When on, the turret targets the nearest enemy in range and fires by itself — at reduced damage.")]
        [SerializeField] bool autoFire = false;
        [Tooltip("Damage multiplier while auto-fire is on (the price of not aiming).")]
        [SerializeField, Range(0.1f, 1f)] float autoFireDamageMul = 0.6f;

        UnitTower tower;
        Camera cam;
        Plane groundPlane;
        Vector3 aimPoint;
        bool hasAim;
        float cooldown;
        bool pressOnUi;

        public static PlayerTurretController Instance { get; private set; }
        public bool AutoFire => autoFire;
        public float AutoFireDamageMul => autoFireDamageMul;

        AudioSource shotSource;
        float lastShotSoundAt = -1f;

        void Awake()
        {
            // The last controller to wake becomes the instance; OnDestroy clears it only if it
            // still points here.
            Instance = this;
            tower = GetComponent<UnitTower>();
            tower.manualFireOverride = true; // the tower no longer targets or fires on its own
            if (yawPivot == null) yawPivot = tower.turretPivot != null ? tower.turretPivot : transform;
        }

        void Start()
        {
            cam = Camera.main;
            // AimPlaneY follows the turret's current height, so TryGetGroundPoint rebuilds this
            // plane on every aim; this copy only covers the first frame.
            groundPlane = new Plane(Vector3.up, new Vector3(0f, AimPlaneY, 0f));
            // Persist and restore the auto-fire assist across sessions.
            var s = GameSession.Instance?.Current;
            // A saved session choice overrides the Inspector default; with no session, the
            // Inspector value stays.
            if (s != null) autoFire = s.mcAutoFire;
        }

        /// <summary>The auto-fire button routes here instead of flipping the bool itself — it
        /// needs to persist the choice and play a confirm/deny blip.</summary>
        public void SetAutoFire(bool on)
        {
            autoFire = on;
            Audio.Sfx.PlayUI(on ? "ui_autofire_enabled" : "ui_autofire_disabled", "ui_click", 0.45f);
            var s = GameSession.Instance?.Current;
            // Writes to disk only when the stored value actually changes, so repeated clicks with
            // the same state do no disk work. The blip still plays every time.
            if (s != null && s.mcAutoFire != on)
            {
                s.mcAutoFire = on;
                GameSession.Instance.SaveToDisk();
            }
        }

        /// <summary>
        /// Only clear the instance if it is this one, so destroying an older controller doesn't
        /// wipe a newer one's registration.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Camera.main can be null at Start, so it is looked up again every frame until one
            // exists.
            if (cam == null) { cam = Camera.main; if (cam == null) return; }
            if (!GameControl.HasGameStarted() || GameControl.IsGamePaused()) return;
            if (GameSession.Instance != null && GameSession.Instance.Mode != AppMode.Gameplay) return;
            if (Time.timeScale <= 0f) return;

            // While a story overlay is open the turret neither aims nor fires.
            if (StoryGateFreeze.Active) return;

            // Runs only past the gates above, so the cooldown is frozen while paused or gated. It
            // can go below zero, but Fire overwrites it, so any overshoot is dropped: at most one
            // shot per frame.
            if (cooldown > 0f) cooldown -= Time.deltaTime;

            // Auto-fire ignores the mouse entirely, including the UI-press and ability-targeting
            // checks below.
            if (autoFire)
            {
                AutoAim();
                if (hasAim && cooldown <= 0f) Fire();
                return;
            }

            Aim();

            // Aim() has already run, so the turret keeps tracking the cursor even when this press
            // is blocked.
            if (Input.GetMouseButtonDown(fireButton))
                pressOnUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            // A press that starts over UI stays blocked until that button is released, even after
            // the cursor leaves the UI.
            if (pressOnUi) { if (Input.GetMouseButtonUp(fireButton)) pressOnUi = false; return; }
            if (Abilities.GirlAbilityBar.IsTargeting) return; // a power needs this click — the turret stays dark

            // With one shot per click, a click that lands while the cooldown is still running is
            // lost rather than queued.
            bool firing = holdToFire ? Input.GetMouseButton(fireButton) : Input.GetMouseButtonDown(fireButton);
            if (firing && cooldown <= 0f) Fire();
        }

        void AutoAim()
        {
            // Cleared first, so with no target in range hasAim is false and Fire does nothing.
            hasAim = false;
            var units = SpawnManager.GetActiveUnitList();
            if (units == null || units.Count == 0) return;
            float range = tower.GetAttackRange();
            // Starting at range² means only units strictly inside range count. Distance is
            // horizontal only. Example: range 5 gives 25, so a unit 3 across and 4 along (sq 25)
            // is not chosen.
            float bestSq = range * range;
            Unit best = null;
            Vector3 origin = yawPivot.position;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u == null || u.IsDestroyed() || !u.canBeTargeted) continue;
                Vector3 d = u.GetTargetPoint() - origin; d.y = 0f;
                float sq = d.sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = u; }
            }
            if (best == null) return;
            // The full 3D point is kept, so shots also aim up or down; only the yaw is flattened.
            aimPoint = best.GetTargetPoint();
            hasAim = true;
            Vector3 dir = aimPoint - yawPivot.position; dir.y = 0f;
            // A target directly above or below the pivot gives no heading, so the rotation is
            // kept. hasAim stays true and it still fires.
            if (dir.sqrMagnitude < 0.0001f) return;
            var rot = Quaternion.LookRotation(dir, Vector3.up);
            // Degrees per second. Example: 180 at 60 fps turns 3° per frame. Spawn aims every shot
            // at aimPoint itself, so shots don't wait for this turn.
            yawPivot.rotation = turnSpeed <= 0f ? rot : Quaternion.RotateTowards(yawPivot.rotation, rot, turnSpeed * Time.deltaTime);
        }

        void Aim()
        {
            hasAim = TryGetGroundPoint(out aimPoint);
            if (!hasAim) return;

            Vector3 dir = aimPoint - yawPivot.position; dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            var wanted = Quaternion.LookRotation(dir, Vector3.up);
            yawPivot.rotation = turnSpeed <= 0f ? wanted : Quaternion.RotateTowards(yawPivot.rotation, wanted, turnSpeed * Time.deltaTime);
        }

        /// <summary>
        /// Example: base at y 2 with groundPlaneY 0 puts the aim plane at y 2.
        /// </summary>
        float AimPlaneY => transform.position.y + groundPlaneY;

        bool TryGetGroundPoint(out Vector3 point)
        {
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            // A creep's body under the cursor comes FIRST: creeps carry no collider, so
            // otherwise the ground behind a zombie would win the raycast.
            if (TryGetBodyPoint(ray, out point)) return true;

            // Use the ground hit only when it isn't far below the road, which is level
            // with the turret base.
            float planeY = AimPlaneY;
            // Triggers are ignored. Hits more than 0.75 below the plane are rejected. Example:
            // plane at 2 rejects anything below 1.25, and the plane is used instead.
            if (Physics.Raycast(ray, out RaycastHit hit, 1000f, groundMask, QueryTriggerInteraction.Ignore)
                && hit.point.y > planeY - 0.75f)
            {
                point = hit.point;
                return true;
            }

            // Nothing usable under the cursor — hit the aim-height plane instead.
            // groundPlaneY is a RELATIVE offset (see its Inspector tooltip).
            groundPlane = new Plane(Vector3.up, new Vector3(0f, planeY, 0f));
            // Fails when the ray is parallel to the plane or meets it behind the camera. Then
            // hasAim is false and manual fire is blocked.
            if (groundPlane.Raycast(ray, out float enter))
            {
                point = ray.GetPoint(enter);
                return true;
            }
            point = default;
            return false;
        }

        /// <summary>Picks the creep body under the cursor ray. Each body is modelled as a
        /// vertical segment from the feet up to twice the target point's height, with the
        /// creep's radius plus <c>bodyAimMargin</c> as pick radius; the body the ray reaches
        /// first wins.</summary>
        bool TryGetBodyPoint(Ray ray, out Vector3 point)
        {
            point = default;
            var units = SpawnManager.GetActiveUnitList();
            if (units == null) return false;

            float best = float.MaxValue; // nearest body hit = nearest distance along the ray
            bool found = false;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u == null || u.IsDestroyed() || !u.canBeTargeted) continue;

                Vector3 footP = u.transform.position;
                // Body height: twice the centre point's height above the feet, clamped.
                float top = Mathf.Clamp((u.GetTargetPoint().y - footP.y) * 2f, 0.25f, 4f);
                // The floor keeps zero-radius creeps pickable. Example: radius 0 with margin 0.06
                // gives 0.18.
                float bodyR = Mathf.Max(u.GetRadius(), 0.12f) + bodyAimMargin;

                Vector3 headP = footP + Vector3.up * top;

                // Closest approach of the cursor ray to this zombie's body segment.
                ClosestRaySegment(ray, footP, headP, out float rayDepth, out Vector3 onSeg, out float dist);
                if (rayDepth <= 0f) continue;   // behind the camera
                if (dist > bodyR) continue;     // cursor is not over this zombie's body
                // On equal depth the unit earlier in the list keeps the pick.
                if (rayDepth >= best) continue; // ... but another zombie is in front

                best = rayDepth;
                point = onSeg;
                found = true;
            }
            return found;
        }

        /// <summary>Closest points between an (infinite) ray and a finite segment: the
        /// closest point on the segment is clamped to its endpoints.</summary>
        static void ClosestRaySegment(Ray ray, Vector3 a, Vector3 b,
            out float rayDepth, out Vector3 onSegment, out float distance)
        {
            Vector3 rd = ray.direction, sd = b - a, w0 = ray.origin - a;
            float ddLen = sd.sqrMagnitude;              // |seg|^2
            float rdSeg = Vector3.Dot(rd, sd);          // rd · seg
            float rdW = Vector3.Dot(rd, w0);
            float sdW = Vector3.Dot(sd, w0);

            float denom = ddLen - rdSeg * rdSeg;        // |rd|=1 so always >= 0
            // s is the 0..1 position along the segment. When the ray is nearly parallel to it, or
            // the segment has no length, the foot end is used.
            float s = denom > 1e-6f ? Mathf.Clamp01((sdW - rdSeg * rdW) / denom) : 0f;
            onSegment = a + sd * s;
            rayDepth = Vector3.Dot(onSegment - ray.origin, rd);
            // Points behind the camera are measured from the ray origin, not from an extension
            // behind it.
            distance = Vector3.Distance(ray.origin + rd * Mathf.Max(rayDepth, 0f), onSegment);
        }

        /// <summary>At most one audible shot per 50 ms, so a shot that spawns several
        /// projectiles at once plays the cannon sound only once.</summary>
        void PlayShotSound()
        {
            float t = Time.unscaledTime;
            // Unscaled time keeps the window at 50 ms real time whatever the time scale. Example:
            // a second shot 20 ms later is silent.
            if (lastShotSoundAt >= 0f && lastShotSoundAt <= t && t - lastShotSoundAt < 0.05f) return;
            lastShotSoundAt = t;

            var clip = Audio.AudioLibrary.Get("turret_mc");
            if (clip == null) return;
            if (shotSource == null)
            {
                // Created on the first audible shot, then reused.
                shotSource = gameObject.AddComponent<AudioSource>();
                shotSource.playOnAwake = false;
                shotSource.loop = false;
                shotSource.spatialBlend = 0f;   // MC's own weapon — always huge on screen
                shotSource.priority = 80;       // 0 = most important, 256 = least
            }
            // Pitch varies ±6% and volume 90–100% per shot, scaled by the Sfx channel.
            shotSource.pitch = Random.Range(0.94f, 1.06f);
            shotSource.PlayOneShot(clip, Audio.AudioChannels.Levels.McTurret * Random.Range(0.9f, 1f) * Audio.AudioChannels.Sfx);
        }

        void Fire()
        {
            if (!hasAim) return;
            // One cooldown covers the whole volley, however many shoot points fire.
            cooldown = tower.GetCooldown();
            // Passed on as the projectile's travel distance.
            float range = tower.GetAttackRange();
            PlayShotSound();

            var points = tower.shootPoint;
            if (points != null && points.Count > 0)
            {
                for (int i = 0; i < points.Count; i++)
                    if (points[i] != null) Spawn(points[i].position, range);
                return;
            }
            Spawn(yawPivot.position, range);
        }

        void Spawn(Vector3 pos, float range)
        {
            if (projectilePrefab == null) { Debug.LogWarning("[PlayerTurret] No projectile prefab assigned."); return; }

            // Each muzzle aims at aimPoint on its own, so several barrels converge on it.
            Vector3 dir = aimPoint - pos;
            if (dir.sqrMagnitude < 0.0001f) dir = yawPivot.forward;
            dir.Normalize();

            var go = ObjectPoolManager.Spawn(projectilePrefab.gameObject, pos, Quaternion.LookRotation(dir, Vector3.up), -1f);
            var proj = go.GetComponent<PlayerTurretProjectile>();
            // The multiplier is fixed at spawn, so toggling auto-fire doesn't change shots already
            // in flight.
            proj.Init(tower, range, autoFire ? autoFireDamageMul : 1f);
            SpawnMuzzleFlash(pos, dir);
        }

        void SpawnMuzzleFlash(Vector3 pos, Vector3 dir)
        {
            if (muzzleFlashFx == null || PerformanceMode.VeryLow) return;
            // The muzzle flash grows with the Combat Link damage multiplier, capped.
            float scale = Mathf.Min(1f + (Bridge.McPerkBoost.DamageMultiplier - 1f) * 0.06f, 2.4f);

            // World-simulating particle systems ignore their root's scale; switch every
            // child to Hierarchy scaling so the whole effect grows together.
            var go = ObjectPoolManager.Spawn(muzzleFlashFx, pos, Quaternion.LookRotation(dir, Vector3.up), 0.5f);
            if (go == null) return;
            // Set on every spawn because a pooled instance keeps its previous scale.
            go.transform.localScale = Vector3.one * scale;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // The mode persists on the pooled instance, so this only writes the first time.
                if (main.scalingMode != ParticleSystemScalingMode.Hierarchy)
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }
    }
}
