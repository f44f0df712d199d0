/*
 * Builds a pause and settings overlay entirely in code and runs it from Escape or the HUD pause
 * button. Awake builds a screen-space canvas with volume sliders, language buttons, toggle rows
 * and a bottom button row, and keeps the labels and sliders it later rewrites in fields. Opening
 * zeroes Time.timeScale and closing restores the cached value. Slider moves go to AudioChannels,
 * and toggle rows cycle or flip static settings on other classes and then re-render their own
 * label. Captions and button texts come from LocalizationTable, so a language change re-renders
 * the panel. Returning to the main menu from a VN first stops the Naninovel script and resets its
 * state.
 */
using System.Collections;
using IxriVia.Audio;
using IxriVia.Core;
using IxriVia.UI.Localization;
using IxriVia.VN;
using Naninovel;
using TDTK;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Pause / settings menu. Opens with Escape during a run or from the HUD pause button.
    /// Left column: volume sliders and language. Right column: display mode, resolution,
    /// quality tier, combat v-sync and VN instant text. Bottom row: main menu, bug report,
    /// Patreon and exit.
    /// </summary>
    public class SettingsMenuController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so with several instances the last one to wake is the one referenced.
        /// </summary>
        public static SettingsMenuController Instance { get; private set; }

        /// <summary>
        /// Raised by StopVnThenReturnToMenu before the VN script is stopped and its state reset, so
        /// subscribers act while the VN is still intact; an exception thrown by a subscriber is
        /// logged and does not stop the return to the menu.
        /// </summary>
        public static event System.Action BeforeVnAbandonedForMenu;

        /// <summary>
        /// Palette for the plain look; Hex returns white for a string it cannot parse. When the ui
        /// kit is available, kit sprites and colors are layered over several of these.
        /// </summary>
        private static readonly Color PanelBg  = Hex("#15120E");
        private static readonly Color Border   = Hex("#3A3122");
        private static readonly Color Amber    = Hex("#C8862A");
        private static readonly Color Parchment = Hex("#E8DCC0");
        private static readonly Color Muted    = Hex("#8A8069");
        private static readonly Color TrackBg  = Hex("#2A241A");

        /// <summary>
        /// Written by other code that consumes Escape; Update compares it with Time.frameCount, so
        /// a key press already used this frame does not also open the panel.
        /// </summary>
        public static int escapeUsedFrame = -1;

        /// <summary>
        /// Full-screen root of the overlay; its active state is what counts as open for Update,
        /// OnModeChanged and Hide.
        /// </summary>
        private GameObject panelRoot;

        // Visual controls
        private GameObject openButtonRoot;
        /// <summary>
        /// Filled by SliderRow; RefreshFromState writes their values from AudioChannels each time
        /// the panel opens.
        /// </summary>
        private Slider musicSlider, sfxSlider, voiceSlider;
        private TMP_Text musicValue, sfxValue, voiceValue;
        /// <summary>
        /// Labels of the toggle rows, rewritten by their Refresh methods whenever the setting
        /// changes or the language switches.
        /// </summary>
        private TMP_Text perfModeLabel, vsyncLabel, instantTextLabel;
        private TMP_Text panelTitleLabel;
        private TMP_Text displayCaption, gameplayCaption, volumeCaption;

        // Translated labels (created in BuildUI, refreshed on language switch)
        private TMP_Text soundLangHeaderLabel, visualHeaderLabel, musicCaption, sfxCaption, voiceCaption, langCaption;
        /// <summary>
        /// Created once in BuildUI with English placeholder text and overwritten by RefreshTexts;
        /// closeXLabel keeps its fixed text.
        /// </summary>
        private TMP_Text mainMenuLabel, closeXLabel, exitLabel, fullscreenLabel, windowedLabel, resolutionLabel;
        private TMP_Text resetLabel, reportLabel, patreonLabel;
        private GameObject resetRowGo;
        /// <summary>
        /// One entry per language button, in the order of LocalizationTable.Languages;
        /// RefreshLangHighlight recolors each by comparing its code with the current language.
        /// </summary>
        private readonly System.Collections.Generic.List<(string code, TMP_Text label, Image bg)> langButtons
            = new System.Collections.Generic.List<(string, TMP_Text, Image)>();

        /// <summary>
        /// True while RefreshFromState assigns stored volumes to the sliders, so the onValueChanged
        /// callbacks fired by that assignment don't write the same values back into AudioChannels.
        /// </summary>
        private bool suppressCallbacks;
        /// <summary>
        /// Whether Show zeroed the time scale; Hide restores it only in that case, so closing a
        /// panel that was opened without pausing leaves the clock alone.
        /// </summary>
        private bool pausedGame;
        /// <summary>
        /// Last positive time scale seen when pausing; Hide falls back to 1 if it is not positive.
        /// </summary>
        private float cachedTimeScale = 1f;

        private void Awake()
        {
            // Awake runs before OnEnable and Start, so every control field is set before any event
            // handler or Show can run.
            Instance = this;
            BuildUI();
        }

        private void OnEnable()
        {
            // Subscribes only if the singletons already exist; Start repeats the subscriptions for
            // ones created later.
            if (GameSession.Instance != null)
            {
                GameSession.Instance.OnModeChanged += OnModeChanged;
                GameSession.Instance.OnSaveLoaded += OnSaveLoadedVolumes;
            }
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged += OnLanguageChangedEvt;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void Start()
        {
            if (GameSession.Instance != null)
            {
                // Removing before adding leaves exactly one subscription whether or not OnEnable
                // already subscribed.
                GameSession.Instance.OnModeChanged -= OnModeChanged;
                GameSession.Instance.OnModeChanged += OnModeChanged;
            }
            if (LanguageManager.Instance != null)
            {
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChangedEvt;
                LanguageManager.Instance.OnLanguageChanged += OnLanguageChangedEvt;
            }
            // The HUD is rewired a couple of frames later rather than now; OnSceneLoaded repeats
            // this for every later scene.
            StartCoroutine(EnsureHudButtonSoon());
            // Applies the save current at start; OnSaveLoadedVolumes reapplies volumes each time
            // another save loads.
            AudioChannels.ApplyFromSave(GameSession.Instance?.Current);
            if (GameSession.Instance != null)
            {
                GameSession.Instance.OnSaveLoaded -= OnSaveLoadedVolumes;
                GameSession.Instance.OnSaveLoaded += OnSaveLoadedVolumes;
            }
        }

        private void OnSaveLoadedVolumes(SaveData save)
        {
            AudioChannels.ApplyFromSave(save);
        }

        /// <summary>
        /// Any mode other than Gameplay or MainMenu hides the panel; leaving the VN hides it too
        /// if it is still open.
        /// </summary>
        private void OnModeChanged(AppMode prev, AppMode next)
        {
            if (next != AppMode.Gameplay && next != AppMode.MainMenu)
            {
                Hide();
                return;
            }
            // A switch into Gameplay or MainMenu falls through to here, and coming out of VN
            // closes the panel only if it is still showing.
            if (prev == AppMode.VN && panelRoot != null && panelRoot.activeSelf)
                Hide();
        }

        private void OnDisable()
        {
            // Mirrors the subscriptions from OnEnable and Start; the static sceneLoaded handler
            // must be removed or it keeps firing on a disabled component.
            if (GameSession.Instance != null)
                GameSession.Instance.OnSaveLoaded -= OnSaveLoadedVolumes;
            if (GameSession.Instance != null)
                GameSession.Instance.OnModeChanged -= OnModeChanged;
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChangedEvt;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // --- HUD ⚙ button ---

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Coroutines cannot start on an inactive object, hence the check.
            if (isActiveAndEnabled)
                StartCoroutine(EnsureHudButtonSoon());
        }

        private IEnumerator EnsureHudButtonSoon()
        {
            // Two yields wait two frames before the HUD is searched.
            yield return null;
            yield return null;
            EnsureHudButton();
        }

        /// <summary>
        /// Finds the HUD button container, removes its ButtonOptions child and points the pause
        /// button at Show; returns without changes when no matching HUD canvas is loaded.
        /// </summary>
        private void EnsureHudButton()
        {
            Transform hudRoot = null;
            // FindObjectsOfTypeAll also returns inactive canvases and prefab assets; an asset has
            // no valid scene, so the IsValid check keeps only canvases in a loaded scene, and the
            // first match wins.
            foreach (var c in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                if (c.name != "Canvas_HUDButtons" || !c.gameObject.scene.IsValid())
                    continue;
                hudRoot = c.transform.Find("UIHUDButtons");
                break;
            }
            if (hudRoot == null)
                return;

            // The ButtonOptions child is destroyed, so this menu is reached through the pause
            // button.
            var old = hudRoot.Find("ButtonOptions");
            if (old != null)
                Destroy(old.gameObject);
            openButtonRoot = null;

            var pauseBtn = hudRoot.Find("ButtonPause")?.GetComponent<Button>();
            if (pauseBtn != null)
            {
                // Drop the old listeners so the pause button opens this menu instead.
                pauseBtn.onClick = new Button.ButtonClickedEvent();
                // Assigning a fresh event dropped every earlier listener, inspector-set ones
                // included, so Show is the only action and repeated runs after scene loads never
                // stack duplicate listeners.
                pauseBtn.onClick.AddListener(Show);
            }
        }

        // --- Escape opens it too ---

        private void Update()
        {
            // Escape on an open panel always closes it, in any mode; the checks below only govern
            // opening.
            if (!Input.GetKeyDown(KeyCode.Escape) || panelRoot == null)
                return;
            if (panelRoot.activeSelf) { Hide(); return; }

            var session = GameSession.Instance;
            // Opening by key is limited to Gameplay; the pause button calls Show directly and
            // skips these checks.
            if (session == null || session.Mode != AppMode.Gameplay)
                return;
            // Escape already used this frame (ability aiming) or an overlay is up — those must be
            // choices, not dismissals.
            if (Abilities.GirlAbilityBar.IsTargeting || escapeUsedFrame == Time.frameCount)
                return;
            // Another full screen or the perk screen already owns Escape.
            if (OldHudBarGate.ScreenOpen || UIPerkScreen.IsVisible())
                return;
            var confirm = ConfirmDialogController.Instance;
            if (confirm != null && confirm.IsOpen)
                return;   // Escape must dismiss the confirm dialog (its own handler), not open Settings.
            Show();
        }

        // --- Open / close ---

        public void Show()
        {
            // Sliders are synced before the panel becomes visible, so the values shown are the
            // current ones.
            RefreshFromState();
            bool inRun = GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay;
            if (resetRowGo != null) resetRowGo.SetActive(inRun);
            // Refresh texts when reopened in case language changed while closed
            RefreshTexts();

            // Pause the game clock while the panel is open; restored on Hide.
            bool pauseClock = GameSession.Instance == null || GameSession.Instance.Mode == AppMode.Gameplay;
            // With no session the clock is paused too, in MainMenu mode it is not. A second Show
            // while already paused skips this block, so the cached scale is never overwritten.
            if (!pausedGame && pauseClock)
            {
                // A clock already stopped by something else keeps the older cache: timeScale 1.5
                // is cached and later restored as 1.5, while timeScale 0 leaves cachedTimeScale
                // unchanged.
                if (Time.timeScale > 0f)
                    cachedTimeScale = Time.timeScale;

                Time.timeScale = 0f;
                pausedGame = true;
            }

            panelRoot.SetActive(true);
        }

        /// <summary>
        /// Can be called when already closed; the clock is restored only if this panel paused it.
        /// </summary>
        public void Hide()
        {
            if (panelRoot != null)
                panelRoot.SetActive(false);

            if (pausedGame)
            {
                // Opened at timeScale 2 and closed gives 2 again; a non-positive cache gives 1.
                Time.timeScale = cachedTimeScale > 0f ? cachedTimeScale : 1f;
                pausedGame = false;
            }
        }

        // --- Sync ---

        private void RefreshFromState()
        {
            // The quality label is re-rendered along with the three volume sliders and their
            // percentage labels.
            RefreshPerfModeLabel();
            suppressCallbacks = true;

            float music = AudioChannels.Music;
            float sfx = AudioChannels.Sfx;
            float voice = AudioChannels.Voice;

            musicSlider.value = music;
            musicValue.text = Pct(music);

            sfxSlider.value = sfx;
            sfxValue.text = Pct(sfx);

            voiceSlider.value = voice;
            voiceValue.text = Pct(voice);

            // Must be reset here, or later drags by the user would stop reaching AudioChannels.
            suppressCallbacks = false;
        }

        private void OnLanguageChangedEvt(string code)
        {
            // The code argument is unused; RefreshTexts reads the current language from
            // LocalizationTable.
            RefreshTexts();
        }

        /// <summary>
        /// Re-renders every translatable caption and button text; called at the end of BuildUI, on
        /// each Show and on every language change.
        /// </summary>
        private void RefreshTexts()
        {
            // The header is assigned in BuildUI, so after Awake this check passes.
            if (soundLangHeaderLabel == null) return;
            // Settings page is split: LEFT = sound & language, RIGHT = visual
            soundLangHeaderLabel.text = LocalizationTable.Get("settings.sound_lang");
            if (panelTitleLabel != null) panelTitleLabel.text = LocalizationTable.Get("settings.title");
            if (displayCaption != null) displayCaption.text = LocalizationTable.Get("settings.cap_display");
            if (volumeCaption != null) volumeCaption.text = LocalizationTable.Get("settings.cap_volume");
            if (gameplayCaption != null) gameplayCaption.text = LocalizationTable.Get("settings.cap_gameplay");
            if (visualHeaderLabel != null)
                visualHeaderLabel.text = LocalizationTable.Get("settings.visual");
            // These labels are read without null checks because BuildUI creates each of them.
            musicCaption.text    = LocalizationTable.Get("settings.music");
            sfxCaption.text      = LocalizationTable.Get("settings.sfx");
            voiceCaption.text    = LocalizationTable.Get("settings.voice");
            langCaption.text     = LocalizationTable.Get("settings.language");
            mainMenuLabel.text   = LocalizationTable.Get("settings.mainmenu");
            if (exitLabel != null) exitLabel.text   = LocalizationTable.Get("settings.exit");
            if (resetLabel != null) resetLabel.text = LocalizationTable.Get("settings.reset");
            if (reportLabel != null) reportLabel.text = LocalizationTable.Get("settings.report");
            if (patreonLabel != null) patreonLabel.text = LocalizationTable.Get("settings.patreon");
            fullscreenLabel.text = LocalizationTable.Get("settings.fullscreen");
            windowedLabel.text   = LocalizationTable.Get("settings.windowed");
            // dynamic button labels — re-render
            RefreshPerfModeLabel();
            RefreshVsyncLabel();
            RefreshInstantTextLabel();
            RefreshResolutionLabel();
            // Language highlight
            RefreshLangHighlight();
        }

        /// <summary>
        /// Reads the live Screen size: a 1920 by 1080 screen renders as 1920×1080 inside the
        /// localized format.
        /// </summary>
        private void RefreshResolutionLabel()
        {
            if (resolutionLabel != null)
                resolutionLabel.text = LocalizationTable.Format("settings.resolution",
                    Screen.width + "\u00D7" + Screen.height);
        }

        /// <summary>
        /// Language row as a radio choice: kit-styled buttons keep their field and only the text
        /// color changes; plain buttons get an amber label and a brighter field when selected.
        /// </summary>
        private void RefreshLangHighlight()
        {
            // For plain buttons the selected field is the track color scaled by 1.6 per channel,
            // with full alpha.
            foreach (var (code, label, bg) in langButtons)
            {
                // Only the button whose code equals CurrentLanguage is highlighted; if none
                // matches, every button shows unselected.
                bool selected = code == LocalizationTable.CurrentLanguage;
                if (bg.sprite != null)
                {
                    // ui-kit styled button: field stays, text carries the state
                    label.color = selected ? UiKit.Green : UiKit.Greyed;
                    continue;
                }
                label.color = selected ? Amber : Muted;
                bg.color = selected ? new Color(TrackBg.r * 1.6f, TrackBg.g * 1.6f, TrackBg.b * 1.6f) : TrackBg;
            }
        }

        /// <summary>
        /// Clamps first so the text stays within 0–100%: 0.456 gives 45.6, rounded to 46%, and 1.3
        /// shows 100%.
        /// </summary>
        private static string Pct(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 100f) + "%";

        // --- Slider callbacks ---

        private void OnMusicChanged(float v)
        {
            // Ignored while RefreshFromState assigns values; otherwise the volume goes to
            // AudioChannels and the label shows the raw slider value.
            if (suppressCallbacks) return;
            AudioChannels.SetMusic(v);
            musicValue.text = Pct(v);
        }

        private void OnSfxChanged(float v)
        {
            if (suppressCallbacks) return;
            AudioChannels.SetSfx(v);
            sfxValue.text = Pct(v);
        }

        private void OnVoiceChanged(float v)
        {
            if (suppressCallbacks) return;
            AudioChannels.SetVoice(v);
            voiceValue.text = Pct(v);
        }
        private void OnPerfModeClicked()
        {
            // Moves to the next quality tier; the label then reads PerformanceMode.Quality back.
            PerformanceMode.CycleQuality();
            RefreshPerfModeLabel();
        }

        private void OnInstantTextClicked()
        {
            // Flips the static setting, and the label reads it back, so it shows the stored value.
            VnTextSpeed.Instant = !VnTextSpeed.Instant;
            RefreshInstantTextLabel();
        }

        private void RefreshInstantTextLabel()
        {
            if (instantTextLabel == null) return;
            instantTextLabel.text = LocalizationTable.Format("settings.instanttext",
                LocalizationTable.Get(VnTextSpeed.Instant ? "settings.on" : "settings.off"));
        }

        private void OnVsyncClicked()
        {
            // Same pattern for combat v-sync: flip, then re-render from the stored value.
            FramePacingController.CombatVsync = !FramePacingController.CombatVsync;
            RefreshVsyncLabel();
        }

        private void RefreshVsyncLabel()
        {
            if (vsyncLabel == null) return;
            vsyncLabel.text = LocalizationTable.Format("settings.vsync",
                LocalizationTable.Get(FramePacingController.CombatVsync ? "settings.on" : "settings.off"));
        }

        private void RefreshPerfModeLabel()
        {
            if (perfModeLabel == null) return;
            // Any tier other than VeryLow, Low and Medium shows the high label.
            string tierKey = PerformanceMode.Quality switch
            {
                PerformanceMode.Tier.VeryLow => "settings.q_verylow",
                PerformanceMode.Tier.Low => "settings.q_low",
                PerformanceMode.Tier.Medium => "settings.q_medium",
                _ => "settings.q_high"
            };
            perfModeLabel.text = LocalizationTable.Format("settings.quality", LocalizationTable.Get(tierKey));
        }

        private void OnResetClicked()
        {
            var session = GameSession.Instance;
            // Opens a confirmation to restart from the saved checkpoint.
            if (session == null || session.Mode != AppMode.Gameplay)
                return;   // nothing to reset outside a run — the row is hidden then, this guards stale clicks
            var data = session.Current;
            // The message shows checkpointWave capped at 180, plus one: a checkpoint of 5 shows 6,
            // 200 shows 181, and with no save it shows 1.
            int wave = Mathf.Min(data?.checkpointWave ?? 0, 180) + 1;
            // Closes first so the clock resumes and the confirm dialog holds the screen; with no
            // dialog instance the panel simply closes.
            Hide();
            ConfirmDialogController.Instance?.Show(
                LocalizationTable.Get("confirm.reset_title"),
                LocalizationTable.Format("confirm.reset_msg", wave),
                LocalizationTable.Get("confirm.reset_yes"),
                LocalizationTable.Get("confirm.reset_no"),
                WaveCheckpointController.RestartFromCheckpoint);
        }

        private void OnReportBugClicked()
        {
            var data = GameSession.Instance?.Current;
            // Subject and body are percent-encoded so spaces, brackets and newlines survive inside
            // the mail link.
            string subject = System.Uri.EscapeDataString("[LTS 0.4.1] Bug report");
            string body = System.Uri.EscapeDataString(
                "Describe the bug:\n\n\n---\nBuild: 0.4.1\n" +
                $"Wave: {data?.lastWaveCompleted ?? 0}\n" +
                $"OS: {SystemInfo.operatingSystem}\nGPU: {SystemInfo.graphicsDeviceName}\n" +
                $"Resolution: {Screen.width}x{Screen.height}\nLanguage: {LocalizationTable.CurrentLanguage}");
            // Hands the mail link to the system's default mail handler.
            Application.OpenURL($"mailto:contact@studio.example?subject={subject}&body={body}");
        }

        private void OnExitClicked()
        {
            // Saves only when a save is loaded, then quits; Application.Quit does nothing in the
            // editor.
            if (GameSession.Instance?.Current != null)
                GameSession.Instance.SaveToDisk();
            Application.Quit();
        }

        private void OnCloseClicked()
        {
            // Closing with the X writes the save to disk when one is loaded; closing with Escape
            // goes straight to Hide without saving.
            if (GameSession.Instance?.Current != null)
                GameSession.Instance.SaveToDisk();
            Hide();
        }

        private void OnMainMenuClicked()
        {
            // Closing first restores the time scale before the mode changes.
            Hide();
            if (GameSession.Instance != null && GameSession.Instance.Mode == AppMode.VN)
            {
                // The async method returns at its first await, so the menu request comes after the
                // VN reset completes, not on this line.
                StopVnThenReturnToMenu();
                return;
            }
            if (MainMenuController.Instance != null)
                MainMenuController.Instance.OnReturnToMainMenuClicked();
        }

        /// <summary>
        /// Stop the VN completely BEFORE the menu appears, so its dialog doesn't keep running
        /// under the main menu: notify listeners, MainTrack.Stop → ResetState, then return to the menu.
        /// </summary>
        private static async void StopVnThenReturnToMenu()
        {
            // Each stage has its own catch, so a failure in listeners or in the engine still ends
            // with the main menu request.
            try
            {
                BeforeVnAbandonedForMenu?.Invoke();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Settings] VN abandon listeners failed: {e.Message}");
            }
            try
            {
                // With no initialized engine there is nothing to stop, and the menu request
                // follows at once.
                if (Engine.Initialized)
                {
                    Engine.GetService<IScriptPlayer>()?.MainTrack?.Stop();
                    // Awaiting the reset makes the menu appear only after VN state is cleared.
                    await Engine.GetService<IStateManager>().ResetState();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Settings] VN stop before menu return failed: {e.Message}");
            }
            // Does nothing if no MainMenuController exists.
            MainMenuController.Instance?.OnReturnToMainMenuClicked();
        }

        // --- VN volume bridge (Naninovel IAudioManager) ---
        // Volume properties are read and written through reflection.

        private static object NaniAudio()
        {
            // Null until the engine is initialized; the volume helpers then return their fallback
            // or log a warning.
            return Engine.Initialized ? Engine.GetService<IAudioManager>() : null;
        }

        private static float GetNaniVolume(string prop, float fallback)
        {
            object service = NaniAudio();
            // Looks up a public instance property by name on the runtime service type; the value
            // is unboxed as a float, and a missing service or property yields the fallback.
            var pi = service?.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return pi != null ? (float)pi.GetValue(service) : fallback;
        }

        private static void SetNaniVolume(string prop, float v)
        {
            object service = NaniAudio();
            var pi = service?.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Writes the clamped value, so 1.4 becomes 1; a missing or read-only property only
            // logs a warning.
            if (pi != null && pi.CanWrite)
                pi.SetValue(service, Mathf.Clamp01(v));
            else
                Debug.LogWarning($"[Settings] Naninovel IAudioManager.{prop} not found — VN volume not applied.");
        }

        // --- UI build ---
        private void BuildUI()
        {
            // Canvas
            GameObject canvasGo = new GameObject("Canvas_Settings",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parented to this object, so the canvas lives and dies with the controller.
            canvasGo.transform.SetParent(transform, false);

            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sortingOrder draw above this one.
            canvas.sortingOrder = 74;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Laid out for 1920×1080 and scaled to the real screen, weighting width and height
            // equally.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Root (full screen, to block input when visible)
            panelRoot = new GameObject("PanelRoot", typeof(RectTransform), typeof(Image));
            panelRoot.transform.SetParent(canvasGo.transform, false);
            var rootRT = (RectTransform)panelRoot.transform;
            rootRT.anchorMin = Vector2.zero;
            rootRT.anchorMax = Vector2.one;
            rootRT.offsetMin = Vector2.zero;
            rootRT.offsetMax = Vector2.zero;
            // A translucent black image over the whole screen dims the game and, as a raycast
            // target, stops clicks reaching UI behind it.
            panelRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // Centered bordered slab
            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(panelRoot.transform, false);
            var boxRT = (RectTransform)box.transform;
            boxRT.anchorMin = new Vector2(0.5f, 0.5f);
            boxRT.anchorMax = new Vector2(0.5f, 0.5f);
            boxRT.pivot = new Vector2(0.5f, 0.5f);
            boxRT.anchoredPosition = Vector2.zero;
            // Fixed 1240×616 box in reference pixels, centred on the screen.
            boxRT.sizeDelta = new Vector2(1240f, 616f);
            box.GetComponent<Image>().color = PanelBg;
            AddOutline(box, Border);
            // With the ui kit, plates are layered on the flat colors; without it the flat palette
            // and the Rule lines are used.
            bool kit = UiKit.Available;
            if (kit)
            {
                // Kit plates and stripes are added as children of the box before the close button
                // and content, so those draw on top of them.
                UiKit.Plate(box.GetComponent<Image>(), "taupe");                 // body = carved-in ui-kit plate
                UiKit.AddBodyWindow(box.transform, 78f, 16f, 18f, "dark");       // lower body behind the two columns
                UiKit.AddHeaderPlate(box.transform, 320f, 46f, 18f, 18f);        // top band for the title row
                UiKit.AddStripes(box.transform, 26f, 9f);
            }

            // X close button — top-right corner.
            GameObject xBtn = new GameObject("Close_X",
                typeof(RectTransform), typeof(Image), typeof(Button));
            xBtn.transform.SetParent(box.transform, false);
            var xRT = (RectTransform)xBtn.transform;
            xRT.anchorMin = new Vector2(1f, 1f);
            xRT.anchorMax = new Vector2(1f, 1f);
            xRT.pivot     = new Vector2(1f, 1f);
            // Sits 14 px in from the top-right corner, 48 px square.
            xRT.anchoredPosition = new Vector2(-14f, -14f);
            xRT.sizeDelta        = new Vector2(48f, 48f);
            xBtn.GetComponent<Image>().color = TrackBg;
            AddOutline(xBtn, Border);
            // The X saves before closing; see OnCloseClicked.
            xBtn.GetComponent<Button>().onClick.AddListener(OnCloseClicked);

            closeXLabel = Label(xBtn.transform, "X", 24f, Amber, true);
            closeXLabel.fontStyle = FontStyles.Bold;
            if (kit)
            {
                UiKit.Button(xBtn.GetComponent<Button>());
                closeXLabel.color = UiKit.Green;   // ui-kit close = green ✕
            }

            // Panel title — amber spaced caps
            panelTitleLabel = Label(box.transform, "SETTINGS", 26f, Amber, false);
            panelTitleLabel.fontStyle = FontStyles.Bold;
            panelTitleLabel.characterSpacing = 4f;
            panelTitleLabel.alignment = TextAlignmentOptions.MidlineLeft;
            var titleRT = (RectTransform)panelTitleLabel.transform;
            titleRT.anchorMin = new Vector2(0f, 1f);
            titleRT.anchorMax = new Vector2(1f, 1f);
            titleRT.pivot     = new Vector2(0f, 1f);
            // Title band spans 14–62 px below the top edge and stops 80 px short of the right edge
            // to clear the X.
            titleRT.offsetMin = new Vector2(34f, -62f);
            titleRT.offsetMax = new Vector2(-80f, -14f);
            if (!kit)
            {
                Rule(box.transform, true, 76f);
                Rule(box.transform, false, 100f);
            }

            // CONTENT — two equal columns:
            // LEFT = sound & language, RIGHT = visual. Vertical divider between them.
            GameObject content = new GameObject("Content",
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            content.transform.SetParent(box.transform, false);
            var contRT = (RectTransform)content.transform;
            contRT.anchorMin = new Vector2(0f, 0f);
            contRT.anchorMax = new Vector2(1f, 1f);
            // Leaves 112 px at the bottom for the bottom row (26–74 px) and 94 px at the top for
            // the title area.
            contRT.offsetMin = new Vector2(34f, 112f);
            contRT.offsetMax = new Vector2(-34f, -94f);
            var contLayout = content.GetComponent<HorizontalLayoutGroup>();
            contLayout.spacing = 40f;
            contLayout.childControlWidth = true;
            contLayout.childControlHeight = true;
            // Children are not force-expanded; the two columns share the leftover width through
            // flexibleWidth 1 while the divider keeps its preferred width.
            contLayout.childForceExpandWidth = false;
            contLayout.childForceExpandHeight = true;

            // One flexible vertical column inside the content row.
            Transform NewColumn(string name)
            {
                // Each call appends to content, so creation order fixes the left-to-right order:
                // left column, divider, right column.
                GameObject col = new GameObject(name,
                    typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
                col.transform.SetParent(content.transform, false);
                col.GetComponent<LayoutElement>().flexibleWidth = 1f;
                var colLayout = col.GetComponent<VerticalLayoutGroup>();
                colLayout.spacing = 12f;
                colLayout.childControlWidth = true;
                colLayout.childControlHeight = true;
                colLayout.childForceExpandWidth = true;
                colLayout.childForceExpandHeight = false;
                colLayout.childAlignment = TextAnchor.UpperLeft;
                return col.transform;
            }

            // --- Column 1: SOUND & LANGUAGE settings ---
            Transform leftCol = NewColumn("Col_SoundLang");
            // vertical divider between the columns
            GameObject divider = new GameObject("Divider",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            divider.transform.SetParent(content.transform, false);
            divider.GetComponent<Image>().color = Border;
            var divLE = divider.GetComponent<LayoutElement>();
            divLE.preferredWidth = 3f;
            divLE.flexibleWidth = 0f;
            // Apply reports whether a kit sprite was set; only then does the divider widen from 3
            // to 8 px.
            if (kit && UiKit.Apply(divider.GetComponent<Image>(), "strut"))
                divLE.preferredWidth = 8f;   // kit marker between the two columns

            // Visual settings go on the RIGHT — the left column is sound & language only
            Transform rightCol = NewColumn("Col_Visual");

            // --- Sound & Language column (left) ---
            soundLangHeaderLabel = Label(leftCol, "SOUND & LANGUAGE SETTINGS", 19f, Amber, false);
            soundLangHeaderLabel.fontStyle = FontStyles.Bold;
            soundLangHeaderLabel.characterSpacing = 3f;
            soundLangHeaderLabel.alignment = TextAlignmentOptions.Left;
            soundLangHeaderLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            if (kit)
            {
                soundLangHeaderLabel.fontSize = 16f;
                UiKit.SectionHeader(soundLangHeaderLabel);
            }

            // The three rows below return slider, value label and caption as tuples so
            // RefreshFromState and RefreshTexts can reach them.
            volumeCaption = Caption(leftCol, "VOLUME");   // ALL CAPS per project convention
            (musicSlider, musicValue, musicCaption) = SliderRow(leftCol, "MUSIC", OnMusicChanged);
            (sfxSlider, sfxValue, sfxCaption) = SliderRow(leftCol, "SFX", OnSfxChanged);
            (voiceSlider, voiceValue, voiceCaption) = SliderRow(leftCol, "VOICE", OnVoiceChanged);

            langCaption = Caption(leftCol, "LANGUAGE");
            if (kit) UiKit.SectionHeader(langCaption);
            // Language row: the selected state must read as selected.
            GameObject langBar = new GameObject("Row_Language",
                typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            langBar.transform.SetParent(leftCol, false);
            var rowLE = langBar.GetComponent<LayoutElement>();
            rowLE.preferredHeight = 46f;
            rowLE.flexibleHeight = 0f;
            var rowLayout = langBar.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8f;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            // Plain buttons split the row equally; kit buttons get their own widths below.
            rowLayout.childForceExpandWidth = !kit;   // ui-kit buttons carry intrinsic widths
            rowLayout.childForceExpandHeight = true;

            // One button per entry in LocalizationTable.Languages, labelled with its native name.
            foreach (var (code, nativeName) in LocalizationTable.Languages)
            {
                GameObject langBtn = new GameObject("Lang_" + code,
                    typeof(RectTransform), typeof(Image), typeof(Button));
                langBtn.transform.SetParent(langBar.transform, false);
                var langBg = langBtn.GetComponent<Image>();
                langBg.color = TrackBg;
                AddOutline(langBtn, Border);
                // The lambda captures the foreach variable, which C# copies per iteration, so each
                // button applies its own code.
                langBtn.GetComponent<Button>().onClick.AddListener(() => OnLanguageClicked(code));

                var lbl = Label(langBtn.transform, nativeName, 15f, Muted, true);
                if (kit)
                {
                    UiKit.Button(langBtn.GetComponent<Button>());
                    // Kit button width is the label's preferred text width plus 40: text 80 px
                    // wide gives a 120 px button.
                    langBtn.AddComponent<LayoutElement>().preferredWidth =
                        lbl.GetPreferredValues(nativeName).x + 40f;   // pill-width per label (2x padding)
                }
                // Stored with its background image so RefreshLangHighlight can recolor it later.
                langButtons.Add((code, lbl, langBg));
            }

            // --- Visual column (right) ---
            visualHeaderLabel = Label(rightCol, "VISUAL SETTINGS", 19f, Amber, false);
            visualHeaderLabel.fontStyle = FontStyles.Bold;
            visualHeaderLabel.characterSpacing = 3f;
            visualHeaderLabel.alignment = TextAlignmentOptions.Left;
            visualHeaderLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
            if (kit)
            {
                visualHeaderLabel.fontSize = 16f;
                UiKit.SectionHeader(visualHeaderLabel);
            }
            displayCaption = Caption(rightCol, "DISPLAY");

            // Display row: FULLSCREEN | WINDOWED pair + resolution (separate row,
            // toggles through available resolutions).
            GameObject modeRow = new GameObject("Row_Display",
                typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            modeRow.transform.SetParent(rightCol, false);
            var modeRowLE = modeRow.GetComponent<LayoutElement>();
            modeRowLE.preferredHeight = 46f;
            modeRowLE.flexibleHeight = 0f;
            var modeLayout = modeRow.GetComponent<HorizontalLayoutGroup>();
            modeLayout.spacing = 10f;
            modeLayout.childControlWidth = true;
            modeLayout.childControlHeight = true;
            modeLayout.childForceExpandWidth = true;
            modeLayout.childForceExpandHeight = true;
            // After switching display mode the resolution label is re-read from Screen.
            fullscreenLabel = InlineButton(modeRow.transform, "FULLSCREEN",
                () => { DisplayModeController.SetFullscreen(true); RefreshResolutionLabel(); });
            windowedLabel = InlineButton(modeRow.transform, "WINDOWED",
                () => { DisplayModeController.SetFullscreen(false); RefreshResolutionLabel(); });
            // ButtonRow returns the label, so these rows are updated by rewriting its text.
            resolutionLabel = ButtonRow(rightCol, "RESOLUTION", Parchment, OnResolutionClicked);

            // PERFORMANCE MODE row lives under the display row in the right-hand Visual column.
            perfModeLabel = ButtonRow(rightCol, "PERFORMANCE MODE: OFF", Parchment, OnPerfModeClicked);
            // Gameplay — own header, below visual.
            gameplayCaption = Caption(rightCol, "GAMEPLAY");   // ALL CAPS per project convention
            if (kit) UiKit.SectionHeader(gameplayCaption);
            vsyncLabel = ButtonRow(rightCol, "COMBAT V-SYNC: ON", Parchment, OnVsyncClicked);
            instantTextLabel = ButtonRow(rightCol, "VN INSTANT TEXT: OFF", Parchment, OnInstantTextClicked);

            // BOTTOM ROW — main menu, bug report, patreon, exit game
            GameObject bottomRow = new GameObject("Row_Bottom",
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            bottomRow.transform.SetParent(box.transform, false);
            var botRT = (RectTransform)bottomRow.transform;
            botRT.anchorMin = new Vector2(0f, 0f);
            botRT.anchorMax = new Vector2(1f, 0f);
            botRT.pivot     = new Vector2(0.5f, 0f);
            // The bottom row spans 26 to 74 px above the box's lower edge, below the content area.
            botRT.offsetMin = new Vector2(34f, 26f);
            botRT.offsetMax = new Vector2(-34f, 74f);
            var botLayout = bottomRow.GetComponent<HorizontalLayoutGroup>();
            botLayout.spacing = 14f;
            botLayout.childControlWidth = true;
            botLayout.childControlHeight = true;
            botLayout.childForceExpandWidth = true;
            botLayout.childForceExpandHeight = true;

            mainMenuLabel = InlineButton(bottomRow.transform, "MAIN MENU", OnMainMenuClicked);
            reportLabel   = InlineButton(bottomRow.transform, "REPORT A BUG", OnReportBugClicked);
            patreonLabel  = InlineButton(bottomRow.transform, "JOIN PATREON", () =>
                Application.OpenURL("https://patreon.com/examplestudio"));
            // Set after InlineButton returns, so it overrides any kit green applied there.
            patreonLabel.color = Hex("#F2D27A");  // patreon-gold tint
            // Patreon glint. On the themed button, drop ShinyButtonFx's own outline (the kit frame is the outline).
            var patreonShine = patreonLabel.transform.parent.gameObject.AddComponent<ShinyButtonFx>();
            if (kit)
                patreonShine.border = false;
            exitLabel = InlineButton(bottomRow.transform, "EXIT GAME", OnExitClicked);
            // Overrides the label color in the same way as the gold tint above.
            exitLabel.color = Hex("#D9694F");    // danger red
            // danger variant of the kit button
            if (kit)
                UiKit.Button(exitLabel.transform.parent.GetComponent<Button>(), danger: true);

            // Built hidden; only Show activates it.
            panelRoot.SetActive(false);
            // Replaces the English placeholders with the current language.
            RefreshTexts();
        }

        private void OnLanguageClicked(string code)
        {
            // Does nothing without a LanguageManager; this panel's texts update in
            // OnLanguageChangedEvt when the change event fires.
            LanguageManager.Instance?.Apply(code);
        }

        private void OnResolutionClicked()
        {
            // Cycles to the next resolution and shows it.
            Vector2Int res = DisplayModeController.CycleResolution();
            if (resolutionLabel != null)
                resolutionLabel.text = LocalizationTable.Format("settings.resolution", res.x + "\u00D7" + res.y);
        }

        /// <summary>
        /// Inline dark button with a text child (the label is returned so callers can refresh it).
        /// </summary>
        private TMP_Text InlineButton(Transform parent, string text, UnityEngine.Events.UnityAction onClick)
        {
            // Builds an outlined dark button with a stretched label; the parent layout group sizes
            // it, and the label turns kit green when UiKit.Button reports it styled the button.
            GameObject btn = new GameObject("Button_" + text,
                typeof(RectTransform), typeof(Image), typeof(Button));
            btn.transform.SetParent(parent, false);
            var bg = btn.GetComponent<Image>();
            bg.color = TrackBg;
            AddOutline(btn, Border);
            btn.GetComponent<Button>().onClick.AddListener(onClick);

            var lbl = Label(btn.transform, text, 15f, Parchment, true);
            if (UiKit.Button(btn.GetComponent<Button>()))
                lbl.color = UiKit.Green;
            return lbl;
        }

        // --- Slider rows / controls ---

        /// <summary>
        /// One slider row: caption left, live % right, slider below. Returns the slider plus both labels
        /// (the left caption is returned so it can refresh its translation like the rest of the menu).
        /// </summary>
        private (Slider, TMP_Text valueLbl, TMP_Text captionLbl) SliderRow(
            Transform parent, string caption, UnityEngine.Events.UnityAction<float> onChanged)
        {
            // Row is a LayoutElement child of the column with an explicit height for the vertical layout.
            GameObject row = new GameObject("Row_" + caption, typeof(RectTransform), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            var rowLE = row.GetComponent<LayoutElement>();
            rowLE.preferredHeight = 54f;

            var capLbl = Label(row.transform, caption, 16f, Muted, false);
            var capRT = (RectTransform)capLbl.transform;
            capRT.anchorMin = new Vector2(0f, 1f);
            // Caption gets the left 60% of the width, the value the right 40%.
            capRT.anchorMax = new Vector2(0.6f, 1f);
            capRT.pivot     = new Vector2(0f, 1f);
            capRT.offsetMin = new Vector2(0f, -22f);
            capRT.offsetMax = new Vector2(0f, 0f);
            capLbl.alignment = TextAlignmentOptions.MidlineLeft;

            // Starts at 100% and is overwritten by RefreshFromState on open.
            var valLbl = Label(row.transform, "100%", 16f, Parchment, false);
            var valRT = (RectTransform)valLbl.transform;
            valRT.anchorMin = new Vector2(0.6f, 1f);
            valRT.anchorMax = new Vector2(1f, 1f);
            valRT.pivot     = new Vector2(1f, 1f);
            valRT.offsetMin = new Vector2(0f, -22f);
            valRT.offsetMax = new Vector2(0f, 0f);
            valLbl.alignment = TextAlignmentOptions.MidlineRight;

            // Slider itself — slim custom track: default Slider layout, then restyled.
            GameObject sliderGo = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            sliderGo.transform.SetParent(row.transform, false);
            var sliderRT = (RectTransform)sliderGo.transform;
            sliderRT.anchorMin = new Vector2(0f, 0f);
            sliderRT.anchorMax = new Vector2(1f, 0f);
            sliderRT.pivot     = new Vector2(0.5f, 0f);
            sliderRT.offsetMin = new Vector2(0f, 6f);
            sliderRT.offsetMax = new Vector2(0f, 28f);

            GameObject trackGo = new GameObject("Track", typeof(RectTransform), typeof(Image));
            trackGo.transform.SetParent(sliderGo.transform, false);
            var trackRT = (RectTransform)trackGo.transform;
            trackRT.anchorMin = new Vector2(0f, 0.35f);
            trackRT.anchorMax = new Vector2(1f, 0.65f);
            trackRT.offsetMin = Vector2.zero;
            trackRT.offsetMax = Vector2.zero;
            trackGo.GetComponent<Image>().color = TrackBg;
            // When a kit track sprite applies, the track is taller, 20–80% of the slider height
            // instead of 35–65%.
            bool sliderKit = UiKit.Apply(trackGo.GetComponent<Image>(), "slider_track");
            if (sliderKit)
            {
                trackRT.anchorMin = new Vector2(0f, 0.2f);
                trackRT.anchorMax = new Vector2(1f, 0.8f);
            }

            GameObject fillAreaGo = new GameObject("FillArea", typeof(RectTransform));
            fillAreaGo.transform.SetParent(sliderGo.transform, false);
            var fillAreaRT = (RectTransform)fillAreaGo.transform;
            fillAreaRT.anchorMin = new Vector2(0f, 0.35f);
            fillAreaRT.anchorMax = new Vector2(1f, 0.65f);
            fillAreaRT.offsetMin = Vector2.zero;
            fillAreaRT.offsetMax = Vector2.zero;

            GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(fillAreaGo.transform, false);
            var fillRT = (RectTransform)fillGo.transform;
            fillRT.anchorMin = Vector2.zero;
            fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = Vector2.zero;
            fillRT.offsetMax = Vector2.zero;
            fillGo.GetComponent<Image>().color = Amber;
            if (sliderKit)
            {
                // Inset 3 px so the fill sits inside the kit track's border.
                fillRT.offsetMin = new Vector2(3f, 3f);   // inner fill rides inside the kit plate border
                fillRT.offsetMax = new Vector2(-3f, -3f);
            }

            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(sliderGo.transform, false);
            var handleRT = (RectTransform)handleGo.transform;
            handleRT.sizeDelta = new Vector2(18f, 26f);
            handleGo.GetComponent<Image>().color = Parchment;
            if (sliderKit)
            {
                UiKit.Apply(handleGo.GetComponent<Image>(), "slider_knob");
                handleRT.sizeDelta = new Vector2(18f, 30f);   // taller kit knob
            }

            var slider = sliderGo.GetComponent<Slider>();
            // Slider sets the anchors of fillRect and handleRect from its value; the handle's
            // parent is the slider itself, so the handle travels its full width.
            slider.fillRect = fillRT;
            slider.handleRect = handleRT;
            slider.targetGraphic = handleGo.GetComponent<Image>();
            // Range 0–1 matches Pct's clamp, which turns 0.5 into 50%.
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // onChanged fires on every value assignment, including those from RefreshFromState,
            // hence suppressCallbacks.
            slider.onValueChanged.AddListener(onChanged);

            return (slider, valLbl, capLbl);
        }

        /// <summary>Small muted system caption sitting above a group of rows.</summary>
        private static TMP_Text Caption(Transform parent, string text)
        {
            var lbl = Label(parent, text, 14f, Muted, false);
            lbl.characterSpacing = 2f;
            lbl.alignment = TextAlignmentOptions.BottomLeft;   // columns are left-aligned
            lbl.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
            return lbl;
        }

        /// <summary>
        /// Draws a 2 px line inset 34 px from each side: from the top with offset 76 it covers
        /// 76–78 px below the edge, from the bottom with offset 100 it covers 100–102 px above it.
        /// </summary>
        private static void Rule(Transform parent, bool fromTop, float offset)
        {
            GameObject rule = new GameObject(fromTop ? "Rule_Top" : "Rule_Bottom",
                typeof(RectTransform), typeof(Image));
            rule.transform.SetParent(parent, false);
            rule.GetComponent<Image>().color = Border;
            // Not a raycast target, so it never swallows clicks.
            rule.GetComponent<Image>().raycastTarget = false;
            var rt = (RectTransform)rule.transform;
            rt.anchorMin = new Vector2(0f, fromTop ? 1f : 0f);
            rt.anchorMax = new Vector2(1f, fromTop ? 1f : 0f);
            rt.pivot = new Vector2(0.5f, fromTop ? 1f : 0f);
            rt.offsetMin = new Vector2(34f, fromTop ? -offset - 2f : offset);
            rt.offsetMax = new Vector2(-34f, fromTop ? -offset : offset + 2f);
        }

        /// <summary>
        /// Full-width clickable bar, 46 px tall, that returns its label so callers can rewrite the
        /// text.
        /// </summary>
        private TMP_Text ButtonRow(Transform parent, string text, Color color, UnityEngine.Events.UnityAction onClick)
        {
            // Bar is a LayoutElement child of the column, fixed 46px tall, with a dark
            // outlined field so each one reads "this is a button" at a glance.
            GameObject bar = new GameObject("Button_" + text,
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            bar.transform.SetParent(parent, false);
            bar.GetComponent<LayoutElement>().preferredHeight = 46f;
            var img = bar.GetComponent<Image>();
            img.color = TrackBg;
            AddOutline(bar, Border);
            bar.GetComponent<Button>().onClick.AddListener(onClick);

            var lbl = Label(bar.transform, text, 16f, color, true);
            lbl.alignment = TextAlignmentOptions.Center;
            lbl.characterSpacing = 2f;
            if (UiKit.Button(bar.GetComponent<Button>()) && color == Parchment)
                lbl.color = UiKit.Green;   // default-colored value row; accent colors keep theirs
            return lbl;
        }

        /// <summary>
        /// Labels are not raycast targets, so clicks reach the button underneath. With stretch the
        /// label fills its parent and centres; otherwise the caller positions it.
        /// </summary>
        private static TMP_Text Label(Transform parent, string text, float size, Color color, bool stretch)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var lbl = go.GetComponent<TextMeshProUGUI>();
            lbl.text = text;
            lbl.fontSize = size;
            lbl.color = color;
            lbl.raycastTarget = false;
            if (stretch)
            {
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                lbl.alignment = TextAlignmentOptions.Center;
            }
            return lbl;
        }

        private static void AddOutline(GameObject go, Color color)
        {
            var ol = go.AddComponent<Outline>();
            ol.effectColor = color;
            // Offset one pixel right and one down.
            ol.effectDistance = new Vector2(1f, -1f);
        }

        private static Color Hex(string hex)
        {
            // An unparseable string yields white instead of throwing.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
        }
    }
}
