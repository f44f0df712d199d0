/*
 * Runs an in-game tutorial overlay that pauses play, steps through a range of localized cards, and
 * dims the screen around whatever each step is about. Update drives it: it shows or hides a
 * floating help button and, while the overlay is open, repositions the current step every frame.
 * Otherwise it counts unscaled time toward an automatic first showing, or toward a delayed run of
 * the girl steps after a story gate clears. ShowRange builds the overlay on first use, freezes
 * Time.timeScale and marks the save; SetStep fills and sizes the card; PositionStep turns a
 * screen-pixel rect into dim strips, a frame and a card position.
 */
using System.Collections.Generic;
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TDTK;

namespace IxriVia.UI
{
    /// <summary>
    /// Step-by-step tutorial overlay. Each step lights the part of the screen it is about: the
    /// turret, the girl tray, a girl tower, the buttons, the counters or the utility block. The
    /// dim is four strips around a UI-space hole, so the lit part stays clickable. The lit rect is
    /// measured from the live objects; when the first lookup finds nothing, a second one is tried,
    /// and with no rect at all the whole screen is dimmed and the card is centred. Otherwise the
    /// card sits beside the lit part, on the side with more room.
    /// </summary>
    public class TutorialOverlayController : MonoBehaviour
    {
        public static TutorialOverlayController Instance { get; private set; }
        /// <summary>
        /// True only while a live instance has the overlay up; false when no instance exists.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.open;

        /// <summary>
        /// Seconds of unscaled time the auto-show conditions in Update must hold without a break
        /// before the full tutorial opens.
        /// </summary>
        const float AutoShowDelay = 6f;
        /// <summary>
        /// Steps are numbered 0 to 9; the localization keys use the step number plus one, so step 0
        /// reads "tut.s1.t" and "tut.s1.b".
        /// </summary>
        const int StepCount = 10;

        /// <summary>When set, the help button is not built and stays hidden.</summary>
        public static bool HelpButtonSuppressed;

        GameObject overlayCanvas;
        readonly Image[] dimStrips = new Image[4];
        readonly Image[] frameLines = new Image[4];
        RectTransform card;
        TMP_Text title, body, progress, nextLabel, skipLabel;
        GameObject helpCanvas;
        RectTransform helpButtonRt;
        /// <summary>
        /// First and last step of the range being shown; rangeLast defaults to the last step so
        /// Show and OnNext agree before any range is set.
        /// </summary>
        int rangeFirst;

        /// <summary>
        /// -1 means no step is showing; Close resets it so AnchorRect falls to its default case.
        /// </summary>
        int step = -1;
        int rangeLast = StepCount - 1;
        /// <summary>
        /// Unscaled seconds the auto-show conditions have held in a row; reset to zero whenever any
        /// of them fails.
        /// </summary>
        float shownTimer;
        /// <summary>
        /// Countdown for the girl steps; negative or zero means no countdown is running, and
        /// OnGateCleared arms it at 1.5 seconds.
        /// </summary>
        float girlTutTimer = -1f;
        bool open;
        bool gateHooked;
        /// <summary>
        /// Time scale to restore on Close; it starts at 1 and is only overwritten by a positive
        /// value, so opening while already paused restores the previous positive speed rather than
        /// 0.
        /// </summary>
        float cachedTimeScale = 1f;

        static readonly Color DimColor = new Color(0f, 0f, 0f, 0.72f);
        static readonly Color Amber = new Color(0.91f, 0.757f, 0.353f, 1f);
        static readonly Color Parchment = new Color(0.93f, 0.9f, 0.84f, 1f);
        static readonly Color CardBg = new Color(0.078f, 0.063f, 0.047f, 0.97f);

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            bool gameplay = GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay;
            // Called every frame because the story controller may appear after this one;
            // gateHooked keeps the handler from being added twice.
            HookGateCleared();
            // Leaving gameplay while the overlay is up closes it, which also restores the saved
            // time scale.
            if (open && !gameplay) { Close(); return; }

            bool showHelp = gameplay && !OldHudBarGate.ScreenOpen && !open && !HelpButtonSuppressed;
            if (showHelp && helpCanvas == null) BuildHelpButton();
            // SetActive is only called when the state differs, so the help canvas is not toggled
            // every frame.
            if (helpCanvas != null && helpCanvas.activeSelf != showHelp) helpCanvas.SetActive(showHelp);

            // move the help button further down while the end-of-content band is showing
            if (helpButtonRt != null)
            {
                bool atEndOfContent = EndOfContentController.Instance != null
                                 && EndOfContentController.Instance.IsAtEndOfContent;
                // Offsets from the top-right corner: -84 normally, -224 while the end-of-content
                // band is up, so the button moves 140 units lower.
                Vector2 want = new Vector2(-24f, atEndOfContent ? -224f : -84f);
                if (helpButtonRt.anchoredPosition != want) helpButtonRt.anchoredPosition = want;
            }

            // While open, the step is re-laid out every frame, so the hole tracks world objects
            // that move on screen and UI that appears late.
            if (open) { PositionStep(); return; }

            var save = GameSession.Instance != null ? GameSession.Instance.Current : null;
            if (girlTutTimer > 0f)
            {
                // the girl steps, opened shortly after the first story gate clears
                bool storyHeld = StoryUnlockController.Instance != null && StoryUnlockController.Instance.IsGated;
                // These conditions pause the countdown without resetting it, unlike the auto-show
                // timer below.
                if (!gameplay || save == null || OldHudBarGate.ScreenOpen || storyHeld) return;
                girlTutTimer -= Time.unscaledDeltaTime;
                // The timer is not re-armed after it runs out, so this branch is skipped from then
                // on; if the flag was already set elsewhere, the countdown simply ends without
                // showing anything.
                if (girlTutTimer <= 0f && !save.tutorialGirlSeen)
                {
                    save.tutorialGirlSeen = true;
                    GameSession.Instance.SaveToDisk();
                    // Steps 1 to 3 cover the tray, the first girl tower and the tower buttons; the
                    // progress label counts them as 1 to 3.
                    ShowRange(1, 3);
                }
                return;
            }
            bool held = StoryUnlockController.Instance != null && StoryUnlockController.Instance.IsGated;
            // A zero time scale, for example a pause set by other code, also holds the auto-show
            // back and restarts its count.
            if (!gameplay || save == null || save.tutorialSeen || OldHudBarGate.ScreenOpen || Time.timeScale <= 0f || held)
            {
                shownTimer = 0f;
                return;
            }
            shownTimer += Time.unscaledDeltaTime;
            if (shownTimer >= AutoShowDelay) Show();
        }

        void HookGateCleared()
        {
            // Both guards make this a no-op until the story controller exists, then a one-time
            // subscription.
            if (gateHooked || StoryUnlockController.Instance == null) return;
            StoryUnlockController.Instance.OnStoryGateCleared += OnGateCleared;
            gateHooked = true;
        }

        void OnDisable()
        {
            if (gateHooked && StoryUnlockController.Instance != null)
                StoryUnlockController.Instance.OnStoryGateCleared -= OnGateCleared;
            // The flag is cleared even if the controller is gone, so re-enabling this component
            // subscribes again.
            gateHooked = false;
        }

        void OnGateCleared(StoryUnlockController.WaveUnlock unlock)
        {
            // Only the gate whose story scene id is "Scene_1_1" arms the girl steps; every other
            // unlock is ignored.
            if (unlock == null || unlock.storySceneId != "Scene_1_1") return;
            var save = GameSession.Instance != null ? GameSession.Instance.Current : null;
            if (save == null || save.tutorialGirlSeen) return;
            girlTutTimer = 1.5f;
        }

        /// <summary>Opens the whole tutorial, every step in order.</summary>
        public void Show() => ShowRange(0, StepCount - 1);

        /// <summary>Opens a range of steps, clamped to the steps that exist.</summary>
        public void ShowRange(int first, int last)
        {
            // A second call while open is ignored, so the captured time scale and the current
            // range are kept.
            if (open) return;
            if (overlayCanvas == null) BuildOverlay();
            open = true;
            rangeFirst = Mathf.Clamp(first, 0, StepCount - 1);
            // rangeLast is clamped from rangeFirst upward, so a reversed range collapses to one
            // step: ShowRange(5, 2) gives 5 to 5.
            rangeLast = Mathf.Clamp(last, rangeFirst, StepCount - 1);
            // A time scale of 0 is never cached, so a later Close cannot leave the game frozen
            // because of what it found when opening.
            if (Time.timeScale > 0f) cachedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            var save = GameSession.Instance != null ? GameSession.Instance.Current : null;
            // Only a range starting at step 0 counts as the main tutorial; the girl range 1 to 3
            // leaves tutorialSeen untouched.
            if (rangeFirst == 0 && save != null && !save.tutorialSeen)
            {
                save.tutorialSeen = true;
                GameSession.Instance.SaveToDisk();
            }
            overlayCanvas.SetActive(true);
            SetStep(rangeFirst);
        }

        void Close()
        {
            // Closing is idempotent; without the guard a repeated call would restore
            // cachedTimeScale over a speed set since.
            if (!open) return;
            open = false;
            step = -1;
            Time.timeScale = cachedTimeScale;
            if (overlayCanvas != null) overlayCanvas.SetActive(false);
        }

        void OnNext()
        {
            Audio.Sfx.PlayUI("ui_click");
            // Past the last step of the range, Next closes the overlay instead of advancing.
            if (step + 1 > rangeLast) Close();
            else SetStep(step + 1);
        }

        void SetStep(int s)
        {
            step = s;
            title.text = LocalizationTable.Get("tut.s" + (s + 1) + ".t");
            body.text = LocalizationTable.Get("tut.s" + (s + 1) + ".b");
            // Progress counts within the range: for range 1 to 3 at step 2 it reads "2 / 3".
            progress.text = (s - rangeFirst + 1) + " / " + (rangeLast - rangeFirst + 1);
            // The last step of the range shows the done label instead of next.
            nextLabel.text = LocalizationTable.Get(s + 1 > rangeLast ? "tut.done" : "tut.next");
            skipLabel.text = LocalizationTable.Get("tut.skip");
            // Sizing comes before positioning because PositionStep reads card.sizeDelta to place
            // and clamp the card.
            FitCardToBody();
            PositionStep();
        }

        // the card grows to the height the body text needs at its wrap width; the text sits below
        // the title line and stops above the button band
        const float CardW = 520f, CardMinH = 260f, BodyTop = 66f, BodyMinH = 120f, ButtonBand = 90f;
        /// <summary>
        /// Inner margin on the left and right of the card; with CardW 520 the body wraps at 452.
        /// </summary>
        const float Pad = 34f;
        void FitCardToBody()
        {
            body.textWrappingMode = TextWrappingModes.Normal;
            float bodyW = CardW - Pad * 2f;
            // Height from TextMeshPro at the wrap width, rounded up plus 6, never below 120: text
            // needing 200 gives 206, making the card 66 + 206 + 90 = 362 tall; text needing 50
            // gives 120, so the card is 276.
            float need = Mathf.Max(BodyMinH, Mathf.Ceil(body.GetPreferredValues(body.text, bodyW, 0f).y) + 6f);
            SetTextRect(body, Pad, -BodyTop, -Pad, need);
            // The card is never shorter than 260, even when body, title band and buttons would fit
            // in less.
            card.sizeDelta = new Vector2(CardW, Mathf.Max(CardMinH, BodyTop + need + ButtonBand));
        }

        // ---------- what each step lights up, in screen pixels, bottom-left origin ----------

        Rect? AnchorRect()
        {
            // Each case returns null when its objects are missing or inactive; PositionStep then
            // dims the whole screen and centres the card.
            switch (step)
            {
                case 0:
                    // The turret step uses a 300-pixel square around the turret's screen position.
                    return WorldRect(PlayerTurretController.Instance != null ? PlayerTurretController.Instance.transform : null, 150f);
                case 1:    // the girl tray
                    return GraphicsRect(GameObject.Find("GirlTray"));
                case 2:    // the first girl tower on the field
                    return FirstGirlTowerRect();
                case 3:    // the tower buttons: one patch over the four items
                    return UnionNamed("GirlHotbar", "Item_00", "Item_01", "Item_02", "Item_03");
                case 4:    // wave advance, auto wave and the wave timer
                {
                    // Design roles are tried first; their union covers every object the binder
                    // returns for any of these roles.
                    Rect? r = DesignRoleRect("advance.button", "advance.label", "autowave.button",
                                             "autowave.label", "autowave.light", "wavetimer.panel",
                                             "wavetimer.label");
                    if (r == null)
                    {
                        // Second and third tries: the binder's group for the advance button, then
                        // the spawn button of the HUD button component.
                        return DesignGroupRect("advance_button") ?? AdvanceRect();
                    }
                    return r;
                }
                case 5:    // the perk screen button
                {
                    Rect? r = DesignRoleRect("perks.button", "perks.label");
                    return r ?? HudButtonRect("ButtonPerkScreen");
                }
                case 6:    // the counters
                {
                    Rect? r = GraphicsRect(GameObject.Find("CounterPlate"));
                    // The fallback unions the two boxes found under the hotbar.
                    return r ?? UnionNamed("GirlHotbar", "Box_SP", "Box_Supplies");
                }
                case 7:    // the utility block and its readouts
                {
                    Rect? r = UnionNamed("UtilityBlock", "Row0", "Row1", "Readout0", "Readout1");
                    return r ?? UnionNamed("GirlTray", "WallSlot", "FarmSlot");
                }
                case 8:    // the XP bar on the girl hotbar
                    return UnionNamed("GirlHotbar", "XPBar");
                case 9:    // gallery and story buttons
                {
                    Rect? r = DesignRoleRect("gallery.button", "gallery.label", "story.button", "story.label");
                    return r ?? HudButtonRect("ButtonGallery", "ButtonStory");
                }
                default:
                    return null;
            }
        }

        // world-anchored step: a square of halfSize pixels around the object's screen position
        static Rect? WorldRect(Transform t, float halfSize)
        {
            if (t == null || Camera.main == null) return null;
            // Lifting the point 1.2 world units up centres the square above the object's pivot.
            Vector3 p = Camera.main.WorldToScreenPoint(t.position + Vector3.up * 1.2f);
            // A negative depth means the point is behind the camera; its projected x and y would
            // be meaningless, so no rect is returned.
            if (p.z < 0f) return null;
            return new Rect(p.x - halfSize, p.y - halfSize, halfSize * 2f, halfSize * 2f);
        }

        // the first active tower that carries a girl tag
        static Rect? FirstGirlTowerRect()
        {
            try
            {
                // Any exception from the tower lookup is swallowed and the step falls back to the
                // full-screen dim.
                List<UnitTower> active = TowerManager.GetActiveTowerList();
                if (active != null)
                {
                    foreach (UnitTower t in active)
                    {
                        // Towers are scanned in list order; the first one with the tag wins, and
                        // its square is 260 pixels across.
                        if (t != null && t.GetComponent<GirlTowerTag>() != null)
                            return WorldRect(t.transform, 130f);
                    }
                }
            }
            catch { }
            return null;
        }

        // UI-root step: the union of every Graphic under one object in screen pixels
        static Rect? GraphicsRect(GameObject root)
        {
            // An inactive root gives no rect, even if it has Graphics, so a hidden panel never
            // gets a hole.
            if (root == null || !root.activeInHierarchy) return null;
            bool any = false;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            var corners = new Vector3[4];
            // GetComponentsInChildren without arguments skips inactive children and includes the
            // root's own Graphic.
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>())
            {
                // Overlay canvases project with a null camera; the other render modes use the
                // canvas's world camera so the corners land in screen pixels.
                Camera cam = g.canvas != null && g.canvas.renderMode != RenderMode.ScreenSpaceOverlay ? g.canvas.worldCamera : null;
                g.rectTransform.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, corner);
                    x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
                    any = true;
                }
            }
            // A root without any active Graphic yields null rather than a rect built from the
            // sentinel extremes.
            return any ? new Rect(x0, y0, x1 - x0, y1 - y0) : (Rect?)null;
        }

        // union over the named children of one root object, each measured by its Graphics
        static Rect? UnionNamed(string rootName, params string[] childNames)
        {
            // GameObject.Find only returns active objects, so an inactive root also yields null.
            GameObject root = GameObject.Find(rootName);
            if (root == null) return null;
            Rect? acc = null;
            // The search covers the root and every active descendant; several children sharing a
            // wanted name are all added to the union.
            foreach (Transform child in root.GetComponentsInChildren<Transform>())
            {
                bool wanted = false;
                for (int i = 0; i < childNames.Length; i++) { if (child.name == childNames[i]) { wanted = true; break; } }
                if (!wanted) continue;
                Rect? r = GraphicsRect(child.gameObject);
                if (r.HasValue) acc = acc.HasValue ? Union(acc.Value, r.Value) : r;
            }
            return acc;
        }

        /// <summary>
        /// Bounding box of both rects: (0,0,10,10) and (5,5,10,10) give min 0,0 and max 15,15.
        /// </summary>
        static Rect Union(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                            Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

        // -------- role lookups, design first, names second --------

        // a group found through the HUD design binder by its element id
        static Rect? DesignGroupRect(string elementId)
        {
            return GraphicsRect(IxriVia.UI.Apoc.HudDesignBinder.GroupOf(elementId));
        }

        static Rect? DesignRoleRect(params string[] roles)
        {
            Rect? acc = null;
            // Role matches are unioned the same way as named children; objects with no active
            // Graphic are left out.
            foreach (GameObject go in IxriVia.UI.Apoc.HudDesignBinder.ObjectsWithRole(roles))
            {
                Rect? r = GraphicsRect(go);
                if (r.HasValue) acc = acc.HasValue ? Union(acc.Value, r.Value) : r;
            }
            return acc;
        }

        // wave button: the spawn button of the UIHUDButton, when it exists
        static Rect? AdvanceRect()
        {
            UIHUDButton btn = FindAnyObjectByType<UIHUDButton>();
            // Each link in the chain may be missing; any gap gives null instead of an exception.
            if (btn == null || btn.buttonSpawn == null || btn.buttonSpawn.rootObj == null) return null;
            return GraphicsRect(btn.buttonSpawn.rootObj);
        }

        static Rect? HudButtonRect(params string[] names)
        {
            Rect? acc = null;
            // Scans every active RectTransform in the loaded scenes, keeping only direct children
            // of an object named "UIHUDButtons" whose name is in the list.
            var all = FindObjectsByType<RectTransform>(FindObjectsSortMode.None);
            foreach (RectTransform r in all)
            {
                if (r.parent == null || r.parent.name != "UIHUDButtons") continue;
                bool wanted = false;
                for (int i = 0; i < names.Length; i++) { if (r.name == names[i]) { wanted = true; break; } }
                if (!wanted) continue;
                Rect? g = GraphicsRect(r.gameObject);
                if (g.HasValue) acc = acc.HasValue ? Union(acc.Value, g.Value) : g;
            }
            return acc;
        }

        void PositionStep()
        {
            Canvas canvas = overlayCanvas.GetComponent<Canvas>();
            // The canvas scaler's factor turns screen pixels into canvas units; the floor of
            // 0.0001 guards the divisions against a zero factor.
            float sf = Mathf.Max(0.0001f, canvas.scaleFactor);
            // Canvas size in canvas units: a 3840 by 2160 screen at scale factor 2 gives 1920 by
            // 1080.
            float w = Screen.width / sf, h = Screen.height / sf;
            Rect? lit = AnchorRect();
            if (lit.HasValue)
            {
                Rect r = lit.Value;
                const float pad = 10f;
                // The hole is padded by 10 units and clipped to the canvas, so strips never get
                // negative or off-screen extents.
                float x0 = Mathf.Max(0f, r.xMin / sf - pad), y0 = Mathf.Max(0f, r.yMin / sf - pad);
                float x1 = Mathf.Min(w, r.xMax / sf + pad), y1 = Mathf.Min(h, r.yMax / sf + pad);
                // The top and bottom strips span the full width; the left and right ones only the
                // hole's height, so the four strips never overlap and the hole stays unblocked.
                SetStrip(0, 0f, y1, w, h - y1);        // top
                SetStrip(1, 0f, 0f, w, y0);             // bottom
                SetStrip(2, 0f, y0, x0, y1 - y0);       // left
                SetStrip(3, x1, y0, w - x1, y1 - y0);   // right
                SetFrame(x0, y0, x1, y1, true);

                float cw = card.sizeDelta.x, ch = card.sizeDelta.y;
                // The card goes to the side with more room: a hole from 90 to 410 on a 1920-wide
                // canvas has its centre at 250, left of 960, so the card sits at min(450, 1920 -
                // 520 - 20) = 450.
                float cx = ((x0 + x1) * 0.5f < w * 0.5f) ? Mathf.Min(x1 + 40f, w - cw - 20f) : Mathf.Max(x0 - 40f - cw, 20f);
                // The card is vertically centred on the hole but kept at least 20 units from the
                // top and bottom edges.
                float cy = Mathf.Clamp((y0 + y1) * 0.5f - ch * 0.5f, 20f, h - ch - 20f);
                card.anchoredPosition = new Vector2(cx, cy);
            }
            else
            {
                // With no rect, one strip covers everything and the others collapse to zero size,
                // so the whole screen blocks clicks.
                SetStrip(0, 0f, 0f, w, h);
                SetStrip(1, 0f, 0f, 0f, 0f);
                SetStrip(2, 0f, 0f, 0f, 0f);
                SetStrip(3, 0f, 0f, 0f, 0f);
                SetFrame(0f, 0f, 0f, 0f, false);
                card.anchoredPosition = new Vector2((w - card.sizeDelta.x) * 0.5f, (h - card.sizeDelta.y) * 0.5f);
            }
        }

        void SetStrip(int i, float x, float y, float ww, float hh)
        {
            RectTransform rt = dimStrips[i].rectTransform;
            rt.anchoredPosition = new Vector2(x, y);
            // Negative sizes are floored at zero for the cases where the hole touches or passes a
            // canvas edge.
            rt.sizeDelta = new Vector2(Mathf.Max(0f, ww), Mathf.Max(0f, hh));
        }

        void SetFrame(float x0, float y0, float x1, float y1, bool visible)
        {
            for (int i = 0; i < 4; i++) frameLines[i].gameObject.SetActive(visible);
            if (!visible) return;
            // The 3-unit lines sit just outside the hole; the horizontal ones are 6 units longer
            // so they also cover the corners left by the vertical ones.
            SetLine(0, x0 - 3f, y1, x1 - x0 + 6f, 3f);
            SetLine(1, x0 - 3f, y0 - 3f, x1 - x0 + 6f, 3f);
            SetLine(2, x0 - 3f, y0, 3f, y1 - y0);
            SetLine(3, x1, y0, 3f, y1 - y0);
        }

        void SetLine(int i, float x, float y, float ww, float hh)
        {
            RectTransform rt = frameLines[i].rectTransform;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(ww, hh);
        }

        // ---------- build ----------

        void BuildOverlay()
        {
            overlayCanvas = new GameObject("Canvas_Tutorial", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            overlayCanvas.transform.SetParent(transform, false);
            var canvas = overlayCanvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 210 puts the overlay above lower-ordered overlay canvases, including
            // the help canvas at 45.
            canvas.sortingOrder = 210;
            var scaler = overlayCanvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match of 0.5 blends width and height scaling against the 1920 by 1080 reference;
            // PositionStep reads the resulting scaleFactor.
            scaler.matchWidthOrHeight = 0.5f;

            // The dim strips catch clicks, which blocks everything outside the hole; the frame
            // lines let clicks through.
            for (int i = 0; i < 4; i++) dimStrips[i] = NewRect("Dim" + i, DimColor, true);
            for (int i = 0; i < 4; i++) frameLines[i] = NewRect("Frame" + i, Amber, false);

            // the card gets the kit plate when the kit is available; the outline keeps its amber
            var cardGo = new GameObject("Card", typeof(RectTransform), typeof(Image));
            cardGo.transform.SetParent(overlayCanvas.transform, false);
            card = (RectTransform)cardGo.transform;
            card.anchorMin = card.anchorMax = Vector2.zero;
            card.pivot = Vector2.zero;
            // Initial size only; FitCardToBody replaces it on every step.
            card.sizeDelta = new Vector2(480f, 250f);
            cardGo.GetComponent<Image>().color = CardBg;
            var ol = cardGo.AddComponent<Outline>();
            ol.effectColor = new Color(Amber.r, Amber.g, Amber.b, 0.9f);
            ol.effectDistance = new Vector2(2f, -2f);
            if (UiKit.Available)
            {
                UiKit.Plate(cardGo.GetComponent<Image>(), "olive");
                UiKit.AddBodyWindow(cardGo.transform, 16f, 84f, 18f, "dark");
                UiKit.AddStripes(cardGo.transform, 26f, 9f);
            }

            title = NewText(card, 26f, Amber, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            // A right inset of 120 keeps the title clear of the progress label, which shares the
            // top line.
            SetTextRect(title, Pad, -24f, -120f, 36f);
            progress = NewText(card, 17f, new Color(0.72f, 0.68f, 0.6f, 1f), FontStyles.Normal, TextAlignmentOptions.TopRight);
            SetTextRect(progress, Pad, -24f, -Pad, 26f);
            body = NewText(card, 19f, Parchment, FontStyles.Normal, TextAlignmentOptions.TopLeft);
            SetTextRect(body, Pad, -BodyTop, -Pad, 130f);
            body.textWrappingMode = TextWrappingModes.Normal;

            MakeButton("Next", new Vector2(1f, 0f), new Vector2(-26f, 22f), new Vector2(160f, 48f),
                new Color(0.29f, 0.22f, 0.1f, 1f), out nextLabel, OnNext);
            // Skip calls Close directly, so it closes at once from any step without the click
            // sound that Next plays.
            MakeButton("Skip", new Vector2(0f, 0f), new Vector2(26f, 22f), new Vector2(140f, 48f),
                new Color(0.12f, 0.11f, 0.09f, 1f), out skipLabel, Close);
            // The overlay is built hidden; ShowRange activates it right after building.
            overlayCanvas.SetActive(false);
        }

        /// <summary>A bottom-left anchored image on the overlay canvas; block decides whether it
        /// catches clicks.</summary>
        Image NewRect(string name, Color color, bool block)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(overlayCanvas.transform, false);
            var rt = (RectTransform)go.transform;
            // Anchor and pivot at the bottom-left let PositionStep place each rect with plain
            // canvas-unit coordinates from that corner.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = block;
            return img;
        }

        TMP_Text NewText(Transform parent, float size, Color color, FontStyles style, TextAlignmentOptions align)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.fontSize = size; t.color = color; t.fontStyle = style; t.alignment = align; t.raycastTarget = false;
            return t;
        }

        static void SetTextRect(TMP_Text t, float left, float top, float right, float height)
        {
            var rt = t.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // With top-stretched anchors, left and right are insets from the card's edges and top
            // is a negative offset from its top edge; the rect runs from top down by height.
            rt.offsetMin = new Vector2(left, top - height);
            rt.offsetMax = new Vector2(right, top);
        }

        void MakeButton(string name, Vector2 corner, Vector2 pos, Vector2 size, Color bg, out TMP_Text label, UnityAction onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(card, false);
            var rt = (RectTransform)go.transform;
            // Using the corner as both anchor and pivot makes pos an inset from that corner: Next
            // sits 26 units in from the bottom-right and Skip 26 in from the bottom-left, both 22
            // up.
            rt.anchorMin = rt.anchorMax = corner;
            rt.pivot = corner;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            go.GetComponent<Image>().color = bg;
            var ol = go.AddComponent<Outline>();
            ol.effectColor = new Color(0f, 0f, 0f, 0.6f);
            ol.effectDistance = new Vector2(1f, -1f);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            label = NewText(go.transform, 20f, Parchment, FontStyles.Bold, TextAlignmentOptions.Center);
            // When the kit styles the button, the label colour switches to the kit's green for
            // Next and parchment for Skip.
            if (UiKit.Button(go.GetComponent<Button>(), false))
                label.color = name == "Next" ? UiKit.Green : UiKit.Parchment;
            var lr = label.rectTransform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
            lr.offsetMin = Vector2.zero; lr.offsetMax = Vector2.zero;
        }

        // gameplay-time persistent ? on its own overlay canvas; hides while any screen is open
        // and while this overlay itself is showing
        void BuildHelpButton()
        {
            // With the kit available nothing is built and helpCanvas stays null, so Update calls
            // this again each frame while the help button should show.
            if (UiKit.Available) return;
            helpCanvas = new GameObject("Canvas_TutorialHelp", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            helpCanvas.transform.SetParent(transform, false);
            var canvas = helpCanvas.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 45 keeps the help button below the tutorial overlay's 210.
            canvas.sortingOrder = 45;
            var scaler = helpCanvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var helpButtonGo = new GameObject("HelpButton", typeof(RectTransform), typeof(Image), typeof(Button));
            helpButtonGo.transform.SetParent(helpCanvas.transform, false);
            var rt = (RectTransform)helpButtonGo.transform;
            // Anchored and pivoted at the top-right, so Update's offsets move it in from that
            // corner.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-24f, -84f);
            rt.sizeDelta = new Vector2(52f, 52f);
            helpButtonRt = rt;
            helpButtonGo.GetComponent<Image>().color = new Color(0.16f, 0.14f, 0.11f, 0.95f);
            var ol = helpButtonGo.AddComponent<Outline>();
            ol.effectColor = new Color(0f, 0f, 0f, 0.6f);
            ol.effectDistance = new Vector2(1f, -1f);
            // The button always opens the full tutorial from step 0.
            helpButtonGo.GetComponent<Button>().onClick.AddListener(Show);
            TMP_Text label = NewText(helpButtonGo.transform, 30f, Amber, FontStyles.Bold, TextAlignmentOptions.Center);
            var lr = label.rectTransform;
            lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one;
            lr.offsetMin = Vector2.zero; lr.offsetMax = Vector2.zero;
            label.text = "?";
        }
    }
}
