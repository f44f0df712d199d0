using IxriVia.Core;
using IxriVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.Abilities
{
    /// <summary>Screen-anchored key badges for the active team-ability slots.</summary>
    public class TowerAbilityBadges : MonoBehaviour
    {
        /// <summary>
        /// Number of badges built and polled each frame; slot indices 0 to Count-1 are passed to
        /// GirlAbilityBar.TryGetSlotState, and each badge shows index + 1 as its key label.
        /// </summary>
        private const int Count = 4;
        /// <summary>
        /// Plate size in canvas units at the 1920x1080 reference resolution; the row layout in
        /// BuildBadge is derived from it.
        /// </summary>
        private static readonly Vector2 PlateSize = new(130f, 46f);
        /// <summary>
        /// Negative, so the badge sits 34 units below the projected tower point; the top-center
        /// pivot puts the plate's top edge there.
        /// </summary>
        private const float OffsetY = -34f;
        private const float Inset = 11f;

        /// <summary>
        /// Stays empty until Build runs; LateUpdate only indexes it after Build has filled every
        /// slot.
        /// </summary>
        private readonly Badge[] badges = new Badge[Count];
        /// <summary>
        /// Null until the first visible frame; when hidden it is deactivated, not destroyed, so
        /// Build runs at most once.
        /// </summary>
        private GameObject canvasRoot;
        private RectTransform canvasRect;

        private class Badge
        {
            public RectTransform root;
            public TMP_Text key;
            public TMP_Text state;
            public Image fill;
        }

        /// <summary>
        /// Runs after Update so badge positions follow the camera and tower state of the current
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            bool visible = GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay
                           && !UI.OldHudBarGate.ScreenOpen
                           && Camera.main != null;
            if (!visible)
            {
                // Checking activeSelf first avoids calling SetActive every hidden frame.
                if (canvasRoot != null && canvasRoot.activeSelf) canvasRoot.SetActive(false);
                return;
            }

            if (canvasRoot == null) Build();
            if (!canvasRoot.activeSelf) canvasRoot.SetActive(true);

            Camera camera = Camera.main;
            for (int i = 0; i < Count; i++)
            {
                Badge badge = badges[i];
                // Fills the out values only for this slot; a false result hides the badge.
                bool active = GirlAbilityBar.TryGetSlotState(
                    i, out Vector3 towerPos, out float remaining, out float cooldown, out bool aiming);
                Vector3 screen = active ? camera.WorldToScreenPoint(towerPos) : Vector3.zero;
                // A z of zero or less means the tower is behind the camera, where the projected
                // point would be mirrored onto the screen.
                if (active && screen.z <= 0f) active = false;
                if (badge.root.gameObject.activeSelf != active) badge.root.gameObject.SetActive(active);
                if (!active) continue;

                // A null camera is what the conversion expects for a ScreenSpaceOverlay canvas;
                // the point is relative to the canvas center, which matches the badges' center
                // anchors.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, null, out Vector2 point);
                badge.root.anchoredPosition = point + new Vector2(0f, OffsetY);

                bool loading = remaining > 0f;
                // The countdown rounds up, so 2.1 seconds left shows "3s" and the label reaches
                // "0s" only once loading ends.
                badge.state.text = loading ? Mathf.CeilToInt(remaining) + "s"
                    : UI.Localization.LocalizationTable.Get(aiming ? "hud.ability_aim" : "hud.ability_ready");
                badge.state.color = loading ? UiKit.Parchment : aiming ? UiKit.Amber : UiKit.Green;
                // The bar fills as the cooldown elapses: with 3 of 12 seconds left, 1 - 0.25 gives
                // 0.75. A cooldown of zero skips the division and shows a full bar.
                badge.fill.fillAmount = loading && cooldown > 0f ? 1f - Mathf.Clamp01(remaining / cooldown) : 1f;
                badge.fill.color = loading ? UiKit.Amber : UiKit.Green;
            }
        }

        private void Build()
        {
            canvasRoot = new GameObject("Canvas_TowerAbilityBadges",
                typeof(Canvas), typeof(CanvasScaler));
            canvasRoot.transform.SetParent(transform, false);
            var canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 20 decides whether these badges draw above or below other overlay
            // canvases.
            canvas.sortingOrder = 20;
            var scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 blends width and height matching equally when the screen aspect
            // differs from 16:9.
            scaler.matchWidthOrHeight = 0.5f;
            canvasRect = (RectTransform)canvasRoot.transform;

            for (int i = 0; i < Count; i++) badges[i] = BuildBadge(i);
        }

        private Badge BuildBadge(int index)
        {
            var badge = new Badge();
            var root = new GameObject("Badge" + (index + 1),
                typeof(RectTransform), typeof(Image));
            root.transform.SetParent(canvasRoot.transform, false);
            badge.root = (RectTransform)root.transform;
            badge.root.anchorMin = badge.root.anchorMax = new Vector2(0.5f, 0.5f);
            badge.root.pivot = new Vector2(0.5f, 1f);
            badge.root.sizeDelta = PlateSize;
            var plate = root.GetComponent<Image>();
            plate.raycastTarget = false;
            // Falls back to a flat grey when UiKit.Plate returns false.
            if (!UiKit.Plate(plate, "steel")) plate.color = new Color(0.30f, 0.31f, 0.32f, 0.95f);

            // 46 - 2 * 11 gives 24, the height of both the key chip and the state box.
            float rowHeight = PlateSize.y - 2f * Inset;
            Image keyChip = Box(badge.root, "KeyChip", new Vector2(Inset, Inset), new Vector2(26f, rowHeight),
                new Color(0.05f, 0.05f, 0.05f, 0.95f));
            badge.key = Text(keyChip.rectTransform, "Key", (index + 1).ToString(), 18f, UiKit.Amber);
            // Key chip inset 11 plus width 26 plus a 4 gap gives 41; the state box width is then
            // 130 - 41 - 11 = 78.
            float stateX = Inset + 26f + 4f;
            float stateWidth = PlateSize.x - stateX - Inset;
            Image statePlate = Box(badge.root, "State", new Vector2(stateX, Inset), new Vector2(stateWidth, rowHeight),
                new Color(0.05f, 0.05f, 0.05f, 0.95f));
            badge.state = Text(statePlate.rectTransform, "Text", "", 14f, UiKit.Green);
            // A 74 by 3 strip placed 20 down inside the 24-high state box, so it runs along the
            // bottom under the text.
            badge.fill = Box(statePlate.rectTransform, "Fill", new Vector2(2f, rowHeight - 4f), new Vector2(stateWidth - 4f, 3f), UiKit.Green);
            badge.fill.type = Image.Type.Filled;
            badge.fill.fillMethod = Image.FillMethod.Horizontal;
            badge.fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            // A Filled image needs a sprite to clip, so one is made from the built-in white
            // texture.
            badge.fill.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            // Each badge starts hidden until LateUpdate finds its slot active and on screen.
            root.SetActive(false);
            return badge;
        }

        private static Image Box(RectTransform parent, string name, Vector2 topLeft, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            // With top-left anchors and pivot, y grows upward, so topLeft.y is negated to move the
            // box down.
            rect.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
            rect.sizeDelta = size;
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static TMP_Text Text(RectTransform parent, string name, string text, float size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Stretches the label over its parent, inset 2 units on each side and 3 from the
            // bottom.
            rect.offsetMin = new Vector2(2f, 3f);
            rect.offsetMax = new Vector2(-2f, 0f);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            UiKit.FitText(label, 0.60f, true);
            return label;
        }
    }
}
