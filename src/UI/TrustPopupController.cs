/*
 * Shows a short-lived card in the top-right corner each time the trust-change event fires, using a
 * top-layer overlay canvas that is built on first use. The handler is subscribed while the
 * component is enabled and removed when it is disabled. Each event builds a card and adds it to
 * the list. Update then moves each card by its age: slide in, hold, slide out, then destroy. A
 * card's height on screen comes from its list position on every frame, so later cards move up when
 * earlier ones are removed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>Floating toast when a trust choice changes a relationship.</summary>
    public class TrustPopupController : MonoBehaviour
    {
        /// <summary>
        /// Each card lives 0.35 + 2.6 + 0.35 = 3.3 seconds of unscaled time.
        /// </summary>
        const float SlideTime = 0.35f, HoldTime = 2.6f;
        /// <summary>
        /// Cards are placed relative to the canvas's top-right corner, and each slot sits 80 units
        /// below the one before (70 high plus a 10 gap).
        /// </summary>
        const float CardW = 360, CardH = 70, TopOffset = -220;
        static readonly Color UpColor = new(0.30f, 0.78f, 0.38f);
        static readonly Color DownColor = new(0.88f, 0.30f, 0.26f);
        static readonly Color CardColor = new(0.07f, 0.06f, 0.05f, 0.92f);

        Canvas canvas;
        readonly List<Card> cards = new();

        void OnEnable() { Core.TrustChoices.OnTrustChanged += OnTrustChanged; }
        void OnDisable() { Core.TrustChoices.OnTrustChanged -= OnTrustChanged; }

        void EnsureCanvas()
        {
            if (canvas != null) return;
            var go = new GameObject("LTS_TrustPopupCanvas", typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 300;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A match value of 0.5 scales by a blend of width and height against 1920x1080.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
        }

        void OnTrustChanged(string girlId, int delta)
        {
            EnsureCanvas();
            // A delta of zero is treated as a drop.
            bool up = delta > 0;
            // An id that does not parse as a GirlId gets GirlColors.Mc.
            var girlColor = Enum.TryParse<Towers.GirlId>(girlId, out var g) ? GirlColors.Of(g) : GirlColors.Mc;

            var card = new GameObject("TrustCard", typeof(RectTransform), typeof(Image));
            card.transform.SetParent(canvas.transform, false);
            var rt = (RectTransform)card.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            // With a top-right anchor and a left pivot, x = 20 starts the card just off-screen to
            // the right.
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(CardW, CardH);
            // The starting height comes from the current count, so a card added when two exist
            // starts at -220 - 160 = -380.
            rt.anchoredPosition = new Vector2(20, TopOffset - cards.Count * 80);
            var bg = card.GetComponent<Image>();
            bg.color = CardColor;
            bg.raycastTarget = false;
            // Only when UiKit styling succeeds does the card get the accent stripe and a parchment
            // name label; otherwise the name uses the girl colour.
            bool kitStyled = UiKit.Window(bg, "dark");

            if (kitStyled)
            {
                var stripe = new GameObject("Accent", typeof(RectTransform), typeof(Image));
                stripe.transform.SetParent(card.transform, false);
                var sr = (RectTransform)stripe.transform;
                sr.anchorMin = new Vector2(0, 0); sr.anchorMax = new Vector2(0, 1); sr.pivot = new Vector2(0, 0.5f);
                // The stripe is 6 units wide and inset 8 units at the top and bottom.
                sr.offsetMin = new Vector2(6, 8); sr.offsetMax = new Vector2(12, -8);
                var stripeImg = stripe.GetComponent<Image>();
                stripeImg.color = up ? UpColor : DownColor;
                stripeImg.raycastTarget = false;
            }

            var ol = card.AddComponent<Outline>();
            ol.effectColor = up ? new Color(UpColor.r, UpColor.g, UpColor.b, 0.55f) : new Color(DownColor.r, DownColor.g, DownColor.b, 0.55f);
            ol.effectDistance = new Vector2(1.5f, -1.5f);

            MakeLabel(card.transform, up ? "▲" : "▼", up ? UpColor : DownColor, 26, TextAlignmentOptions.Center, new Vector2(0.04f, 0), new Vector2(0.2f, 1));
            MakeLabel(card.transform, Localization.LocalizationTable.Get(up ? "vn.trust_up" : "vn.trust_down"),
                up ? UpColor : DownColor, 19, TextAlignmentOptions.BottomLeft, new Vector2(0.21f, 0.42f), new Vector2(0.98f, 0.95f));
            MakeLabel(card.transform, girlId.ToUpperInvariant(), kitStyled ? UiKit.Parchment : girlColor, 15,
                TextAlignmentOptions.TopLeft, new Vector2(0.21f, 0.06f), new Vector2(0.98f, 0.44f));

            cards.Add(new Card { rt = rt, age = 0f });
        }

        static void MakeLabel(Transform parent, string text, Color color, float size, TextAlignmentOptions align, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax;
            r.offsetMin = r.offsetMax = Vector2.zero;
            var t = go.AddComponent<TextMeshProUGUI>();
            t.text = text; t.color = color; t.fontSize = size; t.fontStyle = FontStyles.Bold;
            t.alignment = align; t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Overflow;
        }

        void Update()
        {
            if (cards.Count == 0) return;
            // Unscaled time keeps cards moving even when the time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                var c = cards[i];
                // A card whose object was destroyed elsewhere is dropped from the list.
                if (c.rt == null) { cards.RemoveAt(i); continue; }
                c.age += dt;
                float x;
                // For example, at age 0.175, EaseOut(0.5) = 0.75, so x = 20 + 0.75 * (-396) =
                // -277.
                if (c.age < SlideTime)
                    x = Mathf.Lerp(20f, -(CardW + 16), EaseOut(c.age / SlideTime));
                else if (c.age < SlideTime + HoldTime)
                    x = -(CardW + 16);
                else if (c.age < SlideTime * 2 + HoldTime)
                    x = Mathf.Lerp(-(CardW + 16), 20f, EaseIn((c.age - SlideTime - HoldTime) / SlideTime));
                else
                {
                    Destroy(c.rt.gameObject);
                    cards.RemoveAt(i);
                    continue;
                }
                var pos = c.rt.anchoredPosition;
                pos.x = x;
                // The height is set from i on every frame, so once older cards are removed, the
                // rest move up into free slots.
                pos.y = TopOffset - i * 80;   // stack
                c.rt.anchoredPosition = pos;
            }
        }

        /// <summary>
        /// EaseOut starts fast and slows into place; EaseIn starts slowly on the way out.
        /// </summary>
        static float EaseOut(float t) => 1f - (1f - t) * (1f - t);
        static float EaseIn(float t) => t * t;

        /// <summary>
        /// Card is a class, so changing c.age in Update changes the entry held in the list.
        /// </summary>
        class Card { public RectTransform rt; public float age; }
    }
}
