using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI.Localization;
using TDTK;
using TMPro;

namespace IxriVia.UI
{
    /// <summary>
    /// Auto-advance toggle. After a wave is cleared it can start the next one on a 20 s
    /// countdown. ON/OFF is remembered per save slot (SaveData.autoAdvance), so each
    /// character keeps their own setting.
    ///
    /// Adds its OWN "Auto" button, anchored just below the Next Wave control.
    ///
    /// We do NOT replicate the advance ourselves. We fire TDTK's own path
    /// (UIHUDButton.onAdvanceOverrideE), so the next wave is started exactly the way
    /// the Next Wave button does it.
    ///
    /// Hidden outside gameplay. Only the advance is stopped there.
    /// </summary>
    public class AutoAdvanceController : MonoBehaviour
    {
        /// <summary>
        /// Seconds from a wave clear to the automatic advance. RetryDelay is the shorter re-arm
        /// used when a fired advance produced no new wave.
        /// </summary>
        private const float Delay = 20f;
        private const float RetryDelay = 5f;
        private const float VerifyWindow = 3f;

        private static readonly Color OffColor = new Color(0.16f, 0.14f, 0.11f, 0.95f);
        private static readonly Color OnColor  = new Color(0.24f, 0.2f, 0.12f, 0.95f);
        private static readonly Color Amber    = new Color(0.91f, 0.757f, 0.353f, 1f);
        private static readonly Color Muted    = new Color(0.72f, 0.68f, 0.6f, 1f);

        private GameObject buttonGo;
        private TMP_Text label;
        private Image slab;
        // Starts set, so a controller that comes up in gameplay (a continued save) arms on its
        // first frame as it does on coming back into gameplay.
        private bool wasBlocked = true;
        // The WaveController on this object.
        private WaveController wave;
        private float scanTimer;

        // When set, another surface provides the button and ours stays hidden.
        public static bool ExternalUi;

        private void Start()
        {
            wave = GetComponent<WaveController>();
            if (wave != null)
            {
                wave.OnWaveCompleted += OnWaveCompleted;
                wave.OnWaveStarted   += OnWaveStarted;
            }

            SceneManager.sceneLoaded += OnSceneLoaded;

            // Also follows the game straight after load, which does not always start
            // clean.
            if (GameSession.Instance != null)
                GameSession.Instance.OnSaveLoaded += OnSaveLoaded;
        }

        private void OnSaveLoaded(SaveData data)
        {
            // The hub can hold this object across a load and fire sceneLoaded before the
            // new save's autoAdvance is applied, which left the countdown running. Cancel
            // anything inherited when the save arrives.
            countdown = -1f;
            verifyTimer = -1f;
        }

        private void OnDestroy()
        {
            if (wave != null)
            {
                wave.OnWaveCompleted -= OnWaveCompleted;
                wave.OnWaveStarted   -= OnWaveStarted;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (GameSession.Instance != null)
                GameSession.Instance.OnSaveLoaded -= OnSaveLoaded;
        }

        /// <summary>
        /// Reads the current save. It is false when there is no session or no loaded save, and a
        /// write with no save is dropped.
        /// </summary>
        private static bool Enabled
        {
            // One API, used by this script, the settings row and the HUD tooltip.
            get => GameSession.Instance?.Current?.autoAdvance ?? false;
            set { var d = GameSession.Instance?.Current; if (d != null) d.autoAdvance = value; }
        }
        public static bool AutoEnabled { get => Enabled; set => SetEnabled(value); }

        /// Called by the settings toggle. Everything that switches it goes through here.
        /// Nothing writes the store directly.
        public static void SetEnabled(bool on)
        {
            Enabled = on;
            // The stored flag is updated even with no live instance. The countdown state exists
            // only on the instance.
            if (instance == null) return;
            if (!on)
            {
                // Turning off cancels both stages: the pending countdown and the post-advance
                // check.
                instance.countdown = -1f;
                instance.verifyTimer = -1f;
            }
            else if (instance.wave != null && instance.wave.CurrentWave > 0 && instance.countdown < 0f
                     && !(EndOfContentController.Instance != null && EndOfContentController.Instance.IsAtEndOfContent))
            {
                // Nothing has happened yet, but a run is in progress. Note that we
                // check CurrentWave and not HasEnded. HasEnded is static and persists
                // across scene loads, so it is true on a save where no game has run and
                // this used to skip, leaving the button inert until the next
                // OnWaveCompleted.
                instance.countdown = Delay;
            }
            instance.RefreshLabel();
        }

        private static AutoAdvanceController instance;
        /// <summary>
        /// The last object to run Awake becomes the static instance used by SetEnabled and
        /// CountdownSeconds.
        /// </summary>
        private void Awake() { instance = this; }

        /// <summary>
        /// -1 when idle or when no instance exists.
        /// </summary>
        public static float CountdownSeconds => instance != null ? instance.countdown : -1f;

        /// <summary>
        /// The two stages of one cycle. The countdown runs to zero and fires the advance, then
        /// verifyTimer waits for a wave start. A negative value marks a stage as idle, and at most
        /// one stage is running at a time.
        /// </summary>
        private float countdown = -1f;
        private float verifyTimer = -1f;

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            buttonGo = null; // a new scene has a new HUD; build our button for it

            // If we were in the middle of advancing when the scene reloaded, the
            // verifyTimer was on the old instance. Leaving it set would block every
            // future Try Again advance for ~3 s. Reset the advance lifecycle on any load.
            verifyTimer = -1f;

            // A running countdown restarts from the full Delay in the new scene. An idle one stays
            // idle.
            if (countdown > 0f) countdown = Delay;
        }

        private void OnWaveCompleted(int w)
        {
            // IDLE -> RUNNING. Starts the countdown only, and only while the toggle is on.
            if (Enabled) countdown = Delay;
        }

        private void OnWaveStarted(int w)
        {
            // A wave started (ours or the player's). Stop, and let the next clear re-arm it.
            countdown = -1f;
            verifyTimer = -1f;
        }


        private void Update()
        {
            // Outside gameplay both timers are frozen, not cancelled. wasBlocked makes the first
            // gameplay frame re-check arming.
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay)
            {
                wasBlocked = true;
                if (buttonGo != null) buttonGo.SetActive(false);
                return;
            }
            // External UI mode: hide our own button.
            if (ExternalUi)
            {
                if (buttonGo != null && buttonGo.activeSelf) buttonGo.SetActive(false);
            }
            else
            {
                // This uses unscaled time so the HUD lookup keeps polling while timeScale is 0. It
                // retries every 0.5 s instead of scanning every frame.
                scanTimer -= Time.unscaledDeltaTime;
                if (buttonGo == null && scanTimer <= 0f)
                {
                    scanTimer = 0.5f;
                    TryBuild();
                }
                if (buttonGo != null && !buttonGo.activeSelf)
                    buttonGo.SetActive(true);
            }

            // When we're on the last wave of real content there's nothing more to
            // advance TO, so kill the countdown. See EndOfContentController.
            if (EndOfContentController.Instance != null
                && EndOfContentController.Instance.IsAtEndOfContent)
            {
                countdown = -1f;
                verifyTimer = -1f;
                RefreshLabel();
                return;
            }

            // Coming back into gameplay: re-arm the countdown if it is on and nothing
            // is pending.
            if (wasBlocked)
            {
                wasBlocked = false;
                // Re-arms only when neither stage is pending and the wave controller reports it
                // can advance.
                if (Enabled && countdown <= 0f && verifyTimer <= 0f
                    && wave != null && wave.CanAdvance)
                    countdown = Delay;
            }

            // Story boss gate: no auto-advance either. The player must tap a boss to
            // head in.
            bool gated = StoryUnlockController.Instance != null && StoryUnlockController.Instance.IsGated;

            // If auto-next is off, the countdown must not run at all.
            if (countdown > 0f && !Enabled)
            {
                countdown = -1f;
                verifyTimer = -1f;
            }

            if (countdown > 0f)
            {
                // While gated or unable to advance, the countdown holds its value and later
                // resumes from there. It uses scaled time, so at timeScale 2 the 20 s run out in
                // 10 real seconds.
                if (!gated && (wave == null || wave.CanAdvance))
                {
                    countdown -= Time.deltaTime;
                    if (countdown <= 0f)
                    {
                        countdown = -1f;
                        verifyTimer = VerifyWindow;  // if no new wave starts within 3 s, retry
                        // With no subscriber this does nothing. The verify stage then re-arms
                        // after 3 s plus RetryDelay, so a new attempt comes every 8 s while
                        // CanAdvance stays true.
                        UIHUDButton.onAdvanceOverrideE?.Invoke();
                    }
                }
                // else: paused waiting for the gate or the queue. CanAdvance is the real
                // condition.
            }
            else if (verifyTimer > 0f)
            {
                verifyTimer -= Time.deltaTime;
                if (verifyTimer <= 0f)
                {
                    verifyTimer = -1f;
                    // If a wave started, OnWaveStarted has already cleared verifyTimer, so
                    // reaching zero here means the advance did not take.
                    if (Enabled && wave != null && wave.CanAdvance)
                        countdown = RetryDelay; // still no new wave: retry
                }
            }

            RefreshLabel();
        }

        private void TryBuild()
        {
            var hud = FindAnyObjectByType<UIHUDButton>();
            // Returns with buttonGo still null, so Update tries again on the next 0.5 s poll.
            if (hud == null || hud.buttonSpawn == null || hud.buttonSpawn.rootObj == null) return;
            Transform parent = hud.buttonSpawn.rootObj.transform;

            // Our own button, parented on the stock Next Wave control and stretched to
            // its width.
            buttonGo = new GameObject("LTS_AutoAdvance", typeof(RectTransform), typeof(Image), typeof(Button));
            buttonGo.transform.SetParent(parent, false);
            var rt = (RectTransform)buttonGo.transform;
            // Anchored BELOW the bottom edge of the Next Wave button with a 4px gap.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, 0f);
            rt.offsetMax = new Vector2(0f, 0f);
            // Set after the offsets. The horizontal anchors stretch, so x 0 means exactly the
            // parent's width. The vertical anchors coincide, so y 26 is the absolute height.
            rt.sizeDelta = new Vector2(0f, 26f);
            // pivot (0.5,1) -> -4px down.
            rt.anchoredPosition = new Vector2(0f, -4f);
            slab = buttonGo.GetComponent<Image>();
            slab.color = OffColor;

            // A soft shadow so it reads against the strip.
            var sh = buttonGo.AddComponent<Outline>();
            sh.effectColor = new Color(0, 0, 0, 0.6f);
            sh.effectDistance = new Vector2(1, -1);

            var textGo = new GameObject("Label", typeof(RectTransform));
            textGo.transform.SetParent(buttonGo.transform, false);
            var trt = (RectTransform)textGo.transform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;

            label = textGo.AddComponent<TextMeshProUGUI>();
            label.fontSize = 14f;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;

            // The click goes through SetEnabled, so the countdown is cancelled or armed the same
            // way as from the settings row.
            buttonGo.GetComponent<Button>().onClick.AddListener(() => SetEnabled(!Enabled));
            RefreshLabel();
        }

        private void RefreshLabel()
        {
            // Update calls this every frame, including before the button is built.
            if (label == null) return;
            bool on = Enabled;
            if (slab != null) slab.color = on ? OnColor : OffColor;
            label.color = on ? Amber : Muted;
            // When a countdown is running, show the seconds so the player can read the
            // lead time.
            string state = on
                ? (countdown > 0 ? Mathf.CeilToInt(countdown) + "s" : LocalizationTable.Get("settings.on"))
                : LocalizationTable.Get("settings.off");
            label.text = LocalizationTable.Get("hud.auto") + ": " + state;
        }
    }
}
