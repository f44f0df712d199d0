using IxriVia.Core;
using IxriVia.UI.Localization;
using System.Collections;
using System.Text;
using TDTK;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Code-generated announcement widget (no authored prefab required).
    /// Drops a panel in the centre of the screen showing a short message
    /// like "WAVE 5 START" / "WAVE 5 COMPLETE" / "BOSS DEFEATED" / "DEFEAT",
    /// optionally with the wave number boxed and a damage summary line.
    ///
    /// Hooking is purely additive — we subscribe to TDTK's
    /// <c>onGameOverE</c> and (when present) our <c>WaveController</c>
    /// lifecycle events. If those singletons aren't in the scene the
    /// banner just sits idle, no errors. Other code can call
    /// <c>Show(text, color, boxText, subText)</c> directly instead.
    ///
    /// Fades in over <c>fadeSeconds</c>, holds <c>holdSeconds</c> (longer
    /// when the damage line is shown), fades out over <c>fadeSeconds</c>.
    /// </summary>
    public class WaveBanner : MonoBehaviour
    {
        /// <summary>
        /// Parsed once per type. A hex string that fails to parse turns into white (see Hex), not
        /// an exception.
        /// </summary>
        private static readonly Color Amber = Hex("#C8862A");
        private static readonly Color Parchment = Hex("#E8DCC0");
        private static readonly Color DangerRed = Hex("#D9694F");
        private static readonly Color PanelBg = Hex("#15120E");

        [Tooltip("Seconds the banner stays fully visible (excluding fades).")]
        [SerializeField] private float holdSeconds = 1.6f;
        [SerializeField] private float fadeSeconds = 0.35f;

        private CanvasGroup group;
        private TMP_Text label;       // the big status line
        private TMP_Text boxLabel;    // the number boxed at top-centre
        private TMP_Text subLabel;    // second line — who dealt the damage
        private GameObject subRoot;
        /// <summary>
        /// -1 means no wave has been cleared yet. OnWaveSummary only patches the sub line when its
        /// wave matches this value.
        /// </summary>
        private int subWave = -1;
        private GameObject boxRoot;
        private Image strip;          // bottom accent line (emblem-less layout)
        private Coroutine running;
        private bool waveHooked;

        // ─── Lifecycle ───
        private void Awake()
        {
            BuildUI();
        }

        private void OnEnable()
        {
            TDTK.TDTK.onGameOverE += OnGameOver;
            // WaveController may not exist yet when OnEnable runs, so Start tries again. The
            // waveHooked flag stops the second attempt from subscribing twice.
            TryHookWaveController();
        }

        private void Start()
        {
            TryHookWaveController();
        }

        private void OnDisable()
        {
            TDTK.TDTK.onGameOverE -= OnGameOver;
            // The unhooks run only if TryHookWaveController succeeded. Clearing waveHooked lets a
            // later re-enable subscribe afresh.
            if (waveHooked && WaveController.Instance != null)
            {
                WaveController.Instance.OnWaveStarted -= OnWaveStarted;
                WaveController.Instance.OnWaveCompleted -= OnWaveCompleted;
            }
            if (waveHooked && EndOfContentController.Instance != null)
            {
                EndOfContentController.Instance.OnEnteredEndOfContent -= OnEnteredEndless;
            }
            if (waveHooked && WaveDamageTracker.Instance != null)
            {
                WaveDamageTracker.Instance.OnWaveSummary -= OnWaveSummary;
            }
            waveHooked = false;
        }

        private void TryHookWaveController()
        {
            // The damage tracker and endless controller are subscribed only if they exist during
            // this same pass.
            if (waveHooked || WaveController.Instance == null) return;
            WaveController.Instance.OnWaveStarted += OnWaveStarted;
            WaveController.Instance.OnWaveCompleted += OnWaveCompleted;
            if (WaveDamageTracker.Instance != null)
                WaveDamageTracker.Instance.OnWaveSummary += OnWaveSummary;
            if (EndOfContentController.Instance != null)
            {
                EndOfContentController.Instance.OnEnteredEndOfContent += OnEnteredEndless;
            }
            waveHooked = true;
        }

        private void OnEnteredEndless()
        {
            // Outside gameplay mode the event is ignored. With no GameSession at all, the banner
            // still shows.
            if (GameSession.Instance != null && GameSession.Instance.Mode != AppMode.Gameplay) return;
            Show(LocalizationTable.Get("banner.endless"), Amber, "∞");
        }

        private void OnWaveStarted(int wave)
        {
            if (GameSession.Instance != null && GameSession.Instance.Mode != AppMode.Gameplay) return;
            // Boss wave: red "BOSS INCOMING" line above the wave number.
            // Regular wave: "WAVE START" line above the number.
            // The matching end-of-wave line is shown in OnWaveCompleted.
            if (WaveController.Instance != null && WaveController.Instance.IsBossWave(wave))
            {
                Show(LocalizationTable.Get("banner.boss_incoming"), DangerRed, wave.ToString());
            }
            else
            {
                Show(LocalizationTable.Get("banner.wave_start"), Parchment, wave.ToString());
            }
        }

        private void OnWaveCompleted(int wave)
        {
            if (GameSession.Instance != null && GameSession.Instance.Mode != AppMode.Gameplay) return;
            // Recorded before Show, so a damage summary that arrives later can find and update
            // this banner.
            subWave = wave;
            string sub = TopDamageLine(wave);
            if (WaveController.Instance != null && WaveController.Instance.IsBossWave(wave))
            {
                Show(LocalizationTable.Get("banner.boss_defeated"), Amber, wave.ToString(), sub);
            }
            else
            {
                Show(LocalizationTable.Get("banner.wave_complete"), Parchment, wave.ToString(), sub);
            }
        }

        private void OnWaveSummary(int wave)
        {
            // The cleared-line may show before the damage breakdown is ready —
            // update it in place once the summary arrives.
            if (wave != subWave || subLabel == null || running == null) return;
            string sub = TopDamageLine(wave);
            subLabel.text = sub;
            if (subRoot != null) subRoot.SetActive(!string.IsNullOrEmpty(sub));
        }

        // Up to three top contributors, e.g. "NAME 58%  ·  NAME 27%".
        private static string TopDamageLine(int wave)
        {
            WaveDamageTracker t = WaveDamageTracker.Instance;
            // Tracker data from a different wave is never shown. An empty share list or a zero
            // total yields an empty line, which hides the sub row.
            if (t == null || t.LastWave != wave || t.LastWaveShares.Count == 0
                || t.LastWaveTotal <= 0f) return "";
            var sb = new StringBuilder();
            int entries = 0;
            foreach (WaveDamageTracker.Share s in t.LastWaveShares)
            {
                // Stop at negligible shares; the pooled "other" bucket is not listed.
                if (s.fraction < 0.005f) break;
                // At most three names are listed. The skipped "other" bucket does not count toward
                // the three.
                if (entries == 3) break;
                if (s.id == "other") continue;
                if (entries > 0) sb.Append("  ·  ");
                // The "MC" id is replaced by the current display name. Every other id is printed
                // as it stands.
                string name = s.id == "MC" ? Bridge.McNameBridge.CurrentName : s.id;
                // A fraction of 0.583 prints as "58%".
                sb.Append(name).Append(' ').Append(Mathf.RoundToInt(s.fraction * 100f)).Append('%');
                entries++;
            }
            // If nothing qualified, the result is empty rather than a template with a blank
            // argument.
            return entries > 0 ? LocalizationTable.Format("banner.top_damage", sb.ToString()) : "";
        }

        private void OnGameOver(bool playerWon)
        {
            // Wins are announced by OnWaveCompleted, so only a loss gets its own banner here.
            if (playerWon) return; // OnWaveCompleted handles boss + normal wins
            Show(LocalizationTable.Get("banner.defeat"), DangerRed);
        }

        /// <summary>Manual show — caller provides text + color, and optionally a
        /// boxed wave number at the top. Resets the fade timer. Use anywhere
        /// outside the WaveController lifecycle hooks.</summary>
        public void Show(string text, Color color, string boxText = null, string subText = null)
        {
            // label stays null when the prefab has no Content/Label_LevelUp. Show is then a no-op.
            if (label == null) return;
            label.text = text;
            label.color = color;
            if (subLabel != null)
            {
                bool has = !string.IsNullOrEmpty(subText);
                subLabel.text = has ? subText : "";
                if (subRoot != null) subRoot.SetActive(has);
            }
            if (strip != null)
                strip.color = new Color(color.r, color.g, color.b, 0.9f);
            if (boxLabel != null)
            {
                bool hasBox = !string.IsNullOrEmpty(boxText);
                if (boxRoot != null) boxRoot.SetActive(hasBox);
                // When the box is hidden, its old text is left in place untouched.
                if (hasBox) boxLabel.text = boxText;
            }
            // A new Show cancels the running animation. Since Animate starts at t = 0, the alpha
            // snaps back to 0 and fades in again.
            if (running != null) StopCoroutine(running);
            running = StartCoroutine(Animate());
        }

        private IEnumerator Animate()
        {
            group.gameObject.SetActive(true);
            // Fade in
            float t = 0f;
            // With fadeSeconds at 0 or below, the loop is skipped and alpha jumps straight to 1,
            // so there is no division by zero.
            while (t < fadeSeconds)
            {
                // With fadeSeconds = 0.35, after 0.175 s the alpha is 0.5.
                group.alpha = t / fadeSeconds;
                yield return null;
                // Unscaled time keeps the banner animating while the game is paused or timeScale
                // is 0.
                t += Time.unscaledDeltaTime;
            }
            group.alpha = 1f;

            // The hold is 1.6 s, or 2.8 s when the damage line is visible. Visibility is checked
            // once, as the hold begins.
            yield return new WaitForSecondsRealtime(holdSeconds
                + (subRoot != null && subRoot.activeSelf ? 1.2f : 0f));

            // Fade out
            t = 0f;
            while (t < fadeSeconds)
            {
                group.alpha = 1f - (t / fadeSeconds);
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            group.alpha = 0f;
            group.gameObject.SetActive(false);
            // Marks the banner idle. OnWaveSummary relies on this to ignore summaries that arrive
            // too late.
            running = null;
        }

        // ─── UI build ───
        private void BuildUI()
        {
            // Width is generous so longer wave numbers still fit without wrapping.
            var canvasGo = new GameObject("Canvas_WaveBanner",
                typeof(Canvas), typeof(CanvasScaler));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases that use a lower sorting order.
            canvas.sortingOrder = 65;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally when scaling from 1920x1080.
            scaler.matchWidthOrHeight = 0.5f;

            var bannerGo = new GameObject("Banner",
                typeof(RectTransform), typeof(CanvasGroup));
            bannerGo.transform.SetParent(canvasGo.transform, false);
            group = bannerGo.GetComponent<CanvasGroup>();
            // The banner must never swallow clicks or taps meant for the game underneath.
            group.blocksRaycasts = false;
            group.interactable = false;
            var brt = (RectTransform)bannerGo.transform;
            // Centre of screen.
            brt.anchorMin = new Vector2(0.5f, 0.5f);
            brt.anchorMax = new Vector2(0.5f, 0.5f);
            brt.pivot = new Vector2(0.5f, 0.5f);
            brt.anchoredPosition = Vector2.zero;
            brt.sizeDelta = new Vector2(660f, 160f);

            // Prefer the banner prefab when it's available. Reparent it
            // under our Banner RectTransform (so the CanvasGroup fade still
            // applies) and scale it to fit.
            GameObject bannerPrefab = Resources.Load<GameObject>("UI/HUD_WaveBanner");
            if (bannerPrefab != null)
            {
                // Parented under Banner so the CanvasGroup fade also drives the prefab.
                GameObject banner = Object.Instantiate(bannerPrefab, bannerGo.transform);
                banner.name = "ApocalypseBanner";
                var bannerRt = (RectTransform)banner.transform;
                // Anchor center-middle.
                bannerRt.anchorMin = bannerRt.anchorMax = new Vector2(0.5f, 0.5f);
                bannerRt.anchoredPosition = Vector2.zero;
                bannerRt.localScale = Vector3.one * 0.72f;
                // These paths must match the prefab hierarchy. A missing child leaves the field
                // null rather than throwing.
                label = banner.transform.Find("Content/Label_LevelUp")?.GetComponent<TMP_Text>();
                Transform box = banner.transform.Find("LevelBox");
                boxRoot = box != null ? box.gameObject : null;
                boxLabel = box != null
                    ? box.Find("Label_PlayerLevel")?.GetComponent<TMP_Text>()
                    : null;
                // Dark bold numeral so the wave number reads at a glance.
                if (boxLabel != null)
                {
                    boxLabel.color = new Color(0.16f, 0.13f, 0.09f, 1f);
                    boxLabel.fontStyle = FontStyles.Bold;
                    // Max keeps the prefab's own size if it is already larger than 64.
                    boxLabel.fontSize = Mathf.Max(boxLabel.fontSize, 64f);
                }
                // The prefab layout has no accent strip, so Show leaves strip colouring alone.
                strip = null;
            }
            else
            {
                // Fallback — emblem-less code-built banner. Thin rule at the
                // bottom is the accent.
                var panel = bannerGo.AddComponent<Image>();
                panel.color = new Color(PanelBg.r, PanelBg.g, PanelBg.b, 0.88f);
                panel.raycastTarget = false;

                // Accent strip at the bottom.
                var stripGo = new GameObject("Strip",
                    typeof(RectTransform), typeof(Image));
                stripGo.transform.SetParent(bannerGo.transform, false);
                var stripRt = (RectTransform)stripGo.transform;
                stripRt.anchorMin = new Vector2(0f, 0f);
                stripRt.anchorMax = new Vector2(1f, 0f);
                stripRt.pivot = new Vector2(0.5f, 0f);
                stripRt.anchoredPosition = Vector2.zero;
                stripRt.sizeDelta = new Vector2(0f, 3f);
                strip = stripGo.GetComponent<Image>();
                strip.raycastTarget = false;

                // Fallback label.
                var textGo = new GameObject("Label",
                    typeof(RectTransform), typeof(TextMeshProUGUI));
                textGo.transform.SetParent(bannerGo.transform, false);
                var trt = (RectTransform)textGo.transform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.offsetMin = Vector2.zero;
                trt.offsetMax = Vector2.zero;
                label = textGo.GetComponent<TextMeshProUGUI>();
                label.fontSize = 34f;
                label.fontStyle = FontStyles.Bold;
                label.alignment = TextAlignmentOptions.Center;
                label.characterSpacing = 4f;
                label.raycastTarget = false;
            }

            // Second line: who dealt the damage, beneath the banner.
            var subGo = new GameObject("SubLine",
                typeof(RectTransform), typeof(Image));
            subGo.transform.SetParent(bannerGo.transform, false);
            var srt = (RectTransform)subGo.transform;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 0f);
            srt.pivot = new Vector2(0.5f, 1f);
            // With a bottom-centre anchor and top pivot, this places the sub row 6 units below the
            // banner's bottom edge.
            srt.anchoredPosition = new Vector2(0f, -6f);
            srt.sizeDelta = new Vector2(660f, 38f);
            var subBg = subGo.GetComponent<Image>();
            subBg.color = new Color(PanelBg.r, PanelBg.g, PanelBg.b, 0.78f);
            subBg.raycastTarget = false;
            var subTextGo = new GameObject("Label",
                typeof(RectTransform), typeof(TextMeshProUGUI));
            subTextGo.transform.SetParent(subGo.transform, false);
            var strt = (RectTransform)subTextGo.transform;
            strt.anchorMin = Vector2.zero;
            strt.anchorMax = Vector2.one;
            strt.offsetMin = new Vector2(10f, 0f);
            strt.offsetMax = new Vector2(-10f, 0f);
            subLabel = subTextGo.GetComponent<TextMeshProUGUI>();
            subLabel.fontSize = 22f;
            subLabel.color = Parchment;
            subLabel.alignment = TextAlignmentOptions.Center;
            subLabel.characterSpacing = 1.5f;
            subLabel.enableWordWrapping = false;
            // Without wrapping, a long damage line is cut off with an ellipsis instead of growing
            // the 38-unit row.
            subLabel.overflowMode = TextOverflowModes.Ellipsis;
            subLabel.raycastTarget = false;
            // Reuses the main label's font so both lines match. In the fallback layout this is
            // TMP's default.
            if (label != null) subLabel.font = label.font;
            subRoot = subGo;
            // Hidden until a Show call passes non-empty sub text.
            subGo.SetActive(false);

            group.alpha = 0f;
            // The whole banner starts hidden and transparent. Animate re-activates it.
            bannerGo.SetActive(false);
        }

        private static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }
    }
}
