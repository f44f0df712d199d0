using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Pixel-art UI skin. Surfaces (plate, window, button) carry a 9-slice
    /// frame loaded from the kit sprites.
    /// </summary>
    public static class UiKit
    {
        public static readonly Color Amber      = new Color(0.784f, 0.525f, 0.165f, 1f);
        public static readonly Color Parchment  = new Color(0.910f, 0.863f, 0.753f, 1f);
        public static readonly Color Green      = new Color(0.561f, 0.749f, 0.416f, 1f);
        public static readonly Color Red        = new Color(0.851f, 0.412f, 0.310f, 1f);
        public static readonly Color Muted      = new Color(0.588f, 0.565f, 0.510f, 1f);
        public static readonly Color Greyed     = new Color(0.392f, 0.376f, 0.345f, 1f);
        public static readonly Color Umber      = new Color(0.200f, 0.160f, 0.110f, 1f);

        public const float Ppu = 2f; // sprite pixels rendered per canvas pixel

        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            // A missing sprite is cached as null too, so Resources.Load is tried once per name and
            // later calls return null straight away.
            if (cache.TryGetValue(name, out var s)) return s;
            s = Resources.Load<Sprite>("UI/Kit/" + name);
            cache[name] = s;
            return s;
        }

        /// <summary>
        /// The kit counts as present only if plate_taupe loads. SkinPanel does nothing without it.
        /// </summary>
        public static bool Available => Get("plate_taupe") != null;

        /// <summary>Apply a kit sprite as a 9-sliced, tinted image.</summary>
        public static bool Apply(Image img, string sprite, Color? tint = null)
        {
            if (img == null) return false;
            var s = Get(sprite);
            if (s == null) return false;
            img.sprite = s;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = Ppu;
            img.color = tint ?? Color.white;
            var ol = img.GetComponent<Outline>();
            // Object.Destroy is deferred, so the Outline is still attached until the end of the
            // frame.
            if (ol != null) Object.Destroy(ol);
            return true;
        }

        /// <summary>Stone plate (header bar, slot panel). Tones: taupe | mauve | olive | steel.</summary>
        public static bool Plate(Image img, string tone = "taupe") => Apply(img, "plate_" + tone);

        /// <summary>Panel window. Kinds: dark | crt.</summary>
        public static bool Window(Image img, string kind = "dark") => Apply(img, "window_" + kind);

        /// <summary>
        /// Framed button: shared art, explicit sprite-swap states so no state is
        /// left null, KitButtonFx for the press effect, KitAlphaGuard against
        /// faded graphics, and labels fitted inside the frame.
        /// </summary>
        public static bool Button(Button btn, bool danger = false)
        {
            if (btn == null) return false;
            var img = btn.GetComponent<Image>();
            // Returns before touching the button when it has no Image or the sprite is missing.
            if (!Apply(img, danger ? "button_red" : "button")) return false;
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.SpriteSwap; // ALWAYS driven explicitly
            var sp = btn.spriteState;
            // Danger buttons use button_red for highlighted and selected too, so hover does not
            // change their look. Pressed and disabled art is shared with normal buttons.
            sp.highlightedSprite = Get(danger ? "button_red" : "button_hover"); // always present →
            sp.pressedSprite     = Get("button_pressed");                       // no state is EVER null
            sp.selectedSprite    = Get(danger ? "button_red" : "button");
            sp.disabledSprite    = Get("button_disabled");
            btn.spriteState = sp;
            var cb = ColorBlock.defaultColorBlock;
            cb.fadeDuration = 0.08f;
            btn.colors = cb;
            // Live enforcement lives in KitAlphaGuard; here we set the known-good
            // full-white base explicitly.
            img.canvasRenderer.SetColor(Color.white);
            // The canvas renderer keeps its own colour apart from img.color. Resetting it drops
            // any tint or fade a previous transition left behind.
            img.canvasRenderer.SetAlpha(1f);
            // The checks keep repeated calls from stacking duplicate components.
            if (btn.GetComponent<KitButtonFx>() == null) btn.gameObject.AddComponent<KitButtonFx>();
            if (btn.GetComponent<KitAlphaGuard>() == null) btn.gameObject.AddComponent<KitAlphaGuard>();
            FitLabels(btn.transform);
            return true;
        }

        /// <summary>
        /// Fit the button's labels (direct children and grandchildren) inside the
        /// frame with safe padding and a runtime shrink-to-fit.
        /// </summary>
        public static void FitLabels(Transform button)
        {
            foreach (var t in button.GetComponentsInChildren<TMP_Text>(true))
            {
                // Only labels one or two levels below the button are fitted. Deeper labels are
                // skipped.
                if (t.transform.parent != button && t.transform.parent.parent != button) continue;
                var m = t.margin;
                // TMP margins are left, top, right, bottom. Max keeps larger authored values, so
                // (20,0,8,0) becomes (20,6,16,6).
                t.margin = new Vector4(Mathf.Max(m.x, 16f), Mathf.Max(m.y, 6f), Mathf.Max(m.z, 16f), Mathf.Max(m.w, 6f));
                TextFit.Attach(t, 0.55f);
            }
        }
        /// <summary>Body copy must be length-safe on any parent: optionally one
        /// line, and auto-fit to the rect width down to minScale.</summary>
        public static void FitText(TMP_Text t, float minScale = 0.6f, bool oneLine = true)
        {
            if (t == null) return;
            if (oneLine) t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            TextFit.Attach(t, minScale);
        }

        /// <summary>Force equal size across a group (the smallest fitted size).</summary>
        public static void SameSize(params TMP_Text[] texts)
        {
            float min = float.MaxValue;
            foreach (var t in texts)
            {
                if (t == null) continue;
                var f = TextFit.Attach(t, 0.6f);
                if (f != null) min = Mathf.Min(min, f.Fit());
            }
            // If every label is null, no sizes are changed.
            if (min == float.MaxValue) return;
            // This shared size holds until a label's text or width changes. Its TextFit then
            // refits that label on its own.
            foreach (var t in texts) if (t != null) t.fontSize = min;
        }

        /// <summary>
        /// A visible skinned vertical scrollbar for a ScrollRect. Parks in a
        /// right gutter beside the viewport (insetting it), skinned with the
        /// track + knob sprites.
        /// </summary>
        public static Scrollbar AddScrollbar(ScrollRect scroll, float width = 20f, float inset = 8f)
        {
            if (scroll == null || scroll.viewport == null) return null;
            var bar = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            bar.transform.SetParent(scroll.transform, false);
            var brt = (RectTransform)bar.transform;
            brt.anchorMin = new Vector2(1f, 0f); brt.anchorMax = new Vector2(1f, 1f);
            brt.pivot = new Vector2(1f, 0.5f);
            // With the defaults, the bar spans x -28 to -8 from the right edge and 8 in from the
            // top and bottom.
            brt.offsetMin = new Vector2(-(inset + width), inset);
            brt.offsetMax = new Vector2(-inset, -inset);
            var track = bar.GetComponent<Image>();
            track.raycastTarget = true;
            // A translucent black track is used when the sprite is missing.
            if (!Apply(track, "slider_track")) track.color = new Color(0f, 0f, 0f, 0.4f);

            var area = new GameObject("SlidingArea", typeof(RectTransform));
            area.transform.SetParent(bar.transform, false);
            var art = (RectTransform)area.transform;
            art.anchorMin = Vector2.zero; art.anchorMax = Vector2.one;
            art.offsetMin = new Vector2(2f, 2f); art.offsetMax = new Vector2(-2f, -2f);

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(area.transform, false);
            var hrt = (RectTransform)handle.transform;
            hrt.anchorMin = Vector2.zero; hrt.anchorMax = Vector2.one;
            hrt.offsetMin = Vector2.zero; hrt.offsetMax = Vector2.zero;
            var himg = handle.GetComponent<Image>();
            if (!Apply(himg, "slider_knob")) himg.color = Amber;

            var sb = bar.GetComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = hrt;
            sb.targetGraphic = himg;
            scroll.verticalScrollbar = sb;
            // Permanent stops the ScrollRect from hiding the bar or resizing the viewport on its
            // own.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            var vrt = scroll.viewport;
            vrt.offsetMin = new Vector2(inset, inset);
            // The viewport's right edge clears the bar plus a 6 gap: 8 + 20 + 6 = 34 with the
            // defaults.
            vrt.offsetMax = new Vector2(-(inset + width + 6f), -inset);
            return sb;
        }

        /// <summary>
        /// Section header: a bold colored label, a small diamond bullet, and a
        /// rule that fills the remaining row width. Builds the bullet + rule
        /// under the caption.
        /// </summary>
        public static void SectionHeader(TMP_Text caption, bool onLight = false)
        {
            if (caption == null) return;
            caption.color = onLight ? Umber : Amber;
            caption.fontStyle = FontStyles.Bold;
            caption.characterSpacing = 2f;
            // The 18 left margin leaves room for the 11-wide diamond anchored at x = 0.
            caption.margin = new Vector4(18f, 0f, 0f, 0f);
            var row = caption.transform;
            var diamondGo = new GameObject("Diamond", typeof(RectTransform), typeof(Image));
            diamondGo.transform.SetParent(row, false);
            var rt = (RectTransform)diamondGo.transform;
            rt.anchorMin = new Vector2(0f, 0.5f); rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f); rt.anchoredPosition = new Vector2(0f, -1f);
            rt.sizeDelta = new Vector2(11f, 11f);
            var img = diamondGo.GetComponent<Image>();
            img.raycastTarget = false;
            if (!Apply(img, "diamond")) img.color = Amber;
            // Apply set Sliced. Simple draws the diamond whole at 11x11.
            img.type = Image.Type.Simple;
            var ruleGo = new GameObject("Rule", typeof(RectTransform), typeof(Image));
            ruleGo.transform.SetParent(row, false);
            var ruleRt = (RectTransform)ruleGo.transform;
            ruleRt.anchorMin = new Vector2(0f, 0.5f); ruleRt.anchorMax = new Vector2(1f, 0.5f);
            ruleRt.pivot = new Vector2(0f, 0.5f);
            var ruleImg = ruleGo.GetComponent<Image>();
            ruleImg.color = onLight ? new Color(Umber.r, Umber.g, Umber.b, 0.55f) : new Color(Amber.r, Amber.g, Amber.b, 0.6f);
            ruleImg.raycastTarget = false;
            // 18 for the margin plus a 12 gap. A caption 120 wide starts the rule at 150.
            float LeftX() => caption.preferredWidth + 18f + 12f;
            ruleRt.offsetMin = new Vector2(LeftX(), -0.5f);
            ruleRt.offsetMax = new Vector2(0f, 0.5f);
            // seal the rule to the growing caption
            caption.RegisterDirtyLayoutCallback(() =>
            {
                // 30 here must stay equal to 18 + 12 in LeftX, or the rule jumps when the caption
                // changes.
                if (ruleRt != null) ruleRt.offsetMin = new Vector2(caption.preferredWidth + 30f, -0.5f);
            });
        }

        /// <summary>Edge stripes along the top, sliced so the middle stretches.</summary>
        public static Image AddStripes(Transform parent, float inset = 26f, float height = 9f)
        {
            var go = new GameObject("Stripes", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.transform.SetSiblingIndex(0);
            // ignoreLayout keeps a parent layout group from placing or sizing this.
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // With the defaults, the strip spans from 12 to 3 below the top edge, 26 in from each
            // side.
            rt.offsetMin = new Vector2(inset, -3f - height);
            rt.offsetMax = new Vector2(-inset, -3f);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            // Apply sets Sliced, so Tiled is set afterwards to repeat the pattern. Without the
            // sprite, a plain amber strip is drawn.
            if (Apply(img, "stripes")) img.type = Image.Type.Tiled;
            else img.color = new Color(Amber.r, Amber.g, Amber.b, 0.6f);
            return img;
        }

        /// <summary>Corner title tab pinned top-left.</summary>
        public static Image AddHeaderPlate(Transform parent, float width, float height = 46f, float x = 18f, float y = 18f)
        {
            var go = new GameObject("HeaderPlate", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            // Index 0 draws first. When several of these are added, the last one added ends up
            // furthest behind.
            go.transform.SetSiblingIndex(0);
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            Apply(img, "plate_header");
            return img;
        }

        /// <summary>Body window covering everything between the given top and
        /// bottom insets, so the title/body read as one framed box.</summary>
        public static Image AddBodyWindow(Transform parent, float topInset, float bottomInset, float sideInset = 18f, string kind = "dark")
        {
            var go = new GameObject("BodyWindow", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.transform.SetSiblingIndex(0);
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(sideInset, bottomInset);
            rt.offsetMax = new Vector2(-sideInset, -topInset);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            Window(img, kind);
            return img;
        }

        /// <summary>Background artwork is non-interactable, so taps, drags and
        /// scrolls pass straight through to the UI above.</summary>
        public static Image Backdrop(GameObject go, string sprite)
        {
            var img = go.GetComponent<Image>();
            if (img == null) img = go.AddComponent<Image>();
            img.raycastTarget = false;
            Apply(img, sprite);
            return img;
        }

        /// <summary>
        /// Skin a panel: a panel smaller than 80% of the root canvas in both
        /// directions gets a plate (plus optional stripes); every button with
        /// an image is framed and its labels colored green.
        /// Returns the number of skinned buttons.
        /// </summary>
        public static int SkinPanel(GameObject root, string tone = "taupe", bool stripes = true)
        {
            if (root == null || !Available) return 0;
            var img = root.GetComponent<Image>();
            var rt = root.transform as RectTransform;
            var cv = root.GetComponentInParent<Canvas>();
            var refRT = cv != null ? cv.rootCanvas.GetComponent<RectTransform>() : null;
            // A panel counts as full-bleed if either side reaches 80% of the root canvas. On a
            // 1920x1080 canvas, a 1000x900 panel is full-bleed because 900 >= 864, so it gets no
            // plate.
            bool fullBleed = rt != null && refRT != null && (rt.rect.width >= refRT.rect.width * 0.8f ||
                                                            rt.rect.height >= refRT.rect.height * 0.8f);
            if (img != null && !fullBleed)
            {
                Plate(img, tone);
                if (stripes) AddStripes(root.transform);
            }
            int n = 0;
            foreach (var b in root.GetComponentsInChildren<Button>(true))
            {
                if (b.GetComponent<Image>() == null) continue;
                if (Button(b))
                {
                    n++;
                    // Unlike FitLabels, this colours every label under the button at any depth,
                    // inactive ones included.
                    foreach (var t in b.GetComponentsInChildren<TMP_Text>(true)) t.color = Green;
                }
            }
            return n;
        }

        /// <summary>Kit card plate BEHIND a picker option (never overlays the tile),
        /// padded around it; stripes are added unless turned off.</summary>
        public static Image CardBehind(RectTransform target, string sprite, float padX, float padY, bool stripes = true)
        {
            if (target == null) return null;
            var go = new GameObject("KitCard", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(target.parent, false);
            // Inserting at the target's index pushes the target up one, so the card draws behind
            // it.
            go.transform.SetSiblingIndex(target.GetSiblingIndex());
            var rt = (RectTransform)go.transform;
            rt.anchorMin = target.anchorMin; rt.anchorMax = target.anchorMax;
            rt.pivot = target.pivot; rt.anchoredPosition = target.anchoredPosition;
            rt.sizeDelta = target.sizeDelta + new Vector2(padX * 2f, padY * 2f);
            rt.offsetMin = target.offsetMin - new Vector2(padX, padY);
            // These offsets set the final rect, padX and padY beyond the target on each side, so a
            // padX of 10 makes the card 20 wider.
            rt.offsetMax = target.offsetMax + new Vector2(padX, padY);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            Apply(img, sprite);
            if (stripes) AddStripes(go.transform);
            return img;
        }

        /// <summary>Move a title label into the box's header plate. A title
        /// LayoutElement is swapped for a spacer of the given height so the
        /// vertical layout doesn't reflow, and the label gets its own
        /// stretched rect inside the plate.</summary>
        public static bool MountTitle(TMP_Text title, Transform box, float spacerHeight = 48f)
        {
            if (title == null || box == null) return false;
            // Only a direct child named HeaderPlate is found, as made by AddHeaderPlate.
            var plate = box.Find("HeaderPlate");
            if (plate == null) return false;
            var le = title.GetComponent<LayoutElement>();
            if (le != null)
            {
                var spacer = new GameObject("TitleSpacer", typeof(RectTransform), typeof(LayoutElement));
                spacer.transform.SetParent(title.transform.parent, false);
                // The spacer takes the title's slot before the title moves, so the layout keeps
                // its order.
                spacer.transform.SetSiblingIndex(title.transform.GetSiblingIndex());
                spacer.GetComponent<LayoutElement>().preferredHeight = spacerHeight;
                Object.Destroy(le);
            }
            title.transform.SetParent(plate, false);
            var rt = title.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(16f, 2f); rt.offsetMax = new Vector2(-16f, -2f);
            title.alignment = TextAlignmentOptions.MidlineLeft;
            title.margin = Vector4.zero;
            // A 28-point title auto-sizes between 10 and 20. One already under 20 never grows past
            // its own size.
            title.fontSizeMax = Mathf.Min(title.fontSize, 20f);
            title.fontSizeMin = 10f;
            title.enableAutoSizing = true;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Overflow;
            return true;
        }

        /// <summary>Full-stretch, non-interactable kit layer at the given sibling index.</summary>
        public static Image AddLayer(Transform parent, string name, string sprite, int siblingIndex = 0)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetSiblingIndex(siblingIndex);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            Apply(img, sprite);
            return img;
        }
    }

    /// <summary>
    /// Shrink-to-fit for skinned labels: when the preferred single-line width
    /// exceeds the rect width, shrink the font (cached per text/width/base so
    /// it's free per frame). Comfortably-fitting text keeps its base size.
    /// </summary>
    public class TextFit : MonoBehaviour
    {
        public float baseSize, minSize;
        TMP_Text t;
        string lastText;
        float lastW = -1f, lastBase;

        /// <summary>Attach (or retune) a runtime fit on any label. Font size is
        /// driven here, so auto-size is off.</summary>
        public static TextFit Attach(TMP_Text label, float minScale)
        {
            if (label == null) return null;
            var f = label.GetComponent<TextFit>();
            if (f == null) { f = label.gameObject.AddComponent<TextFit>(); f.baseSize = label.fontSize; }
            // baseSize is read from the label only when the component is first added, so a later
            // Attach on a label that has already been shrunk keeps the original size as its base.
            // The floor is never below 8: a base of 12 at scale 0.55 gives 6.6, raised to 8.
            f.minSize = Mathf.Max(8f, f.baseSize * minScale);
            label.enableAutoSizing = false;
            f.lastText = null; // invalidate the cache
            return f;
        }

        void LateUpdate()
        {
            if (t == null) t = GetComponent<TMP_Text>();
            if (t == null) return;
            var rw = t.rectTransform.rect.width;
            // The label refits only when its text, its base size, or its width (by half a pixel or
            // more) has changed.
            if (t.text == lastText && Mathf.Abs(rw - lastW) < 0.5f && Mathf.Approximately(baseSize, lastBase)) return;
            Fit();
        }

        /// <summary>Fit now and return the resulting size (for SameSize groups).</summary>
        public float Fit()
        {
            if (t == null) t = GetComponent<TMP_Text>();
            if (t == null) return baseSize;
            var rw = t.rectTransform.rect.width;
            // The cache is filled before the early returns, so an empty label or one with no room
            // is not measured again every frame.
            lastText = t.text; lastW = rw; lastBase = baseSize;
            t.enableAutoSizing = false;
            // The label is reset to its base before measuring, so text that fits again returns to
            // full size, and the ratio below is taken against the base size.
            t.fontSize = baseSize;
            float avail = rw - t.margin.x - t.margin.z;
            if (avail <= 1f || string.IsNullOrEmpty(t.text)) return baseSize;
            // Measure the unconstrained single-line width.
            var pref = t.GetPreferredValues(t.text, float.PositiveInfinity, float.PositiveInfinity);
            // Width scales with font size, so the size is cut in proportion, with 3% headroom. For
            // example, base 30, space 200 and measured width 250 give 30 * 0.8 * 0.97 = 23.28. It
            // never goes below minSize, even if the text then still overflows.
            if (pref.x > avail) t.fontSize = Mathf.Max(minSize, baseSize * avail / pref.x * 0.97f);
            return t.fontSize;
        }
    }

    /// <summary>
    /// Widens the button's LayoutElement to fit the first TMP_Text under it.
    /// </summary>
    public class KitLabelFit : MonoBehaviour
    {
        public float padX = 64f, minH = 44f;

        TMP_Text label;
        LayoutElement le;
        string lastText; float lastSize;

        /// <summary>
        /// Skinned buttons keep their authored width as a floor but grow with
        /// their label (plus padding), so a longer label never collides with
        /// the frame. Cached per text/size.
        /// </summary>
        void LateUpdate()
        {
            // The first label found is kept, inactive ones included. A label added later is not
            // picked up.
            if (label == null) label = GetComponentInChildren<TMP_Text>(true);
            if (label == null) return;
            if (le == null) { le = GetComponent<LayoutElement>(); if (le == null) le = gameObject.AddComponent<LayoutElement>(); }
            if (label.text == lastText && Mathf.Approximately(label.fontSize, lastSize)) return;
            lastText = label.text;
            lastSize = label.fontSize;
            // Measure the TRUE unconstrained single-line width (NOT le.preferredWidth,
            // which is clamped to the authored width and would never let the button grow).
            float natural = label.GetPreferredValues(label.text, 10000f, 0f).x + padX;
            le.minWidth = Mathf.Max(le.minWidth, natural);          // grow to fit the longest variant
            // preferredWidth only ever grows, so the button keeps the width of its longest label
            // so far.
            le.preferredWidth = Mathf.Max(le.preferredWidth, natural);
            if (le.minHeight < minH) le.minHeight = minH;
        }
    }

    /// <summary>Anti-gray guard for skinned buttons: an interactable button's
    /// graphic is kept at opaque white, the known-good idle state.</summary>
    public class KitAlphaGuard : MonoBehaviour
    {
        Image img; Button btn;

        void LateUpdate()
        {
            if (img == null) img = GetComponent<Image>();
            if (btn == null) btn = GetComponent<Button>();
            // A button that is not interactable is left alone, so its disabled dimming stays.
            if (img == null || btn == null || !btn.interactable) return;
            // Any alpha below one or any RGB below white is a stale graphic state,
            // so restore the known-good opaque white.
            if (img.canvasRenderer.GetAlpha() < 0.999f) img.canvasRenderer.SetAlpha(1f);
            var c = img.canvasRenderer.GetColor();
            if (c.r < 0.999f || c.g < 0.999f || c.b < 0.999f) img.canvasRenderer.SetColor(Color.white);
        }
    }
}
