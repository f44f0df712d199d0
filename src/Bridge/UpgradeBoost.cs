#if !TDTK_KEEP_COUNTS
using System.Collections.Generic;
using IxriVia.Core;
using IxriVia.Towers;
using TDTK;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxriVia.Bridge
{
    /// <summary>
    /// Applies the Upgrade menu's per-character + general boosts onto the live TDTK
    /// encounter via PerkManager's Multiplier/Modifier perks (stats persist across waves).
    /// Synthetic Perks are never saved, only added/recalculated at runtime.
    /// Two perks per girl (damage/cooldown and crit), plus two general perks and
    /// kill/farm resource multipliers.
    /// </summary>
    public class UpgradeBoost : MonoBehaviour
    {
        // ---- synthetic prefabIDs, chosen far above any real TDTK perk id
        const int GirlPidBase     = 9600;   // 9600+i  damage/cooldown perk per girl
        const int GirlCritPidBase = 9650;   // 9650+i  crit perk per girl
        const int GeneralMulPid   = 9700;   // all tower kinds: damage/cooldown/blast/range
        const int McTowerPid      = 22;     // Main Base
        const int GeneralModPid   = 9701;   // all tower kinds: crit chance/damage
        const int MineTowerPid    = 10;     // Resource Mine

        readonly Dictionary<int, Perk> synthetics = new Dictionary<int, Perk>();
        float appliedKillMul = 1f;
        float appliedFarmMul = 1f;

        // Every GirlTowerTag carries its girl Id, and one girl may have several
        // tower prefabs. Map each girl id to ALL of its towers (resolved from the
        // tower database by tag) so its boost touches every tower of that girl,
        // plus one anchor prefab per girl.
        static readonly Dictionary<string, List<int>> girlTowerPids = new Dictionary<string, List<int>>();
        static readonly Dictionary<string, int> girlPrimaryPid = new Dictionary<string, int>();

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            UpgradeSystem.OnLevelsChanged += OnLevelsChanged;
            if (GameSession.Instance != null) GameSession.Instance.OnSaveLoaded += OnSaveLoaded;
            StartCoroutine(InitSoon());
        }
        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            UpgradeSystem.OnLevelsChanged -= OnLevelsChanged;
            if (GameSession.Instance != null) GameSession.Instance.OnSaveLoaded -= OnSaveLoaded;
        }

        // New encounter/scene reboots PerkManager; re-register.
        void OnSceneLoaded(Scene s, LoadSceneMode m) { appliedKillMul = 1f; appliedFarmMul = 1f; StartCoroutine(InitSoon()); }
        void OnSaveLoaded(SaveData save) { StartCoroutine(InitSoon()); }
        void OnLevelsChanged() { EnsureRegistered(); Recalc(); }

        System.Collections.IEnumerator InitSoon() { yield return null; yield return null; EnsureRegistered(); Recalc(); }

        static void EnsureGirlMap()
        {
            if (girlTowerPids.Count > 0) return;
            var db = Tower_DB.LoadDB();
            if (db == null || db.towerList == null) return;
            foreach (var t in db.towerList)
            {
                if (t == null) continue;
                var tag = t.GetComponent<GirlTowerTag>();       // only tagged towers
                if (tag == null) continue;
                string gid = tag.Id.ToString();                 // matches SaveData/upgrade girl ids
                List<int> lst;
                if (!girlTowerPids.TryGetValue(gid, out lst)) girlTowerPids[gid] = lst = new List<int>();
                lst.Add(t.prefabID);
                // Anchor prefab: the tower named after the girl, else the first one found.
                if (t.unitName == gid || !girlPrimaryPid.ContainsKey(gid)) girlPrimaryPid[gid] = t.prefabID;
            }
        }

        void EnsureRegistered()
        {
            if (!PerkManager.IsEnabled()) return;
            EnsureGirlMap();

            int i = 0;
            foreach (var kv in girlTowerPids)
            {
                // damage / cooldown — applies to every tower of this girl
                Register(GirlPidBase + i, "Upgrade: " + kv.Key, Perk._EffType.Multiplier, _PerkType.ModifyTower, false, kv.Value);
                // crit — applies to every tower of this girl
                Register(GirlCritPidBase + i, "Upgrade: " + kv.Key + " Crit", Perk._EffType.Modifier, _PerkType.ModifyTower, false, kv.Value);
                i++;
            }

            // General combined-damage perk: all tower kinds (mine, MC, every girl).
            var all = new List<int> { MineTowerPid, McTowerPid };
            foreach (var kv in girlTowerPids) all.AddRange(kv.Value);
            Register(GeneralMulPid, "Upgrade: General", Perk._EffType.Multiplier, _PerkType.ModifyTower, false, all);
            Register(GeneralModPid, "Upgrade: General Crit", Perk._EffType.Modifier, _PerkType.ModifyTower, false, all);
        }

        // Build, register, purchase once, keep cached.
        void Register(int pid, string name, Perk._EffType effType, _PerkType type,
                              bool applyAll, List<int> towerPids = null)
        {
            if (synthetics.ContainsKey(pid) && PerkManager.GetPerk(pid) != null) return; // only-load-once

            // PerkManager may already hold a perk with this prefabID; reuse that
            // instance instead of adding a second one.
            Perk loaded = PerkManager.GetPerk(pid);
            if (loaded != null) { synthetics[pid] = loaded; return; }
            var p = new Perk();
            p.prefabID = pid;
            p.name = name;
            p.desp = "Synthetic upgrade-system perk (never saved).";
            p.groupID = pid;
            p.type = type;
            p.effType = effType;
            p.repeatable = false;        // one-shot: cost 0, activates once, stays active
            p.applyToAll = applyAll;
            p.towerPIDList = towerPids != null ? new List<int>(towerPids) : new List<int>();
            p.abilityPIDList = new List<int>(); p.effectPIDList = new List<int>(); p.perkPIDList = new List<int>(); p.prereq = new List<int>();
            p.costRsc = new List<float> { 0f, 0f };
            p.hideInInspector = true;

            // Build the effect fresh and reset every stat to its identity value.
            p.effect = new Effect();
            if (p.effect.stats == null) p.effect.stats = new Stats();
            if (effType == Perk._EffType.Multiplier) ResetStats(p.effect.stats, 1f);
            else                                    ResetStats(p.effect.stats, 0f);
            p.effect.duration = 1f;  // even for recalc-only effects, non-zero is safer

            PerkManager.GetPerkList().Add(p);
            p.Purchase(false);
            synthetics[pid] = p;
        }

        void Recalc()
        {
            var save = GameSession.Instance != null ? GameSession.Instance.Current : null;
            if (save == null || !PerkManager.IsEnabled()) return;

            // Per-character damage/cooldown and crit perks (same values for every
            // tower of that girl, so one apply covers them all).
            int i = 0;
            foreach (var kv in girlTowerPids)
            {
                int level = UpgradeSystem.GetCharLevel(save, kv.Key);
                Perk p;
                if (synthetics.TryGetValue(GirlPidBase + i, out p) && p != null)
                {
                    float dmg = UpgradeSystem.CharDamageMul(level);
                    float cd  = UpgradeSystem.CharCooldownMul(level);
                    var s = p.effect.stats;
                    s.damageMin = dmg; s.damageMax = dmg;
                    s.damageMin_AOE = dmg; s.damageMax_AOE = dmg;
                    s.damageMin_Mine = dmg; s.damageMax_Mine = dmg;
                    s.cooldown = cd; s.cooldown_AOE = cd; s.cooldown_Mine = cd;
                }

                Perk c;
                if (synthetics.TryGetValue(GirlCritPidBase + i, out c) && c != null)
                {
                    float cr = UpgradeSystem.CharCritAdd(level);
                    float cm = UpgradeSystem.CharCritMulAdd(level);
                    var s = c.effect.stats;
                    s.critChance = cr; s.critChance_AOE = cr; s.critChance_Mine = cr;
                    s.critMultiplier = cm; s.critMultiplier_AOE = cm; s.critMultiplier_Mine = cm;
                }
                i++;
            }

            // General damage/cooldown/blast/range perk (all tower kinds).
            Perk gm;
            if (synthetics.TryGetValue(GeneralMulPid, out gm) && gm != null)
            {
                float dmg = UpgradeSystem.GeneralDamageMul(save);
                float cd  = UpgradeSystem.GeneralCooldownMul(save);
                float br  = UpgradeSystem.GeneralBlastMul(save);
                float rg  = UpgradeSystem.GeneralRangeMul(save);
                var s = gm.effect.stats;
                s.damageMin = dmg; s.damageMax = dmg;
                s.damageMin_AOE = dmg; s.damageMax_AOE = dmg;
                s.damageMin_Mine = dmg; s.damageMax_Mine = dmg;
                s.cooldown = cd; s.cooldown_AOE = cd; s.cooldown_Mine = cd;
                s.aoeRange = br; s.aoeRange_Mine = br;
                // Attack range multiplier.
                s.attackRange = rg; s.attackRange_AOE = rg;
            }

            // General crit chance / critical multiplier perk (all tower kinds).
            Perk gc;
            if (synthetics.TryGetValue(GeneralModPid, out gc) && gc != null)
            {
                float cr = UpgradeSystem.GeneralCritAdd(save);
                float cm = UpgradeSystem.GeneralCritMulAdd(save);
                var s = gc.effect.stats;
                s.critChance = cr; s.critChance_AOE = cr; s.critChance_Mine = cr;
                s.critMultiplier = cm; s.critMultiplier_AOE = cm; s.critMultiplier_Mine = cm;
            }

            // Kill rewards + farm output: apply only the change relative to the
            // multiplier applied so far, via PerkManager's resource-gain API.
            float kill = UpgradeSystem.KillRewardMul(save);
            if (!Mathf.Approximately(kill, appliedKillMul) && appliedKillMul > 0f)
            {
                float d = kill / appliedKillMul;
                PerkManager.AddRscGainMulCreepKilledList(new List<float> { d, d });
                appliedKillMul = kill;
            }
            float farm = UpgradeSystem.FarmOutputMul(save);
            if (!Mathf.Approximately(farm, appliedFarmMul) && appliedFarmMul > 0f)
            {
                float d = farm / appliedFarmMul;
                PerkManager.AddRscGainMulRscTowerList(new List<float> { d, d });
                appliedFarmMul = farm;
            }
        }

        // Reset every stat to identity: Multiplier identity = 1 (x1.0, unchanged),
        // Modifier identity = 0 (+0, unchanged).
        static void ResetStats(Stats stats, float identity)
        {
            stats.cost = new List<float> { identity, identity }; stats.buildDuration = identity; stats.sellDuration = identity;
            stats.hp = identity; stats.sh = identity; stats.shRegen = identity; stats.shStagger = identity; stats.hpRate = identity; stats.shRate = identity;
            stats.speed = identity; stats.dodge = identity; stats.dmgReduc = identity; stats.critReduc = identity;
            stats.damageMin = identity; stats.damageMax = identity; stats.attackRange = identity; stats.aoeRange = identity;
            stats.cooldown = identity; stats.hit = identity; stats.critChance = identity; stats.critMultiplier = identity;
            stats.damageMin_AOE = identity; stats.damageMax_AOE = identity; stats.attackRange_AOE = identity;
            stats.cooldown_AOE = identity; stats.hit_AOE = identity; stats.critChance_AOE = identity; stats.critMultiplier_AOE = identity;
            stats.attackRange_Support = identity;
            stats.damageMin_Mine = identity; stats.damageMax_Mine = identity; stats.aoeRange_Mine = identity;
            stats.cooldown_Mine = identity; stats.hit_Mine = identity; stats.critChance_Mine = identity; stats.critMultiplier_Mine = identity;
            stats.cooldown_Rsc = identity; stats.rscGain = new List<float> { identity, identity };
            stats.effectOnHitChance = identity; stats.effectOnHitChance_AOE = identity; stats.effectOnHitChance_Mine = identity;
            stats.effectOnHitIDList = new List<int>(); stats.effectOnHitIDList_AOE = new List<int>();
            stats.effectOnHitIDList_Mine = new List<int>(); stats.effectOnHitIDList_Support = new List<int>();
            stats.overrideExistingEffect = false; stats.overrideExistingEffect_AOE = false;
            stats.overrideExistingEffect_Mine = false; stats.overrideExistingEffect_Support = false;
        }

        /// <summary>The anchor tower prefabID for a girl, or -1 if unknown.</summary>
        public static int TowerPidFor(string girlId)
        {
            EnsureGirlMap();
            int pid;
            return girlPrimaryPid.TryGetValue(girlId, out pid) ? pid : -1;
        }

        /// <summary>Girl ids known to the tower database (those who get upgrade perks).</summary>
        public static System.Collections.Generic.IEnumerable<string> KnownGirlIds()
        {
            EnsureGirlMap();
            return girlTowerPids.Keys;
        }
    }
}
#endif
