/*
 * Builds and runs a main-menu picker for four save slots, constructed entirely in code. Awake
 * builds one overlay canvas holding the slot panel, a difficulty picker and a name prompt, and all
 * three start hidden. Show reads each slot through SaveSystem and rebuilds one card per slot,
 * offering Continue, New Game and delete as the slot's state allows. A new game runs as a chain
 * that shares pendingNewGameSlot: an optional overwrite confirmation, then the difficulty pick,
 * then the name prompt. The slot, difficulty and name then go to SaveSystem, DifficultyController
 * and GameSession before MainMenuController starts the game, and leaving MainMenu mode hides all
 * three overlays.
 */
using System;
using System.Text.RegularExpressions;
using IxriVia.Core;
using IxriVia.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// 4-slot save/profile picker. Built entirely in code, like every MainMenu overlay:
    /// full-screen backdrop + centered panel with one row per slot. Empty slots offer
    /// NEW GAME; filled ones offer CONTINUE / NEW GAME / trash-DELETE (trash confirms via
    /// ConfirmDialogController). NEW GAME on an occupied slot confirms first, then runs the
    /// difficulty picker and the name prompt before starting the new game.
    /// </summary>
    public class SaveSlotMenuController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it points at the most recently awakened instance; nothing here
        /// clears it.
        /// </summary>
        public static SaveSlotMenuController Instance { get; private set; }

        /// <summary>
        /// The palette is parsed once when the class loads; any string Hex cannot parse becomes
        /// white.
        /// </summary>
        private static readonly Color PanelBg = Hex("#15120E");
        private static readonly Color Border = Hex("#3A3122");
        private static readonly Color Amber = Hex("#C8862A");
        private static readonly Color Parchment = Hex("#E8DCC0");
        private static readonly Color Muted = Hex("#8A8069");
        private static readonly Color RowBg = Hex("#2A241A");

        /// <summary>
        /// panelRoot is the dimmed backdrop that holds the slot box, and Show/Hide toggle its
        /// active state. rowContainer is where RebuildRows puts the slot cards.
        /// </summary>
        private GameObject panelRoot;
        private Transform rowContainer;
        /// <summary>
        /// Kept so that Show can reload these two texts from LocalizationTable every time the panel
        /// opens.
        /// </summary>
        private TMP_Text titleLabel;
        private TMP_Text closeLabel;

        // Difficulty picker (NEW GAME flow; also the overwrite target).
        private GameObject diffRoot;
        /// <summary>
        /// Built with English placeholder text; ShowDifficultyPicker replaces each text from
        /// LocalizationTable before the picker appears.
        /// </summary>
        private TMP_Text diffTitleLabel;
        private TMP_Text diffMsgLabel;
        private TMP_Text diffNormalLabel;
        private TMP_Text diffEasyLabel;
        private TMP_Text diffCancelLabel;
        /// <summary>
        /// -1 means no new game is in progress. OnNewGameSlot sets it to the chosen slot (1–4), and
        /// OnNameConfirmed consumes it and resets it. Both the difficulty and name handlers do
        /// nothing while it is below 1.
        /// </summary>
        private int pendingNewGameSlot = -1;
        /// <summary>
        /// 0 for NORMAL or 1 for EASY, as passed by the picker buttons. It holds the choice between
        /// the picker and the name prompt.
        /// </summary>
        private int pendingDifficulty;

        /// <summary>
        /// Instance is assigned before BuildUI, and the whole UI is built once here rather than on
        /// each Show.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            BuildUI();
        }

        private void OnEnable()
        {
            // Subscribes only when GameSession already exists at enable time; otherwise this
            // component gets no mode notifications.
            if (GameSession.Instance != null) GameSession.Instance.OnModeChanged += OnModeChanged;
        }

        private void OnDisable()
        {
            // Removes the handler added in OnEnable, so a disabled menu stays out of GameSession's
            // event.
            if (GameSession.Instance != null) GameSession.Instance.OnModeChanged -= OnModeChanged;
        }

        /// <summary>
        /// Any switch to a mode other than MainMenu closes the panel, the picker and the name
        /// prompt together.
        /// </summary>
        private void OnModeChanged(AppMode prev, AppMode next)
        {
            if (next != AppMode.MainMenu) Hide();
        }

        /// <summary>
        /// Labels are relocalized and the rows rebuilt from current save data before the panel is
        /// activated, so it never opens showing old cards.
        /// </summary>
        public void Show()
        {
            if (titleLabel != null) titleLabel.text = LocalizationTable.Get("slots.title");
            if (closeLabel != null) closeLabel.text = LocalizationTable.Get("slots.close");
            RebuildRows();
            panelRoot.SetActive(true);
        }

        /// <summary>
        /// Closes all three overlays. The null checks let it run before BuildUI has created them.
        /// </summary>
        public void Hide()
        {
            if (panelRoot != null) panelRoot.SetActive(false);
            if (diffRoot != null) diffRoot.SetActive(false);
            if (nameRoot != null) nameRoot.SetActive(false);
        }

        /// <summary>
        /// Makes the slot active before hiding and handing off to MainMenuController. If
        /// MainMenuController has no instance, the panel simply closes.
        /// </summary>
        private void OnContinueSlot(int slot)
        {
            SaveSystem.SetActiveSlot(slot);
            Hide();
            MainMenuController.Instance?.OnContinueClicked();
        }

        private void OnDeleteSlot(int slot)
        {
            // Deletion always goes through a confirmation, so if there is no dialog instance the
            // trash button does nothing.
            if (ConfirmDialogController.Instance == null) return;
            ConfirmDialogController.Instance.Show(
                LocalizationTable.Format("slots.delete_title", slot),
                LocalizationTable.Get("slots.delete_msg"),
                LocalizationTable.Get("slots.delete"),
                LocalizationTable.Get("slots.cancel"),
                () =>
                {
                    // The active slot is deleted through GameSession.DeleteSave when a session
                    // exists. Any other slot, or the active slot with no session, goes straight to
                    // SaveSystem.DeleteSlot.
                    if (slot == SaveSystem.ActiveSlot && GameSession.Instance != null)
                        GameSession.Instance.DeleteSave();   // wipes + returns to menu
                    else
                        SaveSystem.DeleteSlot(slot);
                    // Runs inside the confirm callback, so the card turns empty only after the
                    // deletion has happened.
                    RebuildRows();
                });
        }

        /// <summary>
        /// The slot is recorded first because the later steps of the chain (picker, name prompt)
        /// read it rather than receiving it. For example, slot 3 filled → overwrite confirm →
        /// picker; slot 2 empty → picker at once.
        /// </summary>
        private void OnNewGameSlot(int slot)
        {
            pendingNewGameSlot = slot;
            // Without a ConfirmDialogController instance, an occupied slot goes straight to the
            // picker with no overwrite confirmation.
            if (SaveSystem.SlotExists(slot) && ConfirmDialogController.Instance != null)
            {
                ConfirmDialogController.Instance.Show(
                    LocalizationTable.Format("slots.overwrite_title", slot),
                    LocalizationTable.Get("slots.overwrite_msg"),
                    LocalizationTable.Get("slots.overwrite"),
                    LocalizationTable.Get("slots.cancel"),
                    ShowDifficultyPicker);
            }
            else
            {
                ShowDifficultyPicker();
            }
        }

        /// <summary>Difficulty picker shown on every New Game (overwrite
        /// confirm chains into it). Choice recorded pending → applied by MainMenu.</summary>
        private void ShowDifficultyPicker()
        {
            // Each text is re-read from LocalizationTable on every opening, replacing the English
            // defaults given at build time.
            diffTitleLabel.text = LocalizationTable.Get("newgame.diff_title");
            diffMsgLabel.text = LocalizationTable.Get("newgame.diff_msg");
            diffNormalLabel.text = LocalizationTable.Get("diff.normal");
            diffEasyLabel.text = LocalizationTable.Get("diff.easy");
            diffCancelLabel.text = LocalizationTable.Get("slots.cancel");
            // Only the picker is activated. The slot panel stays open beneath it, and the picker
            // draws on top because it was added to the canvas after the panel.
            diffRoot.SetActive(true);
        }

        private void OnDifficultyPicked(int value)
        {
            // Ignores a pick when no slot is pending, which happens after a completed new game has
            // reset the slot to -1.
            if (pendingNewGameSlot < 1) return;
            pendingDifficulty = value;
            diffRoot.SetActive(false);
            // The picker closes before the name prompt opens, so only one of them is visible at a
            // time.
            ShowNamePrompt();
        }

        /// <summary>Prompts the protagonist's name after the difficulty
        /// pick (default "Marcus"; the field shows the default as placeholder).</summary>
        private void ShowNamePrompt()
        {
            // Same relocalization as the picker; the English texts set in BuildNamePrompt are
            // overwritten here.
            nameTitleLabel.text = LocalizationTable.Get("newgame.name_title");
            nameOkLabel.text = LocalizationTable.Get("newgame.name_ok");
            nameCancelLabel.text = LocalizationTable.Get("slots.cancel");
            // Clearing any text left from an earlier attempt lets the placeholder show again.
            nameInput.text = "";
            nameRoot.SetActive(true);
            // Selecting and activating the field gives it keyboard focus, so the player can type
            // without clicking it first.
            nameInput.Select();
            nameInput.ActivateInputField();
        }

        /// <summary>
        /// Reached both from the START button and from the field's onSubmit, so pressing Enter
        /// confirms too.
        /// </summary>
        private void OnNameConfirmed()
        {
            if (pendingNewGameSlot < 1) return;
            // Trims, removes every < > { } [ ] and backslash, then trims again. For example, "
            // Ada<b>  " becomes "Ada<b>", then "Adab". An empty field yields an empty string,
            // which is passed on unchanged.
            string name = nameInput != null ? nameInput.text.Trim() : "";
            name = Regex.Replace(name, "[<>{}\\[\\]\\\\]", "").Trim(); // rich-text/dialogue-token safe
            // Caps the result at 20 characters, the same limit the input field enforces while
            // typing.
            if (name.Length > 20) name = name.Substring(0, 20);
            // The slot is made active and the pending slot reset before anything else. The
            // difficulty and name are then stored as pending values before ConfirmAndStartNewGame
            // runs, so they are already in place when it is called.
            SaveSystem.SetActiveSlot(pendingNewGameSlot);
            // Resetting here makes any later picker or name clicks no-ops until OnNewGameSlot
            // starts a new chain.
            pendingNewGameSlot = -1;
            DifficultyController.SetPendingNewGame(pendingDifficulty);
            GameSession.SetPendingMcName(name);
            Hide();
            MainMenuController.Instance?.ConfirmAndStartNewGame();
        }

        // ----- Construction (code-built, idempotent) --------------------------

        private void BuildUI()
        {
            // The menu gets its own canvas, parented to this object, so it carries its own sorting
            // order and scaler settings.
            GameObject canvasGo = new GameObject("Canvas_SaveSlots",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            Canvas canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Fixes where this canvas draws relative to other screen-space overlay canvases;
            // higher orders draw above lower ones.
            canvas.sortingOrder = 68;
            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            // Scales against 1920x1080, blending the width and height ratios in log space at 0.5.
            // At 2560x1080, for example, the ratios are 1.333 and 1, so the scale is about
            // sqrt(1.333) ≈ 1.155.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Backdrop (click backdrop = close).
            panelRoot = new GameObject("PanelRoot", typeof(RectTransform), typeof(Image));
            // The backdrop stretches to fill the whole canvas, and its 60% black dims the menu
            // behind it.
            panelRoot.transform.SetParent(canvasGo.transform, false);
            RectTransform backdropRt = (RectTransform)panelRoot.transform;
            backdropRt.anchorMin = Vector2.zero; backdropRt.anchorMax = Vector2.one;
            backdropRt.offsetMin = Vector2.zero; backdropRt.offsetMax = Vector2.zero;
            panelRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            // A click on the backdrop closes everything through Hide. Transition None keeps the
            // dim color from tinting on hover or press.
            Button backdropBtn = panelRoot.AddComponent<Button>();
            backdropBtn.transition = Selectable.Transition.None;
            backdropBtn.onClick.AddListener(Hide);

            // Box.
            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image),
                typeof(VerticalLayoutGroup));
            box.transform.SetParent(panelRoot.transform, false);
            // A button with no action: a click inside the box stops here and never reaches the
            // backdrop's close.
            box.AddComponent<Button>().transition = Selectable.Transition.None;
            RectTransform boxRt = (RectTransform)box.transform;
            boxRt.anchorMin = new Vector2(0.5f, 0.5f); boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            // 680x560 without the kit; the kit branch below enlarges the box to 720x620.
            boxRt.sizeDelta = new Vector2(680, 560);
            box.GetComponent<Image>().color = PanelBg;
            AddOutline(box, Border);

            // Full-kit window look: taupe plate, dark body, header plate and stripes;
            // without the kit the plain panel stays.
            bool uiKit = UiKit.Available;
            // UiKit.Available decides the look once for the main box; the padding below reads the
            // same flag so the spacing matches the chosen frame.
            if (uiKit) { UiKit.Plate(box.GetComponent<Image>(), "taupe");
                UiKit.AddBodyWindow(box.transform, 66f, 18f, 18f, "dark");
                UiKit.AddHeaderPlate(box.transform, 300f, 46f, 18f, 18f); UiKit.AddStripes(box.transform, 26f, 9f);
                boxRt.sizeDelta = new Vector2(720, 620); }

            VerticalLayoutGroup layout = box.GetComponent<VerticalLayoutGroup>();
            layout.padding = uiKit ? new RectOffset(44, 44, 18, 36) : new RectOffset(26, 26, 20, 20);
            layout.spacing = 12;
            // Children take the full inner width but keep their preferred heights. Only elements
            // with flexible height, such as the rows container, absorb leftover space.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // Kept in titleLabel so Show can relocalize it later.
            TMP_Text title = Label(box.transform, LocalizationTable.Get("slots.title"), 26, Amber);
            titleLabel = title;
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = 5f;
            title.alignment = TextAlignmentOptions.Center;
            title.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
            if (uiKit) UiKit.MountTitle(title, box.transform, 48f);

            // Rows container (for rebuild).
            GameObject rows = new GameObject("Rows", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(LayoutElement));
            // flexibleHeight 1 lets the rows container take the box height left between the title
            // and the close button.
            rows.transform.SetParent(box.transform, false);
            rows.GetComponent<LayoutElement>().flexibleHeight = 1;
            VerticalLayoutGroup rowsLayout = rows.GetComponent<VerticalLayoutGroup>();
            rowsLayout.spacing = 12;
            rowsLayout.childControlWidth = true;
            rowsLayout.childControlHeight = true;
            rowsLayout.childForceExpandWidth = true;
            rowsLayout.childForceExpandHeight = false;
            // rowContainer holds nothing but slot cards, so RebuildRows can destroy all of its
            // children without touching the title or close button.
            rowContainer = rows.transform;

            // The close button calls the same Hide as a backdrop click.
            TMP_Text close = TextButton(box.transform, LocalizationTable.Get("slots.close"),
                Amber, Hide, 42f);
            closeLabel = close;
            close.fontStyle = FontStyles.Bold;

            // The panel starts hidden and opens only through Show.
            panelRoot.SetActive(false);
            // The picker and name prompt are added after panelRoot as later canvas siblings, so
            // each draws above the slot panel when active.
            BuildDifficultyPicker(canvasGo.transform);
            BuildNamePrompt(canvasGo.transform);
        }

        /// <summary>
        /// Declared here but already read by Hide and the new-game chain; BuildNamePrompt assigns
        /// all of them.
        /// </summary>
        private GameObject nameRoot;
        private TMP_InputField nameInput;
        private TMP_Text nameTitleLabel;
        private TMP_Text nameOkLabel;
        private TMP_Text nameCancelLabel;

        /// <summary>
        /// Uses the same backdrop-plus-box layout as the difficulty picker, with a text field in
        /// place of the message line.
        /// </summary>
        private void BuildNamePrompt(Transform canvas)
        {
            nameRoot = new GameObject("NameRoot", typeof(RectTransform), typeof(Image));
            nameRoot.transform.SetParent(canvas, false);
            RectTransform rootRt = (RectTransform)nameRoot.transform;
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero; rootRt.offsetMax = Vector2.zero;
            nameRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Button backdrop = nameRoot.AddComponent<Button>();
            backdrop.transition = Selectable.Transition.None;
            // A backdrop click closes only the prompt; the slot panel beneath stays open.
            backdrop.onClick.AddListener(() => nameRoot.SetActive(false));

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image),
                typeof(VerticalLayoutGroup));
            box.transform.SetParent(nameRoot.transform, false);
            // A button with no action: a click inside the box stops here and never reaches the
            // backdrop's close.
            box.AddComponent<Button>().transition = Selectable.Transition.None;
            RectTransform boxRt = (RectTransform)box.transform;
            boxRt.anchorMin = new Vector2(0.5f, 0.5f); boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            boxRt.sizeDelta = new Vector2(520, 320);
            box.GetComponent<Image>().color = PanelBg;
            if (UiKit.Available) { UiKit.Plate(box.GetComponent<Image>(), "taupe");
                UiKit.AddBodyWindow(box.transform, 60f, 18f, 18f, "dark");
                UiKit.AddHeaderPlate(box.transform, 320f, 46f, 18f, 18f); UiKit.AddStripes(box.transform, 26f, 9f); }
            AddOutline(box, Border);
            VerticalLayoutGroup layout = box.GetComponent<VerticalLayoutGroup>();
            layout.padding = UiKit.Available ? new RectOffset(34, 34, 18, 30) : new RectOffset(26, 26, 20, 20);
            layout.spacing = 12;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // English default that ShowNamePrompt replaces with the localized title.
            nameTitleLabel = Label(box.transform, "NAME YOUR SURVIVOR", 24, Amber);
            nameTitleLabel.fontStyle = FontStyles.Bold;
            nameTitleLabel.characterSpacing = 5f;
            nameTitleLabel.alignment = TextAlignmentOptions.Center;
            nameTitleLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 32;
            // With the kit, the title shrinks to 18 and is handed to UiKit.MountTitle.
            if (UiKit.Available) { nameTitleLabel.fontSize = 18f;
                UiKit.MountTitle(nameTitleLabel, box.transform, 42f); }

            // Input: TMP_InputField over a textViewport; placeholder = default name.
            GameObject fieldGo = new GameObject("NameInput", typeof(RectTransform), typeof(Image),
                typeof(LayoutElement));
            // The field's Image and amber outline form the visible box, and the 56-pixel preferred
            // height sets its row in the layout.
            fieldGo.transform.SetParent(box.transform, false);
            LayoutElement fieldLayout = fieldGo.GetComponent<LayoutElement>();
            fieldLayout.preferredHeight = 56;
            fieldGo.GetComponent<Image>().color = RowBg;
            AddOutline(fieldGo, Amber);

            GameObject viewport = new GameObject("TextArea", typeof(RectTransform),
                typeof(RectMask2D));
            // RectMask2D clips typed text to the field, inset 16 pixels left and right and 6
            // pixels top and bottom.
            viewport.transform.SetParent(fieldGo.transform, false);
            RectTransform viewRt = (RectTransform)viewport.transform;
            viewRt.anchorMin = Vector2.zero; viewRt.anchorMax = Vector2.one;
            viewRt.offsetMin = new Vector2(16, 6); viewRt.offsetMax = new Vector2(-16, -6);

            // TMP_InputField shows the placeholder only while the text is empty, which is why
            // ShowNamePrompt clears the text.
            TMP_Text placeholder = Label(viewport.transform, "Marcus", 20f, Muted);
            placeholder.fontStyle = FontStyles.Italic;
            Stretch(placeholder);
            placeholder.alignment = TextAlignmentOptions.Left;
            // Label turns raycasts off by default; this text component turns them back on.
            TMP_Text text = Label(viewport.transform, "", 20f, Parchment);
            Stretch(text);
            text.alignment = TextAlignmentOptions.Left;
            text.raycastTarget = true;

            // The input field is added after its viewport, text and placeholder exist, so all
            // three references can be wired up at once.
            nameInput = fieldGo.AddComponent<TMP_InputField>();
            nameInput.textViewport = viewRt;
            nameInput.textComponent = text;
            nameInput.placeholder = placeholder;
            // Limits typed input to 20 characters; OnNameConfirmed applies the same cap after
            // stripping.
            nameInput.characterLimit = 20;
            // The submitted string is ignored; OnNameConfirmed reads nameInput.text itself.
            nameInput.onSubmit.AddListener(_ => OnNameConfirmed());

            nameOkLabel = TextButton(box.transform, "START", Amber, OnNameConfirmed, 52f);
            nameOkLabel.fontStyle = FontStyles.Bold;
            // CANCEL closes only the prompt. The difficulty choice and pending slot stay as they
            // were.
            nameCancelLabel = TextButton(box.transform, "CANCEL", Muted,
                () => nameRoot.SetActive(false), 40f);

            nameRoot.SetActive(false);
        }

        /// <summary>
        /// Same structure as BuildNamePrompt: a dimmed full-screen backdrop that closes on click,
        /// and a centered box laid out vertically.
        /// </summary>
        private void BuildDifficultyPicker(Transform canvas)
        {
            diffRoot = new GameObject("DifficultyRoot", typeof(RectTransform), typeof(Image));
            diffRoot.transform.SetParent(canvas, false);
            RectTransform rootRt = (RectTransform)diffRoot.transform;
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero; rootRt.offsetMax = Vector2.zero;
            diffRoot.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Button backdrop = diffRoot.AddComponent<Button>();
            backdrop.transition = Selectable.Transition.None;
            // A backdrop click closes only the picker, leaving the slot panel open.
            backdrop.onClick.AddListener(() => diffRoot.SetActive(false));

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image),
                typeof(VerticalLayoutGroup));
            box.transform.SetParent(diffRoot.transform, false);
            // A button with no action: a click inside the box stops here and never reaches the
            // backdrop's close.
            box.AddComponent<Button>().transition = Selectable.Transition.None;
            RectTransform boxRt = (RectTransform)box.transform;
            boxRt.anchorMin = new Vector2(0.5f, 0.5f); boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            // The box is 52 pixels taller than the name prompt's to fit the message line and three
            // buttons.
            boxRt.sizeDelta = new Vector2(520, 372);
            box.GetComponent<Image>().color = PanelBg;
            if (UiKit.Available) { UiKit.Plate(box.GetComponent<Image>(), "taupe");
                UiKit.AddBodyWindow(box.transform, 60f, 18f, 18f, "dark");
                UiKit.AddHeaderPlate(box.transform, 320f, 46f, 18f, 18f); UiKit.AddStripes(box.transform, 26f, 9f); }
            AddOutline(box, Border);
            VerticalLayoutGroup layout = box.GetComponent<VerticalLayoutGroup>();
            layout.padding = UiKit.Available ? new RectOffset(34, 34, 18, 30) : new RectOffset(26, 26, 20, 20);
            layout.spacing = 12;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            diffTitleLabel = Label(box.transform, "CHOOSE DIFFICULTY", 24, Amber);
            diffTitleLabel.fontStyle = FontStyles.Bold;
            diffTitleLabel.characterSpacing = 5f;
            diffTitleLabel.alignment = TextAlignmentOptions.Center;
            diffTitleLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 32;
            if (UiKit.Available) { diffTitleLabel.fontSize = 18f;
                UiKit.MountTitle(diffTitleLabel, box.transform, 42f); }

            // Starts empty; ShowDifficultyPicker fills it from "newgame.diff_msg".
            diffMsgLabel = Label(box.transform, "", 15, Parchment);
            diffMsgLabel.alignment = TextAlignmentOptions.Center;
            diffMsgLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 66;

            // The values 0 and 1 match BuildSlotRow, which shows a slot with difficulty 1 as easy
            // and any other value as normal.
            diffNormalLabel = TextButton(box.transform, "NORMAL", Parchment, () => OnDifficultyPicked(0), 52f);
            diffEasyLabel = TextButton(box.transform, "EASY", Amber, () => OnDifficultyPicked(1), 52f);
            // Cancel closes the picker without touching pendingNewGameSlot.
            diffCancelLabel = TextButton(box.transform, "CANCEL", Muted, () => diffRoot.SetActive(false), 40f);
            diffRoot.SetActive(false);
        }

        private void RebuildRows()
        {
            // Every existing card is destroyed before new ones are built, so each Show, and each
            // confirmed delete, reflects current save data.
            for (int i = rowContainer.childCount - 1; i >= 0; i--)
                Destroy(rowContainer.GetChild(i).gameObject);
            // Slots are numbered 1 to 4; this is why the pending-slot guards treat values below 1
            // as "nothing pending".
            for (int slot = 1; slot <= 4; slot++)
                BuildSlotRow(slot);
        }

        private void BuildSlotRow(int slot)
        {
            // PeekSlot returning null is what marks a slot as empty; every filled/empty branch
            // below keys off this.
            SaveData data = SaveSystem.PeekSlot(slot);
            bool filled = data != null;

            // Row = flat card: solid olive plate, gold border, no luster overlay.
            GameObject row = new GameObject("Slot" + slot, typeof(RectTransform),
                typeof(Image), typeof(LayoutElement));
            row.transform.SetParent(rowContainer, false);
            // Rows are taller in the full kit.
            row.GetComponent<LayoutElement>().preferredHeight = UiKit.Available ? 100f : 86f;
            row.GetComponent<Image>().color = RowBg;
            AddOutline(row, Border);
            UiKit.Apply(row.GetComponent<Image>(), "plate_row_olive");

            // Left label block. With the kit, the trash button anchors the block's
            // left edge (filled rows), so the text starts over the PLATE (x=82) and the
            // in-box block starts past the button; empty rows keep the 22 inset.
            float textX = filled ? 82f : 22f;
            string label = LocalizationTable.Format("slots.slot", slot);
            // A saved name replaces the "slot N" title, shown in uppercase. The slot number then
            // moves to the front of the info line.
            bool hasName = filled && !string.IsNullOrWhiteSpace(data.mcName);
            if (hasName) label = data.mcName!.ToUpperInvariant();
            TMP_Text title = Label(row.transform, label, 19, filled ? Parchment : Muted);
            title.fontStyle = FontStyles.Bold;
            RectTransform titleRt = (RectTransform)title.transform;
            // The title fills the upper half of the row across the left 38%, with its text
            // bottom-aligned to sit just above the info line.
            titleRt.anchorMin = new Vector2(0f, 0.5f); titleRt.anchorMax = new Vector2(0.38f, 1f);
            titleRt.offsetMin = new Vector2(textX, 0); titleRt.offsetMax = new Vector2(0, -8);
            title.alignment = TextAlignmentOptions.BottomLeft;

            string info;
            if (filled)
            {
                // Shows the further of the two wave counters; for example, lastWaveCompleted 12
                // and checkpointWave 15 display 15.
                int wave = Mathf.Max(data.lastWaveCompleted, data.checkpointWave);
                System.DateTime? last = SaveSystem.SlotLastWrite(slot);
                // Difficulty 1 reads as easy; any other stored value reads as normal.
                string diff = LocalizationTable.Get(
                    data.difficulty == 1 ? "diff.easy" : "diff.normal");
                // Joined with " · ": the slot label (named saves only), then waves and points,
                // then difficulty, then the last write time as day, short month and 24-hour time.
                // The time part is dropped when SlotLastWrite has none.
                info = (hasName ? LocalizationTable.Format("slots.slot", slot) + " · " : "")
                    + LocalizationTable.Format("slots.info", wave,
                        BigNumberFormatter.Format(data.survivorPoints))
                    + " · " + diff
                    + (last.HasValue ? string.Format(" · {0:dd MMM HH:mm}", last.Value) : "");
            }
            else
            {
                info = LocalizationTable.Get("slots.empty");
            }
            // The info text fills the lower half of the row, 12-point with the kit and 14-point
            // without.
            TMP_Text sub = Label(row.transform, info, UiKit.Available ? 12 : 14, filled ? Amber : Muted);
            RectTransform subRt = (RectTransform)sub.transform;
            // It spans 49% of the row width with the kit and 55% without, leaving the right side
            // for the buttons.
            subRt.anchorMin = new Vector2(0f, 0f); subRt.anchorMax =
                new Vector2(UiKit.Available ? 0.49f : 0.55f, 0.5f);
            subRt.offsetMin = new Vector2(textX, 8); subRt.offsetMax = new Vector2(0, 0);
            sub.alignment = TextAlignmentOptions.TopLeft;

            // Filled rows split the right side into CONTINUE (0.52–0.75 of the width) and NEW GAME
            // (0.77–0.975). Empty rows get a single wider NEW GAME (0.56–0.975).
            if (filled)
            {
                // Trash icon (confirms first).
                TrashButton(row.transform, () => OnDeleteSlot(slot));
                RowButton(row.transform, LocalizationTable.Get("slots.continue"), Amber,
                    () => OnContinueSlot(slot), 0.52f, 0.75f);
                RowButton(row.transform, LocalizationTable.Get("slots.new_game"), Muted,
                    () => OnNewGameSlot(slot), 0.77f, 0.975f);
            }
            else
            {
                RowButton(row.transform, LocalizationTable.Get("slots.new_game"), Parchment,
                    () => OnNewGameSlot(slot), 0.56f, 0.975f);
            }
        }

        // Trash glyph drawn from rects (red, no emoji glyphs).
        private void TrashButton(Transform row, UnityEngine.Events.UnityAction onClick)
        {
            // The button is pinned to the row's left middle by its own left edge, 14 pixels in and
            // 36 pixels square.
            Color red = Hex("#A65B4B");
            GameObject go = new GameObject("Button_Delete", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(row, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 0.5f); rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(14, 0);
            rt.sizeDelta = new Vector2(36, 36);
            go.GetComponent<Image>().color = PanelBg;
            AddOutline(go, Border);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            // With the kit: a plate under the glyph and a larger button.
            if (UiKit.Button(go.GetComponent<Button>(), true))
            { rt.sizeDelta = new Vector2(62, 62); rt.anchoredPosition = new Vector2(10, 0); }
            // The glyph is five rects: handle, lid and can in red, then two bars in the panel
            // color. Drawn after the can, the bars cover it and show as two slots in the bin.
            IconRect(go.transform, new Vector2(0, 11), new Vector2(6, 2), red);     // handle
            IconRect(go.transform, new Vector2(0, 8), new Vector2(18, 3), red);     // lid
            IconRect(go.transform, new Vector2(0, -3), new Vector2(14, 16), red);   // can
            IconRect(go.transform, new Vector2(-3, -3), new Vector2(2, 11), PanelBg);
            IconRect(go.transform, new Vector2(3, -3), new Vector2(2, 11), PanelBg);
        }

        /// <summary>
        /// Icon parts have raycasts off, so clicks over the glyph reach the button underneath.
        /// </summary>
        private static void IconRect(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            GameObject go = new GameObject("IconRect", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Image img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        // Compact text button filling an anchored band of the slot row (Continue / New).
        private void RowButton(Transform row, string text, Color color, UnityEngine.Events.UnityAction onClick,
            float xMin, float xMax)
        {
            // The button spans the horizontal band xMin–xMax and is a fixed 42 pixels tall
            // (offsets −21 to +21), centered vertically; with the kit it becomes 54 pixels tall.
            GameObject go = new GameObject("Button_" + text, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(row, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(xMin, 0.5f);
            rt.anchorMax = new Vector2(xMax, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(0, -21); rt.offsetMax = new Vector2(0, 21);
            go.GetComponent<Image>().color = PanelBg;
            AddOutline(go, Border);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            TMP_Text label = Label(go.transform, text, 15, color);
            Stretch(label);
            // With the kit, plate the control and use the kit's
            // green-on-plate action type; the local color split still tints Muted labels
            // (NEW GAME) with the parchment token under UiKit.
            if (UiKit.Button(go.GetComponent<Button>(), false))
            {
                rt.offsetMin = new Vector2(0, -27); rt.offsetMax = new Vector2(0, 27);
                label.fontSize = 16;   // explicit base size for auto-fit
                // Muted labels, such as NEW GAME on filled rows, become UiKit.Parchment; every
                // other color becomes UiKit.Green.
                label.color = color == Muted ? UiKit.Parchment : UiKit.Green;
                // Auto-sizing fits longer localized texts by shrinking from 16 down to 10 points.
                label.enableAutoSizing = true; label.fontSizeMin = 10; label.fontSizeMax = 16;
            }
        }

        /// <summary>
        /// Returns the label rather than the button, so callers can keep it and change its text for
        /// localization.
        /// </summary>
        private TMP_Text TextButton(Transform parent, string text, Color color, UnityEngine.Events.UnityAction onClick,
            float height)
        {
            GameObject go = new GameObject("Button_" + text, typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            LayoutElement le = go.GetComponent<LayoutElement>();
            // 50 px minimum height with the kit.
            le.preferredHeight = UiKit.Available ? Mathf.Max(height, 50f) : height;
            go.GetComponent<Image>().color = RowBg;
            AddOutline(go, Border);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            TMP_Text label = Label(go.transform, text, 17, color);
            Stretch(label);
            label.characterSpacing = 2;
            // With the kit, CANCEL-type buttons get the button plate too.
            if (UiKit.Button(go.GetComponent<Button>(), false))
                label.color = color == Muted ? UiKit.Parchment : UiKit.Green;
            return label;
        }

        /// <summary>
        /// Fills the parent and centers the text; callers that need another alignment set it
        /// afterwards.
        /// </summary>
        private static void Stretch(TMP_Text label)
        {
            RectTransform rt = (RectTransform)label.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// Labels have raycasts off so they never catch clicks meant for the button or backdrop
        /// behind them.
        /// </summary>
        private static TMP_Text Label(Transform parent, string text, float size, Color color)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Draws a one-pixel outline offset right and down.
        /// </summary>
        private static void AddOutline(GameObject go, Color color)
        {
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(1, -1);
        }

        /// <summary>
        /// A string that cannot be parsed yields white instead of throwing.
        /// </summary>
        private static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }
    }
}
