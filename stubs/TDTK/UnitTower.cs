// Stand-in for TDTK's UnitTower (TDTK tower-defense toolkit): a built tower. Turret, AOE and mine kinds attack
// creeps in range each cooldown, resource towers harvest, and the tower upgrades through its statsList, sells
// and reports its stats with perks and effects applied.

using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TDTK
{
    /// <summary>A tower. Its kinds come from <see cref="type"/>; its stats per level from statsList.</summary>
    public class UnitTower : Unit
    {
        /// <summary>Which creeps a tower can target.</summary>
        public enum _TargetGroup
        {
            Ground
        }

        /// <summary>Tower kinds; a tower can combine several.</summary>
        [Flags]
        public enum _TowerType
        {
            None = 0,
            Turret = 1,
            AOE = 2,
            Support = 4,
            Resource = 8,
            Mine = 16
        }

        internal static readonly Func<Stats, float>[] DamageMin =
        {
            s => s.damageMin,
            s => s.damageMin_AOE,
            s => s.damageMin_Mine
        };
        internal static readonly Func<Stats, float>[] DamageMax =
        {
            s => s.damageMax,
            s => s.damageMax_AOE,
            s => s.damageMax_Mine
        };
        internal static readonly Func<Stats, float>[] CritChance =
        {
            s => s.critChance,
            s => s.critChance_AOE,
            s => s.critChance_Mine
        };
        internal static readonly Func<Stats, float>[] CritMul =
        {
            s => s.critMultiplier,
            s => s.critMultiplier_AOE,
            s => s.critMultiplier_Mine
        };
        private static readonly Func<Stats, float>[] Hit =
        {
            s => s.hit,
            s => s.hit_AOE,
            s => s.hit_Mine
        };
        private static readonly Func<Stats, float>[] Cooldown =
        {
            s => s.cooldown,
            s => s.cooldown_AOE,
            s => s.cooldown_Mine
        };
        private static readonly Func<Stats, float>[] Range =
        {
            s => s.attackRange,
            s => s.attackRange_AOE,
            s => s.aoeRange_Mine
        };
        private static readonly Func<Stats, float>[] OnHitChance =
        {
            s => s.effectOnHitChance,
            s => s.effectOnHitChance_AOE,
            s => s.effectOnHitChance_Mine
        };
        private static readonly _TowerType[] Kinds = { _TowerType.Turret, _TowerType.AOE, _TowerType.Mine };

        /// <summary>A resource tower harvested; the list is what it gained.</summary>
        public static Action<UnitTower, List<float>> onRscGainE;

        public string unitName = "Tower";
        public string desp = "";
        public Sprite icon;
        public _TowerType type = _TowerType.Turret;
        public _TargetGroup targetGroup;
        public _TargetMode targetMode = _TargetMode.Nearest;
        public List<Transform> shootPoint = new List<Transform>();
        public Transform turretPivot;
        public BuildPlatform buildPlatform;
        public bool disableSelling;
        public int buildLimit;
        public float sellRatio = 0.5f;
        public float attackRangeCap;
        public bool manualFireOverride;
        public float volleyDamageMul = 1f;
        public float volleyPeriod;

        private readonly float[] timers = new float[Kinds.Length];
        private float rscTimer;
        private float constructUntil;

        private void Start()
        {
            TowerManager.Register(this);
        }

        public bool IsTurret() => (type & _TowerType.Turret) != 0;
        public bool IsAOE() => (type & _TowerType.AOE) != 0;
        public bool IsSupport() => (type & _TowerType.Support) != 0;
        public bool IsResource() => (type & _TowerType.Resource) != 0;
        public bool IsMine() => (type & _TowerType.Mine) != 0;

        /// <summary>True while building or upgrading (the level's buildDuration).</summary>
        public bool InConstruction()
        {
            return Time.time < constructUntil;
        }

        public float GetDamageMin() => KindStat(DamageMin, Kind());
        public float GetDamageMax() => KindStat(DamageMax, Kind());
        public float GetCritChance() => KindStat(CritChance, Kind());
        public float GetCritMultiplier() => KindStat(CritMul, Kind());
        public float GetHit() => KindStat(Hit, Kind());

        /// <summary>Seconds between attacks of the tower's main kind.</summary>
        public float GetCooldown()
        {
            return Mathf.Max(0.01f, KindStat(Cooldown, Kind()));
        }

        /// <summary>Attack range of the main kind (support range for pure support towers), capped by
        /// attackRangeCap.</summary>
        public float GetAttackRange()
        {
            float r = type == _TowerType.Support ? Stat(s => s.attackRange_Support) : KindStat(Range, Kind());
            return attackRangeCap > 0f ? Mathf.Min(r, attackRangeCap) : r;
        }

        /// <summary>
        /// Time between volleys: the cooldown, or the volley floor when that is longer, in which case each
        /// volley deals volleyDamageMul = floor / cooldown times the damage. Sets volleyPeriod and volleyDamageMul.
        /// </summary>
        public float GetVolleyCooldown()
        {
            float cd = GetCooldown();
            float floor = volleyFloorE != null ? volleyFloorE(this) : 0f;
            volleyPeriod = Mathf.Max(cd, floor);
            volleyDamageMul = volleyPeriod / cd;
            return volleyPeriod;
        }

        public _TargetGroup GetTargetGroup()
        {
            return targetGroup;
        }

        /// <summary>Steps to the next of the six target modes.</summary>
        public void CycleTargetMode()
        {
            targetMode = (_TargetMode)(((int)targetMode + 1) % 6);
        }

        /// <summary>Cost of a level (lvl &lt; 0: the current level), one entry per resource.</summary>
        public List<float> GetCost(int lvl)
        {
            int i = lvl < 0 ? level : lvl;
            return Padded(i >= 0 && i < statsList.Count ? statsList[i].cost : null);
        }

        /// <summary>Cost of the next level.</summary>
        public List<float> GetUpgradeCost(int option)
        {
            return GetCost(level + 1 < statsList.Count ? level + 1 : statsList.Count);
        }

        /// <summary>sellRatio times what all levels so far cost.</summary>
        public List<float> GetSellValue()
        {
            List<float> value = Padded(null);
            for (int l = 0; l <= level && l < statsList.Count; l++)
            {
                List<float> c = GetCost(l);
                for (int i = 0; i < value.Count; i++)
                {
                    value[i] += c[i] * sellRatio;
                }
            }
            return value;
        }

        /// <summary>Upgrades go up the statsList levels (type 0).</summary>
        public int GetUpgradeType()
        {
            return 0;
        }

        /// <summary>1 while a next level exists, else 0.</summary>
        public int GetUpgradeOptionCount()
        {
            return level + 1 < statsList.Count ? 1 : 0;
        }

        public bool ReadyForUpgrade(int option)
        {
            return option == 0 && !InConstruction() && !IsDestroyed() && level + 1 < statsList.Count;
        }

        /// <summary>Pays the next level's cost and goes up a level (built over its buildDuration).</summary>
        public void Upgrade(int option)
        {
            if (!ReadyForUpgrade(option))
            {
                return;
            }
            List<float> cost = GetUpgradeCost(option);
            if (!RscManager.HasSufficientRsc(cost))
            {
                GameControl.InvalidAction("Insufficient resources");
                return;
            }
            RscManager.SpendRsc(cost);
            level += 1;
            StartConstruction();
        }

        /// <summary>1-based level for display.</summary>
        public int GetDisplayLevel()
        {
            return level + 1;
        }

        /// <summary>Refunds the sell value and removes the tower.</summary>
        public void Sell()
        {
            if (IsDestroyed() || disableSelling)
            {
                return;
            }
            RscManager.GainRsc(GetSellValue(), RscManager._GainType.Generic);
            if (AudioManager.instance != null)
            {
                AudioManager.PlayUISound(AudioManager.instance.towerSold, 1f);
            }
            Destroyed(false, false);
        }

        /// <summary>Removes the tower from the active list and destroys it.</summary>
        public override void Destroyed(bool killed, bool showEffect)
        {
            if (TowerManager.instance != null)
            {
                TowerManager.instance.activeTowerList.Remove(this);
            }
            base.Destroyed(killed, showEffect);
        }

        private void OnDestroy()
        {
            if (TowerManager.instance != null)
            {
                TowerManager.instance.activeTowerList.Remove(this);
            }
        }

        internal void StartConstruction()
        {
            constructUntil = Time.time + BaseStats().buildDuration;
        }

        internal float KindStat(Func<Stats, float>[] table, int kind)
        {
            return Stat(table[kind]);
        }

        private int Kind()
        {
            return IsTurret() ? 0 : IsAOE() ? 1 : IsMine() ? 2 : 0;
        }

        private static List<float> Padded(List<float> src)
        {
            List<float> list = src != null ? new List<float>(src) : new List<float>();
            List<int> rsc = RscManager.GetResourceList();
            while (list.Count < (rsc != null ? rsc.Count : 2))
            {
                list.Add(0f);
            }
            return list;
        }

        protected override void Update()
        {
            base.Update();
            if (IsDestroyed() || InConstruction() || IsFrozen() || GameControl.IsGameOver())
            {
                return;
            }
            if (IsResource())
            {
                Harvest();
            }
            if (manualFireOverride)
            {
                return;
            }
            for (int k = 0; k < Kinds.Length; k++)
            {
                if ((type & Kinds[k]) == 0)
                {
                    continue;
                }
                timers[k] -= Time.deltaTime;
                if (timers[k] <= 0f && Fire(k))
                {
                    timers[k] = k == Kind() ? GetVolleyCooldown() : Mathf.Max(0.01f, KindStat(Cooldown, k));
                }
            }
        }

        private bool Fire(int k)
        {
            float range = k == Kind() ? GetAttackRange() : KindStat(Range, k);
            List<Unit> targets = SpawnManager.GetUnitsWithinRange(GetPos(), range, targetGroup);
            if (targets.Count == 0)
            {
                return false;
            }
            if (k == 0)
            {
                Unit t = PickTarget(targets);
                targets = new List<Unit> { t };
                if (turretPivot != null)
                {
                    Vector3 dir = t.GetPos() - turretPivot.position;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.0001f)
                    {
                        turretPivot.rotation = Quaternion.LookRotation(dir);
                    }
                }
            }
            float mul = 1f;
            if (k == Kind())
            {
                GetVolleyCooldown();
                mul = volleyDamageMul;
            }
            Stats b = BaseStats();
            List<int> onHit = k == 0 ? b.effectOnHitIDList : k == 1 ? b.effectOnHitIDList_AOE : b.effectOnHitIDList_Mine;
            float chance = KindStat(OnHitChance, k);
            foreach (Unit t in targets)
            {
                AttackInfo attack = new AttackInfo(this, t, k, true);
                attack.damage *= mul;
                t.ApplyAttack(attack);
                if (onHit == null || onHit.Count == 0 || t.IsDestroyed() || Random.value >= chance)
                {
                    continue;
                }
                List<Effect> db = Effect_DB.GetList();
                foreach (int id in onHit)
                {
                    Effect e = db != null ? db.Find(x => x != null && x.prefabID == id) : null;
                    t.ApplyEffect(e);
                }
            }
            return true;
        }

        private Unit PickTarget(List<Unit> units)
        {
            if (targetMode == _TargetMode.Random)
            {
                return units[Random.Range(0, units.Count)];
            }
            Unit best = null;
            float bestScore = float.MaxValue;
            foreach (Unit u in units)
            {
                float d = Vector3.Distance(u.GetPos(), GetPos());
                UnitCreep c = u as UnitCreep;
                float score = targetMode == _TargetMode.First ? (c != null ? c.DistanceToDestination() : d)
                    : targetMode == _TargetMode.Nearest ? d
                    : targetMode == _TargetMode.MostHP ? -u.GetHP()
                    : targetMode == _TargetMode.LeastHP ? u.GetHP()
                    : -d;
                if (best == null || score < bestScore)
                {
                    best = u;
                    bestScore = score;
                }
            }
            return best;
        }

        private void Harvest()
        {
            float cd = Stat(s => s.cooldown_Rsc);
            if (cd <= 0f || !GameControl.HasGameStarted())
            {
                return;
            }
            rscTimer += Time.deltaTime;
            if (rscTimer < cd)
            {
                return;
            }
            rscTimer = 0f;
            List<float> gain = PerkManager.ApplyRscGainRscTower(Padded(BaseStats().rscGain));
            RscManager.GainRsc(gain, RscManager._GainType.RscTower);
            onRscGainE?.Invoke(this, gain);
        }
    }
}
