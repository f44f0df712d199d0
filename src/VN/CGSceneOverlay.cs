using System.Collections.Generic;
using System.Text.RegularExpressions;
using Naninovel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace IxriVia.VN
{
    /// <summary>
    /// Pose/angle cycling for the playing CG scene. ShowAndWait creates the UI, waits frame by frame, and returns once the
    /// player decides how the scene resolves:
    ///
    ///   - Continue: returns false, panel hidden.
    ///   - Finish: returns true, panel hidden.
    ///
    /// Cancelling the token, or a completed token while CGBreak says to pass through, also ends the wait (false).
    /// The CG is data-driven off the actor's own variant: appearance "CG_Ember_1_p2_a3" → pose 2 angle 3, and only
    /// video assets of the same CG family appear as cycle targets. Trust (waveCredits) is sampled once per open.
    /// </summary>
    public class CGSceneOverlay : MonoBehaviour
    {
        private const string VideoActorId = CGVideoBackground.ActorId;
        private const string VideoPathPrefix = "Backgrounds/CGVideo";

        // Highest landing pose seen in the current scene; poses up to it stay reachable.
        private static string revealedSceneId;
        private static int revealedPoseHiWater;

        // angle memory per pose: leaving a pose and re-entering restores the angle you left it on. Cleared with the scene.
        private static readonly Dictionary<int, int> lastAngleByPose = new Dictionary<int, int>();

        /// <summary>
        /// Forgets every revealed tier and remembered angle.
        /// </summary>
        public static void ResetRevealState()
        {
            revealedSceneId = null;
            revealedPoseHiWater = 0;
            lastAngleByPose.Clear();
        }

        /// <returns>True = Finish decision, false = Continue, cancellation or pass-through.</returns>
        public static async Awaitable<bool> ShowAndWait(
            AsyncToken token,
            string explicitVariant = null,
            bool allowPoseSwap = true,
            bool allowAngleSwap = true)
        {
            // One instance is created on first use and reused for every later open.
            if (instance == null) instance = Create();
            instance.ShowInternal(explicitVariant, allowPoseSwap, allowAngleSwap);
            try
            {
                // Stays in the loop until a Continue/Finish click, cancellation, or a completed
                // token while CGBreak.ShouldPassThrough() is true. Only the clicks set decided, so
                // the other exits return false.
                while (!token.Canceled && !instance.decided &&
                       !(token.Completed && CGBreak.ShouldPassThrough()))
                    await Async.NextFrame();
            }
            finally
            {
                // The panel is hidden on every exit, including cancellation and exceptions.
                instance.HideInternal();
            }
            // This is true only for a Finish click. decided keeps its value after HideInternal,
            // and ShowInternal resets it on the next open.
            return instance.decided && instance.finishRequested;
        }

        private void ShowInternal(string explicitVariant, bool poseSwapAllowed, bool angleSwapAllowed)
        {
            decided = false;
            finishRequested = false;
            swapBusy = false;
            // Update ignores key presses unless a wait is open.
            breakActive = true;
            uiHidden = false;
            allowPoseSwap = poseSwapAllowed;
            allowAngleSwap = angleSwapAllowed;
            BuildContext(explicitVariant);
            // Bring the actor to the requested variant first, if it differs from the current one.
            HealActorState(explicitVariant);
            EnsureVideoPlaying();
            PrewarmVariants();
            RefreshButtons();
            panel.SetActive(true);
        }

        // Break mode only: Hide hides the UI so the whole CG is visible, and any key brings it
        // back. Own Input.anyKeyDown poll because this wait has no break-listener registration.
        private void Update()
        {
            if (!breakActive || !uiHidden) return;
            // Input.anyKeyDown also fires for mouse buttons, so the click that pressed Hide would
            // show the panel again at once. Key presses are ignored until a later frame.
            if (Time.frameCount <= hiddenAtFrame) return; // the frame the UI was hidden on
            if (Input.anyKeyDown)
            {
                uiHidden = false;
                panel.SetActive(true);
            }
        }

        private void OnHide()
        {
            uiHidden = true;
            hiddenAtFrame = Time.frameCount;
            panel.SetActive(false);
        }

        private void HealActorState(string explicitVariant)
        {
            if (string.IsNullOrEmpty(explicitVariant)) return;
            var actor = VideoActor();
            if (actor == null) return;
            if (actor.Appearance == explicitVariant) return;
            // The change is not awaited. ShowInternal goes on while the 0.25 s crossfade runs, and
            // BuildContext already worked from explicitVariant.
            Async.Forget(actor.ChangeAppearance(explicitVariant, new Tween(0.25f), new Transition("Crossfade"), default));
        }

        private void PrewarmVariants()
        {
            // Only variants that are reachable now are prewarmed. Gated and unrevealed ones are
            // skipped.
            if (prefix == null || !(VideoActor() is CGVideoBackground video)) return;
            foreach (var p in allowedPoses)
                foreach (var a in anglesByPose[p])
                    Async.Forget(video.Prewarm($"{prefix}_p{p}_a{a}"));
        }

        private void HideInternal()
        {
            breakActive = false;
            uiHidden = false;
            if (panel != null) panel.SetActive(false);
        }

        private void BuildContext(string explicitVariant)
        {
            prefix = null;
            allowedPoses.Clear();
            anglesByPose.Clear();
            var variant = !string.IsNullOrEmpty(explicitVariant) ? explicitVariant : CurrentAppearance();
            var match = variant != null ? VariantRx.Match(variant) : Match.Empty;
            // If the variant doesn't parse, prefix stays null. The Pose and Angle buttons are then
            // hidden, and the reveal state is left alone.
            if (!match.Success) return;

            prefix = match.Groups["prefix"].Value;
            pose = int.Parse(match.Groups["pose"].Value);
            angle = int.Parse(match.Groups["angle"].Value);
            var trust = CurrentTrust();
            var scene = CurrentSceneId();

            // New scene → drop revealed tiers and angle memory.
            if (scene != revealedSceneId)
            {
                revealedSceneId = scene;
                revealedPoseHiWater = 0;
                lastAngleByPose.Clear();
            }
            // The high-water mark never goes down within a scene. If a scene lands on pose 2 and
            // then on pose 1, poses up to 2 stay reachable.
            maxRevealedPose = Mathf.Max(pose, revealedPoseHiWater); // the landing pose is always reachable
            revealedPoseHiWater = maxRevealedPose;
            AngleGates.TryGetValue(scene, out var angleGateTable);

            // Enumerate every declared variant of this CG family that exists as a Video asset.
            var videoAssets = new List<Asset>();
            Assets.CollectWithPrefix(VideoPathPrefix, videoAssets);
            foreach (var asset in videoAssets)
            {
                // LastIndexOf returning -1 gives index 0, so a path without a slash is used whole.
                var name = asset.FullPath.Substring(asset.FullPath.LastIndexOf('/') + 1);
                var m = VariantRx.Match(name);
                // The greedy prefix group takes everything before the final _pN_aN.
                // "CG_Ember_1_p2_a3" gives prefix CG_Ember_1, pose 2 and angle 3.
                if (!m.Success || m.Groups["prefix"].Value != prefix) continue;
                var assetPose = int.Parse(m.Groups["pose"].Value);
                var assetAngle = int.Parse(m.Groups["angle"].Value);

                // Gated variants stay hidden while trust is below their gate.
                if (angleGateTable != null && angleGateTable.TryGetValue((assetPose, assetAngle), out var gate) && trust < gate)
                    continue;

                if (!anglesByPose.TryGetValue(assetPose, out var angles))
                    anglesByPose[assetPose] = angles = new List<int>();
                // The same file name under two folders would otherwise add the angle twice.
                if (!angles.Contains(assetAngle)) angles.Add(assetAngle);
            }
            // The sort sets the cycle order to ascending and makes index 0 the lowest angle, which
            // first visits use.
            foreach (var list in anglesByPose.Values) list.Sort();
            // With angle swap off, the current pose's list shrinks to the displayed angle, so only
            // that variant is prewarmed; canAngle checks allowAngleSwap for every pose.
            if (!allowAngleSwap && anglesByPose.TryGetValue(pose, out var oneAngle)) { oneAngle.Clear(); oneAngle.Add(angle); }
            // This entry stays for the rest of the scene, so a later open still remembers the
            // angle.
            lastAngleByPose[pose] = angle; // the displayed variant counts as visited

            PoseGates.TryGetValue(scene, out var gateTable);
            // Only poses 1 through maxRevealedPose are offered, even when higher pose assets
            // exist. Example: max 3, assets for poses 1, 2, 3 and 5, gate {2: 8} and trust 5 give
            // [1, 3].
            for (var p = 1; p <= maxRevealedPose; p++)
            {
                if (!anglesByPose.ContainsKey(p)) continue;
                // If the landing pose is gated out, it is not in allowedPoses and IndexOf returns
                // -1 for it. OnPose then moves to the first allowed pose.
                if (gateTable != null && gateTable.TryGetValue(p, out var gate) && trust < gate) continue;
                allowedPoses.Add(p);
            }
        }

        private void RefreshButtons()
        {
            var known = prefix != null;
            var anglesForPose = known && anglesByPose.TryGetValue(pose, out var a) ? a : null;
            // Pose cycling needs at least two allowed poses as well as the allowPoseSwap flag.
            var canPose = known && allowPoseSwap && allowedPoses.Count > 1;
            var canAngle = known && allowAngleSwap && anglesForPose != null && anglesForPose.Count > 1;

            // Buttons are hidden, not just disabled, when the current variant isn't a CG variant.
            poseBtn.gameObject.SetActive(known);
            angleBtn.gameObject.SetActive(known);
            SetEnabled(poseBtn, poseLabel, canPose);
            SetEnabled(angleBtn, angleLabel, canAngle);

            poseLabel.text = canPose
                ? $"{Loc("cg.pose")} {allowedPoses.IndexOf(pose) + 1}/{allowedPoses.Count}"
                : Loc("cg.pose");
            angleLabel.text = canAngle
                ? $"{Loc("cg.angle")} {anglesForPose.IndexOf(angle) + 1}/{anglesForPose.Count}"
                : Loc("cg.angle");
        }

        private static void SetEnabled(Button btn, TMP_Text label, bool enabled)
        {
            btn.interactable = enabled;
            var c = label.color;
            // Disabled buttons keep their label, dimmed to 35% alpha.
            c.a = enabled ? 1f : 0.35f;
            label.color = c;
        }

        private void OnPose()
        {
            if (swapBusy || allowedPoses.Count < 2) return;
            var i = allowedPoses.IndexOf(pose);
            // The index wraps around. With allowed poses [1, 2, 4] and pose 4, the next pose is 1.
            pose = allowedPoses[(i + 1) % allowedPoses.Count];
            // Coming back to a pose restores the angle you left it on (if that variant is still unlocked); first visit uses the lowest.
            if (!lastAngleByPose.TryGetValue(pose, out angle) ||
                !(anglesByPose.TryGetValue(pose, out var angles) && angles.Contains(angle)))
                angle = anglesByPose[pose][0];
            lastAngleByPose[pose] = angle;
            SwapAppearance();
        }

        private void OnAngle()
        {
            if (swapBusy) return;
            if (!anglesByPose.TryGetValue(pose, out var angles) || angles.Count < 2) return;
            // An angle missing from the list gives IndexOf -1, so the next angle is angles[0].
            angle = angles[(angles.IndexOf(angle) + 1) % angles.Count];
            lastAngleByPose[pose] = angle;
            SwapAppearance();
        }

        private void OnContinue()
        {
            if (swapBusy) return;
            finishRequested = false;
            decided = true;
        }

        private void OnFinish()
        {
            if (swapBusy) return;
            finishRequested = true;
            decided = true;
        }

        private async void SwapAppearance()
        {
            var actor = VideoActor();
            if (actor == null) return;
            // Labels update before the 0.6 s crossfade starts. swapBusy then blocks every button
            // except Hide until the change settles, even when it throws.
            RefreshButtons();
            swapBusy = true;
            try
            {
                await actor.ChangeAppearance(
                    $"{prefix}_p{pose}_a{angle}",
                    new Tween(0.6f),
                    new Transition("Crossfade"),
                    default);
            }
            finally
            {
                swapBusy = false;
            }
        }

        private static IBackgroundActor VideoActor()
        {
            if (!Engine.Initialized) return null;
            var backgrounds = Engine.GetService<IBackgroundManager>();
            if (backgrounds == null || !backgrounds.ActorExists(VideoActorId)) return null;
            return backgrounds.GetActor(VideoActorId);
        }

        private static string CurrentAppearance() => VideoActor()?.Appearance;

        /// <summary>
        /// Scene id = the name of the Naninovel script being played, the key the per-scene gate tables use.
        /// </summary>
        private static string CurrentSceneId()
        {
            var path = Engine.GetService<IScriptPlayer>()?.MainTrack?.PlayedScript?.Path;
            // Without a played script the id is empty. No gate table matches, so nothing is gated.
            if (string.IsNullOrEmpty(path)) return "";
            var slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        private static float CurrentTrust()
        {
            var vars = Engine.GetService<ICustomVariableManager>();
            // With no variable, or a non-numeric one, trust is float.MaxValue, so every pose and
            // angle gate passes.
            if (vars == null || !vars.VariableExists("waveCredits")) return float.MaxValue;
            var v = vars.GetVariableValue("waveCredits");
            return v.Type == CustomVariableValueType.Numeric ? v.Number : float.MaxValue;
        }

        // Starts any enabled, idle VideoPlayer whose object is named after the current appearance.
        private void EnsureVideoPlaying()
        {
            foreach (var player in FindObjectsByType<VideoPlayer>(FindObjectsSortMode.None))
            {
                if (!player.isActiveAndEnabled || player.isPlaying) continue;
                // The GameObject name must equal the appearance string exactly, for example
                // "CG_Ember_1_p2_a3".
                if (player.gameObject.name != CurrentAppearance()) continue;
                player.Play();
            }
        }

        private static string Loc(string key) => IxriVia.UI.Localization.LocalizationTable.Get(key);

        /// <summary>Built in code — no prefab.</summary>
        private static CGSceneOverlay Create()
        {
            var go = new GameObject("CGSceneOverlay");
            // The overlay lives on across scene loads, and the static instance keeps pointing at
            // it.
            DontDestroyOnLoad(go);
            var overlay = go.AddComponent<CGSceneOverlay>();

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The overlay draws above screen-space canvases with a lower sorting order.
            canvas.sortingOrder = 500;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With a value of 0.5, scaling weighs width and height equally against the 1920×1080
            // reference.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();

            overlay.panel = new GameObject("Buttons");
            overlay.panel.transform.SetParent(go.transform, false);
            var panelRt = overlay.panel.AddComponent<RectTransform>();
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0f);
            panelRt.pivot = new Vector2(0.5f, 0f);
            // The panel is centred at the bottom of the screen, 36 reference units up.
            panelRt.anchoredPosition = new Vector2(0f, 36f);
            var layout = overlay.panel.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 14f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            // The layout sizes the buttons from their LayoutElement minimums of 190×58.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var fitter = overlay.panel.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            overlay.poseBtn = MakeButton(overlay.panel.transform, "Pose", out overlay.poseLabel, overlay.OnPose);
            overlay.angleBtn = MakeButton(overlay.panel.transform, "Angle", out overlay.angleLabel, overlay.OnAngle);
            MakeButton(overlay.panel.transform, "Continue", out var contLabel, overlay.OnContinue);
            MakeButton(overlay.panel.transform, "Finish", out var finLabel, overlay.OnFinish);
            overlay.hideBtn = MakeButton(overlay.panel.transform, "Hide", out var hideLabel, overlay.OnHide);
            contLabel.text = Loc("cg.advance");
            finLabel.text = Loc("cg.finish");
            hideLabel.text = Loc("cg.hide");
            overlay.panel.SetActive(false);
            return overlay;
        }

        /// <summary>Dark panel button with an upper-case label; the label is returned through <paramref name="label"/>.</summary>
        private static Button MakeButton(Transform parent, string name, out TMP_Text label, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = new Color(0.07f, 0.07f, 0.09f, 0.82f);
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = 190f;
            le.minHeight = 58f;
            var btn = go.AddComponent<Button>();
            var colors = btn.colors;
            colors.highlightedColor = new Color(1f, 0.85f, 0.4f, 1f);
            colors.pressedColor = new Color(1f, 0.7f, 0.2f, 1f);
            btn.colors = colors;
            // The bool it returns picks the label colour further down.
            var monochrome = IxriVia.UI.UiKit.Button(btn, false);
            btn.onClick.AddListener(onClick);

            var textGo = new GameObject("Label");
            textGo.transform.SetParent(go.transform, false);
            var rt = textGo.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(16f, 6f);
            rt.offsetMax = new Vector2(-16f, -6f);
            label = textGo.AddComponent<TextMeshProUGUI>();
            // The upper-case name shows until it is replaced: Continue, Finish and Hide right
            // after creation, Pose and Angle by RefreshButtons.
            label.text = name.ToUpperInvariant();
            label.fontSize = 26f;
            label.enableAutoSizing = true;
            label.fontSizeMin = 14f;
            label.fontSizeMax = 26f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = monochrome ? IxriVia.UI.UiKit.Green : Color.white;
            label.raycastTarget = false;
            return btn;
        }

        // Per scene: pose → trust needed before that pose can be selected.
        private static readonly Dictionary<string, Dictionary<int, int>> PoseGates =
            new Dictionary<string, Dictionary<int, int>>
            {
                ["CG_Riley_1"] = new Dictionary<int, int> { [2] = 8, [3] = 10 },
                ["CG_Riley_3"] = new Dictionary<int, int> { [4] = 30, [5] = 30 },
                ["CG_Val_1"] = new Dictionary<int, int> { [2] = 8, [3] = 10 },
                ["CG_Val_3"] = new Dictionary<int, int> { [2] = 25, [3] = 30 },
                ["CG_Ember_2"] = new Dictionary<int, int> { [2] = 15, [3] = 20, [4] = 20 },
                ["CG_Bambi_1"] = new Dictionary<int, int> { [2] = 8, [3] = 10 },
                ["CG_Misha_1"] = new Dictionary<int, int> { [2] = 8, [3] = 10 },
                ["CG_Misha_2"] = new Dictionary<int, int> { [3] = 15 },
                ["CG_Clara_1"] = new Dictionary<int, int> { [2] = 8, [3] = 10 },
                ["CG_Clara_2"] = new Dictionary<int, int> { [2] = 15, [3] = 20 },
                ["CG_Jade_1"] = new Dictionary<int, int> { [2] = 8 },
                ["CG_Jade_2"] = new Dictionary<int, int> { [3] = 15, [4] = 15 },
                ["CG_Nova_2"] = new Dictionary<int, int> { [2] = 15 },
            };

        /// <summary>
        /// Angle gate: variant (pose, angle) is hidden while trust &lt; N.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<(int pose, int angle), int>> AngleGates =
            new Dictionary<string, Dictionary<(int, int), int>>
            {
                // In CG_Ember_1, pose 1 angle 2 is hidden until trust reaches 8.
                ["CG_Ember_1"] = new Dictionary<(int, int), int> { [(1, 2)] = 8 },
            };

        private static readonly Regex VariantRx = new Regex(@"^(?<prefix>.+)_p(?<pose>\d+)_a(?<angle>\d+)$", RegexOptions.Compiled);

        private bool allowPoseSwap = true;
        private bool allowAngleSwap = true;
        private List<int> allowedPoses = new List<int>();
        private Dictionary<int, List<int>> anglesByPose = new Dictionary<int, List<int>>();

        private static CGSceneOverlay instance;

        private GameObject panel;
        private Button poseBtn;
        private Button angleBtn;
        private Button hideBtn;
        private TMP_Text poseLabel;
        private TMP_Text angleLabel;

        bool decided; // ShowAndWait fields — flipped by Continue/Finish clicks, polled by ShowAndWait's frame loop
        bool finishRequested;
        bool swapBusy; // pose/angle/decision clicks are ignored until the in-flight swap settles
        bool breakActive;
        bool uiHidden; // Hide → buttons parked, any key brings them back (ShowInternal resets it)
        int hiddenAtFrame;
        string prefix;
        int pose;
        int angle;

        int maxRevealedPose; // highest pose reachable now
    }
}
