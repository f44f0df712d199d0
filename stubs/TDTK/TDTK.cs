// Stand-in for TDTK's static TDTK class (TDTK tower-defense toolkit): the toolkit's global events, raised
// by the stand-in's managers and units, plus the few helpers the game calls.

using System;
using System.Collections.Generic;

namespace TDTK
{
    /// <summary>TDTK's global events. Handlers subscribe with += / -=; the managers raise them.</summary>
    public static class TDTK
    {
        private const int LayerTower = 9;

        /// <summary>A tower was built (after the cost was paid).</summary>
        public static event Action<UnitTower> onNewTowerE;
        /// <summary>A creep left play: killed (false) or reached/removed at its destination (true).</summary>
        public static event Action<UnitCreep, bool> onCreepDestroyedE;
        /// <summary>The game ended; the argument is true when the player won.</summary>
        public static event Action<bool> onGameOverE;
        /// <summary>The resource list changed; the argument is RscManager's live list.</summary>
        public static event Action<List<int>> onRscChangedE;
        /// <summary>The current wave was cleared and the next one may be spawned.</summary>
        public static event Action onEnableSpawnE;
        /// <summary>A wave started; the argument is its 1-based number.</summary>
        public static event Action<int> onNewWaveE;
        /// <summary>A tower was selected.</summary>
        public static event Action<UnitTower> onTowerSelectedE;
        /// <summary>The selection was cleared.</summary>
        public static event Action onTowerDeselectedE;
        /// <summary>Life changed (raised by <see cref="OnLifeChanged"/>).</summary>
        public static event Action<int> onLifeChangedE;
        /// <summary>The perk currency changed (raised by <see cref="OnPerkRscChanged"/>).</summary>
        public static event Action<int> onPerkRscChangedE;

        /// <summary>Raises onRscChangedE.</summary>
        public static void OnRscChanged(List<int> rscList)
        {
            onRscChangedE?.Invoke(rscList);
        }

        /// <summary>Raises onLifeChangedE.</summary>
        public static void OnLifeChanged(int life)
        {
            onLifeChangedE?.Invoke(life);
        }

        /// <summary>Raises onPerkRscChangedE.</summary>
        public static void OnPerkRscChanged(int rsc)
        {
            onPerkRscChangedE?.Invoke(rsc);
        }

        /// <summary>The physics layer of towers.</summary>
        public static int GetLayerTower()
        {
            return LayerTower;
        }

        internal static void OnNewTower(UnitTower tower)
        {
            onNewTowerE?.Invoke(tower);
        }

        internal static void OnCreepDestroyed(UnitCreep creep, bool reachedDest)
        {
            onCreepDestroyedE?.Invoke(creep, reachedDest);
        }

        internal static void OnGameOver(bool playerWon)
        {
            onGameOverE?.Invoke(playerWon);
        }

        internal static void OnEnableSpawn()
        {
            onEnableSpawnE?.Invoke();
        }

        internal static void OnNewWave(int wave)
        {
            onNewWaveE?.Invoke(wave);
        }

        internal static void OnTowerSelected(UnitTower tower)
        {
            onTowerSelectedE?.Invoke(tower);
        }

        internal static void OnTowerDeselected()
        {
            onTowerDeselectedE?.Invoke();
        }
    }
}
