using System;
using System.Collections;
using System.Runtime.CompilerServices;
using IxriVia.Core;
using Naninovel;
using TDTK;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxriVia.UI.Localization
{
    /// <summary>
    /// Persists the chosen UI language and applies it to the localization
    /// table, TDTK strings and Naninovel. Fires an event so listeners can
    /// re-resolve their text.
    ///
    /// PlayerPrefs is still written (cheap 1st-launch default + save-free),
    /// but the value also lives on <see cref="SaveData.preferredLanguage"/>
    /// so the save file carries the language preference. The save value
    /// wins on boot if both exist; we write through both so transient
    /// PlayerPrefs wipes don't lose it.
    /// </summary>
    public class LanguageManager : MonoBehaviour
    {
        public const string PrefsKey = "LTS_Language";

        public static LanguageManager Instance { get; private set; }

        public event Action<string> OnLanguageChanged;

        private static bool fallbackRegistered;

        private void Awake()
        {
            // Only the first instance survives. Any later copy destroys its whole GameObject.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            EnsureCyrillicFallbackFont();
        }

        /// <summary>Registers the Inter-Regular SDF once as a global fallback
        /// font for Cyrillic codepoints, both in TMP_Settings and on the
        /// LiberationSans font assets' own fallback tables.</summary>
        private static void EnsureCyrillicFallbackFont()
        {
            // The static flag makes this run at most once per loaded domain, whichever instance
            // calls it.
            if (fallbackRegistered) return;
            TMPro.TMP_FontAsset inter = Resources.Load<TMPro.TMP_FontAsset>("Fonts/Inter-Regular SDF");
            if (inter == null)
            {
                Debug.LogWarning("[LanguageManager] Inter-Regular SDF not found — Cyrillic fallback missing.");
                return;
            }
            var settingsList = TMPro.TMP_Settings.fallbackFontAssets;
            // The TMP settings list can be null. The Contains check prevents adding the font
            // twice.
            if (settingsList != null && !settingsList.Contains(inter)) settingsList.Add(inter);
            // This only reaches font assets that are loaded at this moment, whether or not they
            // are in a scene.
            TMPro.TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
            foreach (TMPro.TMP_FontAsset fa in assets)
            {
                if (fa == null || !fa.name.StartsWith("LiberationSans")) continue;
                if (fa.fallbackFontAssetTable == null) fa.fallbackFontAssetTable = new System.Collections.Generic.List<TMPro.TMP_FontAsset>();
                if (!fa.fallbackFontAssetTable.Contains(inter)) fa.fallbackFontAssetTable.Add(inter);
            }
            fallbackRegistered = true;
        }

        private void Start()
        {
            SaveData save = GameSession.Instance?.Current;
            // A non-empty save value beats PlayerPrefs. With neither present, the language falls
            // back to "en".
            string lang = save != null && !string.IsNullOrEmpty(save.preferredLanguage)
                ? save.preferredLanguage
                : PlayerPrefs.GetString(PrefsKey, "en");
            Apply(lang);
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Re-apply when a save loads later — the LanguageManager exists
            // since boot but the file may have arrived after Awake/Start.
            if (GameSession.Instance != null)
                GameSession.Instance.OnSaveLoaded += OnSaveLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (GameSession.Instance != null)
                GameSession.Instance.OnSaveLoaded -= OnSaveLoaded;
        }

        private void OnSaveLoaded(SaveData save)
        {
            if (save == null || string.IsNullOrEmpty(save.preferredLanguage)) return;
            // Skipped when the language already matches, so a save load does not trigger a
            // redundant Apply.
            if (save.preferredLanguage != LocalizationTable.CurrentLanguage)
                Apply(save.preferredLanguage);
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Re-apply after a couple of frames so prefabs have finished binding.
            if (isActiveAndEnabled)
                StartCoroutine(ReapplySoon());
        }

        private IEnumerator ReapplySoon()
        {
            yield return null;
            yield return null;
            Apply(LocalizationTable.CurrentLanguage);
        }

        /// <summary>Public sink for language switches from Settings UI, the save
        /// file, or any other entry point. Updates table + PlayerPrefs + the
        /// live SaveData + TDTK strings + Naninovel's localization manager (so
        /// VN scene text matches whatever the player has selected app-wide).</summary>
        public void Apply(string code)
        {
            LocalizationTable.SetLanguage(code);
            // Persists and broadcasts the code the table ended up using, not the raw argument.
            code = LocalizationTable.CurrentLanguage;
            PlayerPrefs.SetString(PrefsKey, code);
            // Mirror to the persistent save so the choice survives a wiped
            // PlayerPrefs and travels with the save file.
            SaveData save = GameSession.Instance?.Current;
            if (save != null) save.preferredLanguage = code;
            // The Naninovel push is async void. Apply returns, and fires its event, before any
            // locale switch has finished.
            TDTKLocalizer.Apply(code);     // re-resolve TDTK pooled strings
            TryPushToNaninovel(code);      // VN dialogue + ScriptText follow the app locale
            OnLanguageChanged?.Invoke(code);
        }

        /// <summary>Maps our 2-char code to Naninovel's locale and pushes it.
        /// Skipped while the engine is not initialized; failures are logged.</summary>
        private static async void TryPushToNaninovel(string code)
        {
            try
            {
                if (!Engine.Initialized) return;
                ILocalizationManager lm = Engine.GetService<ILocalizationManager>();
                if (lm == null) return;
                // Portuguese tries the Brazilian locale first, then plain pt.
                string[] tags = code == "pt" ? new[] { "pt-BR", "pt" } : new[] { code };
                foreach (string tag in tags)
                {
                    if (!lm.LocaleAvailable(tag)) continue;
                    if (lm.SelectedLocale != tag)
                    {
                        await lm.SelectLocale(tag);
                        // Instance may be null by the time the await finishes. The event is then
                        // not re-sent.
                        Instance?.RebroadcastSoon(code);
                    }
                    break;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[LanguageManager] Naninovel locale push skipped: {e.Message}");
            }
        }

        private void RebroadcastSoon(string code)
        {
            if (isActiveAndEnabled) StartCoroutine(RebroadcastRoutine(code));
        }

        private IEnumerator RebroadcastRoutine(string code)
        {
            // After a real Naninovel locale switch, listeners get the event again two frames later
            // and can re-resolve text.
            yield return null;
            yield return null;
            OnLanguageChanged?.Invoke(code);
        }
    }
}
