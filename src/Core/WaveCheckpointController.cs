using System.Collections;
using IxriVia.UI.Localization;
using TDTK;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxriVia.Core
{
    /// <summary>
    /// Soft-fail respawn system. When the base (TDTK life count) reaches 0,
    /// this reloads the gameplay scene and resumes after the most recent
    /// boss-wave clear (waves 10/20/.../180), so the player replays at
    /// most the waves since that boss checkpoint.
    ///
    /// "Restart from Checkpoint" uses the same reload path.
    /// Manual use: drop this on the bootstrap/GameManager GameObject in
    /// GameScene.
    /// </summary>
    public class WaveCheckpointController : MonoBehaviour
    {
        [Tooltip("Seconds (realtime) between the base falling and the respawn reload.")]
        [SerializeField] float respawnDelay = 2.5f;

        [Tooltip("Seconds (realtime) the defeat banner stays visible before the black cover fades in.")]
        [SerializeField] float coverAfter = 1.3f;
        [Tooltip("Seconds (realtime) the cover stays up after the reload so towers, map stage and scenery settle behind it.")]
        [SerializeField] float coverHoldAfterLoad = 1.5f;
        [SerializeField] float coverFade = 0.45f;

        bool respawning = false;

        CanvasGroup cover;
        TMP_Text coverTitle;
        TMP_Text coverWave;
        Coroutine coverRoutine;

        /// <summary>
        /// True from the moment the base falls (or a manual restart is
        /// requested) until the next scene has loaded. Wave clears are
        /// ignored while this is set.
        /// </summary>
        public static bool DefeatPending { get; private set; }

        // Static, so it survives OnDisable/OnEnable if the object that
        // holds this script is toggled or the scene reloads. An instance
        // field would be wiped, silently losing a pending resume.
        static int pendingResumeWave = -1;

        /// <summary>
        /// Runs at play start, so values left over from an earlier play session in the editor do
        /// not carry over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            pendingResumeWave = -1;
            DefeatPending = false;
        }

        void OnEnable()
        {
            TDTK.TDTK.onGameOverE += OnGameOver;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Also retried in Start. waveHooked prevents double subscription.
            TryHookWaveController();
        }

        void OnDisable()
        {
            TDTK.TDTK.onGameOverE -= OnGameOver;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (waveHooked && WaveController.Instance != null)
                WaveController.Instance.OnWaveCompleted -= OnWaveCompleted;
            waveHooked = false;
        }

        void Start() { TryHookWaveController(); }

        // WaveController can appear after OnEnable, so retry in Start.
        void TryHookWaveController()
        {
            if (waveHooked || WaveController.Instance == null) return;
            WaveController.Instance.OnWaveCompleted += OnWaveCompleted;
            waveHooked = true;
        }

        bool waveHooked = false;

        void OnWaveCompleted(int wave)
        {
            if (WaveController.Instance == null || !WaveController.Instance.IsBossWave(wave)) return;
            // Wave 180 is the last checkpoint; boss waves beyond it do
            // not move the checkpoint.
            if (wave > EndOfContentController.LastContentWave) return;
            SaveData data = GameSession.Instance?.Current;
            // Also ignores repeating the same boss wave. The checkpoint is written to disk at once
            // so a quit keeps it.
            if (data == null || wave <= data.checkpointWave) return;  // never move back
            data.checkpointWave = wave;
            GameSession.Instance.SaveToDisk();
            Debug.Log($"[Checkpoint] Boss down — checkpoint set at wave {wave}.");
        }

        void OnGameOver(bool playerWon)
        {
            if (playerWon) return;  // LevelComplete already handled the win
            // Further game-over events during the delay are dropped so only one reload is
            // scheduled.
            if (respawning) return; // a respawn is already in flight
            respawning = true;
            DefeatPending = true;

            // Endless: a failed endless run resumes at the last completed
            // wave, capped at 180. Non-endless play drops back to the
            // checkpoint.
            int resume;
            // Example: lastWaveCompleted 195 resumes at 180. A missing save resumes at 180.
            if (EndlessSurvivalController.NotifyDefeat())
                resume = Mathf.Min(GameSession.Instance?.Current?.lastWaveCompleted ?? EndOfContentController.LastContentWave, EndOfContentController.LastContentWave);
            else
                resume = ClampProgressToCheckpoint();
            pendingResumeWave = resume;
            Debug.Log($"[Checkpoint] Base overrun. Respawning at wave {resume + 1} in {respawnDelay}s.");
            StartCoroutine(RespawnAfterDelay());
        }

        static int ClampProgressToCheckpoint()
        {
            SaveData data = GameSession.Instance?.Current;
            if (data == null) return 0;
            int checkpoint = Mathf.Min(data.checkpointWave, EndOfContentController.LastContentWave);
            if (data.lastWaveCompleted > checkpoint)
            {
                data.lastWaveCompleted = checkpoint;
                GameSession.Instance.SaveToDisk();
            }
            return checkpoint;
        }

        /// <summary>
        /// Drop back to the checkpoint and reload the gameplay scene,
        /// showing the black cover immediately.
        /// </summary>
        public static void RestartFromCheckpoint()
        {
            // Flushed before progress is clamped and saved below.
            EndlessSurvivalController.FlushRunBeforeReload();
            pendingResumeWave = ClampProgressToCheckpoint();
            GameSession.Instance?.SaveToDisk();
            Debug.Log($"[Checkpoint] Manual restart — resuming at wave {pendingResumeWave + 1}.");
            // LoadScene keeps timeScale, so a restart from a paused screen would otherwise load
            // frozen.
            Time.timeScale = 1f;
            DefeatPending = true;
            // Static entry point, so an instance is looked up for the cover. Without one, the
            // reload runs uncovered.
            var self = Object.FindAnyObjectByType<WaveCheckpointController>();
            if (self != null) self.ShowCover(pendingResumeWave + 1, instant: true);
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        IEnumerator RespawnAfterDelay()
        {
            // Cover in two beats instead of one jolt: first the defeat
            // banner alone, then a smooth screen-blackening fade while the
            // scene restarts behind it.
            float first = Mathf.Min(coverAfter, respawnDelay);
            yield return new WaitForSecondsRealtime(first);
            ShowCover(pendingResumeWave + 1, instant: false);
            yield return new WaitForSecondsRealtime(Mathf.Max(respawnDelay - first, coverFade + 0.1f));
            respawning = false; // new scene instance is about to run Awake/OnEnable
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Cleared on every scene load, including ones that are not a resume.
            DefeatPending = false;
            // Any other entry into gameplay (Continue, the dev jump) resumes at the save's progress.
            if (pendingResumeWave < 0 && GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay)
                pendingResumeWave = GameSession.Instance.Current?.lastWaveCompleted ?? -1;
            if (pendingResumeWave < 0)
            {
                HideCover(instant: true); // normal entry
                return;
            }
            int lastCompleted = pendingResumeWave;
            // Consumed here so any later load is treated as a normal entry.
            pendingResumeWave = -1;

            // A stale restart must not resume into a different screen:
            // skip when the scene that actually loaded is not live gameplay.
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay)
            {
                respawning = false;
                HideCover(instant: true);
                return;
            }

            // Both run on this instance after the load. ApplyResume waits a frame itself.
            StartCoroutine(ApplyResume(lastCompleted));
            StartCoroutine(LiftCoverWhenSettled());
        }

        // Keep the black up for a couple of frames plus the hold time so
        // the post-load work finishes behind the cover, then fade.
        IEnumerator LiftCoverWhenSettled()
        {
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(coverHoldAfterLoad);
            HideCover(instant: false);
        }

        // ---- Screen cover -------------------------------------------------

        void ShowCover(int wave, bool instant)
        {
            if (cover == null) BuildCover();
            coverTitle.text = LocalizationTable.Get("checkpoint.returning");
            // A resume from 0 completed waves still shows wave 1.
            coverWave.text = LocalizationTable.Format("checkpoint.wave", Mathf.Max(1, wave));
            cover.gameObject.SetActive(true);
            // The cover swallows input from the moment it is shown, even at alpha 0.
            cover.blocksRaycasts = true;
            // A running fade would fight the new target, so it is stopped first.
            if (coverRoutine != null) StopCoroutine(coverRoutine);
            if (instant) { cover.alpha = 1f; coverRoutine = null; }
            else coverRoutine = StartCoroutine(FadeCover(1f));
        }

        void HideCover(bool instant)
        {
            // Never built or already hidden: nothing to do.
            if (cover == null || !cover.gameObject.activeSelf) return;
            if (coverRoutine != null) StopCoroutine(coverRoutine);
            if (instant)
            {
                cover.alpha = 0f;
                cover.blocksRaycasts = false;
                cover.gameObject.SetActive(false);
                coverRoutine = null;
            }
            else coverRoutine = StartCoroutine(FadeCover(0f));
        }

        IEnumerator FadeCover(float to)
        {
            // Starts from the current alpha, so reversing mid-fade continues smoothly instead of
            // jumping.
            float from = cover.alpha;
            float t = 0f;
            // With coverFade 0 the loop is skipped and the alpha is set directly below, with no
            // divide by zero.
            while (t < coverFade)
            {
                t += Time.unscaledDeltaTime;
                cover.alpha = Mathf.Lerp(from, to, t / coverFade);
                yield return null;
            }
            cover.alpha = to;
            // Only a full fade-out releases input and deactivates the cover.
            if (to <= 0f) { cover.blocksRaycasts = false; cover.gameObject.SetActive(false); }
            coverRoutine = null;
        }

        void BuildCover()
        {
            var go = new GameObject("Canvas_CheckpointCover",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);

            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws over overlay canvases with a lower sortingOrder.
            canvas.sortingOrder = 85;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var bg = new GameObject("Cover", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            bg.transform.SetParent(go.transform, false);
            cover = bg.GetComponent<CanvasGroup>();
            var rt = (RectTransform)bg.transform;
            // Stretched to the full screen at any resolution.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = Color.black;

            coverTitle = CoverLabel(bg.transform, 54f, new Color(0.784f, 0.525f, 0.165f), 30f);
            coverWave = CoverLabel(bg.transform, 28f, new Color(0.91f, 0.863f, 0.753f), -34f);
            cover.alpha = 0f;
            cover.blocksRaycasts = false;
            // Built hidden. ShowCover activates it.
            bg.SetActive(false);
        }

        static TMP_Text CoverLabel(Transform parent, float size, Color color, float y)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(1500f, 80f);
            rt.anchoredPosition = new Vector2(0f, y);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.fontSize = size;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            label.color = color;
            // Labels take no raycasts. The black image alone blocks input.
            label.raycastTarget = false;
            label.characterSpacing = 4f;
            return label;
        }

        IEnumerator ApplyResume(int lastCompleted)
        {
            // Let the freshly loaded scene settle first.
            yield return null;

            // 0 completed waves means no checkpoint, so the fresh scene runs untouched.
            if (lastCompleted <= 0) yield break; // no checkpoint yet: genuine fresh start

            var sm = Object.FindAnyObjectByType<SpawnManager>();
            if (sm == null)
            {
                Debug.LogWarning("[Checkpoint] No SpawnManager after reload.");
                yield break;
            }

            // The regular wave list is used up at this index. Endless must be engaged before
            // fast-forwarding into it.
            if (lastCompleted >= sm.waveList.Count)
                // Past the end of the regular wave list: switch into endless
                // before fast-forwarding.
                EndlessModeController.EngageEndless(sm, lastCompleted);
            SpawnManager.FastForwardToWave(lastCompleted);
            // After the fast-forward, the controller's counters and Advance gate are reset to
            // match.
            WaveController.Instance?.ResumeAtWave(lastCompleted);

            Debug.Log($"[Checkpoint] Resumed — next wave is {lastCompleted + 1}.");
        }
    }
}
