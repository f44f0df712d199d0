using UnityEngine;

namespace IxriVia.Core
{
    /// <summary>
    /// Combat V-Sync. The setting is kept in the save (SaveData.combatVsync) and applied to
    /// QualitySettings.vSyncCount while in gameplay; every other mode keeps V-Sync on. Sits on the
    /// session object, where Update applies it whenever the wanted sync changes.
    /// </summary>
    public class FramePacingController : MonoBehaviour
    {
        /// <summary>Used while no save is loaded (Settings on the title screen); SaveData's default.</summary>
        static bool unsavedVsync = true;

        public static bool CombatVsync
        {
            get => GameSession.Instance?.Current?.combatVsync ?? unsavedVsync;
            set
            {
                unsavedVsync = value;
                SaveData save = GameSession.Instance?.Current;
                if (save == null || save.combatVsync == value) return;
                save.combatVsync = value;
                GameSession.Instance.SaveToDisk();
            }
        }

        void Update()
        {
            bool combat = GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay;
            int want = combat && !CombatVsync ? 0 : 1;
            if (QualitySettings.vSyncCount != want) QualitySettings.vSyncCount = want;
        }
    }
}
