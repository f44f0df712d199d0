using System.Collections;
using System.Collections.Generic;
using TDTK;
using UnityEngine;

namespace IxriVia.Core
{
    /// <summary>
    /// Makes zombies stop at the map's ring wall instead of running for the
    /// castle.
    ///
    /// This hooks TDTK's UnitCreep.claimDestinationE: the destination is a
    /// contact point where the creep's approach heading meets the wall
    /// renderers, and from there the creep attacks the wall at intervals.
    /// Left unclaimed while endless mode is running.
    /// </summary>
    public class WallSiegeController : MonoBehaviour
    {
        /// <summary>
        /// Plain assignment, not +=, so only one claimant hooks creeps at a time and the last
        /// enabled controller replaces any earlier handler.
        /// </summary>
        void OnEnable() => UnitCreep.claimDestinationE = Claim;

        void OnDisable()
        {
            // Delegates compare equal when target and method match, so this clears the hook only
            // while it still points at this instance's Claim, not one installed by another
            // controller.
            if (UnitCreep.claimDestinationE == new System.Predicate<UnitCreep>(Claim))
                UnitCreep.claimDestinationE = null;
        }

        bool Claim(UnitCreep creep)
        {
            if (creep == null) return false;
            // Endless mode: the wall is not staged.
            if (EndlessSurvivalController.Running) return false;
            bool boss = CreepIds.IsBoss(creep.prefabID);
            // The contact point is fixed once, at claim time; the creep does not re-aim if the
            // wall changes later.
            creep.SetSiegePosition(FindContactPoint(creep, out Vector3 face), face);
            StartCoroutine(Siege(creep, boss));
            return true;
        }

        void RefreshWallCache()
        {
            // The cache lives for 5 unscaled seconds. An empty cache never counts as fresh, so
            // with no wall in the scene every call rescans all transforms.
            if (Time.unscaledTime - wallCacheTime < 5f && wallPieces.Count > 0) return;
            wallPieces.Clear();
            Transform[] all = FindObjectsByType<Transform>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name != wallRootName) continue;
                Renderer[] rs = all[i].GetComponentsInChildren<Renderer>();
                for (int j = 0; j < rs.Length; j++)
                    if (rs[j].enabled) wallPieces.Add(rs[j]);
            }
            wallCacheTime = Time.unscaledTime;
        }

        /// <summary>
        /// Last two waypoints give the heading of travel;
        /// cast along it to the nearest wall renderer and stop just on
        /// the near side -- renderer bounds, not colliders, decide what blocks.
        /// </summary>
        Vector3 FindContactPoint(UnitCreep creep, out Vector3 facing)
        {
            Transform t = creep.transform;
            facing = Vector3.zero;
            List<Transform> wp = creep.path != null ? creep.path.waypointTList : null;
            if (wp != null)
            {
                // Last two non-null waypoints = heading of travel.
                // Null entries are skipped.
                Transform last = null, prev = null;
                foreach (Transform p in wp)
                    if (p != null) { prev = last; last = p; }
                if (last != null && prev != null)
                    facing = last.position - prev.position;
            }
            // Fallback order: waypoint heading, then the creep's forward, then world back. Each
            // step is taken only when the previous one is near zero length.
            if (facing.sqrMagnitude < 1e-4f) facing = t.forward;
            // Flattened so the probe runs level even when waypoints differ in height.
            facing.y = 0f;
            if (facing.sqrMagnitude < 1e-4f) facing = Vector3.back;
            facing.Normalize();

            RefreshWallCache();
            // Lifted 0.3 above the pivot so the ray starts above ground level.
            Ray ray = new Ray(t.position + Vector3.up * 0.3f, facing);
            float best = float.MaxValue;
            for (int i = 0; i < wallPieces.Count; i++)
            {
                Renderer r = wallPieces[i];
                if (r == null) continue;
                // Only hits within contactProbe count. A wall piece further away is ignored as if
                // absent.
                if (r.bounds.IntersectRay(ray, out float d) && d < best && d <= contactProbe)
                    best = d;
            }
            // No wall within reach: the creep sieges where it stands.
            if (best == float.MaxValue) return t.position;
            // Example: hit at 2.5 with contactGap 0.3 stops 2.2 ahead. Max(0) keeps a wall closer
            // than the gap from pulling the creep backwards.
            return t.position + facing * Mathf.Max(0f, best - contactGap);
        }

        IEnumerator Siege(UnitCreep creep, bool boss)
        {
            // Bosses that CreepIds.IsTrueBoss rejects take the elite lives and interval. Other
            // bosses take the boss values, and non-bosses the regular ones.
            bool elite = boss && !CreepIds.IsTrueBoss(creep.prefabID);
            int lives = elite ? eliteLivesPerAttack : boss ? bossLivesPerAttack : livesPerAttack;
            float interval = elite ? eliteAttackInterval : boss ? bossAttackInterval : attackInterval;
            // Brief wind-up on arrival so stopping at the wall reads as a
            // decision, then a hit every `interval` for as long as the
            // creep lives. The HP check comes before each hit, so a dying
            // creep does not land a parting blow.
            yield return new WaitForSeconds(boss ? bossFirstAttackDelay : firstAttackDelay);
            // A destroyed creep compares equal to null here, which ends the loop, as does leaving
            // the siege state.
            while (creep != null && creep.IsSieging())
            {
                if (creep.GetHP() <= 0f) break;
                // Pooled objects are deactivated, not destroyed: wait while
                // the instance is inactive.
                if (!creep.gameObject.activeInHierarchy) { yield return null; continue; }
                // Siege goes silent outside gameplay mode: no damage, no shake.
                if (GameSession.Instance != null &&
                    GameSession.Instance.Mode != AppMode.Gameplay)
                { yield return null; continue; }
                creep.PlaySiegeAttack();
                GameControl.LostLife(lives);
                creep.effectDestination.Spawn(creep.GetPos(), Quaternion.identity);
                AudioManager.PlaySound(creep.soundDestination, Vector3.zero, 1f, 0f);
                // Only bosses shake the camera, elites included.
                if (boss) Shake();
                yield return new WaitForSeconds(interval);
            }
        }

        // Brief pulse: subtle, no permanent offset left behind (everything
        // is additive around the offset applied so far).
        Coroutine shaking;

        void Shake()
        {
            // Restarting instead of stacking. The stopped routine's offset stays in appliedOffset
            // and is subtracted on the next frame, so nothing drifts.
            if (shaking != null) StopCoroutine(shaking);
            shaking = StartCoroutine(ShakeRoutine());
        }

        // Shakes the first child of TDTK's CameraControl, never the
        // CameraControl transform itself.
        Vector2 appliedOffset;

        IEnumerator ShakeRoutine()
        {
            CameraControl cc = CameraControl.instance;
            if (cc == null || cc.transform.childCount == 0) yield break;
            Transform camT = cc.transform.GetChild(0);

            float t = 0;
            while (t < shakeDuration && camT != null)
            {
                // Unscaled time, so the shake still plays and settles while timeScale is 0.
                t += Time.unscaledDeltaTime;
                // Linear decay. With duration 0.3, at t = 0.15 the amplitude is 0.12 × 0.5 = 0.06.
                float k = 1f - Mathf.Clamp01(t / shakeDuration);
                Vector2 offset = new Vector2(
                    (Mathf.PerlinNoise(Time.unscaledTime * 28f, 0.3f) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(0.7f, Time.unscaledTime * 28f) - 0.5f) * 2f) * (shakeAmplitude * k);
                // Undo last frame's offset, then add the new one, so movement made to camT by
                // anything else during the shake is kept.
                Vector3 lp = camT.localPosition;
                camT.localPosition = new Vector3(
                    lp.x - appliedOffset.x + offset.x,
                    lp.y - appliedOffset.y + offset.y, lp.z);
                appliedOffset = offset;
                yield return null;
            }
            // Removes the final offset, leaving the camera exactly where the other movement put
            // it.
            if (camT != null)
            {
                Vector3 lp = camT.localPosition;
                camT.localPosition = new Vector3(
                    lp.x - appliedOffset.x, lp.y - appliedOffset.y, lp.z);
            }
            appliedOffset = Vector2.zero;
            shaking = null;
        }

        // ----- Config -----------------------------------------------------

        // ---- Regular zombies ----
        [Header("Regular zombies")]
        [SerializeField] int livesPerAttack = 1;
        [SerializeField] float attackInterval = 12f;
        [Tooltip("Wind-up before the first hit after arriving at the wall.")]
        [SerializeField] float firstAttackDelay = 0.8f;

        // ---- Elites: bosses that are not true bosses ----
        [Header("Elites (bosses that are not true bosses)")]
        [SerializeField] int eliteLivesPerAttack = 2;
        [SerializeField] float eliteAttackInterval = 6f;

        // ---- Bosses (CreepIds.IsTrueBoss) ----
        [Header("Bosses (CreepIds.IsTrueBoss)")]
        [SerializeField] int bossLivesPerAttack = 4;
        [SerializeField] float bossAttackInterval = 3f;
        [SerializeField] float bossFirstAttackDelay = 1f;

        // ---- Wall contact ----
        [Header("Wall contact")]
        [Tooltip("How far ahead of the last waypoint to look for the wall collider.")]
        [SerializeField] float contactProbe = 4f;
        [Tooltip("Gap kept between the creep pivot and the wall surface.")]
        [SerializeField] float contactGap = 0.3f;
        [Tooltip("Root object(s) whose child renderers form the barricade.")]
        [SerializeField] string wallRootName = "TheWall";
        readonly List<Renderer> wallPieces = new List<Renderer>();
        /// <summary>
        /// Negative start makes the first RefreshWallCache call always scan.
        /// </summary>
        float wallCacheTime = -99f;

        // ---- Camera shake per boss attack ----
        [Header("Camera shake per boss attack")]
        [SerializeField] float shakeAmplitude = 0.12f;
        [SerializeField] float shakeDuration = 0.3f;
    }
}
