using UnityEngine;
using UnityEngine.UI;
using Naninovel;
using TMPro;
using IxriVia.Audio;
using IxriVia.Core;
using IxriVia.UI.Localization;
using IxriVia.VN;

namespace IxriVia.UI
{
    /// <summary>
    /// UI banner that surfaces a pending story gate to the player. Pops up
    /// when a new chapter becomes available; player chooses View Now (which
    /// kicks off Naninovel playback) or Skip Story (which clears the gate and
    /// continues the run).
    /// </summary>
    public class StoryGateBanner : MonoBehaviour
    {
        [Header("UI references")]
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text messageLabel;
        [SerializeField] private Button viewButton;
        [SerializeField] private TMP_Text viewButtonLabel;
        [SerializeField] private Button skipButton;
        [SerializeField] private TMP_Text skipButtonLabel;

        /// <summary>
        /// True only from a View click until the gating script really ends. OnScriptStopped ignores
        /// every stop outside that window.
        /// </summary>
        private bool waitingForScriptEnd;
        private IScriptPlayer subscribedPlayer;
        private GameObject easterEgg;
        private bool kitApplied;

        private void Start()
        {
            if (panel != null)
                panel.SetActive(false);

            if (StoryUnlockController.Instance != null)
            {
                StoryUnlockController.Instance.OnStoryGateRaised  += OnGateRaised;
                StoryUnlockController.Instance.OnStoryGateCleared += OnGateCleared;
                // death-by-rollback also dropped the gate -> dismiss the banner
                StoryUnlockController.Instance.OnStoryGateDropped += OnGateDropped;
            }
            else
            {
                Debug.LogWarning("[StoryGateBanner] StoryUnlockController.Instance is null at Start.");
            }

            if (viewButton != null)
                viewButton.onClick.AddListener(OnViewClicked);
            if (skipButton != null)
                skipButton.onClick.AddListener(OnSkipClicked);
            // A static event. It is removed in OnDestroy, otherwise a destroyed banner would keep
            // receiving calls.
            SettingsMenuController.BeforeVnAbandonedForMenu += OnVnAbandonedForMenu;

            ApplyLocalizedLabels();

            // A gate may already be pending when this banner starts in gameplay mode;
            // show it right away.
            if (StoryUnlockController.Instance != null
                && StoryUnlockController.Instance.PendingGateValidForCurrentSave()
                && GameSession.Instance != null
                && GameSession.Instance.Mode == AppMode.Gameplay)
            {
                // Covers a gate raised before this Start subscribed to OnStoryGateRaised.
                OnGateRaised(StoryUnlockController.Instance.PendingGate);
            }
        }

        private void OnDestroy()
        {
            if (StoryUnlockController.Instance != null)
            {
                StoryUnlockController.Instance.OnStoryGateRaised  -= OnGateRaised;
                StoryUnlockController.Instance.OnStoryGateCleared -= OnGateCleared;
                StoryUnlockController.Instance.OnStoryGateDropped -= OnGateDropped;
            }
            UnsubscribePlayer();
            SettingsMenuController.BeforeVnAbandonedForMenu -= OnVnAbandonedForMenu;
        }

        /// <summary>The VN was abandoned for the menu -> stop waiting for its end.</summary>
        private void OnVnAbandonedForMenu()
        {
            waitingForScriptEnd = false;
            UnsubscribePlayer();
        }

        private void OnGateDropped()
        {
            if (panel != null) panel.SetActive(false);
        }

        private void ApplyLocalizedLabels()
        {
            if (viewButtonLabel != null) viewButtonLabel.text = LocalizationTable.Get("story.view");
            if (skipButtonLabel != null) skipButtonLabel.text = LocalizationTable.Get("story.skip");
        }

        private void OnGateRaised(StoryUnlockController.WaveUnlock unlock)
        {
            // Pure-image arrival cinematic is the default; TryPlay falls back to the panel
            // for chapters without one, already played, or when no cinematic is assigned.
            var cine = StoryArrivalCinematic.Instance;
            // True means the cinematic has taken over and will call ShowBanner itself when it
            // finishes. Returning here keeps the banner from showing twice.
            if (cine != null && cine.TryPlay(unlock, () => ShowBanner(unlock)))
                return;

            ShowBanner(unlock);
        }

        private void ShowBanner(StoryUnlockController.WaveUnlock unlock)
        {
            // Only show if the gate is still pending. If the VN was already played for
            // this gate (which would clear it), this is a stale call.
            if (StoryUnlockController.Instance == null || !StoryUnlockController.Instance.IsGated)
                return;

            Sfx.PlayUI("story_banner");

            if (panel != null)
                panel.SetActive(true);

            // Skin the panel once, move the message onto a card and lay the two buttons
            // out beneath it.
            if (!kitApplied && panel != null)
            {
                kitApplied = true;
                UiKit.SkinPanel(panel, "mauve", true);
                if (messageLabel != null)
                {
                    // Set here so LiftButtonsAboveTray does not shift the buttons this layout is
                    // about to place.
                    buttonsLifted = true;
                    var mr = messageLabel.rectTransform;
                    mr.anchoredPosition += new Vector2(0f, -150f);
                    mr.sizeDelta = new Vector2(Mathf.Max(mr.sizeDelta.x + 80f, 620f), mr.sizeDelta.y);
                    messageLabel.alignment = TextAlignmentOptions.Center;
                    UiKit.CardBehind(mr, "plate_mauve", 50f, 12f, true);
                    // Places the button centers below the card: label center, minus half the label
                    // height, minus 12, minus 40. For example, y = -150 with height 100 gives
                    // -252.
                    float buttonY = mr.anchoredPosition.y - mr.sizeDelta.y * 0.5f - 12f - 40f;
                    foreach (var (button, offsetX) in new[] { (viewButton, -150f), (skipButton, 150f) })
                    {
                        var br = button != null ? button.transform as RectTransform : null;
                        // Positions are computed in the label parent's space, so buttons under any
                        // other parent are left where they are.
                        if (br == null || br.parent != mr.parent) continue;
                        br.anchorMin = br.anchorMax = mr.anchorMin;
                        br.pivot = new Vector2(0.5f, 0.5f);
                        br.anchoredPosition = new Vector2(mr.anchoredPosition.x + offsetX, buttonY);
                        br.sizeDelta = new Vector2(240f, 56f);
                    }
                }
            }

            // Reapplied on every show so a language change since Start is picked up.
            ApplyLocalizedLabels();
            // Without the card layout, the buttons are moved up 140 once for the lifetime of this
            // banner.
            LiftButtonsAboveTray();

            if (messageLabel != null && unlock != null)
                messageLabel.text = LocalizationTable.Format("story.gate_raised", LocalizationTable.GetStoryName(unlock.storySceneId, unlock.displayName));

            if (messageLabel != null && kitApplied)
                UiKit.FitText(messageLabel, 0.5f, true);

            // False on every other wave, so a label built earlier is hidden again.
            ShowEasterEgg(unlock != null && unlock.wave == 69);
        }

        /// <summary>Wave 69: a rotated red "he he nice!" hanging off the chapter
        /// arrival banner's corner — built once, toggled per banner.</summary>
        private void ShowEasterEgg(bool show)
        {
            if (!show)
            {
                if (easterEgg != null) easterEgg.SetActive(false);
                return;
            }
            if (easterEgg == null && panel != null)
            {
                easterEgg = new GameObject("EasterEgg69", typeof(RectTransform));
                // sibling of the message label (panel when no label -> never off-panel)
                easterEgg.transform.SetParent(messageLabel != null ? messageLabel.transform.parent : panel.transform, false);
                var rt = (RectTransform)easterEgg.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(-40f, 6f);
                rt.sizeDelta = new Vector2(200f, 40f);
                rt.localRotation = Quaternion.Euler(0f, 0f, -14f);
                var t = easterEgg.AddComponent<TextMeshProUGUI>();
                t.text = "he he nice!";
                t.fontSize = 26;
                t.fontStyle = FontStyles.Bold | FontStyles.Italic;
                t.color = new Color(0.86f, 0.13f, 0.13f, 1f);
                t.alignment = TextAlignmentOptions.Center;
                t.raycastTarget = false;
            }
            if (easterEgg != null) easterEgg.SetActive(true);
        }

        private bool buttonsLifted;
        private void LiftButtonsAboveTray()
        {
            if (buttonsLifted) return;
            buttonsLifted = true;
            foreach (var b in new[] { viewButton, skipButton })
            {
                if (b == null) continue;
                var r = b.transform as RectTransform;
                if (r != null) r.anchoredPosition += new Vector2(0f, 140f);
            }
        }

        private void OnGateCleared(StoryUnlockController.WaveUnlock unlock)
        {
            if (panel != null)
                panel.SetActive(false);
        }

        private void OnViewClicked()
        {
            // Read from the controller at click time, not the unlock that was passed to
            // ShowBanner.
            var unlock = StoryUnlockController.Instance?.PendingGate;
            if (unlock == null || string.IsNullOrEmpty(unlock.storySceneId))
            {
                Debug.LogWarning("[StoryGateBanner] View Now clicked with no pending gate / empty sceneId. Clearing.");
                // Every failure path clears the gate, so the run is not held behind a story that
                // cannot play.
                StoryUnlockController.Instance?.ClearGate();
                return;
            }

            if (!Engine.Initialized)
            {
                Debug.LogWarning("[StoryGateBanner] Naninovel Engine not initialized; clearing gate without playback.");
                StoryUnlockController.Instance?.ClearGate();
                return;
            }

            var player = Engine.GetService<IScriptPlayer>();
            if (player == null)
            {
                Debug.LogWarning("[StoryGateBanner] IScriptPlayer service unavailable; clearing gate without playback.");
                StoryUnlockController.Instance?.ClearGate();
                return;
            }

            // Mode is VN for the duration of playback. Returns to Gameplay when the
            // script stops AND the engine isn't mid-rollback.
            GameSession.Instance?.SetMode(AppMode.VN);

            if (panel != null)
                panel.SetActive(false);

            // subscribe before loading so a fast track can't finish pre-subscribe
            // and wedge us in VN mode
            waitingForScriptEnd = true;
            // Kept so UnsubscribePlayer detaches from the same player instance it subscribed to.
            subscribedPlayer = player;
            player.OnStop += OnScriptStopped;

            PlayMasked(player, unlock.storySceneId);
        }

        // under the loading screen: load and play the script, then wait until the
        // scene's CG video is ready
        private async void PlayMasked(IScriptPlayer player, string sceneId)
        {
            try
            {
                // Disposing the handle lifts the loading screen once both awaits finish or either
                // one throws.
                using (await LoadingScreen.Show())
                {
                    await player.MainTrack.LoadAndPlay(sceneId);
                    await CGVideoWarmup.HoldUntilSceneReady(sceneId);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[StoryGateBanner] Failed to play '{sceneId}': {e.Message}");
                waitingForScriptEnd = false;
                UnsubscribePlayer();
                GameSession.Instance?.SetMode(AppMode.Gameplay);
                if (panel != null)
                    panel.SetActive(true);
            }
        }

        private void OnSkipClicked()
        {
            Debug.Log("[StoryGateBanner] Skip Story clicked.");
            StoryUnlockController.Instance?.ClearGate();
        }

        private void OnScriptStopped(IScriptTrack track)
        {
            if (!waitingForScriptEnd) return;

            // Only the gating VN's own track counts.
            if (track != null && subscribedPlayer != null && track != subscribedPlayer.MainTrack)
                return;

            // Stops caused by a rollback or by a Stop command inside the script don't end it.
            var stateMgr = Engine.GetService<IStateManager>();
            if (stateMgr?.RollbackInProgress ?? false) return;
            if (track != null && track.PlayedCommand is Naninovel.Commands.Stop) return;

            // A pending choice parks the script until the player chooses.
            if (AnyChoicePending()) return;

            // The flag is cleared and the handler detached first, so any further stop returns
            // early and the gate is cleared only once.
            waitingForScriptEnd = false;
            UnsubscribePlayer();
            GameSession.Instance?.SetMode(AppMode.Gameplay);
            StoryUnlockController.Instance?.ClearGate();
        }

        /// <summary>
        /// True if any choice handler currently holds at least one choice. With no choice manager
        /// it returns false, so the script counts as ended.
        /// </summary>
        private static bool AnyChoicePending()
        {
            var choiceManager = Engine.GetService<IChoiceHandlerManager>();
            if (choiceManager == null) return false;

            var actors = new System.Collections.Generic.List<IChoiceHandlerActor>();
            choiceManager.CollectActors(actors);

            var buffer = new System.Collections.Generic.List<Choice>();
            foreach (var actor in actors)
            {
                // The buffer is reused per actor. Clearing it keeps one actor's choices from
                // counting for the next.
                buffer.Clear();
                actor.CollectChoices(buffer);
                if (buffer.Count > 0) return true;
            }
            return false;
        }

        private void UnsubscribePlayer()
        {
            // A second call does nothing once subscribedPlayer is null.
            if (subscribedPlayer != null)
            {
                subscribedPlayer.OnStop -= OnScriptStopped;
                subscribedPlayer = null;
            }
        }
    }
}
