/*
 * Builds a story replay overlay in code and lists the story scenes from StoryUnlockController,
 * sorted by wave. Each scene is marked seen or locked from the current save data, and seen scenes
 * can be replayed through the Naninovel script player. Update runs a throttled scan that clones
 * the HUD gallery button into a button that calls Open. Open pauses time when the panel is opened
 * from Gameplay. A Replay click closes the panel, switches GameSession to VN mode, hooks the
 * player's stop event and loads the script. The stop handler, or a load failure, returns to the
 * saved mode and reopens the panel.
 */
using System.Collections.Generic;
using IxriVia.Core;
using IxriVia.UI.Localization;
using Naninovel;
using Naninovel.Commands;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Story archive: a panel listing every replayable story scene, sorted by
    /// wave, with a watched/unwatched marker pulled from the save data. The HUD
    /// canvas's "ButtonGallery" is found by name on a periodic scan (the host
    /// canvas appears late) and cloned once as the Story button. The panel
    /// canvas itself is built in code.
    /// </summary>
    public class StoryReplayController : MonoBehaviour
    {
        /// <summary>
        /// Parsed once when the class is first used. Hex falls back to white for any string that
        /// fails to parse.
        /// </summary>
        static readonly Color PanelBg  = Hex("#15120E");
        static readonly Color Border   = Hex("#3A3122");
        static readonly Color Amber    = Hex("#C8862A");
        static readonly Color Parchment = Hex("#E8DCC0");
        static readonly Color Muted    = Hex("#8A8069");
        static readonly Color RowBg    = Hex("#2A241A");

        /// <summary>
        /// The full-screen backdrop. Its active flag is the panel's open state, which IsOpen reads
        /// and Open and Close toggle.
        /// </summary>
        GameObject panelRoot;
        TMP_Text titleLabel;
        // Wave progress text drawn over the bar.
        TMP_Text progressLabel;
        // "<n> seen of <m>".
        TMP_Text seenLabel;
        TMP_Text closeLabel;
        RectTransform progressFillRt;
        Transform rowContainer;
        ScrollRect scroll;
        /// <summary>
        /// True only while this panel is the one that set Time.timeScale to zero. Close uses it to
        /// restore cachedTimeScale only in that case, and never overrides a pause set elsewhere.
        /// </summary>
        bool pausedGame;
        /// <summary>
        /// The mode the player returns to after a replay. Open overwrites it only for Gameplay or
        /// MainMenu, so reopening from VN mode after a replay keeps the value from the first open.
        /// </summary>
        IxriVia.Core.AppMode openedFromMode = IxriVia.Core.AppMode.Gameplay;
        float cachedTimeScale = 1f;

        // Replay flow: open → stop running script + load target script (VN mode,
        // panel hidden) → on script end, restore panel and resume Gameplay mode.
        bool waitingForScriptEnd;
        /// <summary>
        /// The player whose OnStop event is hooked. It is kept so UnsubscribePlayer detaches from
        /// the same instance it attached to.
        /// </summary>
        IScriptPlayer subscribedPlayer;

        GameObject hudButton;
        TMP_Text hudLabelTmp;
        Text hudLabelLegacy;
        /// <summary>
        /// Uses unscaled time, so the scan keeps running while the open panel holds Time.timeScale
        /// at zero.
        /// </summary>
        float nextScan;

        /// <summary>
        /// Set by the most recent Awake. OnDestroy clears it only if it still points at this
        /// component.
        /// </summary>
        public static StoryReplayController Instance { get; private set; }
        public bool IsOpen => panelRoot != null && panelRoot.activeSelf;

        void Awake()
        {
            // Builds the canvas here so that panelRoot, the labels and rowContainer exist before
            // Open, Close or RebuildRows can use them.
            Instance = this;
            BuildUI();
        }

        void OnEnable()
        {
            // The hooks depend on the singletons existing at enable time. If LanguageManager or
            // GameSession has no instance yet, that event is not hooked until the next OnEnable.
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged += OnLanguageChanged;
            // Drop the replay wait if VN mode is abandoned under the panel, and
            // close on any non-VN mode change so the panel never outlives the
            // tab it was opened from.
            SettingsMenuController.BeforeVnAbandonedForMenu += OnVnAbandonedForMenu;
            if (GameSession.Instance != null)
                GameSession.Instance.OnModeChanged += OnModeChanged;
        }

        void OnDisable()
        {
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChanged;
            SettingsMenuController.BeforeVnAbandonedForMenu -= OnVnAbandonedForMenu;
            if (GameSession.Instance != null)
                GameSession.Instance.OnModeChanged -= OnModeChanged;
        }

        /// <summary>
        /// Clears only the replay wait and the stop hook, leaving the panel and the mode unchanged.
        /// A later stop on the player can no longer reopen the panel.
        /// </summary>
        void OnVnAbandonedForMenu()
        {
            waitingForScriptEnd = false;
            UnsubscribePlayer();
        }

        /// <summary>
        /// Closes an open panel on any switch to a mode other than the one it was opened from or
        /// VN. For example, opened from MainMenu, a switch to Gameplay closes it and restores the
        /// time scale through Close.
        /// </summary>
        void OnModeChanged(AppMode prev, AppMode next)
        {
            if (panelRoot != null && panelRoot.activeSelf
                && next != openedFromMode && next != AppMode.VN)
            {
                Close();
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Detaches OnStop so the player cannot call into a destroyed component.
            UnsubscribePlayer();
        }

        void OnLanguageChanged(string code)
        {
            ApplyHudLabel();
        }

        /// <summary>
        /// Writes to both label kinds because the cloned button may carry a TextMeshPro label, a
        /// legacy Text, or neither.
        /// </summary>
        void ApplyHudLabel()
        {
            string t = LocalizationTable.Get("hud.story");
            if (hudLabelTmp != null) hudLabelTmp.text = t;
            if (hudLabelLegacy != null) hudLabelLegacy.text = t;
        }

        void Update()
        {
            // Scans at most once every 2 unscaled seconds. Once the clone exists, scanning stops.
            // If the clone is destroyed, the Unity null check lets the next scan clone it again.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 2f;
            if (hudButton == null) TryCloneHudButton();
        }

        // ========================= HUD clone =========================

        void TryCloneHudButton()
        {
            GameObject galleryBtn = FindGalleryButton();
            if (galleryBtn == null) return;
            // The clone goes under the same parent as the gallery button, directly after it in
            // sibling order.
            hudButton = Instantiate(galleryBtn, galleryBtn.transform.parent);
            hudButton.name = "ButtonStory";
            hudButton.transform.SetSiblingIndex(galleryBtn.transform.GetSiblingIndex() + 1);

            Button btn = hudButton.GetComponent<Button>();
            if (btn != null)
            {
                // Replacing the event drops the gallery listeners that Instantiate copied, so the
                // clone only opens this panel.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(Open);
            }
            // Passing true also finds labels on inactive children.
            hudLabelTmp = hudButton.GetComponentInChildren<TMP_Text>(true);
            hudLabelLegacy = hudButton.GetComponentInChildren<Text>(true);
            ApplyHudLabel();
        }

        static GameObject FindGalleryButton()
        {
            // Walks every Transform that FindObjectsByType returns and takes the first one named
            // ButtonGallery whose parent is UIHUDButtons. With SortMode.None, the pick among
            // several matches follows no defined order.
            foreach (Transform t in FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                if (t.name != "ButtonGallery") continue;
                if (t.parent == null || t.parent.name != "UIHUDButtons") continue;
                return t.gameObject;
            }
            return null;
        }

        // ========================= panel =========================

        public void Open()
        {
            // Without a GameSession, the mode is treated as Gameplay, so time gets paused.
            AppMode mode = GameSession.Instance != null ? GameSession.Instance.Mode : AppMode.Gameplay;
            if (mode == AppMode.Gameplay || mode == AppMode.MainMenu)
                openedFromMode = mode;
            // The pausedGame guard keeps a second Open from caching the zero scale. The positive
            // check does the same when something else has already stopped time.
            if (openedFromMode == AppMode.Gameplay && !pausedGame)
            {
                if (Time.timeScale > 0f) cachedTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                pausedGame = true;
            }
            // Rows are rebuilt on every open, so the seen flags and the localized text follow the
            // current save and language.
            RebuildRows();
            panelRoot.SetActive(true);
            // Scroll back to the top on every open.
            Canvas.ForceUpdateCanvases();
            // Normalized position 1 is the top of a vertical ScrollRect.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        }

        public void Close()
        {
            // Safe to call when already closed. The time scale falls back to 1 if the cached value
            // is not positive.
            if (panelRoot != null) panelRoot.SetActive(false);
            if (pausedGame)
            {
                Time.timeScale = cachedTimeScale > 0f ? cachedTimeScale : 1f;
                pausedGame = false;
            }
        }

        void RebuildRows()
        {
            titleLabel.text = LocalizationTable.Get("story.title");
            closeLabel.text = LocalizationTable.Get("settings.close");

            // Walks indices downward while destroying. Destroy only takes effect at the end of the
            // frame.
            for (int i = rowContainer.childCount - 1; i >= 0; i--)
                Destroy(rowContainer.GetChild(i).gameObject);

            IReadOnlyList<StoryUnlockController.WaveUnlock> unlocks =
                StoryUnlockController.Instance != null ? StoryUnlockController.Instance.ConfiguredUnlocks : null;
            SaveData data = GameSession.Instance?.Current;
            // The deepest wave ever reached.
            int reached = data != null ? Mathf.Max(data.lastWaveCompleted, data.checkpointWave) : 0;

            // maxWave starts at 1, so an empty or missing unlock list still gives a nonzero
            // divisor and a "0 of 1"-style progress label.
            int maxWave = 1;
            int seen = 0;
            int total = 0;

            // A plain list sort rather than LINQ.
            if (unlocks != null)
            {
                // Sorts a copy, so the configured list itself is never reordered.
                var sorted = new List<StoryUnlockController.WaveUnlock>(unlocks);
                sorted.Sort((a, b) => a.wave.CompareTo(b.wave));
                foreach (StoryUnlockController.WaveUnlock u in sorted)
                {
                    // Entries that are null or have no scene id get no row and do not count toward
                    // total.
                    if (u == null || string.IsNullOrEmpty(u.storySceneId)) continue;
                    total++;
                    if (u.wave > maxWave) maxWave = u.wave;

                    // Nothing past wave 181 counts; otherwise a scene is seen once
                    // it is unlocked in the save or its wave has been reached.
                    bool witnessed = u.wave <= 181
                        && ((data != null && data.IsSceneUnlocked(u.storySceneId)) || reached >= u.wave);
                    if (witnessed) seen++;
                    BuildRow(u, witnessed);
                }
            }

            progressLabel.text = LocalizationTable.Format("story.progress",
                Mathf.Min(reached, maxWave), maxWave);
            seenLabel.text = LocalizationTable.Format("story.seen", seen, total);
            // With reached 12 and maxWave 40, frac is 0.3. Clamp01 keeps reached values beyond the
            // latest wave at 1.
            float frac = maxWave > 0 ? Mathf.Clamp01(reached / (float)maxWave) : 0f;
            // The fill's right anchor never drops below 0.001, the same width BuildUI starts with.
            progressFillRt.anchorMax = new Vector2(Mathf.Max(frac, 0.001f), 1f);
        }

        /// <summary>
        /// Builds one row inside rowContainer, laid out horizontally by anchors: wave tag, title,
        /// and a Replay button for seen scenes only.
        /// </summary>
        void BuildRow(StoryUnlockController.WaveUnlock u, bool witnessed)
        {
            GameObject rowGo = new GameObject("Row_" + u.storySceneId,
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            rowGo.transform.SetParent(rowContainer, false);
            var row = rowGo.GetComponent<LayoutElement>();
            // Themed rows are taller to fit the row plate and its inset window.
            row.preferredHeight = UiKit.Available ? 66f : 46f;
            rowGo.GetComponent<Image>().color = RowBg;
            AddOutline(rowGo, Border);
            // Themed row plate with a dark inset window.
            if (UiKit.Apply(rowGo.GetComponent<Image>(), "plate_row_steel"))
                UiKit.AddBodyWindow(rowGo.transform, 6f, 6f, 8f, "dark");

            // The wave tag fills the left 12% of the row. It is highlighted when the scene has
            // been seen and muted otherwise.
            TMP_Text waveLabel = Label(rowGo.transform, "W" + u.wave, 14f,
                witnessed ? (UiKit.Available ? UiKit.Green : Amber) : Muted);
            var waveRt = (RectTransform)waveLabel.transform;
            waveRt.anchorMin = new Vector2(0f, 0f);
            waveRt.anchorMax = new Vector2(0.12f, 1f);
            waveRt.offsetMin = new Vector2(UiKit.Available ? 26f : 14f, 0f);
            waveRt.offsetMax = Vector2.zero;
            waveLabel.alignment = TextAlignmentOptions.MidlineLeft;
            waveLabel.fontStyle = FontStyles.Bold;

            // Locked rows show a generic localized text instead of the scene name.
            string title = witnessed
                ? LocalizationTable.GetStoryName(u.storySceneId, u.displayName)
                : LocalizationTable.Get("story.locked");
            TMP_Text titleLabelTmp = Label(rowGo.transform, title, 15f,
                witnessed ? Parchment : Muted);
            var titleRt = (RectTransform)titleLabelTmp.transform;
            titleRt.anchorMin = new Vector2(0.12f, 0f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.offsetMin = Vector2.zero;
            // The 190-unit right inset leaves room for the Replay button, which spans 150 units
            // plus a 22-unit margin (172 in total).
            titleRt.offsetMax = new Vector2(-190f, 0f);
            titleLabelTmp.alignment = TextAlignmentOptions.MidlineLeft;

            // Only seen scenes get a Replay button, so a locked row has nothing to click.
            if (witnessed)
            {
                GameObject btnGo = new GameObject("Button_Replay",
                    typeof(RectTransform), typeof(Image), typeof(Button));
                btnGo.transform.SetParent(rowGo.transform, false);
                var btnRt = (RectTransform)btnGo.transform;
                btnRt.anchorMin = btnRt.anchorMax = new Vector2(1f, 0.5f);
                btnRt.pivot = new Vector2(1f, 0.5f);
                btnRt.anchoredPosition = new Vector2(-22f, 0f);
                btnRt.sizeDelta = new Vector2(150f, 30f);
                btnGo.GetComponent<Image>().color = PanelBg;
                AddOutline(btnGo, Border);

                TMP_Text btnLabel = Label(btnGo.transform, LocalizationTable.Get("story.replay"), 13f, Amber);
                // When the themed button style applies, the label color and height change to match
                // it.
                if (UiKit.Button(btnGo.GetComponent<Button>(), false))
                {
                    btnLabel.color = UiKit.Green;
                    // The themed button plate is taller.
                    btnRt.sizeDelta = new Vector2(150f, 42f);
                }
                var btnLabelRt = (RectTransform)btnLabel.transform;
                btnLabelRt.anchorMin = Vector2.zero;
                btnLabelRt.anchorMax = Vector2.one;
                btnLabelRt.offsetMin = Vector2.zero;
                btnLabelRt.offsetMax = Vector2.zero;
                btnLabel.alignment = TextAlignmentOptions.Center;

                // A per-row local, so each lambda captures its own scene id.
                string scriptId = u.storySceneId;
                btnGo.GetComponent<Button>().onClick.AddListener(() => OnReplayClicked(scriptId));
            }
        }

        void OnReplayClicked(string scriptId)
        {
            // Ignores clicks while a replay is already pending, and stops if the engine or the
            // script player is not available.
            if (waitingForScriptEnd) return;
            if (!Engine.Initialized)
            {
                Debug.LogWarning("[StoryReplay] Engine not initialized.");
                return;
            }
            var player = Engine.GetService<IScriptPlayer>();
            if (player == null) return;

            // Close runs before the mode switch, so the time scale is restored before the script
            // starts playing.
            Close();
            GameSession.Instance?.SetMode(AppMode.VN);
            var ui = Engine.GetService<IUIManager>();
            if (ui != null)
            {
                var titleUi = ui.GetUI<ITitleUI>();
                // Hides the engine's title UI if one exists, so it does not cover the replayed
                // scene.
                if (titleUi != null) titleUi.Hide();
            }

            // Subscribe BEFORE the load so a fast cutscene can't finish before the
            // handler is wired up.
            waitingForScriptEnd = true;
            subscribedPlayer = player;
            player.OnStop += OnScriptStopped;

            Debug.Log("[StoryReplay] Replaying story scene: " + scriptId);
            // PlayGuarded is async void. It returns at its first await, and its own catch handles
            // load errors.
            PlayGuarded(player, scriptId);
        }

        // The load runs under the engine's loading screen. On failure the panel
        // is restored and the previous mode resumed.
        async void PlayGuarded(IScriptPlayer player, string scriptId)
        {
            try
            {
                // The using block disposes the loading-screen handle once LoadAndPlay finishes or
                // throws.
                using (await LoadingScreen.Show())
                    await player.MainTrack.LoadAndPlay(scriptId);
            }
            catch (System.Exception e)
            {
                // On failure, clears the wait and the hook, returns to the saved mode, and reopens
                // the panel. Open pauses time again if that mode is Gameplay.
                Debug.LogError($"[StoryReplay] Failed to play '{scriptId}': {e.Message}");
                waitingForScriptEnd = false;
                UnsubscribePlayer();
                GameSession.Instance?.SetMode(openedFromMode);
                Open();
            }
        }

        void OnScriptStopped(IScriptTrack track)
        {
            // A stop ends the replay only if a replay is pending, it comes from the main track, no
            // rollback is running, it was not caused by a Stop command, and no choice is pending.
            // Otherwise the hook stays in place for a later stop.
            if (!waitingForScriptEnd) return;
            // Only react to the main track; ignore other tracks.
            if (track != null && subscribedPlayer != null && track != subscribedPlayer.MainTrack) return;
            // A stop during a rollback is not the natural end of the cutscene.
            var state = Engine.GetService<IStateManager>();
            if (state != null && state.RollbackInProgress) return;
            // Ignore stops caused by a played @stop command, and wait while any
            // choice is still pending.
            if (track != null && track.PlayedCommand is Stop) return;
            if (AnyChoicePending()) return;

            waitingForScriptEnd = false;
            UnsubscribePlayer();
            GameSession.Instance?.SetMode(openedFromMode);
            // Open rebuilds the rows, so a scene unlocked by the replayed script shows as seen.
            Open();
        }

        /// <summary>
        /// Returns true as soon as any choice handler actor holds at least one choice. Returns
        /// false when the choice service is missing or no actor holds a choice.
        /// </summary>
        static bool AnyChoicePending()
        {
            var handlerMgr = Engine.GetService<IChoiceHandlerManager>();
            if (handlerMgr == null) return false;
            var actors = new List<IChoiceHandlerActor>();
            handlerMgr.CollectActors(actors);
            // One buffer is cleared and reused for each actor.
            var buf = new List<Choice>();
            foreach (IChoiceHandlerActor actor in actors)
            {
                buf.Clear();
                actor.CollectChoices(buf);
                if (buf.Count > 0) return true;
            }
            return false;
        }

        void UnsubscribePlayer()
        {
            // Safe to call repeatedly. After the first call, subscribedPlayer is null and nothing
            // happens.
            if (subscribedPlayer != null)
            {
                subscribedPlayer.OnStop -= OnScriptStopped;
                subscribedPlayer = null;
            }
        }

        // ========================= UI build (code-built canvas) =========================

        void BuildUI()
        {
            // Hierarchy: Canvas_Story, then PanelRoot (backdrop), then Box. Box holds the title,
            // progress bar, seen label, scroll view and close button, in layout order.
            GameObject canvasGo = new GameObject("Canvas_Story",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 67;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 weighs width and height equally when scaling from the 1920x1080
            // reference.
            scaler.matchWidthOrHeight = 0.5f;

            // Root overlay — the translucent backdrop, tap to close.
            panelRoot = new GameObject("PanelRoot", typeof(RectTransform), typeof(Image));
            panelRoot.transform.SetParent(canvasGo.transform, false);
            var rootRt = (RectTransform)panelRoot.transform;
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;
            panelRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.72f);
            // Clicks that land on the backdrop outside the box call Close. There is no visual
            // transition.
            var rootBtn = panelRoot.AddComponent<Button>();
            rootBtn.transition = Selectable.Transition.None;
            rootBtn.onClick.AddListener(Close);

            GameObject boxGo = new GameObject("Box",
                typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            boxGo.transform.SetParent(panelRoot.transform, false);
            // A button with no action: a click inside the box stops here and never reaches the
            // backdrop's close.
            boxGo.AddComponent<Button>().transition = Selectable.Transition.None;
            var boxRt = (RectTransform)boxGo.transform;
            boxRt.anchorMin = new Vector2(0.5f, 0.5f);
            boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 720 by 860 box in reference units, centered on the screen.
            boxRt.sizeDelta = new Vector2(720f, 860f);
            boxGo.GetComponent<Image>().color = PanelBg;
            AddOutline(boxGo, Border);
            bool themed = UiKit.Available;
            if (themed)
            {
                UiKit.Plate(boxGo.GetComponent<Image>(), "taupe");
                UiKit.AddBodyWindow(boxGo.transform, 66f, 18f, 18f, "dark");
                UiKit.AddHeaderPlate(boxGo.transform, 220f, 46f, 18f, 18f);
                UiKit.AddStripes(boxGo.transform, 26f, 9f);
            }

            var layout = boxGo.GetComponent<VerticalLayoutGroup>();
            // Themed padding leaves room for the header plate and stripes added above.
            layout.padding = themed ? new RectOffset(34, 34, 18, 30) : new RectOffset(26, 26, 20, 20);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            titleLabel = Label(boxGo.transform, "STORY", 26f, Amber);
            titleLabel.fontStyle = FontStyles.Bold;
            titleLabel.characterSpacing = 5f;
            titleLabel.alignment = TextAlignmentOptions.Center;
            titleLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
            // Extra placement for the themed title, applied only when the UI kit is available.
            if (themed) UiKit.MountTitle(titleLabel, boxGo.transform, 48f);

            // Wave progress — a recessed bar: the fill grows to reached/latest.
            GameObject barGo = new GameObject("ProgressBar",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            barGo.transform.SetParent(boxGo.transform, false);
            barGo.GetComponent<LayoutElement>().preferredHeight = 26f;
            barGo.GetComponent<Image>().color = RowBg;
            AddOutline(barGo, Border);
            if (UiKit.Window(barGo.GetComponent<Image>(), "crt"))
                barGo.GetComponent<LayoutElement>().preferredHeight = 30f;
            GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(barGo.transform, false);
            progressFillRt = (RectTransform)fillGo.transform;
            progressFillRt.anchorMin = Vector2.zero;
            // Starts at a sliver width. RebuildRows sets the real width on each open.
            progressFillRt.anchorMax = new Vector2(0.001f, 1f);
            progressFillRt.offsetMin = new Vector2(2f, 2f);
            progressFillRt.offsetMax = new Vector2(-2f, -2f);
            var fillImg = fillGo.GetComponent<Image>();
            fillImg.color = new Color(0.784f, 0.525f, 0.165f, 0.85f); // Amber, washed
            // Keeps clicks from hitting the fill graphic instead of the bar beneath it.
            fillImg.raycastTarget = false;
            progressLabel = Label(barGo.transform, "", 14f, Parchment);
            var progRt = (RectTransform)progressLabel.transform;
            progRt.anchorMin = Vector2.zero;
            progRt.anchorMax = Vector2.one;
            progRt.offsetMin = Vector2.zero;
            progRt.offsetMax = Vector2.zero;
            progressLabel.alignment = TextAlignmentOptions.Center;
            progressLabel.fontStyle = FontStyles.Bold;

            seenLabel = Label(boxGo.transform, "", 14f, Muted);
            seenLabel.alignment = TextAlignmentOptions.Center;
            seenLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;

            // Scroll viewport — the only thing that grows.
            GameObject scrollGo = new GameObject("Scroll",
                typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
            scrollGo.transform.SetParent(boxGo.transform, false);
            var scrollLayout = scrollGo.GetComponent<LayoutElement>();
            scrollLayout.flexibleHeight = 1f;
            scrollGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            // Applies the dark window style, with the plain translucent color kept as the
            // fallback.
            UiKit.Window(scrollGo.GetComponent<Image>(), "dark");

            GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewportGo.transform.SetParent(scrollGo.transform, false);
            var viewRt = (RectTransform)viewportGo.transform;
            viewRt.anchorMin = Vector2.zero;
            viewRt.anchorMax = Vector2.one;
            viewRt.offsetMin = new Vector2(4f, 4f);
            viewRt.offsetMax = new Vector2(-4f, -4f);
            // A clear image with RectMask2D clips rows to the viewport without drawing anything.
            viewportGo.GetComponent<Image>().color = Color.clear;

            GameObject contentGo = new GameObject("Content",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(viewportGo.transform, false);
            var contentRt = (RectTransform)contentGo.transform;
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            // Content anchored to the top with a top pivot grows downward. The ContentSizeFitter
            // below sets its height to the rows' preferred total, which gives the scroll range.
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.offsetMin = Vector2.zero;
            contentRt.offsetMax = Vector2.zero;
            var rowLayout = contentGo.GetComponent<VerticalLayoutGroup>();
            rowLayout.padding = new RectOffset(8, 8, 8, 8);
            rowLayout.spacing = 6f;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childForceExpandHeight = false;
            var fitter = contentGo.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            rowContainer = contentGo.transform;
            scroll = scrollGo.GetComponent<ScrollRect>();
            scroll.viewport = viewRt;
            scroll.content = contentRt;
            scroll.horizontal = false;
            // Clamped stops the list at its ends with no overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            if (UiKit.Available) UiKit.AddScrollbar(scroll, 20f, 8f);

            GameObject closeGo = new GameObject("Button_Close",
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            closeGo.transform.SetParent(boxGo.transform, false);
            closeGo.GetComponent<LayoutElement>().preferredHeight = 42f;
            closeGo.GetComponent<Image>().color = RowBg;
            AddOutline(closeGo, Border);
            var closeBtn = closeGo.GetComponent<Button>();
            closeBtn.onClick.AddListener(Close);
            closeLabel = Label(closeGo.transform, "CLOSE", 17f, Amber);
            if (UiKit.Button(closeBtn, false))
            {
                closeLabel.color = UiKit.Green;
                closeGo.GetComponent<LayoutElement>().preferredHeight = 46f;
            }
            var closeRt = (RectTransform)closeLabel.transform;
            closeRt.anchorMin = Vector2.zero;
            closeRt.anchorMax = Vector2.one;
            closeRt.offsetMin = Vector2.zero;
            closeRt.offsetMax = Vector2.zero;
            closeLabel.alignment = TextAlignmentOptions.Center;
            closeLabel.fontStyle = FontStyles.Bold;

            // The canvas stays active while only the backdrop starts hidden, so IsOpen reads false
            // until Open.
            panelRoot.SetActive(false);
        }

        // ========================= UI helpers =========================

        static TMP_Text Label(Transform parent, string text, float size, Color color)
        {
            // Creates a TextMeshPro label with the given text, size and color under the given
            // parent.
            var go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            // Text never takes clicks, so presses reach the button, box or backdrop behind it.
            tmp.raycastTarget = false;
            return tmp;
        }

        static void AddOutline(GameObject go, Color color)
        {
            var o = go.AddComponent<Outline>();
            o.effectColor = color;
            // Draws the outline one unit to the right and one unit down.
            o.effectDistance = new Vector2(1f, -1f);
        }

        static Color Hex(string hex)
        {
            // Returns white for any string that ColorUtility cannot parse.
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }
    }
}
