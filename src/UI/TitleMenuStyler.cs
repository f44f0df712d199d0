/*
 * Restyles the Naninovel title screen at runtime once the engine and its title UI exist. Start
 * fills in unassigned sprites from Resources and starts a coroutine that polls first for engine
 * initialization, then for the title UI, and passes that UI to Style. Style adds a vignette, logo,
 * version label, promo card, credits button and language row under the title UI, restyles the
 * native buttons and relabels them with localized text. Labels that need translating are kept in
 * static lists, so a styler created after a scene reload can still refresh them when
 * LanguageManager reports a language change. HoverPop scales the promo card up while the pointer
 * is over it.
 */
using System.Collections;
using System.Collections.Generic;
using IxriVia.UI.Localization;
using Naninovel;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Must live in a scene with the Naninovel engine. It never creates the title UI itself; it
    /// waits until IUIManager can return one and then decorates it.
    /// </summary>
    public class TitleMenuStyler : MonoBehaviour
    {
        /// <summary>
        /// Opened by the promo card's click listener in BuildPatreonCard.
        /// </summary>
        private const string PatreonUrl = "https://www.patreon.com/c/ExampleStudio";

        /// <summary>
        /// Each sprite left unassigned in the Inspector is loaded by Start through LoadSprite; a
        /// sprite that is still null makes its builder skip that element.
        /// </summary>
        [Header("Art (loaded from Resources when unassigned)")]
        [SerializeField] private Sprite buttonSprite;
        [SerializeField] private Sprite logoSprite;
        [SerializeField] private Sprite patreonSprite;
        /// <summary>
        /// Seconds of unscaled time before the one-time slow-startup warning. Waiting continues
        /// past this limit.
        /// </summary>
        [SerializeField] private float engineWaitTimeout = 10f;

        /// <summary>
        /// Parsed once per type load; a string that fails to parse becomes magenta through Hex.
        /// </summary>
        private static readonly Color SlabDark = Hex("#31343B");
        private static readonly Color SlabLime = Hex("#C3D94E");
        private static readonly Color LabelLight = Hex("#EDEAE2");
        private static readonly Color LabelDark = Hex("#1B2408");
        private static readonly Color Parchment = Hex("#E8DCC0");
        private static readonly Color Amber = Hex("#C8862A");

        /// <summary>
        /// Shared by every styler and built only on the first VignetteSprite call, so the texture
        /// is generated once per run.
        /// </summary>
        private static Sprite vignetteCache;

        // Static like the title UI they sit on, which outlives a scene reload (and its styler).
        private static TMP_Text patreonCaption;
        /// <summary>
        /// Pairs a native button label with the translation key chosen for it in CollectMenuLabels;
        /// ApplyLanguageTexts rewrites each label from its key.
        /// </summary>
        private static readonly List<(TMP_Text label, string key)> menuLabels = new();
        /// <summary>
        /// Pairs a language code with its chip label so ApplyLanguageTexts can highlight the
        /// current language.
        /// </summary>
        private static readonly List<(string code, TMP_Text label)> langLabels = new();

        private void Start()
        {
            if (buttonSprite == null) buttonSprite = LoadSprite("UI/Sprites/SPR_ModernMenus_Button_01_Title");
            if (logoSprite == null) logoSprite = LoadSprite("UI/TheLastHardpoint_logo");
            if (patreonSprite == null) patreonSprite = LoadSprite("UI/PatreonCard_Hardpoint");
            // Styling runs in a coroutine because the engine and the title UI may not exist yet
            // during Start.
            StartCoroutine(WaitAndStyle());
        }

        private IEnumerator WaitAndStyle()
        {
            // First boot can take the engine >3s; never give up — keep waiting (warning, once,
            // so a *real* hang is diagnosable instead of silent).
            var deadline = Time.unscaledTime + engineWaitTimeout;
            var warned = false;
            while (!Engine.Initialized)
            {
                if (!warned && Time.unscaledTime >= deadline)
                {
                    warned = true;
                    Debug.LogWarning("[TitleMenuStyler] Engine still initializing (slow first boot?) — waiting.");
                }
                yield return null;
            }
            // Waits one more frame after initialization before querying the UI manager.
            yield return null;
            MonoBehaviour titleUI = null;
            while (titleUI == null)
            {
                // The null-conditional covers a missing UI manager; the cast is needed because
                // Style works on the transform of a MonoBehaviour.
                titleUI = Engine.GetService<IUIManager>()?.GetUI<Naninovel.UI.ITitleUI>() as MonoBehaviour;
                // Polls every quarter second of real time, so a zero timeScale does not stall the
                // search.
                if (titleUI == null) yield return new WaitForSecondsRealtime(0.25f);
            }
            Style(titleUI);
        }

        private void Style(MonoBehaviour titleUI)
        {
            // Every element built below is parented under this transform, so it lives and dies
            // with the title UI.
            var root = titleUI.transform;
            // The vignette doubles as the "styled" marker because it is built first, so a second
            // Style call on the same root adds nothing: the styler of a reloaded scene (the title
            // UI outlives it) only takes over the language updates.
            bool styled = root.Find("LTS_Vignette") != null;

            if (!styled)
            {
                // Build order matters: the credits button must exist before StyleButtons and
                // CollectMenuLabels so it is styled and gets the menu.credits key, and labels are
                // collected by their English captions before ApplyLanguageTexts overwrites them
                // with translations.
                BuildVignette(root);
                BuildLogo(root);
                BuildVersionLabel(root);
                BuildPatreonCard(root);
                BuildCreditsButton(root);
                StyleButtons(root);
                CollectMenuLabels(root);
                BuildLanguageRow(root);
            }
            ApplyLanguageTexts();
            if (LanguageManager.Instance != null)
            {
                // Removing before adding keeps the handler subscribed exactly once, even when
                // Style runs more than once on the same styler.
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChanged;
                LanguageManager.Instance.OnLanguageChanged += OnLanguageChanged;
            }

            if (!styled) Debug.Log("[TitleMenuStyler] Title menu styled (live-backdrop design).");
        }

        // Bottom-left tiny version read-out.
        private void BuildVersionLabel(Transform root)
        {
            var rt = NewRect("LTS_Version", root);
            // Anchors and pivot at the bottom-left corner, so the position is a 16 by 10 pixel
            // inset from that corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(16f, 10f);
            rt.sizeDelta = new Vector2(300f, 24f);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.text = "v0.4.1";
            t.fontSize = 14f;
            t.color = new Color(0.91f, 0.86f, 0.75f, 0.55f);
            t.alignment = TextAlignmentOptions.BottomLeft;
            // Decorative text must not take clicks away from the buttons.
            t.raycastTarget = false;
        }

        // Procedural soft radial vignette (transparent center → dark edges) so the menu
        // sits on the background without a PNG asset. Cached.
        private void BuildVignette(Transform root)
        {
            var rt = NewRect("LTS_Vignette", root);
            Stretch(rt);
            // As first sibling it renders behind every other child of the title UI.
            rt.SetAsFirstSibling();
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = VignetteSprite();
            img.color = Color.white;
            img.raycastTarget = false;
        }

        // Dark-at-edges, clear-at-center radial vignette.
        private static Sprite VignetteSprite()
        {
            if (vignetteCache != null) return vignetteCache;
            const int n = 256;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    // Maps the pixel index 0..255 to -1..1 on each axis; dividing by 1.41421 makes
                    // the corners reach d = 1.
                    var dx = x / (n - 1f) * 2f - 1f;
                    var dy = y / (n - 1f) * 2f - 1f;
                    var d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 1.41421f);
                    // Mostly clear center, darkening towards edges/corners (max ~0.95).
                    float a = 0.10f + 0.85f * Mathf.Pow(d, 2.2f);
                    // Worked values: the pixel at (128,128) has d near 0, so a is about 0.10 and
                    // alpha is 25; at (0,128) d is about 0.707, a is about 0.497 and alpha is 126;
                    // at (0,0) d clamps to 1, a = 0.95 and alpha is 242.
                    px[y * n + x] = new Color32(0, 0, 0, (byte)(Mathf.Clamp01(a) * 255));
                }
            tex.SetPixels32(px);
            // No mipmaps, and the second argument drops the CPU-side pixel copy, so the texture
            // cannot be read or edited after this call.
            tex.Apply(false, true);
            vignetteCache = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            return vignetteCache;
        }

        /// <summary>Logo at the top-right.</summary>
        private void BuildLogo(Transform root)
        {
            if (logoSprite == null) return;
            var rt = NewRect("LTS_Logo", root);
            var w = 640f;
            // Height follows the sprite's aspect ratio at a fixed width of 640; a 1024 by 512
            // sprite gives h = 320.
            var h = w * logoSprite.rect.height / logoSprite.rect.width;
            // Anchored at the top-right corner with a matching pivot, so the offset is 44 pixels
            // in from the right and 36 pixels down from the top.
            Anchor(rt, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-44f, -36f),
                new Vector2(w, h), new Vector2(1f, 1f));
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = logoSprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        /// <summary>Patreon promo card, bottom-right. Click opens the patron page.</summary>
        private void BuildPatreonCard(Transform root)
        {
            if (patreonSprite == null) return;

            var card = NewRect("LTS_Patreon", root);
            // The card is 420 by 240, with its bottom-right corner 40 pixels in from the right
            // edge and 84 pixels up from the bottom.
            Anchor(card, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-40f, 84f),
                new Vector2(420f, 240f), new Vector2(1f, 0f));
            card.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.07f, 0.95f);

            var art = NewRect("Art", card);
            Stretch(art);
            // Leaves a 6-pixel border of the dark card background around the art.
            art.offsetMin = new Vector2(6f, 6f);
            art.offsetMax = new Vector2(-6f, -6f);
            var img = art.gameObject.AddComponent<Image>();
            img.sprite = patreonSprite;
            img.raycastTarget = false;

            // Caption strip along the bottom of the art
            var strip = NewRect("CaptionStrip", card);
            // Passing a zero size makes Anchor leave sizeDelta alone, because the offsets below
            // set the strip's size.
            Anchor(strip, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 6f),
                Vector2.zero, new Vector2(0.5f, 0f));
            strip.offsetMin = new Vector2(6f, 6f);
            // The strip spans the bottom of the card inside the same 6-pixel border: from y = 6 to
            // y = 60, so it is 54 pixels tall.
            strip.offsetMax = new Vector2(-6f, 60f);
            var stripImg = strip.gameObject.AddComponent<Image>();
            stripImg.color = new Color(0f, 0f, 0f, 0.62f);
            stripImg.raycastTarget = false;

            // Created empty; ApplyLanguageTexts fills it from the menu.patreon key. The static
            // field is overwritten each time a card is built.
            patreonCaption = NewText("Caption", strip, "", 17f, LabelLight, TextAlignmentOptions.Center, FontStyles.Bold);
            Stretch(patreonCaption.rectTransform);
            patreonCaption.rectTransform.offsetMin = new Vector2(10f, 2f);
            patreonCaption.rectTransform.offsetMax = new Vector2(-10f, -2f);
            patreonCaption.enableAutoSizing = true;
            patreonCaption.fontSizeMin = 12f;
            patreonCaption.fontSizeMax = 19f;

            var button = card.gameObject.AddComponent<Button>();
            // The art image, not the card background, receives the button's colour tint.
            button.targetGraphic = img;
            var cb = button.colors;
            // Tint values above 1 brighten the art on hover instead of darkening it.
            cb.highlightedColor = new Color(1.22f, 1.22f, 1.18f);
            cb.pressedColor = new Color(0.85f, 0.85f, 0.85f);
            button.colors = cb;
            button.onClick.AddListener(() => Application.OpenURL(PatreonUrl));
            card.gameObject.AddComponent<HoverPop>();
        }

        /// <summary>Adds CREDITS (opens the styled credits panel) to the Naninovel title button
        /// panel, just above QUIT.</summary>
        private void BuildCreditsButton(Transform root)
        {
            var panel = root.Find("ButtonsPanel");
            // Returns early when the panel is missing or the credits button already exists, so the
            // button is never duplicated.
            if (panel == null || panel.Find("LTS_CreditsButton") != null) return;

            var go = new GameObject("LTS_CreditsButton",
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(panel, false);
            // If no credits panel controller exists, the null-conditional makes the click do
            // nothing.
            go.GetComponent<Button>().onClick.AddListener(() => CreditsPanelController.Instance?.Show());

            var label = NewText("Label", go.transform, "CREDITS", 24f, LabelLight,
                TextAlignmentOptions.Center, FontStyles.Bold);
            label.raycastTarget = false;

            // place it just above the QUIT button
            var exitIndex = -1;
            for (var i = 0; i < panel.childCount; i++)
            {
                var childLabel = panel.GetChild(i).GetComponentInChildren<TMP_Text>(true);
                // Captions are compared in upper case, so matching ignores case; a button without
                // text gives an empty caption and never matches.
                var caption = childLabel != null ? (childLabel.text ?? "").ToUpperInvariant() : "";
                if (caption.Contains("EXIT") || caption.Contains("QUIT")) { exitIndex = i; break; }
            }
            // Inserting at the index of the quit button pushes quit down by one; with buttons New,
            // Load, Settings, Quit and the new Credits, Credits takes index 3. If no quit button
            // is found, childCount - 1 is the last slot, where the button already sits.
            go.transform.SetSiblingIndex(exitIndex >= 0 ? exitIndex : panel.childCount - 1);
        }

        /// <summary>Restyles each native title button: kit art when available, otherwise a dark
        /// slab with a bright hover/press tint.</summary>
        private void StyleButtons(Transform root)
        {
            // Styles only buttons under a child named ButtonsPanel; without that panel the native
            // buttons stay unchanged.
            var panel = root.Find("ButtonsPanel");
            if (panel == null) return;

            var panelBg = panel.GetComponent<Image>();
            // Hides the panel's own background so the buttons sit directly on the vignette.
            if (panelBg != null) panelBg.enabled = false;

            // Button column at the middle-left of the screen.
            if (panel is RectTransform pr)
                Anchor(pr, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(84f, -10f),
                    new Vector2(470f, 460f), new Vector2(0f, 0.5f));

            // Left-aligned column; reuse the native layout group when present.
            var vlg = panel.GetComponent<VerticalLayoutGroup>();
            if (vlg == null) vlg = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 14f;                              // room for the hover/select scale-up
            vlg.childAlignment = TextAnchor.MiddleLeft;
            // Turning off child size control lets the fixed sizeDelta values set below stay in
            // effect.
            vlg.childControlWidth = false;
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = false;
            vlg.childForceExpandHeight = false;

            // Passing true includes inactive buttons, so hidden buttons are styled as well.
            foreach (var btn in panel.GetComponentsInChildren<Button>(true))
            {
                var label = btn.GetComponentInChildren<TMP_Text>(true);
                if (label != null && (label.text ?? "").ToUpperInvariant().Contains("CONTINUE"))
                {
                    // Destroy is deferred to the end of the frame, so later lookups during this
                    // frame can still find the object.
                    Destroy(btn.gameObject);   // remove CONTINUE
                    continue;
                }
                var brt = btn.transform as RectTransform;
                if (brt != null) brt.sizeDelta = new Vector2(390f, 78f);

                var bg = btn.GetComponent<Image>();
                // Short-circuits: UiKit.Button is called only when the kit is available and the
                // button has an Image, and the kit path is used only if that call returns true.
                var useKit = UiKit.Available && bg != null && UiKit.Button(btn);
                if (bg != null && !useKit)
                {
                    if (buttonSprite != null)
                    {
                        bg.sprite = buttonSprite;
                        bg.type = Image.Type.Simple;      // RAW Sprite Mode blows up as Sliced (20k+ verts)
                        bg.preserveAspect = false;
                    }
                    bg.color = SlabDark;                  // deep slab tint
                }
                if (!useKit)
                {
                    var cb = btn.colors;
                    cb.normalColor = Color.white;
                    // The Button multiplies this tint with the slab colour, so values above 1 make
                    // a much brighter hover.
                    cb.highlightedColor = new Color(2.6f, 3f, 1.2f);   // bright green-yellow hover
                    cb.pressedColor = new Color(1.6f, 1.9f, 0.9f);     // hot press flash
                    cb.fadeDuration = 0.08f;
                    btn.colors = cb;
                }
                // Kit buttons end up smaller, at 360 by 62, replacing the 390 by 78 set above.
                if (useKit && brt != null) brt.sizeDelta = new Vector2(360f, 62f);

                if (label != null)
                {
                    var lrt = label.rectTransform;
                    lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                    // Stretches the label over the button with 24 pixels of padding on the left
                    // and 16 on the right.
                    lrt.offsetMin = new Vector2(24f, 4f);
                    lrt.offsetMax = new Vector2(-16f, -4f);
                    label.color = useKit ? UiKit.Green : LabelLight;
                    // LabeledButton's label multiplier is set to the same kit green so its state
                    // tinting keeps the green label.
                    if (useKit && btn is LabeledButton lb) lb.LabelColorMultiplier = UiKit.Green;
                    label.fontStyle = useKit ? FontStyles.Bold : FontStyles.Bold | FontStyles.Italic;
                    label.characterSpacing = 4f;
                    // The quit or exit caption is matched in English here, before
                    // ApplyLanguageTexts replaces it.
                    if (useKit && ((label.text ?? "").ToUpperInvariant().Contains("QUIT")
                        || (label.text ?? "").ToUpperInvariant().Contains("EXIT")))
                    {
                        UiKit.Button(btn, true);                       // QUIT variant
                        label.color = UiKit.Red;
                    }
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 16f;
                    label.fontSizeMax = 28f;
                }
            }
        }

        /// <summary>
        /// Unsubscribes so the language manager does not call into a destroyed styler.
        /// </summary>
        private void OnDestroy()
        {
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(string code) => ApplyLanguageTexts();

        /// <summary>Captures each native button label + decides its translation key (by its
        /// original text), and wires SETTINGS to our custom panel.</summary>
        private void CollectMenuLabels(Transform root)
        {
            // Cleared only when styling runs, so labels from a title UI built earlier are dropped.
            menuLabels.Clear();
            var panel = root.Find("ButtonsPanel");
            if (panel == null) return;
            foreach (var btn in panel.GetComponentsInChildren<Button>(true))
            {
                var label = btn.GetComponentInChildren<TMP_Text>(true);
                if (label == null) continue;
                var t = (label.text ?? "").Trim().ToUpperInvariant();
                // The first matching test wins, so a caption containing both NEW and another
                // keyword gets menu.start; captions that match nothing get no key and are never
                // translated.
                string key = t.Contains("NEW") ? "menu.start"
                    : t.Contains("CONTINUE") ? "menu.continue"
                    : (t.Contains("EXIT") || t.Contains("QUIT")) ? "menu.quit"
                    : (t.Contains("SETTING") || t.Contains("OPTION")) ? "menu.settings"
                    : t.Contains("GALLERY") ? "gallery.title"
                    : t.Contains("CREDIT") ? "menu.credits"
                    : null;
                if (key != null) menuLabels.Add((label, key));

                // Our own Settings page replaces Naninovel's native settings dialog.
                if (key == "menu.settings")
                {
                    // Replacing the event discards every listener already attached, so only the
                    // custom settings panel opens.
                    btn.onClick = new Button.ButtonClickedEvent();   // drop native binding
                    btn.onClick.AddListener(() => SettingsMenuController.Instance?.Show());
                }
            }
        }

        /// <summary>Row of language chips, each labelled in its own script, at the
        /// bottom-right.</summary>
        private void BuildLanguageRow(Transform root)
        {
            // When the row already exists, langLabels keeps the chip labels registered when it was
            // first built.
            if (root.Find("LTS_LangRow") != null) return;       // already built
            langLabels.Clear();

            var row = NewRect("LTS_LangRow", root);
            bool newKit = UiKit.Available;
            // With the kit the row is 760 by 46 instead of 640 by 40, anchored by its bottom-right
            // corner 24 pixels in and 20 pixels up.
            Anchor(row, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 20f),
                new Vector2(newKit ? 760 : 640, newKit ? 46f : 40f), new Vector2(1f, 0f));

            var hlg = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 8f;
            hlg.childAlignment = TextAnchor.MiddleRight;
            // The group sizes each chip from its LayoutElement preferred width; heights are
            // stretched to the row.
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = true;

            foreach (var (code, text) in LocalizationTable.Languages)
            {
                var go = new GameObject("Lang_" + code, typeof(RectTransform), typeof(Image),
                    typeof(Button), typeof(LayoutElement));
                go.transform.SetParent(row, false);
                go.GetComponent<LayoutElement>().preferredWidth = 118f;
                go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);
                // The lambda captures this iteration's code, so each chip applies its own
                // language.
                go.GetComponent<Button>().onClick.AddListener(() =>
                    LanguageManager.Instance?.Apply(code));

                var label = NewText("Label", go.transform, text, 15f, Parchment,
                    TextAlignmentOptions.Center);
                Stretch(label.rectTransform);

                // kit chips fit their width to the text + padding
                if (UiKit.Button(go.GetComponent<Button>()))
                    go.GetComponent<LayoutElement>().preferredWidth = label.GetPreferredValues(text).x + 44f;

                langLabels.Add((code, label));
            }
        }

        /// <summary>
        /// Safe to call repeatedly; it only rewrites text and colours from the current language.
        /// </summary>
        private void ApplyLanguageTexts()
        {
            if (patreonCaption != null) patreonCaption.text = LocalizationTable.Get("menu.patreon");
            foreach (var (label, key) in menuLabels)
                if (label != null) label.text = LocalizationTable.Get(key);

            foreach (var (code, label) in langLabels)
            {
                if (label == null) continue;
                // The chip for the current language gets the highlight colour (kit green or
                // amber); every other chip gets the kit grey or parchment.
                label.color = code == LocalizationTable.CurrentLanguage ? (UiKit.Available ? UiKit.Green : Amber) : (UiKit.Available ? UiKit.Greyed : Parchment);
            }
        }

        // ── tiny helpers ──
        private static Sprite LoadSprite(string path)
        {
            // Tries a Sprite asset first, then falls back to a raw Texture2D at the same path.
            var s = Resources.Load<Sprite>(path);                 // PNGs are Sprite import type
            if (s != null) return s;
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) { Debug.LogWarning("[TitleMenuStyler] Missing UI art: Resources/" + path); return null; }
            // Wraps the whole texture in a new sprite with a centred pivot.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            // Passing false keeps local position, rotation and scale rather than preserving world
            // position.
            rt.SetParent(parent, false);
            return rt;
        }

        private static TMP_Text NewText(string name, Transform parent, string text, float size,
            Color color, TextAlignmentOptions align, FontStyles style = FontStyles.Normal)
        {
            var rt = NewRect(name, parent);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align; t.fontStyle = style;
            // Every created text ignores raycasts, so a label never blocks the button under it.
            t.raycastTarget = false;
            return t;
        }

        private static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly; callers that want padding set offsets afterwards.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        /// <summary>Sets anchors, pivot and position; size only when non-zero.</summary>
        private static void Anchor(RectTransform rt, Vector2 min, Vector2 max, Vector2 pos,
            Vector2 size, Vector2 pivot)
        {
            rt.anchorMin = min; rt.anchorMax = max; rt.pivot = pivot;
            rt.anchoredPosition = pos;
            // A zero size means the caller will set the size through offsets, as the caption strip
            // does.
            if (size != Vector2.zero) rt.sizeDelta = size;
        }

        private static Color Hex(string hex)
        {
            // Falls back to magenta when the string does not parse.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;
        }
    }

    /// <summary>Gentle hover pop, eased with an unscaled-time lerp towards the target
    /// scale.</summary>
    public class HoverPop : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Target scale while hovered; 1.045 makes the card 4.5 percent larger.
        /// </summary>
        [SerializeField] private float hoverScale = 1.045f;
        [SerializeField] private float speed = 10f;
        private float target = 1f;

        public void OnPointerEnter(PointerEventData e) { target = hoverScale; }
        public void OnPointerExit(PointerEventData e) { target = 1f; }

        /// <summary>
        /// Resets right away so a card disabled while hovered does not return enlarged.
        /// </summary>
        private void OnDisable() { target = 1f; transform.localScale = Vector3.one; }

        private void Update()
        {
            // Moves a fraction of the remaining gap each frame: at 60 fps with speed 10 the factor
            // is about 0.17. Unscaled time keeps it animating while the game is paused, and a
            // factor of 1 or more is clamped by Lerp, so the scale lands on the target.
            var s = Mathf.Lerp(transform.localScale.x, target, Time.unscaledDeltaTime * speed);
            // Only X and Y are scaled; Z stays at 1.
            transform.localScale = new Vector3(s, s, 1f);
        }
    }
}
