using System;
using System.Collections.Generic;
using IxriVia.Core;
using IxriVia.UI;
using IxriVia.UI.Localization;
using IxriVia.VN;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.Bridge
{
    /// <summary>
    /// Trims the stock Naninovel control panel down to the game's buttons: hides the unused
    /// ones, adds Back, Skip Scene and Instant Text buttons, reroutes Settings to the game's
    /// own menu and drives the labels from the game's localization table. VN mode only.
    /// </summary>
    public class VnControlPanelHook : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time keeps the two-second scan running while the time scale is zero.
        /// </summary>
        const float ScanInterval = 2f;

        float nextScan;
        /// <summary>
        /// Instance ids of Log buttons that already got their three clones. A rebuilt panel brings
        /// a new Log button with a new id, so it gets its own set.
        /// </summary>
        readonly HashSet<int> processedLogButtons = new HashSet<int>();
        // Labels driven from the localization table, with their keys.
        readonly List<(Component label, string key)> managedLabels = new List<(Component, string)>();

        // Label tint of the Instant Text button while instant text is on.
        static readonly Color InstantOn = new Color(0.91f, 0.757f, 0.353f, 1f);
        /// <summary>
        /// Instant Text clones to tint. Destroyed ones are pruned in TintInstantButtons.
        /// </summary>
        readonly List<GameObject> instantButtons = new List<GameObject>();

        void Update()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + ScanInterval;
            if (!Engine.Initialized) return;
            // Control panel buttons are only handled while the session is in VN mode.
            var gs = GameSession.Instance;
            // With no GameSession the scan still runs; only a session in another mode stops it.
            if (gs != null && gs.Mode != AppMode.VN) return;

            // The buttons/keyboard/gamepad containers come back active after every
            // panel rebuild; keep only the button row on-screen, always.
            foreach (var panel in FindObjectsByType<ControlPanel>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // One keeper per panel, inactive panels included.
                if (panel.GetComponent<VnControlPanelKeepButtons>() == null)
                    panel.gameObject.AddComponent<VnControlPanelKeepButtons>();
            }

            // Stock buttons the game doesn't use are hidden; the rest get our labels.
            HideButtons<ControlPanelTipsButton>();
            HideButtons<ControlPanelQuickSaveButton>();
            HideButtons<ControlPanelQuickLoadButton>();
            HideButtons<ControlPanelSaveButton>();
            HideButtons<ControlPanelLoadButton>();
            HideButtons<ControlPanelTitleButton>();
            RelabelInPlace<ControlPanelAutoPlayButton>("vn.auto");
            HideButtons<ControlPanelSkipButton>();
            RelabelInPlace<ControlPanelHideButton>("vn.hide");
            // Adds the Back, Skip Scene and Instant Text buttons next to the Log button.
            ProcessLogButtons();
            RerouteSettingsButtons();
            ApplyLabels();
        }

        static void HideButtons<T>() where T : Component
        {
            foreach (var button in FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (button.gameObject.activeSelf) button.gameObject.SetActive(false);
        }

        void RelabelInPlace<T>(string key) where T : Component
        {
            foreach (var button in FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                TrackLabel(button.gameObject, key);
        }

        void ProcessLogButtons()
        {
            foreach (var log in FindObjectsByType<ControlPanelLogButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                TrackLabel(log.gameObject, "vn.history");
                // The id is recorded before cloning. The clones are made after FindObjectsByType
                // ran, so this loop never sees them, even though the deferred Destroy leaves their
                // ControlPanelLogButton in place until the frame ends.
                if (processedLogButtons.Add(log.gameObject.GetInstanceID()))
                {
                    var backObj = Instantiate(log.gameObject, log.transform.parent);
                    backObj.name = "LTS_BackButton";
                    Destroy(backObj.GetComponent<ControlPanelLogButton>());
                    // Taking the Log button's index puts Back directly before Log.
                    backObj.transform.SetSiblingIndex(log.transform.GetSiblingIndex());
                    var backBtn = backObj.GetComponent<Button>();
                    if (backBtn != null)
                    {
                        // A fresh event drops every listener copied with the clone, so only this
                        // handler fires.
                        backBtn.onClick = new Button.ButtonClickedEvent();
                        backBtn.onClick.AddListener(OnBackClicked);
                    }
                    TrackLabel(backObj, "vn.back");

                    var skipObj = Instantiate(log.gameObject, log.transform.parent);
                    skipObj.name = "LTS_SkipSceneButton";
                    Destroy(skipObj.GetComponent<ControlPanelLogButton>());
                    // Skip Scene ends up as the last button in the row.
                    skipObj.transform.SetAsLastSibling();
                    var skipBtn = skipObj.GetComponent<Button>();
                    if (skipBtn != null)
                    {
                        skipBtn.onClick = new Button.ButtonClickedEvent();
                        skipBtn.onClick.AddListener(OnSkipSceneClicked);
                    }
                    TrackLabel(skipObj, "vn.skipscene");

                    // Instant Text: a real on/off toggle in the control panel. Click flips
                    // VnTextSpeed.Instant; lit gold while on so the state is visible.
                    var instantObj = Instantiate(log.gameObject, log.transform.parent);
                    instantObj.name = "LTS_InstantTextButton";
                    Destroy(instantObj.GetComponent<ControlPanelLogButton>());
                    // Inserting at Skip's index places Instant Text directly before Skip Scene.
                    instantObj.transform.SetSiblingIndex(skipObj.transform.GetSiblingIndex());
                    var instantBtn = instantObj.GetComponent<Button>();
                    if (instantBtn != null)
                    {
                        instantBtn.onClick = new Button.ButtonClickedEvent();
                        instantBtn.onClick.AddListener(() =>
                        {
                            VnTextSpeed.Instant = !VnTextSpeed.Instant;
                            TintInstantButtons();
                        });
                    }
                    TrackLabel(instantObj, "vn.instant");
                    instantButtons.Add(instantObj);
                }
            }
            // Runs on every scan, even when no Log button was found.
            VnTextSpeed.Apply();
            TintInstantButtons();
        }

        void TintInstantButtons()
        {
            bool on = VnTextSpeed.Instant;
            // The loop runs backwards so RemoveAt doesn't skip an entry. Destroyed objects compare
            // equal to null.
            for (int i = instantButtons.Count - 1; i >= 0; i--)
            {
                GameObject obj = instantButtons[i];
                if (obj == null) { instantButtons.RemoveAt(i); continue; }
                // TMP label first; the UGUI Text path stays for stock prefabs.
                var tmp = obj.GetComponentInChildren<TMP_Text>(true);
                if (tmp != null)
                    tmp.color = on ? InstantOn : (UiKit.Available ? UiKit.Green : Color.white);
                var text = obj.GetComponentInChildren<Text>(true);
                if (text != null)
                    text.color = on ? InstantOn : Color.white;
            }
        }

        /// <summary>
        /// Skip Scene is destructive - ask for confirmation first, or skip straight away
        /// when no confirmation dialog is available.
        /// </summary>
        static void OnSkipSceneClicked()
        {
            var dialog = ConfirmDialogController.Instance;
            if (dialog != null)
                dialog.Show(
                    LocalizationTable.Get("confirm.skipscene_title"),
                    LocalizationTable.Get("confirm.skipscene_msg"),
                    LocalizationTable.Get("confirm.skipscene_yes"),
                    LocalizationTable.Get("confirm.skipscene_no"),
                    SkipSceneNow);
            else
                SkipSceneNow();
        }

        /// <summary>
        /// This is async void so it can serve as a click callback. The try/catch turns any failure
        /// into a warning.
        /// </summary>
        public static async void SkipSceneNow()
        {
            try
            {
                if (!Engine.Initialized) return;
                var player = Engine.GetService<IScriptPlayer>();
                if (player?.MainTrack == null) return;

                // 1) Resolve the first open choice, if any, and give it a few frames to settle.
                var choices = Engine.GetService<IChoiceHandlerManager>();
                if (choices != null)
                {
                    var actors = new System.Collections.Generic.List<IChoiceHandlerActor>();
                    ((IActorManager<IChoiceHandlerActor, ChoiceHandlerState, ChoiceHandlerMetadata, ChoiceHandlersConfiguration>)choices).CollectActors(actors);
                    var list = new System.Collections.Generic.List<Choice>();
                    foreach (var actor in actors)
                    {
                        list.Clear();
                        actor.CollectChoices(list);
                        if (list.Count > 0)
                        {
                            // Only the first choice of the first handler that has any is taken.
                            // The six frames run before the track is stopped.
                            actor.HandleChoice(list[0].Id);
                            for (int i = 0; i < 6; i++) await Async.NextFrame();
                            break;
                        }
                    }
                }

                // 2) Stop the script track.
                player.MainTrack.Stop();
                // Three frames pass between stopping the track and resetting state.
                for (int i = 0; i < 3; i++) await Async.NextFrame();

                // 3) Reset the engine state.
                await Engine.GetService<IStateManager>().ResetState();

                // 4) Only once the engine is stopped and reset, leave VN mode.
                var gs = GameSession.Instance;
                // When the mode already changed elsewhere, the mode is left alone and the gate is
                // not cleared.
                if (gs != null && gs.Mode == AppMode.VN)
                {
                    gs.SetMode(AppMode.Gameplay);
                    StoryUnlockController.Instance?.ClearGate();
                }
                Debug.Log("[VnControlPanelHook] Scene skipped by player (state reset).");
            }
            catch (Exception ex) { Debug.LogWarning("[VnControlPanelHook] Skip scene failed: " + ex.Message); }
        }

        void RerouteSettingsButtons()
        {
            // Reroute the stock settings button to the game's own settings menu
            // and drop the stock component.
            foreach (var stock in FindObjectsByType<ControlPanelSettingsButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var go = stock.gameObject;
                var btn = go.GetComponent<Button>();
                // The button keeps its GameObject and its Button. Once the destroyed component is
                // gone, later scans no longer find this button.
                UnityEngine.Object.Destroy(stock);
                if (btn != null)
                {
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.onClick.AddListener(() => { SettingsMenuController.Instance?.Show(); });
                }
                TrackLabel(go, "vn.settings");
            }
        }

        static async void OnBackClicked()
        {
            try
            {
                if (!Engine.Initialized) return;
                var mgr = Engine.GetService<IStateManager>();
                // Roll back only to states the player is allowed to roll back to.
                if (mgr == null || mgr.RollbackInProgress || !mgr.CanRollbackTo(x => x.PlayerRollbackAllowed))
                    return;
                await mgr.Rollback(x => x.PlayerRollbackAllowed, false);
            }
            catch (Exception ex) { Debug.LogWarning("[VnControlPanelHook] Rollback failed: " + ex.Message); }
        }

        void TrackLabel(GameObject buttonRoot, string key)
        {
            // A TMP label wins over a UGUI Text label. Only the first one found is managed.
            var label = (Component)buttonRoot.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label == null) label = buttonRoot.GetComponentInChildren<Text>(true);
            if (label == null) return;
            // Deduplicated by reference, because the same buttons are passed in again on every
            // scan.
            foreach (var tracked in managedLabels)
                if (ReferenceEquals(tracked.label, label)) return;

            // Disable Naninovel's own managed text so it doesn't overwrite our labels.
            foreach (var prov in buttonRoot.GetComponentsInChildren<ManagedTextProvider>(true))
                prov.enabled = false;
            managedLabels.Add((label, key));
        }

        void ApplyLabels()
        {
            // The loop runs backwards so destroyed labels can be removed in place.
            for (int i = managedLabels.Count - 1; i >= 0; i--)
            {
                var (label, key) = managedLabels[i];
                if (label == null) { managedLabels.RemoveAt(i); continue; }
                string text = LocalizationTable.Get(key);
                if (label is TMP_Text tmp)
                {
                    // Text is assigned only when it differs, so an unchanged label isn't marked
                    // dirty on every scan.
                    if (tmp.text != text) tmp.text = text;
                }
                else if (label is Text ugui)
                {
                    if (ugui.text != text) ugui.text = text;
                }
            }
        }
    }
}
