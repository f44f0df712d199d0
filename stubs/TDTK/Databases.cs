// Stand-in for TDTK's databases (TDTK tower-defense toolkit): Tower_DB, Perk_DB and Effect_DB, ScriptableObjects
// loaded from Resources/DB/TowerDB, DB/PerkDB and DB/EffectDB.

using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>The tower prefabs.</summary>
    public class Tower_DB : ScriptableObject
    {
        public List<UnitTower> towerList = new List<UnitTower>();

        /// <summary>Resources "DB/TowerDB", or null.</summary>
        public static Tower_DB LoadDB()
        {
            return Resources.Load<Tower_DB>("DB/TowerDB");
        }

        /// <summary>The tower prefab with this prefabID, or null.</summary>
        public static UnitTower GetPrefab(int prefabID)
        {
            Tower_DB db = LoadDB();
            return db != null ? db.towerList.Find(t => t != null && t.prefabID == prefabID) : null;
        }
    }

    /// <summary>The perks.</summary>
    public class Perk_DB : ScriptableObject
    {
        public List<Perk> perkList = new List<Perk>();

        /// <summary>Resources "DB/PerkDB", or null.</summary>
        public static Perk_DB LoadDB()
        {
            return Resources.Load<Perk_DB>("DB/PerkDB");
        }
    }

    /// <summary>The effects that towers put on what they hit, by prefabID.</summary>
    public class Effect_DB : ScriptableObject
    {
        public List<Effect> effectList = new List<Effect>();

        /// <summary>The effects of Resources "DB/EffectDB", or null without one.</summary>
        public static List<Effect> GetList()
        {
            Effect_DB db = Resources.Load<Effect_DB>("DB/EffectDB");
            return db != null ? db.effectList : null;
        }
    }
}
