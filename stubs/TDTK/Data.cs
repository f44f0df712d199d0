// Stand-in for TDTK's data classes (TDTK tower-defense toolkit): Stats, Effect, Perk, _PerkType, AttackInfo,
// VisualObject, Wave, SubWave and the endless-wave generator. Plain serializable state; Perk.Purchase and
// AttackInfo's constructor do the toolkit's work.

using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TDTK
{
    /// <summary>What a perk acts on.</summary>
    public enum _PerkType
    {
        ModifyTower
    }

    /// <summary>
    /// One level of a unit's stats. On towers the plain fields are the turret's, the _AOE/_Mine/_Support ones
    /// the other tower kinds'; on creeps hp and speed matter. In effects and perks the same fields are
    /// factors (multiplier; 0 = unchanged) or additions (modifier).
    /// </summary>
    [Serializable]
    public class Stats
    {
        public List<float> cost = new List<float>();
        public float buildDuration;
        public float sellDuration;
        public float hp;
        public float sh;
        public float shRegen;
        public float shStagger;
        public float hpRate;
        public float shRate;
        public float speed;
        public float dodge;
        public float dmgReduc;
        public float critReduc;
        public float damageMin;
        public float damageMax;
        public float attackRange;
        public float aoeRange;
        public float cooldown;
        public float hit;
        public float critChance;
        public float critMultiplier;
        public float damageMin_AOE;
        public float damageMax_AOE;
        public float attackRange_AOE;
        public float cooldown_AOE;
        public float hit_AOE;
        public float critChance_AOE;
        public float critMultiplier_AOE;
        public float attackRange_Support;
        public float damageMin_Mine;
        public float damageMax_Mine;
        public float aoeRange_Mine;
        public float cooldown_Mine;
        public float hit_Mine;
        public float critChance_Mine;
        public float critMultiplier_Mine;
        public float cooldown_Rsc;
        public List<float> rscGain = new List<float>();
        public float effectOnHitChance;
        public float effectOnHitChance_AOE;
        public float effectOnHitChance_Mine;
        public List<int> effectOnHitIDList = new List<int>();
        public List<int> effectOnHitIDList_AOE = new List<int>();
        public List<int> effectOnHitIDList_Mine = new List<int>();
        public List<int> effectOnHitIDList_Support = new List<int>();
        public bool overrideExistingEffect;
        public bool overrideExistingEffect_AOE;
        public bool overrideExistingEffect_Mine;
        public bool overrideExistingEffect_Support;
    }

    /// <summary>
    /// A timed effect on a unit: stun, damage over time (stats.hpRate per second) and stat changes, as factors
    /// (multiplier) or additions (modifier).
    /// </summary>
    [Serializable]
    public class Effect
    {
        /// <summary>Where an effect comes from.</summary>
        public enum _SrcType
        {
            Tower,
            Ability
        }

        public int ID;
        public int prefabID;
        public int srcPrefabID;
        public _SrcType srcType;
        public float duration = 1f;
        public bool stackable;
        public bool stun;
        public Stats stats = new Stats();
        public VisualObject hitVisualEffect = new VisualObject();
        [SerializeField] private bool multiplier;

        /// <summary>Makes the stats additions (true) or factors (false).</summary>
        public void SetAsModifier(bool flag)
        {
            multiplier = !flag;
        }

        /// <summary>Makes the stats factors (true) or additions (false).</summary>
        public void SetAsMultiplier(bool flag)
        {
            multiplier = flag;
        }

        /// <summary>True when the stats are factors.</summary>
        public bool IsMultiplier()
        {
            return multiplier;
        }
    }

    /// <summary>
    /// A purchasable upgrade. A purchased ModifyTower perk changes the stats of the towers whose prefabID is
    /// in towerPIDList (or of all towers when applyToAll), once per purchase.
    /// </summary>
    [Serializable]
    public class Perk
    {
        /// <summary>How the effect's stats combine with a tower's.</summary>
        public enum _EffType
        {
            Multiplier,
            Modifier
        }

        public int prefabID;
        public string name = "";
        public string desp = "";
        public _PerkType type;
        public _EffType effType;
        public Effect effect = new Effect();
        public float cost;
        public List<float> costRsc = new List<float>();
        public List<int> towerPIDList = new List<int>();
        public List<int> abilityPIDList = new List<int>();
        public List<int> effectPIDList = new List<int>();
        public List<int> perkPIDList = new List<int>();
        public List<int> prereq = new List<int>();
        public int groupID;
        public bool repeatable;
        public bool applyToAll;
        public bool hideInInspector;
        public int purchasedCount;
        public bool lockedByGate;
        public string lockedByGateText = "";

        /// <summary>True once bought.</summary>
        public bool IsPurchased()
        {
            return purchasedCount > 0;
        }

        /// <summary>
        /// Buys the perk once; with useRsc its cost is paid (costRsc from RscManager when listed, else cost
        /// from PerkManager's perk currency). The effect applies to the towers from now on.
        /// </summary>
        public void Purchase(bool useRsc)
        {
            if (useRsc)
            {
                if (costRsc != null && costRsc.Count > 0)
                {
                    RscManager.SpendRsc(costRsc);
                }
                else if (PerkManager.instance != null)
                {
                    PerkManager.instance.rsc -= Mathf.RoundToInt(cost);
                    TDTK.OnPerkRscChanged(PerkManager.instance.rsc);
                }
            }
            purchasedCount += 1;
        }

        internal bool Affordable()
        {
            if (costRsc != null && costRsc.Count > 0)
            {
                return RscManager.HasSufficientRsc(costRsc);
            }
            return PerkManager.instance != null && PerkManager.instance.rsc >= cost;
        }

        internal bool AppliesTo(Unit unit)
        {
            return purchasedCount > 0 && type == _PerkType.ModifyTower && effect != null && effect.stats != null
                && (applyToAll || (towerPIDList != null && towerPIDList.Contains(unit.prefabID)));
        }

        internal Perk Clone()
        {
            return (Perk)MemberwiseClone();
        }
    }

    /// <summary>One hit from a tower: the damage is rolled from the tower's stats, with crit.</summary>
    public class AttackInfo
    {
        public UnitTower srcUnit;
        public Unit tgtUnit;
        public float damage;
        public bool critical;
        public float aoeRange;
        public float splashDamageMul = 1f;

        /// <summary>
        /// Rolls damage between the source's damage min and max for the attack kind (0 turret, 1 AOE, 2 mine),
        /// multiplied by its crit multiplier on a crit when rollCrit. A turret hit splashes over its aoeRange.
        /// </summary>
        public AttackInfo(UnitTower src, Unit tgt, int type, bool rollCrit)
        {
            srcUnit = src;
            tgtUnit = tgt;
            if (src == null)
            {
                return;
            }
            int k = Mathf.Clamp(type, 0, 2);
            damage = Random.Range(src.KindStat(UnitTower.DamageMin, k), src.KindStat(UnitTower.DamageMax, k));
            if (rollCrit && Random.value < src.KindStat(UnitTower.CritChance, k))
            {
                critical = true;
                damage *= Mathf.Max(1f, src.KindStat(UnitTower.CritMul, k));
            }
            aoeRange = k == 0 ? src.Stat(s => s.aoeRange) : 0f;
        }
    }

    /// <summary>A visual effect prefab spawned for a while.</summary>
    [Serializable]
    public class VisualObject
    {
        public GameObject obj;
        public float duration = 1f;

        /// <summary>Spawns the prefab for its duration; null when there is none.</summary>
        public GameObject Spawn(Vector3 pos, Quaternion rot)
        {
            return obj != null ? ObjectPoolManager.Spawn(obj, pos, rot, duration) : null;
        }
    }

    /// <summary>One wave: its sub-waves spawn in parallel.</summary>
    [Serializable]
    public class Wave
    {
        public List<SubWave> subWaveList = new List<SubWave>();
        public int waveIdx;
    }

    /// <summary>
    /// spawnCount creeps of one prefab, the first after delay seconds, then one every spacing seconds.
    /// HP and speed above 0 replace the prefab's.
    /// </summary>
    [Serializable]
    public class SubWave
    {
        public UnitCreep prefab;
        public int spawnCount = 1;
        public float delay;
        public float spacing = 1f;
        public float HP = -1f;
        public float speed = -1f;
    }

    /// <summary>Makes endless waves: the last wave of the list, with HP and count grown per wave past it.</summary>
    [Serializable]
    public class WaveGenerator
    {
        public float hpGrowth = 1.1f;
        public float countGrowth = 1.05f;

        /// <summary>The wave with this 0-based index, scaled from the last listed wave.</summary>
        public Wave Generate(int waveIdx)
        {
            Wave wave = new Wave { waveIdx = waveIdx };
            SpawnManager sm = SpawnManager.instance;
            if (sm == null || sm.waveList.Count == 0)
            {
                return wave;
            }
            int steps = Mathf.Max(1, waveIdx - (sm.waveList.Count - 1));
            foreach (SubWave s in sm.waveList[sm.waveList.Count - 1].subWaveList)
            {
                float hp = s.HP > 0f ? s.HP : (s.prefab != null ? s.prefab.BaseStats().hp : 0f);
                wave.subWaveList.Add(new SubWave
                {
                    prefab = s.prefab,
                    spawnCount = Mathf.CeilToInt(s.spawnCount * Mathf.Pow(countGrowth, steps)),
                    delay = s.delay,
                    spacing = s.spacing,
                    HP = hp * Mathf.Pow(hpGrowth, steps),
                    speed = s.speed
                });
            }
            return wave;
        }
    }
}
