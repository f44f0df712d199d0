// Stand-in for TDTK's Unit (TDTK tower-defense toolkit): the base of towers and creeps. Holds HP, the stats
// per level and the timed effects on the unit (stun, damage over time, stat changes).

using System;
using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>A tower or a creep.</summary>
    public class Unit : MonoBehaviour
    {
        /// <summary>How a tower picks its target among the creeps in range.</summary>
        public enum _TargetMode
        {
            First,
            Nearest,
            MostHP,
            LeastHP,
            Random,
            Furthest
        }

        /// <summary>Polled every frame: true keeps the unit from moving and attacking.</summary>
        public static Func<Unit, bool> freezeE;
        /// <summary>A tower's minimum time between volleys (0 = none).</summary>
        public static Func<Unit, float> volleyFloorE;
        /// <summary>
        /// Raised before a unit loses HP: (target, source tower or null for effects, HP removed).
        /// </summary>
        public static Action<Unit, UnitTower, float> onDamagedE;

        public int prefabID;
        public int level;
        public List<Stats> statsList = new List<Stats>();
        public bool canBeTargeted = true;
        public float radius = 0.5f;

        protected bool dead;
        private float hp;
        private float fullHP;
        private readonly List<KeyValuePair<Effect, float>> effects = new List<KeyValuePair<Effect, float>>();

        protected virtual void Awake()
        {
            ResetHP();
        }

        /// <summary>Full HP (the stats' hp when the unit entered play).</summary>
        public float GetFullHP()
        {
            return fullHP;
        }

        /// <summary>Current HP.</summary>
        public float GetHP()
        {
            return hp;
        }

        /// <summary>World position.</summary>
        public Vector3 GetPos()
        {
            return transform.position;
        }

        /// <summary>The point shots aim at: the middle of the body.</summary>
        public Vector3 GetTargetPoint()
        {
            return transform.position + Vector3.up * radius;
        }

        /// <summary>Body radius.</summary>
        public float GetRadius()
        {
            return radius;
        }

        /// <summary>True once the unit was killed or removed, or its object destroyed.</summary>
        public bool IsDestroyed()
        {
            return dead || this == null;
        }

        /// <summary>True for a build preview (the stand-in's drag-and-drop spawns no preview unit, so none exist).</summary>
        public bool IsPreview()
        {
            return false;
        }

        /// <summary>Takes the attack's damage; at 0 HP the unit is destroyed as a kill.</summary>
        public void ApplyAttack(AttackInfo info)
        {
            if (info == null || IsDestroyed())
            {
                return;
            }
            TakeDamage(info.damage, info.srcUnit);
            if (info.aoeRange > 0f && info.splashDamageMul > 0f)
            {
                foreach (Unit u in SpawnManager.GetUnitsWithinRange(GetPos(), info.aoeRange, UnitTower._TargetGroup.Ground))
                {
                    if (u != this)
                    {
                        u.TakeDamage(info.damage * info.splashDamageMul, info.srcUnit);
                    }
                }
            }
        }

        /// <summary>
        /// Puts the effect on the unit for its duration. A non-stackable effect replaces an active one with
        /// the same ID.
        /// </summary>
        public void ApplyEffect(Effect effect)
        {
            if (effect == null || IsDestroyed())
            {
                return;
            }
            if (!effect.stackable)
            {
                effects.RemoveAll(e => e.Key.ID == effect.ID);
            }
            effects.Add(new KeyValuePair<Effect, float>(effect, Time.time + effect.duration));
        }

        /// <summary>
        /// Removes the unit. killed = destroyed by damage (a creep then pays its reward); the effect flag
        /// only concerns visuals, which are inert.
        /// </summary>
        public virtual void Destroyed(bool killed, bool showEffect)
        {
            if (dead)
            {
                return;
            }
            dead = true;
            Destroy(gameObject);
        }

        internal void TakeDamage(float damage, UnitTower source)
        {
            if (IsDestroyed() || fullHP <= 0f)
            {
                return;
            }
            onDamagedE?.Invoke(this, source, Mathf.Min(damage, hp));
            hp -= damage;
            if (hp <= 0f)
            {
                hp = 0f;
                Destroyed(true, true);
            }
        }

        internal void ResetHP()
        {
            fullHP = BaseStats().hp;
            hp = fullHP;
        }

        internal Stats BaseStats()
        {
            if (statsList == null || statsList.Count == 0)
            {
                return new Stats();
            }
            return statsList[Mathf.Clamp(level, 0, statsList.Count - 1)] ?? new Stats();
        }

        /// <summary>A stat of the current level, changed by purchased perks (towers) and active effects.</summary>
        internal float Stat(Func<Stats, float> field)
        {
            float v = field(BaseStats());
            if (this is UnitTower && PerkManager.instance != null)
            {
                foreach (Perk p in PerkManager.instance.perkList)
                {
                    if (p != null && p.AppliesTo(this))
                    {
                        for (int i = 0; i < p.purchasedCount; i++)
                        {
                            v = Combine(v, field(p.effect.stats), p.effType == Perk._EffType.Multiplier);
                        }
                    }
                }
            }
            foreach (KeyValuePair<Effect, float> e in effects)
            {
                if (e.Key.stats != null)
                {
                    v = Combine(v, field(e.Key.stats), e.Key.IsMultiplier());
                }
            }
            return v;
        }

        private static float Combine(float v, float x, bool multiply)
        {
            if (multiply)
            {
                return x != 0f ? v * x : v;
            }
            return v + x;
        }

        internal bool IsFrozen()
        {
            return (freezeE != null && freezeE(this)) || effects.Exists(e => e.Key.stun);
        }

        protected virtual void Update()
        {
            effects.RemoveAll(e => e.Value <= Time.time);
            float rate = 0f;
            foreach (KeyValuePair<Effect, float> e in effects)
            {
                if (!e.Key.IsMultiplier() && e.Key.stats != null)
                {
                    rate += e.Key.stats.hpRate;
                }
            }
            if (rate > 0f)
            {
                hp = Mathf.Min(fullHP, hp + rate * Time.deltaTime);
            }
            else if (rate < 0f)
            {
                TakeDamage(-rate * Time.deltaTime, null);
            }
        }
    }
}
