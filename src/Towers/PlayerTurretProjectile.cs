using System.Collections.Generic;
using UnityEngine;

namespace IxriVia.Towers
{
    /// <summary>
    /// Projectile fired by <see cref="PlayerTurretController"/>. It flies straight, skims
    /// above the ground, hits creeps with a swept sphere test along each physics step and
    /// applies damage through TDTK's own <c>AttackInfo</c>/<c>ApplyAttack</c> path.
    /// Optional pierce, a damaging aura while in flight and a burst when the flight ends.
    /// </summary>
    public class PlayerTurretProjectile : MonoBehaviour
    {
        [Header("Flight (per-projectile — defines the weapon's feel)")]
        [Tooltip("Units/second. ~40 = bullet, 200+ = laser/instant.")]
        [SerializeField] float speed = 40f;
        [Tooltip("3D hit radius. Larger = more forgiving.")]
        [SerializeField] float hitRadius = 0.5f;
        [Tooltip("Safety lifetime in seconds in case it never hits anything.")]
        [SerializeField] float maxLifetime = 6f;

        [Tooltip("True = passes through and hits every enemy in its line (laser/railgun).")]
        [SerializeField] bool pierce = false;
        [Tooltip("Piercing only: seconds before the same enemy can be hit again by this projectile. 0 = once per enemy. A SLOW piercing shot (Yuki's icicle) overlaps a body for many physics steps; without this it would hit every step.")]
        [SerializeField] float pierceRehitSeconds = 0f;
        [Tooltip("Optional impact effect spawned at the hit point.")]
        [SerializeField] GameObject hitEffect;

        [Header("Orb (Yuki): a slow shot that hurts everything near it while it glides, then bursts")]
        [Tooltip("0 = plain shot. Otherwise every creep within this distance of the orb takes an aura tick.")]
        [SerializeField] float auraRadius = 0f;
        [Tooltip("Seconds between aura ticks.")]
        [SerializeField] float auraTickSeconds = 0.25f;
        [Tooltip("Aura tick damage as a fraction of a normal shot.")]
        [SerializeField] float auraDamageMul = 0.35f;
        [Tooltip("0 = none. Otherwise the orb bursts on every creep within this distance when it ends its flight.")]
        [SerializeField] float burstRadius = 0f;
        [Tooltip("Burst damage as a fraction of a normal shot.")]
        [SerializeField] float burstDamageMul = 1f;
        [Tooltip("Effect spawned where the orb bursts.")]
        [SerializeField] GameObject burstEffect;
        [Tooltip("Optional child LineRenderer drawn as a circle of auraRadius around the orb, so the player sees where it hurts.")]
        [SerializeField] LineRenderer auraRing;
        [Tooltip("Optional flat child quad with a soft radial texture, scaled to the aura diameter (the fading aura look). Used instead of or with the ring.")]
        [SerializeField] Transform auraQuad;
        // Heat coloring: the skillshot starts white and turns red as the Combat Link
        // multiplier rises. Girl weapons keep their own colour.
        [Tooltip("MC skillshot only: the shot heats white to red with the Combat Link multiplier. Off for girl weapons that have their own colour (Yuki's orb).")]
        [SerializeField] bool heatTint = true;

        /// <summary>
        /// Absolute world height, not relative to the terrain under the shot.
        /// </summary>
        const float SkimHeight = 0.35f; // never fly into the ground
        // Largest creep radius the hit scan's broad phase allows for.
        internal const float MaxCreepRadius = 3f;

        public bool Pierces => pierce;
        public float Speed => speed;

        float damageMul = 1f;
        TDTK.UnitTower owner;
        float remainingRange;
        float lifeTimer;
        TrailRenderer[] trails;
        Renderer[] renderers;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// Pooled instances reuse this dictionary, so Init clears it.
        /// </summary>
        readonly Dictionary<TDTK.Unit, float> lastHitAt = new Dictionary<TDTK.Unit, float>(); // per-enemy, for pierce
        float auraTimer;
        bool inFlight;
        static readonly Color hotColor = new Color(1f, 0.22f, 0.08f, 1f);

        // Reused scratch copy of the active-unit list for the hit scan, so a shot
        // doesn't allocate a fresh list every step.
        static readonly List<TDTK.Unit> hitScan = new List<TDTK.Unit>(256);

        void Awake()
        {
            // GetComponentsInChildren each time — cheap, runs once per pooled instance.
            trails = GetComponentsInChildren<TrailRenderer>(true);
            // This also picks up TrailRenderers. ApplyHeatTint tints those through their colours,
            // not through the property block.
            renderers = GetComponentsInChildren<Renderer>(true);
            mpb = new MaterialPropertyBlock();
            BuildAuraRing();
        }

        /// <summary>The orb aura, drawn: a circle of auraRadius on the flight plane, traced
        /// by the child LineRenderer, so damage-where-it-flies is readable. Built once per
        /// pooled instance (auraRadius never changes afterwards).</summary>
        void BuildAuraRing()
        {
            // Without an aura, neither the quad nor the ring is touched.
            if (auraRadius <= 0f) return;
            const int seg = 40;
            if (auraQuad != null)
            {
                float d = auraRadius * 2f;
                auraQuad.localScale = new Vector3(d, d, 1f);
            }
            if (auraRing == null) return;
            // Local space keeps the ring centred on the orb as it moves.
            auraRing.useWorldSpace = false;
            auraRing.loop = true;
            auraRing.positionCount = seg;
            for (int i = 0; i < seg; i++)
            {
                // 40 points 9° apart; loop closes the circle.
                float a = i / (float)seg * Mathf.PI * 2f;
                auraRing.SetPosition(i, new Vector3(Mathf.Cos(a) * auraRadius, 0f, Mathf.Sin(a) * auraRadius));
            }
        }

        public void Init(TDTK.UnitTower ownerTower, float range, float dmgMul = 1f)
        {
            owner = ownerTower;
            remainingRange = range;
            damageMul = dmgMul;
            IxriVia.Core.MinimalShotVisual.Sync(gameObject);
            lifeTimer = 0f;
            // The first aura tick comes one full interval after launch, not at the muzzle.
            auraTimer = auraTickSeconds;
            // Despawn bursts only while this is set, so one flight bursts at most once.
            inFlight = true;
            lastHitAt.Clear();
            for (int i = 0; i < trails.Length; i++)
                if (trails[i] != null) trails[i].Clear();

            if (heatTint) ApplyHeatTint();
        }

        void ApplyHeatTint()
        {
            // 8x boost -> fully red.
            float heat = Mathf.InverseLerp(1f, 8f, Bridge.McPerkBoost.DamageMultiplier);
            Color c = Color.Lerp(Color.white, hotColor, heat);
            for (int i = 0; i < renderers.Length; i++)
            {
                var tr = renderers[i] as TrailRenderer;
                if (tr != null)
                {
                    tr.startColor = c;
                    // The trail fades to transparent at its tail.
                    tr.endColor = new Color(c.r, c.g, c.b, 0f);
                    continue;
                }
                // Reading the block first keeps any other properties already set on it.
                renderers[i].GetPropertyBlock(mpb);
                mpb.SetColor("_Color", c);
                // Emission grows to 3× the colour at full heat.
                mpb.SetColor("_EmissionColor", c * (1f + 2f * heat));
                renderers[i].SetPropertyBlock(mpb);
            }
        }

        TDTK.AttackInfo BuildAttack(TDTK.Unit target)
        {
            var attack = new TDTK.AttackInfo(owner, target, 0, true);
            // Damage of 1 or less is left alone; a result never drops below 1. Example: 10 × 0.6 =
            // 6, and 3 × 0.35 = 1.05 rounds to 1.
            if (damageMul != 1f && attack.damage > 1f)
                attack.damage = Mathf.Max(1f, Mathf.Round(attack.damage * damageMul));
            // Splash damage is scaled by the same factor.
            attack.splashDamageMul = damageMul;
            return attack; // applied by the caller against whatever it hit
        }

        void FixedUpdate()
        {
            // Example: 40 units/s at a 0.02 s step moves 0.8 per tick.
            float step = speed * Time.fixedDeltaTime;
            Vector3 startPos = transform.position;
            Vector3 end = startPos + transform.forward * step;
            // Only a descending shot is clamped, and only once it would pass below SkimHeight.
            if (end.y < SkimHeight && transform.forward.y < 0f) // never dive into the ground
            {
                end.y = SkimHeight;
                // Level off AND face the new heading.
                Vector3 flat = transform.forward; flat.y = 0f;
                // Once levelled, forward.y is 0, so later steps never descend again.
                if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            }
            transform.position = end;
            // Range is reduced by the full step even when the clamp shortened the move.
            remainingRange -= step;

            // The aura ticks while the orb travels.
            if (auraRadius > 0f)
            {
                auraTimer -= Time.fixedDeltaTime;
                if (auraTimer <= 0f)
                {
                    // Adding the interval keeps the cadence steady; at most one tick fires per
                    // physics step.
                    auraTimer += auraTickSeconds;
                    // The aura tick lands before this step's hit test.
                    HitAround(transform.position, auraRadius, auraDamageMul);
                }
            }

            bool hit = CheckHit(startPos, end);
            // Despawn then bursts, if the shot has a burst radius.
            if (hit && !pierce) { Despawn(); return; }
            if (remainingRange <= 0f) { Despawn(); return; }
            // A maxLifetime of 0 disables the timer; range still ends the flight.
            if (maxLifetime > 0f)
            {
                lifeTimer += Time.fixedDeltaTime;
                if (lifeTimer >= maxLifetime) Despawn();
            }
        }

        /// <summary>Swept closest-point test along this step's segment in 3D: fast shots
        /// move several creep radii per step, so testing only the end point would miss.
        /// A piercing shot hits every creep it crosses; otherwise the creep nearest the
        /// start of the step is hit.</summary>
        bool CheckHit(Vector3 p, Vector3 q)
        {
            var activeList = TDTK.SpawnManager.GetActiveUnitList();
            if (activeList == null || activeList.Count == 0) return false;

            // Scan a copy: applying an attack can remove units from TDTK's live list.
            List<TDTK.Unit> units = hitScan;
            units.Clear();
            for (int idx = 0; idx < activeList.Count; idx++) units.Add(activeList[idx]);

            Vector3 seg = q - p;
            float lenSq = seg.sqrMagnitude;
            Vector3 segMid = (p + q) * 0.5f;
            // Broad phase around the step midpoint. A creep wider than MaxCreepRadius can be
            // missed. Example: step 0.8 with hitRadius 0.5 gives 0.4 + 0.5 + 3 = 3.9.
            float maxReach = (Mathf.Sqrt(lenSq) * 0.5f) + hitRadius + MaxCreepRadius;
            float maxReachSq = maxReach * maxReach;
            TDTK.Unit hitUnit = null;
            float hitT = float.MaxValue; // position along the step, for non-pierce closest-wins
            Vector3 hitAt = q;

            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u == null || u.IsDestroyed() || !u.canBeTargeted) continue;
                Vector3 pt = u.GetTargetPoint();
                if ((pt - segMid).sqrMagnitude > maxReachSq) continue;

                // t is the 0..1 position along this step; a zero-length step tests from p.
                float t = lenSq < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(pt - p, seg) / lenSq);
                Vector3 closest = p + seg * t;
                float effRadius = hitRadius + u.GetRadius();
                if ((closest - pt).sqrMagnitude > effRadius * effRadius) continue;

                if (pierce)
                {
                    // Slow piercing shots overlap a creep for many physics steps; without a
                    // per-enemy re-hit window the shot would hit FixedUpdate()-rate times.
                    float last;
                    // First contact always hits. With a window of 0 or less, each enemy is hit
                    // once per flight. Example: with a 0.5 s window, a hit at 1.0 allows the next
                    // from 1.5.
                    if (lastHitAt.TryGetValue(u, out last) && (pierceRehitSeconds <= 0f || Time.time - last < pierceRehitSeconds)) continue;
                    lastHitAt[u] = Time.time;
                    u.ApplyAttack(BuildAttack(u));
                    // The effect spawns once per step, at the last creep pierced in list order.
                    hitAt = closest;
                    hitUnit = u;
                }
                else if (t < hitT) // a closer hit this step wins
                {
                    // The creep nearest the start of the step wins.
                    hitUnit = u;
                    hitT = t;
                    hitAt = closest;
                }
            }

            if (hitUnit == null) return false;
            if (!pierce) hitUnit.ApplyAttack(BuildAttack(hitUnit));
            SpawnHitEffect(hitAt);
            // Piercing returns false so the shot keeps flying.
            return !pierce;
        }

        void SpawnHitEffect(Vector3 pos)
        {
            if (hitEffect != null && !Core.PerformanceMode.VeryLow)
                ObjectPoolManager.Spawn(hitEffect, pos, Quaternion.identity, 2f);
        }

        /// <summary>AOE around a point (orb aura ticks, burst), using TDTK's range query.
        /// Bosses take half of it.</summary>
        void HitAround(Vector3 center, float radius, float mul)
        {
            var units = TDTK.SpawnManager.GetUnitsWithinRange(center, radius,
                owner != null ? owner.GetTargetGroup() : TDTK.UnitTower._TargetGroup.Ground);
            if (units == null) return;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u == null || u.IsDestroyed() || !u.canBeTargeted) continue;
                var atk = BuildAttack(u);
                // Example: base 20 with auto-fire 0.6 makes 12 in BuildAttack; an aura multiplier
                // of 0.35 then gives 4.2, which rounds to 4. A boss takes 0.175 of 12, 2.1, which
                // rounds to 2.
                float m = mul * (Core.CreepIds.IsBoss(u.prefabID) ? 0.5f : 1f);
                if (m != 1f && atk.damage > 1f) atk.damage = Mathf.Max(1f, Mathf.Round(atk.damage * m));
                u.ApplyAttack(atk);
            }
        }

        void Despawn()
        {
            // A shot that ends its flight bursts if it has a burst radius.
            if (inFlight && burstRadius > 0f && owner != null)
            {
                HitAround(transform.position, burstRadius, burstDamageMul);
                if (burstEffect != null && !Core.PerformanceMode.VeryLow)
                    ObjectPoolManager.Spawn(burstEffect, transform.position, Quaternion.identity, 2.5f);
            }
            // Cleared before returning to the pool. Init sets it again on the next launch.
            inFlight = false;
            ObjectPoolManager.Unspawn(gameObject);
        }
    }
}
