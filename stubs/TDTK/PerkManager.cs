// Stand-in for TDTK's PerkManager (TDTK tower-defense toolkit): the live perk list (copied from Perk_DB when the
// scene object has none), the perk currency and the resource-gain multipliers that perks add.

using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>The scene's perks.</summary>
    public class PerkManager : MonoBehaviour
    {
        internal static PerkManager instance;

        public List<Perk> perkList = new List<Perk>();
        public int rsc;
        private readonly List<float> rscGainMulCreepKilled = new List<float>();
        private readonly List<float> rscGainMulRscTower = new List<float>();

        private void Awake()
        {
            instance = this;
            if (perkList.Count == 0)
            {
                Perk_DB db = Perk_DB.LoadDB();
                foreach (Perk p in db != null ? db.perkList : new List<Perk>())
                {
                    if (p != null)
                    {
                        perkList.Add(p.Clone());
                    }
                }
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public static bool IsEnabled()
        {
            return instance != null;
        }

        /// <summary>The live perk list (null without a PerkManager).</summary>
        public static List<Perk> GetPerkList()
        {
            return instance != null ? instance.perkList : null;
        }

        /// <summary>The perk with this prefabID, or null.</summary>
        public static Perk GetPerk(int prefabID)
        {
            return instance != null ? instance.perkList.Find(p => p != null && p.prefabID == prefabID) : null;
        }

        /// <summary>Buys the perk at index idx, paying for it when useRsc.</summary>
        public void _PurchasePerk(int idx, bool useRsc)
        {
            if (idx >= 0 && idx < perkList.Count && perkList[idx] != null)
            {
                perkList[idx].Purchase(useRsc);
            }
        }

        /// <summary>Multiplies the creep-kill gain multipliers element-wise.</summary>
        public static void AddRscGainMulCreepKilledList(List<float> list)
        {
            if (instance != null)
            {
                Multiply(instance.rscGainMulCreepKilled, list);
            }
        }

        /// <summary>Multiplies the resource-tower gain multipliers element-wise.</summary>
        public static void AddRscGainMulRscTowerList(List<float> list)
        {
            if (instance != null)
            {
                Multiply(instance.rscGainMulRscTower, list);
            }
        }

        /// <summary>Scales a creep-kill gain by the multipliers, in place; returns the same list.</summary>
        public static List<float> ApplyRscGainCreepKilled(List<float> list)
        {
            return Scale(list, instance != null ? instance.rscGainMulCreepKilled : null);
        }

        internal static List<float> ApplyRscGainRscTower(List<float> list)
        {
            return Scale(list, instance != null ? instance.rscGainMulRscTower : null);
        }

        private static void Multiply(List<float> mul, List<float> by)
        {
            for (int i = 0; by != null && i < by.Count; i++)
            {
                if (i >= mul.Count)
                {
                    mul.Add(1f);
                }
                mul[i] *= by[i];
            }
        }

        private static List<float> Scale(List<float> list, List<float> mul)
        {
            for (int i = 0; list != null && mul != null && i < list.Count && i < mul.Count; i++)
            {
                list[i] *= mul[i];
            }
            return list;
        }
    }
}
