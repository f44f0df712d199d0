// Stand-in for TDTK's RscManager (TDTK tower-defense toolkit): the live list of resource amounts (index 0
// survivor points, 1 supplies in this game); spending and gaining raise onRscChangedE.

using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>The player's resources.</summary>
    public class RscManager : MonoBehaviour
    {
        /// <summary>Why resources were gained.</summary>
        public enum _GainType
        {
            Generic,
            CreepKilled,
            RscTower
        }

        internal static RscManager instance;

        public List<int> rscList = new List<int> { 0, 0 };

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

        /// <summary>The live resource list (null without an RscManager).</summary>
        public static List<int> GetResourceList()
        {
            return instance != null ? instance.rscList : null;
        }

        /// <summary>True when every listed cost is covered.</summary>
        public static bool HasSufficientRsc(List<float> cost)
        {
            if (instance == null)
            {
                return false;
            }
            for (int i = 0; cost != null && i < cost.Count; i++)
            {
                int have = i < instance.rscList.Count ? instance.rscList[i] : 0;
                if (cost[i] > have)
                {
                    return false;
                }
            }
            return true;
        }

        public static void SpendRsc(List<float> cost)
        {
            Change(cost, -1);
        }

        public static void GainRsc(List<float> gain, _GainType type)
        {
            Change(gain, 1);
        }

        private static void Change(List<float> values, int sign)
        {
            if (instance == null || values == null)
            {
                return;
            }
            for (int i = 0; i < values.Count && i < instance.rscList.Count; i++)
            {
                instance.rscList[i] += sign * Mathf.RoundToInt(values[i]);
            }
            TDTK.OnRscChanged(instance.rscList);
        }
    }
}
