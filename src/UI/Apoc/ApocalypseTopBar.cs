/*
 * Builds a screen-space overlay canvas at runtime with a top-right menu bar, a wave panel holding
 * advance and speed nameplates plus a turning cog, and round dials, and wires each click to an
 * existing game controller. In live play, Start subscribes to scene loads and language changes and
 * sets static flags on other controllers so their own UI stands down. In PreviewMode those steps
 * are skipped and the state dials toggle local preview flags instead. Each frame, Update shows the
 * canvas only during gameplay, spins the cog, retries hiding the old HUD buttons until they are
 * found, and calls RefreshTexts only when a cached state changes. Build must run first, because
 * RefreshTexts returns early while canvasGo is null.
 */
using IxriVia.UI.Localization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxriVia.UI.Apoc
{
    /// <summary>
    /// Apocalypse redesign of the gallery/settings/story/advance/speed buttons: a
    /// machine menu bar with embossed greeble buttons, an advance nameplate plus a
    /// spinning precision cog showpiece, round control dials with live state
    /// lights, and an always-visible help button.
    ///
    /// Hides the old TDTK rounds and their old wrapper buttons
    /// (ButtonGallery/ButtonStory) plus the perk-tree button while gameplay runs,
    /// and re-homes every function onto the new widgets. Each visual frame is a
    /// LayoutTag ("hud"/<element id>) so the layout editor can move, resize and
    /// hide it.
    /// </summary>
    public class ApocalypseTopBar : MonoBehaviour
    {
        /// <summary>
        /// Root of everything built here, created as a child of this object; it stays null until
        /// Build runs, and Update switches it on and off with the gameplay state.
        /// </summary>
        private GameObject canvasGo;
        private TMP_Text galleryLbl, storyLbl, perksLbl, settingsLbl;
        private TMP_Text advancePlateLbl, speedPlateLbl;
        private Image advancePlateScreen;
        private TMP_Text autoWaveDialLbl, speedDialLbl, autoFireLbl, helpLbl;
        private Image autoWaveDialFace, speedDialFace, autoFireDialFace;
        /// <summary>
        /// Each entry is the glow child made by Light, whose parent holds the valve image; the
        /// array is null for LightMode.None, has two entries for Sides and one for Top.
        /// </summary>
        private GameObject[] autoWaveLights, speedLights, autoFireLights;
        private RectTransform cogRt;
        /// <summary>
        /// Set by HideOldButtons once the old HUD is found, and cleared on every scene load so the
        /// next scene's old buttons get hidden too.
        /// </summary>
        private bool oldButtonsHidden;
        /// <summary>
        /// Counts down in unscaled time, so the 0.5 s rescan still runs while the game is paused at
        /// timeScale 0; it starts at 0, so the first gameplay frame scans at once.
        /// </summary>
        private float rescanTimer;

        // Preview-mode state (mock-up scene).
        public static bool PreviewMode;
        /// <summary>
        /// These replace the live controller states when PreviewMode is set; the dial clicks and
        /// PreviewToggle flip them.
        /// </summary>
        private bool previewAutoOn, previewSpeedOn, previewFireOn, previewEoc;
        /// <summary>
        /// Worked example: at timeScale 2 the cog turns 55 * 2 = 110 degrees per second; the
        /// negative sign in Update turns it clockwise.
        /// </summary>
        private const float CogSpin = 55f; // degrees per second at timeScale 1

        // Last shown states, so texts are only refreshed on change.
        private bool lastAutoOn, lastSpeedOn, lastFireOn, lastEoc, lastRunning;

        /// <summary>
        /// Chooses which state lights RoundDial adds: none, one valve on each side, or one valve
        /// above.
        /// </summary>
        private enum LightMode
        {
            None = 0,
            Sides = 1,
            Top = 2
        }

        /// <summary>
        /// PreviewMode is read here, so it must be set before this component's Start runs.
        /// </summary>
        void Start()
        {
            // A mock-up scene subscribes to nothing and leaves the other controllers' UI flags
            // untouched.
            if (!PreviewMode)
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
                if (LanguageManager.Instance != null)
                    LanguageManager.Instance.OnLanguageChanged += OnLanguageChanged;

                // Take over the HUD auto-fire icon (the dial is the toggle now), the
                // auto-advance banner (the dial sits in its place), the endless UI and
                // the tutorial's own help button.
                AutoFireHudToggle.Suppressed = true;
                AutoAdvanceController.ExternalUi = true;
                Core.EndlessSurvivalController.ExternalEndlessUi = true;
                TutorialOverlayController.HelpButtonSuppressed = true; // corner dial replaces it
            }
            // Build runs in both modes, so the preview shows the same widgets.
            Build();
        }

        void OnDestroy()
        {
            // The language handler is removed in both modes; removing a handler that was never
            // added does nothing for a C# event.
            if (!PreviewMode)
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            if (LanguageManager.Instance != null)
                LanguageManager.Instance.OnLanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// All localized captions are looked up only in RefreshTexts, so a language change just
        /// reruns it.
        /// </summary>
        void OnLanguageChanged(string code) => RefreshTexts();

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
        {
            // Clearing the flag is enough: the next gameplay Update whose timer has run out calls
            // HideOldButtons again.
            oldButtonsHidden = false;
        }

        // ------------------------------------------------------------------ build

        void Build()
        {
            canvasGo = new GameObject("Canvas_ApocTopBar",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sortingOrder.
            canvas.sortingOrder = 30;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A 0.5 match blends width and height scaling logarithmically; e.g. at 3840x1080 the
            // scale is 2^(0.5*log2(2) + 0.5*log2(1)) ≈ 1.41.
            scaler.matchWidthOrHeight = 0.5f;

            var root = canvasGo.transform;

            // ---- permanent top-right menu bar (gallery / story / perks / settings) ----
            var bar = Tag(UiSprites.Panel(root, "MenuBar"), "menu_bar");
            // A top-right anchor and pivot make anchoredPosition an offset from that corner: 56
            // reference pixels left and 14 down.
            var barRt = (RectTransform)bar.transform;
            barRt.anchorMin = barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 1f);
            barRt.anchoredPosition = new Vector2(-56f, -14f);
            barRt.sizeDelta = new Vector2(760f, 46f);
            // rightX starts at the bar's right edge; each BarButton call places its button there
            // and moves rightX 190 left, so the call order fixes the right-to-left order: settings
            // at 0, perks -190, story -380, gallery -570.
            float rightX = 0f;
            settingsLbl = BarButton(bar.transform, "btn_settings", ref rightX, OnSettings);
            perksLbl    = BarButton(bar.transform, "btn_perks",    ref rightX, OnPerks);
            storyLbl    = BarButton(bar.transform, "btn_story",    ref rightX, OnStory);
            galleryLbl  = BarButton(bar.transform, "btn_gallery",  ref rightX, OnGallery);

            // always-visible help button — a corner dial that opens the gameplay
            // tutorial; kept out of the menu bar.
            RoundDial(canvasGo.transform, "btn_help", new Vector2(-100f, -92f), 56f,
                new Vector2(1f, 1f), out helpLbl, out _, out _, LightMode.None, OnHelp);
            // Set after RoundDial, which creates every dial label at size 20.
            helpLbl.fontSize = 34f;

            // ---- wave panel: advance nameplate + spinning cog (left), speed plate (right) ----
            var wave = Tag(UiSprites.Panel(root, "WavePanel"), "wave_panel");
            var waveRt = (RectTransform)wave.transform;
            waveRt.anchorMin = waveRt.anchorMax = new Vector2(1f, 1f);
            waveRt.pivot = new Vector2(1f, 1f);
            // Sits 70 px down, just below the menu bar, whose bottom edge is at -14 - 46 = -60.
            waveRt.anchoredPosition = new Vector2(-202f, -70f);
            waveRt.sizeDelta = new Vector2(540f, 46f);

            // cog sits just left of the advance plate's left edge (plate spans about
            // x = -247..-29) so it reads as the plate's emblem.
            var cogAssembly = Tag(UiSprites.Panel(wave.transform, "CogAssembly"), "cog_assembly");
            var ca = (RectTransform)cogAssembly.transform;
            // The assembly is centred at x = -268, left of the advance plate.
            ca.anchoredPosition = new Vector2(-268f, 2f);
            ca.sizeDelta = new Vector2(70f, 90f);
            var cog = UiSprites.Img(cogAssembly.transform, "Cog",
                "SPR_Apocalypse_Greeble_Cog_02", new Vector2(-14f, 2f), new Vector2(56f, 56f));
            // Only the cog's transform is kept, so Update turns the cog while the mechanism beside
            // it stays still.
            cogRt = (RectTransform)cog.transform;
            UiSprites.Img(cogAssembly.transform, "Mechanism",
                "SPR_Apocalypse_Greeble_Mechanism_01", new Vector2(10f, 6f), new Vector2(50f, 76f));

            // Centre -138 with width 218 gives the -247..-29 span noted above; the speed plate at
            // 118 spans 9..227, and the divider at -10 sits between the two plates.
            advancePlateLbl = Plate(wave.transform, "plate_advance", new Vector2(-138f, 0f),
                out advancePlateScreen, OnAdvance);
            // speed nameplate: no click of its own — the speed dial drives time scale.
            speedPlateLbl = Plate(wave.transform, "plate_speed", new Vector2(118f, 0f),
                out _, null);
            UiSprites.Img(wave.transform, "Divider", "SPR_Apocalypse_Greeble_BarEnd_04",
                new Vector2(-10f, 0f), new Vector2(34f, 46f));

            // ---- round dials: auto-wave + time scale + auto-fire ----
            RoundDial(canvasGo.transform, "dial_autowave", new Vector2(-448f, -136f), 74f,
                new Vector2(1f, 1f), out autoWaveDialLbl, out autoWaveDialFace,
                out autoWaveLights, LightMode.Sides, OnAutoWave);
            // Caption size; RefreshTexts switches this between 17 for the caption and 30 for the
            // countdown.
            autoWaveDialLbl.fontSize = 17f;
            RoundDial(canvasGo.transform, "dial_speed", new Vector2(-192f, -136f), 74f,
                new Vector2(1f, 1f), out speedDialLbl, out speedDialFace,
                out speedLights, LightMode.Sides, OnSpeed);
            // bigger auto-fire dial, anchored to the bottom-right corner.
            RoundDial(canvasGo.transform, "dial_autofire", new Vector2(-90f, 120f), 116f,
                new Vector2(1f, 0f), out autoFireLbl, out autoFireDialFace,
                out autoFireLights, LightMode.Top, OnAutoFire);
            autoFireLbl.fontSize = 24f;

            // Runs once every tagged element exists under the canvas, with the same "hud" screen
            // id that Tag writes; RefreshTexts then fills the empty labels.
            HudLayout.ApplyStructure(canvasGo.transform, "hud");
            RefreshTexts();
        }

        /// <summary>
        /// Builds one 172-wide button right-aligned at rightX; the 190 step leaves an 18 px gap
        /// between neighbours.
        /// </summary>
        private TMP_Text BarButton(Transform bar, string id, ref float rightX,
                                   UnityEngine.Events.UnityAction onClick)
        {
            var go = Tag(UiSprites.Panel(bar, id), id);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(rightX, 0f);
            rt.sizeDelta = new Vector2(172f, 46f);
            UiSprites.Img(go.transform, "Frame", "SPR_Apocalypse_Greeble_Bars_01",
                Vector2.zero, new Vector2(172f, 46f));
            UiSprites.Img(go.transform, "Screen", "SPR_Apocalypse_Box_Background_01",
                Vector2.zero, new Vector2(158, 32));
            // The hinge at x = -96 lies just past the button's left edge (half width 86), bridging
            // the gap to the next button; gallery is the leftmost button, so it has no neighbour
            // and gets no link.
            if (id != "btn_gallery")
                UiSprites.Img(go.transform, "Link", "SPR_Apocalypse_Greeble_Hinge_01",
                    new Vector2(-96f, 0f), new Vector2(34f, 22f));
            // Starts empty; the returned label gets its localized text in RefreshTexts.
            var txt = UiSprites.Label(go.transform, "Text", "", 26f,
                UiSprites.TerminalGreen, Vector2.zero, new Vector2(156f, 46f));
            UiSprites.MakeClickable(go).onClick.AddListener(onClick);
            rightX -= 190f;
            return txt;
        }

        /// <summary>
        /// Like BarButton, but placed by an explicit position, and it also hands back the screen
        /// image; a null onClick adds no click handling at all.
        /// </summary>
        private TMP_Text Plate(Transform parent, string id, Vector2 pos,
                               out Image screen, UnityEngine.Events.UnityAction onClick)
        {
            var go = Tag(UiSprites.Panel(parent, id), id);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(218f, 44f);
            UiSprites.Img(go.transform, "Handle", "SPR_Apocalypse_Greeble_Capacitor_01",
                new Vector2(0f, 26f), new Vector2(64f, 22f));
            UiSprites.Img(go.transform, "Frame", "SPR_Apocalypse_Greeble_Bars_01",
                Vector2.zero, new Vector2(218, 44));
            screen = UiSprites.Img(go.transform, "Screen", "SPR_Apocalypse_Box_Background_01",
                Vector2.zero, new Vector2(204f, 30f));
            var lbl = UiSprites.Label(go.transform, "Text", "", 26f,
                UiSprites.TerminalGreen, Vector2.zero, new Vector2(202f, 44f));
            if (onClick != null) UiSprites.MakeClickable(go).onClick.AddListener(onClick);
            return lbl;
        }

        /// <summary>
        /// All parts scale with size; e.g. size 74 gives a 96.2 ring, a 69.56 face, and side lights
        /// at x = ±53.28 that are 22.2 wide; size 116 puts the top light at y = 90.48, 39.44 wide.
        /// </summary>
        private GameObject RoundDial(Transform parent, string id, Vector2 pos, float size,
            Vector2 anchor, out TMP_Text label, out Image face, out GameObject[] lights,
            LightMode mode, UnityEngine.Events.UnityAction onClick)
        {
            var go = Tag(UiSprites.Panel(parent, id), id);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(size, size);
            // Full greeble ring, rotated 180.
            UiSprites.Img(go.transform, "Ring", "SPR_Apocalypse_WeaponWheel_01_N",
                Vector2.zero, new Vector2(size * 1.30f, size * 1.30f), 180f);
            face = UiSprites.Img(go.transform, "Face", "SPR_Apocalypse_Dial_Background_01",
                Vector2.zero, new Vector2(size * 0.94f, size * 0.94f));

            // Left null for LightMode.None, which SetLights treats as nothing to update.
            lights = null;
            if (mode == LightMode.Sides)
            {
                lights = new GameObject[2];
                for (int s = 0; s < 2; s++)
                {
                    // s = 0 gives the left valve (-1) and s = 1 the right (+1); rotating by side *
                    // 90 makes the pair mirror each other.
                    float side = s == 0 ? -1f : 1f;
                    lights[s] = Light(go.transform, "Light" + s,
                        new Vector2(side * (size * 0.72f), 0f), size * 0.30f, side * 90f);
                }
            }
            else if (mode == LightMode.Top)
            {
                lights = new GameObject[1];
                lights[0] = Light(go.transform, "LightTop",
                    new Vector2(0f, size * 0.78f), size * 0.34f, 0f);
            }

            label = UiSprites.Label(go.transform, "Text", "", 20f,
                UiSprites.TerminalGreen, new Vector2(0f, 0f), new Vector2(size * 0.92f, size));
            UiSprites.MakeClickable(go).onClick.AddListener(onClick);
            return go;
        }

        // Gauge indicator: a valve sprite whose glow layer is the state light
        // (hidden = off, shown in warm gold = on).
        private GameObject Light(Transform parent, string name, Vector2 pos, float width,
                                 float rotation)
        {
            // The valve is 1.45 times as tall as it is wide; the glow is placed 12% of the width
            // above its centre.
            var holder = UiSprites.Img(parent, name, "SPR_Apocalypse_Greeble_Valve_01",
                pos, new Vector2(width, width * 1.45f), rotation);
            var lit = UiSprites.Img(holder.transform, "Glow",
                "SPR_Apocalypse_Greeble_Valve_01_Glow",
                new Vector2(0f, width * 0.12f), new Vector2(width * 1.15f, width * 1.00f));
            lit.color = new Color(1f, 0.85f, 0.35f, 0.95f);
            // Starts hidden, which is the off state; the returned glow's parent is the valve image
            // that SetLights tints.
            lit.gameObject.SetActive(false);
            return lit.gameObject; // the lit layer is the indicator's on-state
        }

        /// <summary>
        /// Every element gets screen id "hud", matching the id passed to the HudLayout calls.
        /// </summary>
        private static GameObject Tag(GameObject go, string elementId)
        {
            var tag = go.AddComponent<LayoutTag>();
            tag.screenId = "hud";
            tag.elementId = elementId;
            return go;
        }

        /// <summary>
        /// Multiplies the valve sprite to grey while its light is off.
        /// </summary>
        private static readonly Color ValveOffTint = new Color(0.45f, 0.45f, 0.45f);

        private static bool EditBlocked => false;

        // ---------------------------------------------------------------- actions

        private void OnGallery()
        {
            if (PreviewMode || EditBlocked) return;
            // Looks up the controller on each click; if none is in the scene, the null-conditional
            // call does nothing.
            FindFirstObjectByType<CGGalleryController>()?.Open();
        }
        private void OnStory()
        {
            if (PreviewMode || EditBlocked) return;
            FindFirstObjectByType<StoryReplayController>()?.Open();
        }
        private void OnPerks()
        {
            if (PreviewMode || EditBlocked) return;
            // Same delegate TDTK's hidden perk button invokes — opens its perk screen.
            TDTK.UIHUDButton.onPerkScreenOverrideE?.Invoke();
        }
        private void OnSettings()
        {
            if (PreviewMode || EditBlocked) return;
            FindFirstObjectByType<SettingsMenuController>()?.Show();
        }
        private void OnHelp()
        {
            if (PreviewMode || EditBlocked) return;
            TutorialOverlayController.Instance?.Show();
        }

        /// <summary>
        /// At end of content the plate starts one endless run and does nothing while a run is
        /// active; otherwise it fires the old HUD's advance delegate.
        /// </summary>
        private void OnAdvance()
        {
            if (EditBlocked) return;
            // In preview a click only flips the end-of-content look.
            if (PreviewMode) { previewEoc = !previewEoc; RefreshTexts(); return; }
            var eoc = Core.EndOfContentController.Instance;
            if (eoc != null && eoc.IsAtEndOfContent)
            {
                if (!Core.EndlessSurvivalController.Running)
                    Core.EndlessSurvivalController.Instance?.RequestStartRun();
            }
            else TDTK.UIHUDButton.onAdvanceOverrideE?.Invoke();
            RefreshTexts();
        }

        private void OnAutoWave()
        {
            if (EditBlocked) return;
            if (PreviewMode) { previewAutoOn = !previewAutoOn; RefreshTexts(); return; }
            // Refreshes at once instead of waiting for the next frame's change check.
            AutoAdvanceController.AutoEnabled = !AutoAdvanceController.AutoEnabled;
            RefreshTexts();
        }

        private void OnSpeed()
        {
            if (EditBlocked) return;
            if (PreviewMode) { previewSpeedOn = !previewSpeedOn; RefreshTexts(); return; }
            // Any scale above 1 (e.g. 3) returns to 1; anything at or below 1, including a paused
            // 0 or 0.5, becomes 2.
            Time.timeScale = Time.timeScale > 1f ? 1f : 2f;
            RefreshTexts();
        }

        private void OnAutoFire()
        {
            if (EditBlocked) return;
            if (PreviewMode) { previewFireOn = !previewFireOn; RefreshTexts(); return; }
            var tc = Towers.PlayerTurretController.Instance;
            if (tc != null)
            {
                // Without a turret controller nothing toggles, but the labels are still refreshed.
                tc.SetAutoFire(!tc.AutoFire);
            }
            RefreshTexts();
        }

        // Force a visual state (preview of on/off/end-of-content states).
        public void PreviewToggle(string which)
        {
            switch (which)
            {
                case "auto": previewAutoOn = !previewAutoOn; break;
                case "speed": previewSpeedOn = !previewSpeedOn; break;
                case "fire": previewFireOn = !previewFireOn; break;
                case "endless": previewEoc = !previewEoc; break;
            }
            RefreshTexts();
        }

        // ----------------------------------------------------------- per-frame ---

        void Update()
        {
            // Preview returns before the visibility check, so the canvas stays shown; the cog uses
            // a 2x multiplier only when preview speed is on.
            if (PreviewMode)
            {
                // mock-up: always visible; cog turns at the real in-game ratio for
                // the forced speed state
                if (cogRt != null)
                    cogRt.Rotate(0f, 0f, -CogSpin * (previewSpeedOn ? 2f : 1f) * Time.unscaledDeltaTime);
                return;
            }

            var session = Core.GameSession.Instance;
            // The canvas is shown only while a session exists, its mode is Gameplay, and no old
            // HUD screen is open.
            bool gameplay = session != null && session.Mode == Core.AppMode.Gameplay
                            && !OldHudBarGate.ScreenOpen;
            if (canvasGo != null && canvasGo.activeSelf != gameplay)
                canvasGo.SetActive(gameplay);
            // While hidden, the cog, the rescans and the state checks all pause.
            if (!gameplay) return;

            // Cog turns faster as time scale rises, and stops at 0x.
            if (cogRt != null && Time.timeScale > 0f)
                cogRt.Rotate(0f, 0f, -CogSpin * Time.timeScale * Time.unscaledDeltaTime);

            // Periodic re-scan until the old buttons are found; reset on scene load.
            rescanTimer -= Time.unscaledDeltaTime;
            if (!oldButtonsHidden && rescanTimer <= 0f)
            {
                rescanTimer = 0.5f;
                // If the old HUD is not found yet, HideOldButtons returns without setting the
                // flag, so it is retried every 0.5 s.
                HideOldButtons();
            }

            RefreshDialStates();
        }

        /// <summary>Hide TDTK's old HUD rounds and the replaced game buttons.</summary>
        private void HideOldButtons()
        {
            var hud = FindAnyObjectByType<TDTK.UIHUDButton>();
            if (hud == null) return;

            // Each old round is hidden only when both its holder and its root object exist.
            if (hud.buttonSpawn?.rootObj != null) hud.buttonSpawn.rootObj.SetActive(false);
            if (hud.buttonFF?.rootObj != null) hud.buttonFF.rootObj.SetActive(false);
            if (hud.buttonPause?.rootObj != null) hud.buttonPause.rootObj.SetActive(false);
            if (hud.buttonPerk?.rootObj != null) hud.buttonPerk.rootObj.SetActive(false);

            // The old wrapper buttons live beside the TDTK HUD.
            var searchRoot = hud.transform.parent != null ? hud.transform.parent : hud.transform;
            foreach (var name in new[] { "ButtonGallery", "ButtonStory" })
            {
                var t = FindDeep(searchRoot, name);
                if (t != null) t.gameObject.SetActive(false);
            }
            // Set even when no wrapper button was found, so they are not searched again until the
            // next scene load.
            oldButtonsHidden = true;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Passing true includes inactive objects and the root itself; the first match in
            // hierarchy order wins, and no match returns null.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Reads the same values as the live branch of RefreshTexts and calls it only when one
        /// differs, so most frames cost just the comparisons.
        /// </summary>
        private void RefreshDialStates()
        {
            bool eoc = Core.EndOfContentController.Instance != null
                       && Core.EndOfContentController.Instance.IsAtEndOfContent;
            bool runEndless = Core.EndlessSurvivalController.Running;
            bool auto = AutoAdvanceController.AutoEnabled;
            bool fast = Time.timeScale > 1f;
            var tc = Towers.PlayerTurretController.Instance;
            bool fire = tc != null && tc.AutoFire;
            // Compared as whole seconds, so the label changes once per second: 16.2 and 16.9 both
            // round up to 17.
            int secs = Mathf.CeilToInt(AutoAdvanceController.CountdownSeconds);

            if (eoc != lastEoc || runEndless != lastRunning || auto != lastAutoOn
                || fast != lastSpeedOn || fire != lastFireOn || secs != lastCountdown)
                RefreshTexts();
        }

        private void RefreshTexts()
        {
            // Nothing has been built yet before Build, so there is nothing to write to.
            if (canvasGo == null) return;

            galleryLbl.text = LocalizationTable.Get("hud.gallery");
            storyLbl.text = LocalizationTable.Get("hud.story");
            perksLbl.text = LocalizationTable.Get("hud.perks");
            settingsLbl.text = LocalizationTable.Get("hud.settings");
            helpLbl.text = "?";

            bool eoc, runEndless, auto, fast, fire; float countdown;
            if (PreviewMode)
            {
                eoc = previewEoc; runEndless = false; auto = previewAutoOn;
                fast = previewSpeedOn; fire = previewFireOn;
                // A positive value makes the auto dial show "17" while preview auto is on; -1
                // shows the caption.
                countdown = auto ? 17f : -1f; // preview pretends auto has ticked for a bit
            }
            else
            {
                var eocC = Core.EndOfContentController.Instance;
                eoc = eocC != null && eocC.IsAtEndOfContent;
                runEndless = Core.EndlessSurvivalController.Running;
                auto = AutoAdvanceController.AutoEnabled;
                fast = Time.timeScale > 1f;
                var tc = Towers.PlayerTurretController.Instance;
                fire = tc != null && tc.AutoFire;
                countdown = AutoAdvanceController.CountdownSeconds;
                // The cache is written only here, so preview refreshes leave it untouched.
                lastEoc = eoc; lastRunning = runEndless; lastAutoOn = auto;
                lastSpeedOn = fast; lastFireOn = fire; lastCountdown = Mathf.CeilToInt(countdown);
            }

            // Advance nameplate.
            if (eoc)
            {
                advancePlateLbl.text = LocalizationTable.Get("endless.button");
                // Once content has ended, the plate shows the endless caption: green while a run
                // is active, red until one starts.
                advancePlateLbl.color = runEndless ? UiSprites.TerminalGreen : UiSprites.TerminalRed;
            }
            else
            {
                advancePlateLbl.text = LocalizationTable.Get("hud.advance_wave");
                advancePlateLbl.color = UiSprites.TerminalGreen;
            }

            // Auto-wave dial: seconds counter while ticking, else the caption;
            // the side lights show the state (gold = on).
            if (auto && countdown > 0f)
            {
                // Rounded up, so 3.2 seconds left reads "4"; zero or a negative countdown falls
                // through to the caption.
                autoWaveDialLbl.text = Mathf.CeilToInt(countdown).ToString();
                autoWaveDialLbl.fontSize = 30f;
            }
            else
            {
                autoWaveDialLbl.text = LocalizationTable.Get("hud.auto_wave");
                autoWaveDialLbl.fontSize = 17f;
            }
            // The colour follows the on state, not whether the countdown is running.
            autoWaveDialLbl.color = auto ? UiSprites.TerminalGreen : UiSprites.TerminalRed;
            SetLights(autoWaveLights, auto);

            speedPlateLbl.text = LocalizationTable.Get("hud.speed2x");

            // Speed dial: ON/OFF.
            speedDialLbl.text = LocalizationTable.Get(fast ? "hud.on" : "hud.off");
            // Green means 2x is on; red means normal or paused speed.
            speedDialLbl.color = fast ? UiSprites.TerminalGreen : UiSprites.TerminalRed;
            SetLights(speedLights, fast);

            autoFireLbl.text = LocalizationTable.Get("hud.autofire_short");
            autoFireLbl.color = fire ? UiSprites.TerminalGreen : UiSprites.TerminalRed;
            SetLights(autoFireLights, fire);

            // Reapply the layout editor's text overrides.
            HudLayout.ReapplyTextOverrides(canvasGo.transform, "hud");
        }

        /// <summary>
        /// Skips null entries and calls SetActive only when the state actually differs.
        /// </summary>
        private static void SetLights(GameObject[] lights, bool on)
        {
            if (lights == null) return;
            foreach (var light in lights)
            {
                if (light == null) continue;
                if (light.activeSelf != on) light.SetActive(on);
                // Dim the valve body while the light is off.
                var back = light.transform.parent != null ? light.transform.parent.GetComponent<Image>() : null;
                if (back != null) back.color = on ? Color.white : ValveOffTint;
            }
        }

        /// <summary>
        /// Stays -1 until the live branch of RefreshTexts first runs, then holds the rounded-up
        /// countdown last shown.
        /// </summary>
        private int lastCountdown = -1;
    }
}
