using System.Collections.Generic;
using IxriVia.Core;
using IxriVia.UI;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.Bridge
{
    /// <summary>
    /// Restyles the Naninovel engine UI with the rpgUI kit: the printer gets a
    /// plate, a body window and stripes, its button row becomes a footer overlay,
    /// control panel rows and choices become kit buttons. VN mode only.
    /// </summary>
    public class VnKitHook : MonoBehaviour
    {
        // The UI actors come back from VN rebuilds fresh; a light retry scan
        // (ids cached) keeps them themed.
        const float ScanInterval = 0.6f;
        float nextScan;
        /// <summary>
        /// One id set serves printers, rows, choice panels and buttons alike. Each object's id is
        /// unique, so these entries never collide.
        /// </summary>
        readonly HashSet<int> done = new HashSet<int>();

        /// <summary>
        /// Choices are styled every frame so they are themed on the frame they appear. Update
        /// repeats the same work on the throttle, and the done set makes the repeat a no-op.
        /// </summary>
        void LateUpdate()
        {
            if (!Naninovel.Engine.Initialized || !UiKit.Available) return;
            var gs = GameSession.Instance;
            if (gs != null && gs.Mode != AppMode.VN) return;
            foreach (var button in FindObjectsByType<ChoiceHandlerButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                StyleChoice(button);
            // Choice panels: hide every backdrop image that isn't part of a button.
            foreach (var panel in FindObjectsByType<ChoiceHandlerPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Each choice panel is cleared once. An image added to the panel later keeps
                // showing.
                if (!done.Add(panel.GetInstanceID())) continue;
                foreach (var img in panel.GetComponentsInChildren<Image>(true))
                    if (img.GetComponent<Button>() == null && img.GetComponentInParent<Button>() == null)
                        img.enabled = false;
            }
        }

        void Update()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + ScanInterval;
            if (!Naninovel.Engine.Initialized || !UiKit.Available) return;
            var gs = GameSession.Instance;
            if (gs != null && gs.Mode != AppMode.VN) return;

            foreach (var printer in FindObjectsByType<UITextPrinterPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                StylePrinter(printer);
                foreach (var button in printer.GetComponentsInChildren<Button>(true))
                    StyleButton(button, 44);
            }
            // The control panel row lives on the log button's parent.
            foreach (var log in FindObjectsByType<ControlPanelLogButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (log.transform.parent != null)
                    StyleButtonRow(log.transform.parent);
            foreach (var choice in FindObjectsByType<ChoiceHandlerButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                StyleChoice(choice);
            foreach (var panel in FindObjectsByType<ChoiceHandlerPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!done.Add(panel.GetInstanceID())) continue;
                foreach (var img in panel.GetComponentsInChildren<Image>(true))
                    if (img.GetComponent<Button>() == null && img.GetComponentInParent<Button>() == null)
                        img.enabled = false;
            }
        }

        void StylePrinter(UITextPrinterPanel printer)
        {
            if (!done.Add(printer.GetInstanceID())) return;
            var textPanel = Find(printer.transform, "TextPanel");
            if (textPanel != null)
            {
                var frame = textPanel.GetComponent<Image>();
                // The body window and stripes are added only when the plate was applied.
                if (frame != null && UiKit.Plate(frame, "mauve"))
                {
                    // Dark inset window behind the message text so it reads over the
                    // busy backgrounds.
                    UiKit.AddBodyWindow(textPanel, 12, 12, 14, "dark");
                    var win = textPanel.Find("BodyWindow")?.GetComponent<Image>();
                    if (win != null) win.color = new Color(1f, 1f, 1f, 0.94f);
                    UiKit.AddStripes(textPanel, 40, 7);
                }
                // Pad the message text away from the frame edges.
                var layout = textPanel.GetComponent<VerticalLayoutGroup>();
                if (layout != null)
                {
                    var pad = layout.padding;
                    // Max keeps padding that is already larger: a left of 20 becomes 46, a left of
                    // 60 stays 60.
                    pad.left = Mathf.Max(pad.left, 46);
                    pad.right = Mathf.Max(pad.right, 64);
                    pad.top = Mathf.Max(pad.top, 30);
                    layout.padding = pad;
                }
            }
            // The button row sits inside the TextPanel layout; detach it as an overlay
            // along the bottom edge of the text panel.
            var buttonRow = Find(printer.transform, "Buttons");
            if (buttonRow != null && textPanel != null && buttonRow.IsChildOf(textPanel))
            {
                // This is the row itself when it is a direct child of TextPanel, otherwise its
                // parent.
                var overlay = buttonRow.parent == textPanel ? buttonRow : buttonRow.parent;
                var le = overlay.GetComponent<LayoutElement>();
                if (le == null) le = overlay.gameObject.AddComponent<LayoutElement>();
                // ignoreLayout takes the overlay out of the VerticalLayoutGroup so the anchors
                // below take effect.
                le.ignoreLayout = true;
                var rect = (RectTransform)overlay;
                rect.anchorMin = new Vector2(0, 0);
                rect.anchorMax = new Vector2(1, 0);
                rect.pivot = new Vector2(0.5f, 0.5f);
                // The overlay stretches along the bottom edge, inset 30px on each side. It spans
                // 24px below to 24px above that edge, 48px tall, so half of it hangs outside the
                // panel.
                rect.offsetMin = new Vector2(30, -24);
                rect.offsetMax = new Vector2(-30, 24);

                // Centred row with at least 10px between buttons.
                var row = buttonRow.GetComponent<HorizontalLayoutGroup>();
                if (row != null)
                {
                    row.childAlignment = TextAnchor.MiddleCenter;
                    row.spacing = Mathf.Max(row.spacing, 10);
                    row.padding = new RectOffset(0, 0, 0, 0);
                }
                var rowPlate = buttonRow.GetComponent<Image>();
                if (rowPlate != null) rowPlate.enabled = false;    // loose footer

                var layout = textPanel.GetComponent<VerticalLayoutGroup>();
                if (layout != null)
                {
                    var pad = layout.padding;
                    // At least 44px keeps the text clear of the 24px of the row that reaches up
                    // into the panel.
                    pad.bottom = Mathf.Max(pad.bottom, 44);     // room for the overlay
                    layout.padding = pad;
                }
            }
            var authorName = Find(printer.transform, "AuthorNamePanel");
            if (authorName != null)
            {
                // Header plate for the speaker name.
                var np = authorName.GetComponent<Image>();
                if (np != null) UiKit.Apply(np, "plate_header");
            }
        }

        void StyleButtonRow(Transform row)
        {
            var frame = row.GetComponent<Image>();
            // The row plate is applied once. Its buttons go through StyleButton on every scan,
            // which does its own deduplication.
            if (frame != null && done.Add(row.GetInstanceID()))
                UiKit.Apply(frame, "plate_row_steel", new Color(1, 1, 1, 0.92f));
            foreach (var button in row.GetComponentsInChildren<Button>(true))
                StyleButton(button, 0);
        }

        void StyleChoice(ChoiceHandlerButton choice)
        {
            var button = choice.GetComponent<Button>();
            // Choices already in the done set are skipped, so the width and label settings below
            // apply once per button.
            if (button == null || done.Contains(button.GetInstanceID())) return;
            StyleButton(button, 72);
            var le = button.GetComponent<LayoutElement>();
            if (le != null) le.minWidth = Mathf.Max(le.minWidth, 760);
            foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            {
                label.color = UiKit.Green;
                label.margin = new Vector4(24, 4, 24, 4);
            }
            var fit = button.GetComponent<KitLabelFit>();
            if (fit != null) fit.padX = 80;
        }

        // ==================================================================
        // Button helper: applies the kit button look once per button, tints
        // white/parchment TMP labels green and sizes the button to its label.
        // ==================================================================
        void StyleButton(Button btn, float minHeight)
        {
            if (btn == null) return;
            var img = btn.GetComponent<Image>();
            // Buttons that already carry kit art (sprite named "button...") are styled
            // once; their alpha is restored to opaque while they are interactable.
            if (img != null && img.sprite != null && img.sprite.name.StartsWith("button"))
            {
                // For buttons with kit art, the alpha is restored on every call, not just the
                // first.
                if (img.canvasRenderer.GetAlpha() < 0.999f && btn.interactable)
                    img.canvasRenderer.SetAlpha(1f);
                // Adding the id here makes firstTime false further down. Kit-art buttons therefore
                // get UiKit.Button once, with no label tint or sizing.
                if (!done.Contains(btn.GetInstanceID())) { done.Add(btn.GetInstanceID()); }
                else return;
            }
            // Other buttons reach UiKit.Button on every call. The tint and sizing happen on the
            // first call only.
            bool firstTime = done.Add(btn.GetInstanceID());
            if (img == null) btn.gameObject.AddComponent<Image>();
            if (!UiKit.Button(btn, false)) return;
            if (!firstTime) return;
            // Tint the TMP labels and measure the widest one, so the layout never
            // truncates a label.
            float maxLabel = 0;
            foreach (var label in btn.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                // Exact colour match: only white or parchment labels are retinted, and any other
                // colour is kept.
                if (label.color == Color.white || label.color == UiKit.Parchment)
                    label.color = UiKit.Green;
                maxLabel = Mathf.Max(maxLabel, label.preferredWidth);
            }
            if (minHeight > 0)
            {
                var le = btn.GetComponent<LayoutElement>();
                if (le == null) le = btn.gameObject.AddComponent<LayoutElement>();
                if (le.minHeight < minHeight) le.minHeight = minHeight;
                // The minimum width is the widest label plus 64, so a 120px label gives 184.
                if (maxLabel > 0 && le.minWidth < maxLabel + 64) le.minWidth = maxLabel + 64;
                var fit = btn.GetComponent<KitLabelFit>();
                if (fit == null) fit = btn.gameObject.AddComponent<KitLabelFit>();
                fit.minH = minHeight;
            }
        }

        /// <summary>
        /// This is a depth-first search that includes inactive children and the root itself. The
        /// first match in hierarchy order wins.
        /// </summary>
        static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
