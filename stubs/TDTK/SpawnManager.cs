// Stand-in for TDTK's SpawnManager (TDTK tower-defense toolkit): spawns the waves of its wave list (or generated
// endless waves) over time on a path, keeps the live list of active creeps and reports a cleared wave.

using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>The scene's wave spawner.</summary>
    public class SpawnManager : MonoBehaviour
    {
        internal static SpawnManager instance;

        public List<Wave> waveList = new List<Wave>();
        public bool endlessMode;
        public WaveGenerator generator = new WaveGenerator();
        public Path path;
        public List<Unit> activeUnitList = new List<Unit>();

        private int currentWaveIndex = -1;
        private int spawning;
        private bool waveActive;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>The live list of active creeps (null without a SpawnManager).</summary>
        public static List<Unit> GetActiveUnitList()
        {
            return instance != null ? instance.activeUnitList : null;
        }

        /// <summary>0-based index of the last started wave; -1 before the first.</summary>
        public static int GetCurrentWaveIndex()
        {
            return instance != null ? instance.currentWaveIndex : -1;
        }

        /// <summary>The targetable active creeps within range of pos (ground distance).</summary>
        public static List<Unit> GetUnitsWithinRange(Vector3 pos, float range, UnitTower._TargetGroup group)
        {
            List<Unit> list = new List<Unit>();
            if (instance == null)
            {
                return list;
            }
            foreach (Unit u in instance.activeUnitList)
            {
                if (u == null || u.IsDestroyed() || !u.canBeTargeted || !u.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 d = u.GetPos() - pos;
                d.y = 0f;
                if (d.magnitude <= range)
                {
                    list.Add(u);
                }
            }
            return list;
        }

        /// <summary>
        /// Takes the creep out of the active list and raises onCreepDestroyedE(creep, reachedDest); the caller
        /// destroys its object.
        /// </summary>
        public static void CreepDestroyed(UnitCreep creep, bool reachedDest)
        {
            if (instance == null || !instance.activeUnitList.Remove(creep))
            {
                return;
            }
            TDTK.OnCreepDestroyed(creep, reachedDest);
            instance.CheckCleared();
        }

        /// <summary>Starts the next wave (raising onNewWaveE with its 1-based number) and spawns it over time.</summary>
        public static void SpawnNext()
        {
            if (instance == null || GameControl.IsGameOver())
            {
                return;
            }
            int next = instance.currentWaveIndex + 1;
            Wave wave = next < instance.waveList.Count ? instance.waveList[next]
                : instance.endlessMode && instance.generator != null ? instance.generator.Generate(next) : null;
            if (wave == null)
            {
                Debug.Log("[SpawnManager] No wave left to spawn.");
                return;
            }
            instance.currentWaveIndex = next;
            instance.waveActive = true;
            GameControl.StartGame();
            TDTK.OnNewWave(next + 1);
            foreach (SubWave sub in wave.subWaveList)
            {
                if (sub != null && sub.prefab != null)
                {
                    instance.spawning++;
                    instance.StartCoroutine(instance.SpawnSubWave(sub));
                }
            }
            instance.CheckCleared();
        }

        /// <summary>Continues after n completed waves: the next SpawnNext starts wave n + 1.</summary>
        public static void FastForwardToWave(int n)
        {
            if (instance == null)
            {
                return;
            }
            instance.StopAllCoroutines();
            instance.spawning = 0;
            instance.waveActive = false;
            instance.currentWaveIndex = n - 1;
            if (n > 0)
            {
                GameControl.StartGame();
            }
        }

        /// <summary>Spawns one idle creep (not part of a wave) on path, its HP times hpMul, paying reward.</summary>
        public static UnitCreep SpawnIdle(UnitCreep prefab, Path path, float hpMul, List<int> reward)
        {
            if (instance == null)
            {
                return null;
            }
            UnitCreep creep = instance.Spawn(prefab, path);
            if (creep == null)
            {
                return null;
            }
            creep.isIdle = true;
            creep.statsList[0].hp *= hpMul;
            creep.ResetHP();
            creep.rscGainOnDestroyed = new List<float>();
            foreach (int r in reward ?? new List<int>())
            {
                creep.rscGainOnDestroyed.Add(r);
            }
            return creep;
        }

        internal static void Forget(UnitCreep creep)
        {
            if (instance != null)
            {
                instance.activeUnitList.Remove(creep);
            }
        }

        private UnitCreep Spawn(UnitCreep prefab, Path p)
        {
            if (p == null)
            {
                p = path;
            }
            if (p == null)
            {
                List<Path> all = Path.GetAllStartingPath();
                p = all.Count > 0 ? all[0] : null;
            }
            if (prefab == null || p == null || p.waypointTList.Count == 0)
            {
                Debug.LogWarning("[SpawnManager] Cannot spawn: no creep prefab or no path with waypoints.");
                return null;
            }
            Vector3 start = p.GetSpawnPoint();
            Vector3 face = p.waypointTList.Count > 1 ? p.waypointTList[1].position - start : Vector3.forward;
            face.y = 0f;
            Quaternion rot = face.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(face) : Quaternion.identity;
            UnitCreep creep = Instantiate(prefab.gameObject, start, rot).GetComponent<UnitCreep>();
            creep.StartOn(p);
            activeUnitList.Add(creep);
            return creep;
        }

        private IEnumerator SpawnSubWave(SubWave sub)
        {
            if (sub.delay > 0f)
            {
                yield return new WaitForSeconds(sub.delay);
            }
            for (int i = 0; i < sub.spawnCount; i++)
            {
                if (i > 0 && sub.spacing > 0f)
                {
                    yield return new WaitForSeconds(sub.spacing);
                }
                UnitCreep creep = Spawn(sub.prefab, null);
                if (creep != null)
                {
                    if (sub.HP > 0f)
                    {
                        creep.statsList[0].hp = sub.HP;
                        creep.ResetHP();
                    }
                    if (sub.speed > 0f)
                    {
                        creep.statsList[0].speed = sub.speed;
                    }
                }
            }
            spawning--;
            CheckCleared();
        }

        private void CheckCleared()
        {
            if (!waveActive || spawning > 0 || activeUnitList.Exists(u => u is UnitCreep c && !c.isIdle))
            {
                return;
            }
            waveActive = false;
            TDTK.OnEnableSpawn();
        }

        private void Update()
        {
            activeUnitList.RemoveAll(u => u == null);
            CheckCleared();
        }
    }
}
