// Stand-in for Naninovel's UI (Naninovel runtime): the UI manager, which builds the engine's UI
// objects under the engine canvas (title UI, dialogue printer, choice panel, control panel,
// loading screen), the loading screen, LabeledButton and ManagedTextProvider.
using System;
using System.Collections.Generic;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Naninovel
{
    /// <summary>The engine's UI objects.</summary>
    public interface IUIManager
    {
        T GetUI<T>() where T : class;
    }

    /// <summary>The UI manager service; builds the UI objects on creation.</summary>
    public class UIManager : IUIManager
    {
        readonly List<MonoBehaviour> uis = new List<MonoBehaviour>();

        public UIManager(Transform root)
        {
            var title = Screen("TitleUI", root).AddComponent<TitleUI>();
            var titleButtons = Node("ButtonsPanel", title.transform, typeof(Image), typeof(VerticalLayoutGroup));
            foreach (var (name, label) in new[] { ("NewGameButton", "NEW GAME"), ("ContinueButton", "CONTINUE"),
                ("SettingsButton", "SETTINGS"), ("ExitButton", "EXIT") })
                MakeButton(titleButtons.transform, name, label, false);

            var printer = Screen("DialoguePrinter", root);
            printer.SetActive(false);
            PrinterPanel = printer.AddComponent<UITextPrinterPanel>();
            var textPanel = Node("TextPanel", printer.transform, typeof(Image), typeof(VerticalLayoutGroup));
            PrinterPanel.authorPanel = Node("AuthorNamePanel", textPanel.transform, typeof(Image));
            PrinterPanel.authorLabel = Node("AuthorName", PrinterPanel.authorPanel.transform).AddComponent<TextMeshProUGUI>();
            PrinterPanel.textLabel = Node("Text", textPanel.transform).AddComponent<TextMeshProUGUI>();
            Node("Buttons", textPanel.transform, typeof(Image), typeof(HorizontalLayoutGroup));

            var choices = Screen("ChoiceHandler", root);
            choices.SetActive(false);
            choices.AddComponent<Image>();
            ChoicePanel = choices.AddComponent<ChoiceHandlerPanel>();

            var panel = Screen("ControlPanel", root);
            panel.SetActive(false);
            controlPanel = panel.AddComponent<ControlPanel>();
            controlPanel.buttons = Node("Buttons", panel.transform, typeof(Image), typeof(HorizontalLayoutGroup));
            controlPanel.keyboard = Node("Keyboard", panel.transform);
            controlPanel.gamepad = Node("Gamepad", panel.transform);
            var row = controlPanel.buttons.transform;
            MakeButton(row, "LogButton", "LOG", true).AddComponent<ControlPanelLogButton>();
            MakeButton(row, "TipsButton", "TIPS", true).AddComponent<ControlPanelTipsButton>();
            MakeButton(row, "QuickSaveButton", "Q.SAVE", true).AddComponent<ControlPanelQuickSaveButton>();
            MakeButton(row, "QuickLoadButton", "Q.LOAD", true).AddComponent<ControlPanelQuickLoadButton>();
            MakeButton(row, "SaveButton", "SAVE", true).AddComponent<ControlPanelSaveButton>();
            MakeButton(row, "LoadButton", "LOAD", true).AddComponent<ControlPanelLoadButton>();
            MakeButton(row, "TitleButton", "TITLE", true).AddComponent<ControlPanelTitleButton>();
            MakeButton(row, "AutoPlayButton", "AUTO", true).AddComponent<ControlPanelAutoPlayButton>();
            MakeButton(row, "SkipButton", "SKIP", true).AddComponent<ControlPanelSkipButton>();
            MakeButton(row, "HideButton", "HIDE", true).AddComponent<ControlPanelHideButton>();
            MakeButton(row, "SettingsButton", "SETTINGS", true).AddComponent<ControlPanelSettingsButton>();

            LoadingPanel = Screen("LoadingScreen", root, typeof(Image));
            LoadingPanel.SetActive(false);
            uis.AddRange(new MonoBehaviour[] { title, PrinterPanel, ChoicePanel, controlPanel });
        }

        readonly ControlPanel controlPanel;
        internal UITextPrinterPanel PrinterPanel { get; }
        internal ChoiceHandlerPanel ChoicePanel { get; }
        internal GameObject LoadingPanel { get; }

        public T GetUI<T>() where T : class
        {
            foreach (var ui in uis)
                if (ui != null && ui is T found) return found;
            return null;
        }

        /// <summary>The control panel is shown while a script plays.</summary>
        internal void ShowControlPanel(bool show)
        {
            if (controlPanel != null) controlPanel.gameObject.SetActive(show);
        }

        /// <summary>A UI that covers the whole engine canvas.</summary>
        static GameObject Screen(string name, Transform root, params Type[] components)
        {
            var node = Node(name, root, components);
            var rect = (RectTransform)node.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return node;
        }

        internal static GameObject Node(string name, Transform parent, params Type[] components)
        {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            foreach (var component in components) node.AddComponent(component);
            return node;
        }

        /// <summary>A LabeledButton with an Image and a TMP child "Label".</summary>
        internal static GameObject MakeButton(Transform parent, string name, string label, bool managedText)
        {
            var button = Node(name, parent, typeof(Image), typeof(LabeledButton));
            var text = Node("Label", button.transform).AddComponent<TextMeshProUGUI>();
            text.text = label;
            if (managedText) text.gameObject.AddComponent<ManagedTextProvider>();
            return button;
        }
    }

    /// <summary>Shows the engine's loading screen.</summary>
    public static class LoadingScreen
    {
        /// <summary>Shows the loading screen until the returned handle is disposed.</summary>
        public static async Awaitable<IDisposable> Show()
        {
            var panel = (Engine.GetService<IUIManager>() as UIManager)?.LoadingPanel;
            if (panel != null) panel.SetActive(true);
            return new Handle(panel);
        }

        sealed class Handle : IDisposable
        {
            readonly GameObject panel;

            public Handle(GameObject panel)
            {
                this.panel = panel;
            }

            public void Dispose()
            {
                if (panel != null) panel.SetActive(false);
            }
        }
    }

    /// <summary>A button with a text label whose colour it tints.</summary>
    public class LabeledButton : Button
    {
        [SerializeField] Color labelColorMultiplier = Color.white;

        public Color LabelColorMultiplier
        {
            get { return labelColorMultiplier; }
            set { labelColorMultiplier = value; }
        }
    }

    /// <summary>Marks a label whose text the engine manages (inert: no managed text ships).</summary>
    public class ManagedTextProvider : MonoBehaviour
    {
    }
}

namespace Naninovel.UI
{
    /// <summary>The title (main menu) UI.</summary>
    public interface ITitleUI
    {
        bool Visible { get; }
        void Show();
        void Hide();
    }

    /// <summary>The title UI object: a "ButtonsPanel" of labelled buttons; shown after initialization.</summary>
    public class TitleUI : MonoBehaviour, ITitleUI
    {
        public bool Visible => gameObject.activeSelf;

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>The VN control panel: "Buttons" row, "Keyboard" and "Gamepad" hint containers.</summary>
    public class ControlPanel : MonoBehaviour
    {
        [SerializeField] internal GameObject buttons;
        [SerializeField] internal GameObject keyboard;
        [SerializeField] internal GameObject gamepad;

        /// <summary>Each time the panel shows, its three containers show again.</summary>
        void OnEnable()
        {
            foreach (var container in new[] { buttons, keyboard, gamepad })
                if (container != null) container.SetActive(true);
        }
    }

    /// <summary>Control panel button: backlog (no backlog UI ships).</summary>
    public class ControlPanelLogButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: tips (no tips UI ships).</summary>
    public class ControlPanelTipsButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: quick save (no save UI ships).</summary>
    public class ControlPanelQuickSaveButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: quick load (no save UI ships).</summary>
    public class ControlPanelQuickLoadButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: save (no save UI ships).</summary>
    public class ControlPanelSaveButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: load (no save UI ships).</summary>
    public class ControlPanelLoadButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: back to title (inert).</summary>
    public class ControlPanelTitleButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: auto play (inert).</summary>
    public class ControlPanelAutoPlayButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: settings (no settings UI ships).</summary>
    public class ControlPanelSettingsButton : MonoBehaviour
    {
    }

    /// <summary>Control panel button: toggles the script player's skip mode.</summary>
    public class ControlPanelSkipButton : MonoBehaviour
    {
        void Awake()
        {
            GetComponent<Button>().onClick.AddListener(() =>
            {
                if (Engine.GetService<IScriptPlayer>() is ScriptPlayer player) player.SetSkipping(!player.Skipping);
            });
        }
    }

    /// <summary>Control panel button: hides or shows the default printer.</summary>
    public class ControlPanelHideButton : MonoBehaviour
    {
        void Awake()
        {
            GetComponent<Button>().onClick.AddListener(() =>
            {
                var printers = Engine.GetService<ITextPrinterManager>();
                var printer = printers?.GetActor(printers.Configuration.DefaultPrinterId);
                if (printer != null) printer.Visible = !printer.Visible;
            });
        }
    }

    /// <summary>The dialogue printer panel: "TextPanel" with "AuthorNamePanel", "Text" and a "Buttons" row.</summary>
    public class UITextPrinterPanel : MonoBehaviour
    {
        [SerializeField] internal GameObject authorPanel;
        [SerializeField] internal TMP_Text authorLabel;
        [SerializeField] internal TMP_Text textLabel;
        [SerializeField] float revealProgress = 1f;

        /// <summary>How much of the message is revealed, 0..1.</summary>
        public float RevealProgress
        {
            get { return revealProgress; }
            set { revealProgress = Mathf.Clamp01(value); }
        }

        internal void SetMessage(string authorId, string text)
        {
            if (authorPanel != null) authorPanel.SetActive(!string.IsNullOrEmpty(authorId));
            if (authorLabel != null) authorLabel.text = authorId ?? "";
            if (textLabel != null) textLabel.text = text ?? "";
        }
    }

    /// <summary>A choice button on a <see cref="ChoiceHandlerPanel"/>.</summary>
    public class ChoiceHandlerButton : MonoBehaviour
    {
    }

    /// <summary>The panel that shows a choice handler's choices as buttons.</summary>
    public class ChoiceHandlerPanel : MonoBehaviour
    {
        [SerializeField] List<GameObject> choiceButtons = new List<GameObject>();

        internal void AddButton(string summary, UnityAction onClick)
        {
            var button = UIManager.MakeButton(transform, "ChoiceButton" + (choiceButtons.Count + 1), summary, false);
            button.AddComponent<LayoutElement>();
            button.AddComponent<ChoiceHandlerButton>();
            button.GetComponent<Button>().onClick.AddListener(onClick);
            choiceButtons.Add(button);
        }

        internal void ClearButtons()
        {
            foreach (var button in choiceButtons)
                if (button != null) Destroy(button);
            choiceButtons.Clear();
        }
    }
}
