using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI.Localization;
using TDTK;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// The AUTO-FIRE control, and ONLY that. A SMALL autofire-only button on its own
    /// HUD-overlay canvas in the game scene.
    ///
    /// Built at RUNTIME, styled from the game scene's own "Next Wave" button (its
    /// FrameNew art and BaseDark plate). Also carries a glow-bulb taken from the
    /// HUD_GirlTray prefab. ON = bulb glows + "ON", OFF = bulb dimmed + "OFF".
    /// </summary>
    public class AutoFireHudToggle : MonoBehaviour
    {
        private static readonly Color BulbOffTint = new Color(0.45f, 0.45f, 0.45f, 1f);
        private static readonly Color OnText  = new Color(0.91f, 0.757f, 0.353f, 1f);  // ON amber
        private static readonly Color OffText = new Color(0.72f, 0.68f, 0.6f, 1f);     // OFF dim
        private static readonly Color FallbackSlab = new Color(0.16f, 0.14f, 0.11f, 0.95f);

        private GameObject rootCanvas;
        private Image slab;
        private TMP_Text label;
        private GameObject glow;                 // the Valve_Active bulb (turned on when ON)
        private Image[] bulbBaseImgs;            // the bulb's other sprites (tinted when OFF)
        private GameObject tooltip;              // hover: what ON/OFF actually does
        private TMP_Text tooltipText;
        private bool lastShownState;
        private bool slabStyled;

        /// <summary>
        /// The plate is inset on every side, so the 210x52 slab gets a 196x38 plate.
        /// </summary>
        private const float BaseInset = 7f;       // BaseDark inset from the FrameNew border

        /// <summary>
        /// ShouldShow checks this every Update, so setting it hides the canvas on the next frame.
        /// </summary>
        public static bool Suppressed; // Snapshot: hidden while the screenshot flow runs.

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            Subscribe();
            Apply();
        }

        /// <summary>
        /// This repeats the OnEnable work in case GameSession or LanguageManager had no instance
        /// yet at that point. Subscribe removes before adding, so repeated calls still leave a
        /// single handler each.
        /// </summary>
        private void Start()
        {
            Subscribe();
            Apply();
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (GameSession.Instance != null)
                GameSession.Instance.OnModeChanged -= OnModeChanged;
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChanged;
        }

        private void Subscribe()
        {
            if (GameSession.Instance != null)
            {
                GameSession.Instance.OnModeChanged -= OnModeChanged;
                GameSession.Instance.OnModeChanged += OnModeChanged;
            }
            if (LanguageManager.Instance != null)
            {
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChanged;
                LanguageManager.Instance.OnLanguageChanged += OnLanguageChanged;
            }
        }

        // The slab label is a live localized key resolved at RefreshVisual time, and RefreshVisual
        // only ran on state changes / sceneLoaded, so a mid-scene language flip left the text in the
        // previous language. Re-resolve immediately instead.
        private void OnLanguageChanged(string code)
        {
            // Before Build there are no widgets to update.
            if (rootCanvas != null) RefreshVisual();
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // A new HUD may have rebuilt the button, losing our restyle.
            slabStyled = false;
            Apply();
        }

        private void OnModeChanged(AppMode prev, AppMode next)
        {
            Apply();
        }

        private void Apply()
        {
            bool show = ShouldShow();
            // The canvas is built lazily the first time it should show. After that it is only
            // switched on and off.
            if (show && rootCanvas == null) Build();
            if (rootCanvas != null && rootCanvas.activeSelf != show)
                rootCanvas.SetActive(show);
            if (show) RefreshVisual();
        }

        private bool ShouldShow()
        {
            return !Suppressed
                && GameSession.Instance != null
                && GameSession.Instance.Mode == AppMode.Gameplay
                // Hidden while a full-screen screen (upgrades, CG gallery, story archive) is open.
                && !OldHudBarGate.ScreenOpen;
        }

        private void Update()
        {
            // Only Apply builds. It runs on enable, Start, a mode change or a scene load, and from
            // here until the canvas has been built (it may have been suppressed then).
            if (rootCanvas == null) { Apply(); return; }
            bool show = ShouldShow();
            if (rootCanvas.activeSelf != show) rootCanvas.SetActive(show);
            if (!show) return;

            // Style the slab once the Next Wave button exists.
            if (!slabStyled) TryStyleSlab();

            // Reflect the live state if something toggled autofire elsewhere (spacebar).
            var t = PlayerTurretController.Instance;
            // Polling covers toggles that bypass this button. lastShownState avoids rewriting the
            // text every frame.
            if (t != null && t.AutoFire != lastShownState) RefreshVisual();
        }

        private void OnToggleClicked()
        {
            var t = PlayerTurretController.Instance;
            if (t == null) return;
            // Refreshed immediately so the label changes in the same frame as the click.
            t.SetAutoFire(!t.AutoFire);
            RefreshVisual();
        }

        private void RefreshVisual()
        {
            var t = PlayerTurretController.Instance;
            // With no turret the control shows OFF.
            bool on = t != null && t.AutoFire;
            lastShownState = on;

            if (label != null)
            {
                label.text = LocalizationTable.Get(on ? "hud.auto_on" : "hud.auto_off");
                label.color = on ? OnText : OffText;
            }

            if (glow != null && glow.activeSelf != on) glow.SetActive(on);

            if (bulbBaseImgs != null)
                foreach (var im in bulbBaseImgs)
                    if (im != null) im.color = on ? Color.white : BulbOffTint;

            if (tooltipText != null)
            {
                // The real autofire damage penalty.
                int pct = t != null ? Mathf.RoundToInt((1f - t.AutoFireDamageMul) * 100f) : 40;
                tooltipText.text = LocalizationTable.Get(on ? "hud.auto_on" : "hud.auto_off")
                    + "\n<color=#E2A33C>"
                    + LocalizationTable.Format("panel.autofire_penalty", pct)
                    + "</color>";
            }
        }

        /// <summary>Style the slab from the Next Wave button: its FrameNew art on the slab
        /// and its BaseDark plate behind it.</summary>
        private void TryStyleSlab()
        {
            if (slab == null) return;
            var nw = Object.FindAnyObjectByType<UIHUDButton>();
            if (nw == null || nw.buttonSpawn == null || nw.buttonSpawn.rootObj == null) return;

            Image basePlate = null, frameRef = null;
            foreach (var im in nw.buttonSpawn.rootObj.GetComponentsInChildren<Image>(true))
            {
                // Matched by exact object name. If several match, the last one found wins.
                if (im.gameObject.name == "BaseDark") basePlate = im;
                else if (im.gameObject.name == "FrameNew") frameRef = im;
            }
            // Both are needed. Otherwise nothing changes and the next frame retries.
            if (basePlate == null || frameRef == null) return;

            // 1) The slab art = FrameNew.
            slab.sprite = frameRef.sprite;
            slab.type = frameRef.type;
            slab.pixelsPerUnitMultiplier = frameRef.pixelsPerUnitMultiplier;
            slab.color = frameRef.color;

            // 2) An authored plate BEHIND the art, inset to sit INSIDE its border
            //    (BaseDark). We clone the control's own plate rather than authoring colour.
            var baseRt = slab.transform.Find("Base");
            var plateGo = baseRt != null ? baseRt.gameObject : new GameObject("Base", typeof(RectTransform), typeof(Image));
            plateGo.transform.SetParent(slab.transform, false);
            // As the first child, the plate draws before the label and the bulb, which appear on
            // top of it.
            plateGo.transform.SetAsFirstSibling();
            var prt = (RectTransform)plateGo.transform;
            prt.anchorMin = Vector2.zero; prt.anchorMax = Vector2.one;
            prt.offsetMin = new Vector2(BaseInset, BaseInset);
            prt.offsetMax = new Vector2(-BaseInset, -BaseInset);
            var pImg = plateGo.GetComponent<Image>();
            pImg.sprite = basePlate.sprite;
            pImg.type = basePlate.type;
            pImg.pixelsPerUnitMultiplier = basePlate.pixelsPerUnitMultiplier;
            pImg.color = basePlate.color;
            // Without a raycast target the plate does not take clicks meant for the button's own
            // image.
            pImg.raycastTarget = false;

            slabStyled = true;
        }

        private void Build()
        {
            rootCanvas = new GameObject("AutoFireHudToggle");
            rootCanvas.transform.SetParent(transform, false);
            var c = rootCanvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 45;   // below the action (48) and message (55) cards
            var scaler = rootCanvas.AddComponent<CanvasScaler>();
            // All pixel sizes below are in 1920x1080 reference units. A match of 0.5 weighs width
            // and height scaling equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            rootCanvas.AddComponent<GraphicRaycaster>();

            // The control, anchored bottom-right like the Next Wave button.
            var go = new GameObject("AutoFireButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(rootCanvas.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMax = new Vector2(1, 0);           // bottom-right (= Next Wave)
            rt.anchorMin = new Vector2(1, 0);
            rt.pivot = new Vector2(1, 0);
            // 24 units from the right edge and 48 above the bottom. The button spans 48 to 100
            // vertically.
            rt.anchoredPosition = new Vector2(-24, 48);
            rt.sizeDelta = new Vector2(210, 52);

            // Until the Next Wave button is found, the slab is dark. This also guarantees
            // the button is never transparent.
            slab = go.GetComponent<Image>();
            slab.color = FallbackSlab;

            TryStyleSlab();   // style from the Next Wave button now if it's already built

            var textGo = new GameObject("Label", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var trt = (RectTransform)textGo.transform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(14, 8); trt.offsetMax = new Vector2(-14, -8);
            label = textGo.AddComponent<TextMeshProUGUI>();
            // Auto-size so the localized strings fit the slab without overflowing.
            label.enableAutoSizing = true;
            label.fontSizeMin = 10f;
            label.fontSizeMax = 18f;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            // With no wrap, auto-size shrinks the text down to 10 pt. Beyond that, text draws past
            // the slab.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;

            BuildBulb(go.transform);

            var btn = go.GetComponent<Button>();
            // With no transition, the look changes only through RefreshVisual.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(OnToggleClicked);

            BuildTooltip(go.transform);
        }

        /// <summary>The status bulb: instantiate the HUD_GirlTray prefab, move its
        /// Bulb onto the button, destroy the rest of the instance.</summary>
        private void BuildBulb(Transform button)
        {
            var tray = Resources.Load<GameObject>("UI/HUD_GirlTray");
            if (tray == null) return;

            // The tray is instantiated only to lift its Bulb out. If the path is missing, glow and
            // bulbBaseImgs stay null, and RefreshVisual tolerates that.
            GameObject inst = Instantiate(tray, rootCanvas.transform);
            var src = inst.transform.Find("ActionBar/Slot_Riley/Bulb");
            if (src == null) { Destroy(inst); return; }

            // The bulb must be moved out before Destroy(inst), which also destroys every child
            // still under the instance.
            src.SetParent(button, false);
            src.name = "Bulb";

            Destroy(inst);

            var srt = (RectTransform)src;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 1f);   // button's top edge, bulb above it
            srt.pivot = new Vector2(0.5f, 0.5f);
            // The bulb centre sits 35 above the button's top edge, at 135 on the canvas, scaled to
            // 0.52.
            srt.anchoredPosition = new Vector2(0f, 35f);
            srt.localScale = Vector3.one * 0.52f;

            // Field "glow" = the bright Valve_Active cap (shown when on).
            glow = src.Find("Valve_Active")?.gameObject;

            // Tint: the bulb's other sprites go dark when autofire is off, full color
            // when on. Skip the bright Valve_Active part.
            var baseImgs = new System.Collections.Generic.List<Image>();
            foreach (var im in src.GetComponentsInChildren<Image>(true))
            {
                // If Valve_Active is missing, every bulb image is tinted.
                if (glow == null || !im.transform.IsChildOf(glow.transform)) baseImgs.Add(im);
                // The bulb overlaps the button, so its images must not catch the pointer meant for
                // the button and tooltip.
                im.raycastTarget = false;
            }
            bulbBaseImgs = baseImgs.ToArray();
        }

        /// <summary>The hover tooltip, sitting above the button on the same canvas.</summary>
        private void BuildTooltip(Transform button)
        {
            tooltip = new GameObject("Tooltip", typeof(RectTransform), typeof(Image));
            // Parented to the canvas, not the button, so its rect does not depend on the button's
            // rect.
            tooltip.transform.SetParent(rootCanvas.transform, false);
            var trt = (RectTransform)tooltip.transform;
            trt.anchorMin = new Vector2(1, 0);          // bottom-right, above the button
            trt.anchorMax = new Vector2(1, 0);
            trt.pivot = new Vector2(1, 0);
            // It starts at 148, above the bulb centre at 135, and is 64 tall, so it spans 148 to
            // 212.
            trt.anchoredPosition = new Vector2(-24, 148);
            trt.sizeDelta = new Vector2(250, 64);
            tooltip.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 0.92f);

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(tooltip.transform, false);
            var xrt = (RectTransform)textGo.transform;
            xrt.anchorMin = Vector2.zero; xrt.anchorMax = Vector2.one;
            xrt.offsetMin = new Vector2(10, 4); xrt.offsetMax = new Vector2(-10, -4);
            tooltipText = textGo.AddComponent<TextMeshProUGUI>();
            tooltipText.alignment = TextAlignmentOptions.Center;
            tooltipText.enableAutoSizing = true;
            tooltipText.fontSizeMin = 12f;
            tooltipText.fontSizeMax = 20f;
            tooltipText.color = new Color(0.93f, 0.9f, 0.84f, 1f);
            tooltipText.raycastTarget = false;

            // Starts hidden. Only TooltipHover shows it.
            tooltip.SetActive(false);
            button.gameObject.AddComponent<TooltipHover>().target = tooltip;
        }

        /// <summary>Shows the target while the pointer is over this object.</summary>
        public class TooltipHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
            UnityEngine.EventSystems.IPointerExitHandler
        {
            public GameObject target;
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { if (target != null) target.SetActive(true); }
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { if (target != null) target.SetActive(false); }
            /// <summary>
            /// If this is disabled while hovered, no exit event comes, so the tooltip would stay
            /// active and reappear when the canvas is shown again.
            /// </summary>
            private void OnDisable() { if (target != null) target.SetActive(false); }
        }
    }
}
