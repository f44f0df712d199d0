using System.Collections.Generic;
using UnityEngine;

namespace IxriVia.Core
{
    /// <summary>
    /// Steady trickle of throwaway enemies between waves so there is always
    /// something to shoot. Each kill pays a small Survivor Points reward and
    /// occasionally Supplies, both scaling with the current wave.
    /// </summary>
    public class IdleWaveSpawner : MonoBehaviour
    {
        /// <summary>
        /// One weighted pool entry. Entries without a prefab are left out of both the weight sum
        /// and the pick.
        /// </summary>
        [System.Serializable]
        public class IdleEnemy
        {
            public TDTK.UnitCreep prefab;
            [Tooltip("Relative spawn chance. 2 = twice as likely as a 1.")]
            [Min(0f)] public float weight = 1f;
        }

        [Header("Enemy pool (weighted random)")]
        [SerializeField] private List<IdleEnemy> pool = new List<IdleEnemy>();

        [Header("Spawn cadence")]
        [SerializeField] private float spawnInterval = 4f;
        [Tooltip("Max idle creeps alive at once.")]
        [SerializeField] private int maxConcurrent = 6;
        [Tooltip("Also trickle before the very first wave is summoned.")]
        [SerializeField] private bool spawnBeforeFirstWave;

        [Header("HP scaling (per wave beyond wave 1)")]
        [Tooltip("+HP fraction per wave. 0.15 = +15% HP each wave.")]
        [SerializeField] private float hpPerWave = 0.15f;

        [Header("Reward per idle kill")]
        [Tooltip("TDTK rscList index for Survivor Points.")]
        [SerializeField] private int spIndex;
        [Tooltip("Survivor Points granted per idle kill at wave 1.")]
        [SerializeField] private int spPerKill = 5;
        [Tooltip("+SP fraction per wave. 0.20 = +20% SP each wave.")]
        [SerializeField] private float spPerWave = 0.20f;
        [Tooltip("TDTK rscList index for the Resource/Supplies currency.")]
        [SerializeField] private int supplyIndex = 1;
        [Tooltip("Supplies granted when the (rare) drop triggers.")]
        [SerializeField] private int supplyAmount = 1;
        [Tooltip("Base chance per idle kill to drop Supplies at wave 1.")]
        [Range(0f, 1f)]
        [SerializeField] private float supplyBaseChance = 0.05f;
        [Tooltip("+drop chance per wave (additive).")]
        [SerializeField] private float supplyChancePerWave = 0.01f;

        private float timer;
        private float totalWeight;
        private readonly List<TDTK.UnitCreep> alive = new List<TDTK.UnitCreep>();

        private void OnEnable()
        {
            // Refresh the cached weight sum from the inspector list before any pick.
            RecalcWeights();
            // This subscribes only if the session already exists at enable. Otherwise mode changes
            // never reach this spawner.
            if (IxriVia.Core.GameSession.Instance != null)
                IxriVia.Core.GameSession.Instance.OnModeChanged += OnModeChanged;
        }

        private void OnDisable()
        {
            if (IxriVia.Core.GameSession.Instance != null)
                IxriVia.Core.GameSession.Instance.OnModeChanged -= OnModeChanged;
        }

        private void OnModeChanged(AppMode prev, AppMode next)
        {
            // Leaving Gameplay: despawn idle creeps so none stay moving
            // behind the screen. CreepDestroyed removes them from TDTK's
            // active-unit list; it must run BEFORE Unspawn.
            if (next == AppMode.Gameplay) return;
            // Creeps missing from TDTK's active list are only dropped from tracking, not
            // despawned. The same holds for all of them when GameControl is missing.
            var active = TDTK.GameControl.instance != null ? TDTK.SpawnManager.GetActiveUnitList() : null;
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                var c = alive[i];
                if (c != null && active != null && active.Contains(c))
                {
                    TDTK.SpawnManager.CreepDestroyed(c, true);
                    ObjectPoolManager.Unspawn(c.gameObject);
                }
            }
            alive.Clear();
            // Re-entering Gameplay then waits a full interval before the first trickle spawn.
            timer = 0f;
        }

        private void RecalcWeights()
        {
            totalWeight = 0f;
            if (pool == null) return;
            foreach (var e in pool)
                if (e != null && e.prefab != null)
                    totalWeight += Mathf.Max(0f, e.weight);
        }

        private void Update()
        {
            // Prune creeps that died or were torn down (object destroyed, or
            // returned to the pool and deactivated) without reaching a path end.
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                var c = alive[i];
                // An inactive creep counts as gone, so a pooled creep frees a slot under
                // maxConcurrent.
                if (c == null || c.IsDestroyed() || !c.gameObject.activeSelf)
                    alive.RemoveAt(i);
            }

            // Resetting while blocked means each resume waits a full interval.
            if (!ShouldSpawn()) { timer = 0f; return; }

            // Wait out the spawn interval BEFORE the first spawn.
            timer += Time.deltaTime;
            if (timer < spawnInterval) return;
            // The reset comes before the cap check, so when maxConcurrent creeps are alive the
            // next attempt still waits a whole interval.
            timer = 0f;

            if (alive.Count >= maxConcurrent) return;

            var prefab = PickPrefab();
            if (prefab == null) return;

            var paths = TDTK.Path.GetAllStartingPath();
            if (paths == null || paths.Count == 0) return;

            // With no wave controller, treat it as wave 1, the unscaled baseline.
            int wave = WaveController.Instance != null ? WaveController.Instance.CurrentWave : 1;
            // HP multiplier: wave 5 at 0.15 per wave gives 1 + 4 × 0.15 = 1.6. Waves 1 and below
            // stay at 1.
            float hpMul = 1f + Mathf.Max(0, wave - 1) * hpPerWave;
            var creep = TDTK.SpawnManager.SpawnIdle(prefab,
                paths[Random.Range(0, paths.Count)], hpMul,
                BuildReward(wave));
            if (creep != null) alive.Add(creep);
        }

        // Zero for every resource index except the configured Survivor
        // Points index and, on a successful roll, the Supplies index.
        private List<int> BuildReward(int wave)
        {
            var rscList = TDTK.RscManager.GetResourceList();
            // Without a resource list, assume two slots so the default indices 0 and 1 still fit.
            int n = rscList != null ? rscList.Count : 2;
            var reward = new List<int>(n);
            for (int i = 0; i < n; i++) reward.Add(0);
            // Wave 6 at 5 SP and 0.20 per wave gives 5 × (1 + 5 × 0.20) = 10. The result is never
            // below 1.
            int sp = Mathf.Max(1, Mathf.RoundToInt(
                spPerKill * (1f + Mathf.Max(0, wave - 1) * spPerWave)));
            // An index out of range is skipped, leaving that reward at zero.
            if (spIndex >= 0 && spIndex < n) reward[spIndex] = sp;
            // Wave 11 with defaults gives 0.05 + 10 × 0.01 = 0.15. The clamp caps the chance at 1,
            // where every kill drops.
            float chance = Mathf.Clamp01(supplyBaseChance
                + Mathf.Max(0, wave - 1) * supplyChancePerWave);
            // A successful roll pays at least 1 Supply, even when supplyAmount is zero or
            // negative.
            if (supplyIndex >= 0 && supplyIndex < n && Random.value < chance)
                reward[supplyIndex] = Mathf.Max(1, supplyAmount);
            return reward;
        }

        // Weighted pick over the pool entries with a prefab. Falls back to the
        // first non-null prefab if the roll runs past every entry.
        private TDTK.UnitCreep PickPrefab()
        {
            if (pool == null || pool.Count == 0) return null;
            // The cached sum is recomputed only when it is zero or less.
            if (totalWeight <= 0f) RecalcWeights();   // inspector edits mid-play
            if (totalWeight <= 0f) return null;

            // The roll lies in [0, totalWeight). Negative weights count as zero, so zero-weight
            // entries are never chosen by the roll.
            float roll = Random.value * totalWeight;
            foreach (var e in pool)
            {
                if (e == null || e.prefab == null) continue;
                float w = Mathf.Max(0f, e.weight);
                if (roll < w) return e.prefab;
                roll -= w;
            }
            // Reached only when float rounding leaves the roll at or past the last weight.
            foreach (var e in pool)
                if (e != null && e.prefab != null) return e.prefab;
            return null;
        }

        // Spawning only runs in Gameplay, outside game over / pause, once the
        // game has started (unless spawnBeforeFirstWave), in the fight phase,
        // while no story gate or wall-breach latch holds it.
        private bool ShouldSpawn()
        {
            if (pool == null || pool.Count == 0) return false;
            // A missing session does not block spawning, and neither does a missing state machine,
            // story controller or breach latch below.
            if (IxriVia.Core.GameSession.Instance != null
                && IxriVia.Core.GameSession.Instance.Mode != AppMode.Gameplay)
                return false;
            if (TDTK.GameControl.IsGameOver() || TDTK.GameControl.IsGamePaused())
                return false;
            bool pastFirstWave = WaveController.Instance != null
                && WaveController.Instance.CurrentWave > 1;
            // A wave number above 1 counts as started even when TDTK reports the game has not
            // started.
            if (!spawnBeforeFirstWave && !TDTK.GameControl.HasGameStarted() && !pastFirstWave)
                return false;
            // Only the fight phase trickles.
            if (GameStateMachine.Instance != null
                && GameStateMachine.Instance.CurrentPhase
                   != GamePhase.Flow)
                return false;
            // Story-unlock hold flag.
            if (StoryUnlockController.Instance != null
                && StoryUnlockController.Instance.IsGated)
                return false;
            // Wall-breach latch — "building destroyed → nothing spawns".
            if (WallBreachController.IdleSpawnBlocked)
                return false;
            return true;
        }
    }
}
