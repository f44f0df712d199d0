using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Builders shared by the code-built modal screens (CG gallery, upgrades, confirm dialog,
    /// credits): the palette, a dimmed canvas, the kit-skinned box, labels, buttons and rows.
    /// </summary>
    internal static class ScreenParts
    {
        internal static readonly Color PanelBg = Hex("#15120E");
        internal static readonly Color Border = Hex("#3A3122");
        internal static readonly Color Amber = Hex("#C8862A");
        internal static readonly Color Parchment = Hex("#E8DCC0");
        internal static readonly Color Muted = Hex("#8A8069");
        internal static readonly Color RowBg = Hex("#2A241A");

        /// <summary>A new GameObject with the given components, parented without moving.</summary>
        internal static GameObject Node(Transform parent, string name, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// An overlay canvas (scaled from 1920×1080, with a raycaster) under the owner, holding a
        /// full-screen "PanelRoot" dim of the given alpha that takes every click meant for the UI
        /// underneath. Returns the PanelRoot.
        /// </summary>
        internal static GameObject Backdrop(Transform owner, string canvasName, int sortingOrder, float dim)
        {
            GameObject canvasGo = Node(owner, canvasName, typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            Canvas canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject root = Node(canvasGo.transform, "PanelRoot", typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            root.GetComponent<Image>().color = new Color(0f, 0f, 0f, dim);
            return root;
        }

        /// <summary>
        /// The centred "Box" with a vertical layout; with the kit, a taupe plate, a dark body
        /// window below bodyTop, a header plate headerWidth wide and edge stripes.
        /// </summary>
        internal static Transform Box(Transform parent, Vector2 size, float bodyTop, float headerWidth, float spacing)
        {
            GameObject box = Node(parent, "Box", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform rt = (RectTransform)box.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            Frame(box, PanelBg);
            bool kit = UiKit.Available;
            if (kit)
            {
                UiKit.Plate(box.GetComponent<Image>(), "taupe");
                UiKit.AddBodyWindow(box.transform, bodyTop, 18f, 18f, "dark");
                UiKit.AddHeaderPlate(box.transform, headerWidth, 46f, 18f, 18f);
                UiKit.AddStripes(box.transform, 26f, 9f);
            }
            VerticalLayoutGroup layout = box.GetComponent<VerticalLayoutGroup>();
            layout.padding = kit ? new RectOffset(34, 34, 18, 30) : new RectOffset(26, 26, 20, 20);
            layout.spacing = spacing;
            Fill(layout);
            return box.transform;
        }

        /// <summary>The box's bold amber title; with the kit it moves into the header plate.</summary>
        internal static TMP_Text Title(Transform box, string text, float size, float spacing, float height,
            float kitSpacer)
        {
            TMP_Text title = Label(box, text, size, Amber);
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = spacing;
            title.alignment = TextAlignmentOptions.Center;
            title.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            if (UiKit.Available) UiKit.MountTitle(title, box, kitSpacer);
            return title;
        }

        /// <summary>
        /// A clamped vertical scroll ("Scroll/Viewport/Content") taking the box's spare height.
        /// Returns the Content the rows go under.
        /// </summary>
        internal static Transform ScrollList(Transform box)
        {
            GameObject scrollGo = Node(box, "Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect),
                typeof(LayoutElement));
            scrollGo.GetComponent<LayoutElement>().flexibleHeight = 1f;
            scrollGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            GameObject viewportGo = Node(scrollGo.transform, "Viewport", typeof(RectTransform), typeof(Image),
                typeof(RectMask2D));
            RectTransform viewRt = (RectTransform)viewportGo.transform;
            viewRt.anchorMin = Vector2.zero; viewRt.anchorMax = Vector2.one;
            viewRt.offsetMin = new Vector2(4f, 4f); viewRt.offsetMax = new Vector2(-4f, -4f);
            viewportGo.GetComponent<Image>().color = Color.clear;
            GameObject contentGo = Node(viewportGo.transform, "Content", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            RectTransform contentRt = (RectTransform)contentGo.transform;
            contentRt.anchorMin = new Vector2(0f, 1f); contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.offsetMin = Vector2.zero; contentRt.offsetMax = Vector2.zero;
            VerticalLayoutGroup rows = contentGo.GetComponent<VerticalLayoutGroup>();
            rows.padding = new RectOffset(8, 8, 8, 8);
            rows.spacing = 6f;
            Fill(rows);
            contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect scroll = scrollGo.GetComponent<ScrollRect>();
            scroll.viewport = viewRt;
            scroll.content = contentRt;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            if (UiKit.Available) UiKit.AddScrollbar(scroll, 20f, 8f);
            return contentGo.transform;
        }

        /// <summary>A list row on the steel row plate (58 high with the kit, else plainHeight).</summary>
        internal static GameObject ListRow(Transform parent, string name, float plainHeight, bool button)
        {
            GameObject row = button
                ? Node(parent, name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement))
                : Node(parent, name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            row.GetComponent<LayoutElement>().preferredHeight = UiKit.Available ? 58f : plainHeight;
            Frame(row, RowBg);
            UiKit.Apply(row.GetComponent<Image>(), "plate_row_steel");
            return row;
        }

        /// <summary>The box's bold "Button_Close" (42 high, 46 and green-labelled with the kit).</summary>
        internal static TMP_Text CloseButton(Transform box, UnityAction onClick, float inset)
        {
            GameObject go = Node(box, "Button_Close", typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(LayoutElement));
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = 42f;
            TMP_Text label = Caption(go, RowBg, onClick, "CLOSE", 17f, Amber, inset);
            label.fontStyle = FontStyles.Bold;
            if (UiKit.Button(go.GetComponent<Button>(), false))
            {
                label.color = UiKit.Green;
                le.preferredHeight = 46f;
            }
            return label;
        }

        /// <summary>
        /// Colours and outlines a button object, adds the click, and gives it a centred label
        /// stretched over it, inset on both sides.
        /// </summary>
        internal static TMP_Text Caption(GameObject button, Color bg, UnityAction onClick, string text, float size,
            Color color, float inset)
        {
            Frame(button, bg);
            button.GetComponent<Button>().onClick.AddListener(onClick);
            return Place(Label(button.transform, text, size, color), 0f, 1f, inset, inset,
                TextAlignmentOptions.Center);
        }

        /// <summary>A "Label" text that ignores raycasts.</summary>
        internal static TMP_Text Label(Transform parent, string text, float size, Color color)
        {
            TextMeshProUGUI label = Node(parent, "Label", typeof(RectTransform), typeof(TextMeshProUGUI))
                .GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Spans the label over xMin..xMax of its parent's width and its full height.</summary>
        internal static TMP_Text Place(TMP_Text label, float xMin, float xMax, float left, float right,
            TextAlignmentOptions alignment)
        {
            RectTransform rt = (RectTransform)label.transform;
            rt.anchorMin = new Vector2(xMin, 0f);
            rt.anchorMax = new Vector2(xMax, 1f);
            rt.offsetMin = new Vector2(left, 0f);
            rt.offsetMax = new Vector2(-right, 0f);
            label.alignment = alignment;
            return label;
        }

        /// <summary>Sets the object's Image colour and a one-pixel border outline.</summary>
        internal static void Frame(GameObject go, Color color)
        {
            go.GetComponent<Image>().color = color;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = Border;
            outline.effectDistance = new Vector2(1, -1);
        }

        /// <summary>Children fill the width at their preferred height.</summary>
        internal static void Fill(HorizontalOrVerticalLayoutGroup layout)
        {
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
        }

        private static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }
    }
}
