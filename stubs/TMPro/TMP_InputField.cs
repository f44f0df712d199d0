// Stand-in for TextMeshPro's TMP_InputField (Unity.TextMeshPro): a single-line field whose text is
// shown in its text component (the placeholder while empty), with a character limit and onSubmit.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>An editable text field.</summary>
    public class TMP_InputField : Selectable
    {
        private static TMP_InputField s_Focused;

        [SerializeField] private string m_Text = "";
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private RectTransform m_TextViewport;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private UnityEvent<string> m_OnSubmit = new UnityEvent<string>();

        /// <summary>The text, cut to characterLimit (0 = no limit).</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
                if (m_TextComponent != null) m_TextComponent.text = m_Text;
                if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
            }
        }

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; text = m_Text; } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; text = m_Text; } }
        public RectTransform textViewport { get { return m_TextViewport; } set { m_TextViewport = value; } }
        public int characterLimit { get { return m_CharacterLimit; } set { m_CharacterLimit = value; text = m_Text; } }
        public UnityEvent<string> onSubmit { get { return m_OnSubmit; } set { m_OnSubmit = value; } }

        /// <summary>Selecting the field focuses it for typing.</summary>
        public override void Select()
        {
            base.Select();
            s_Focused = this;
        }

        /// <summary>Focuses the field for typing.</summary>
        public void ActivateInputField()
        {
            s_Focused = this;
        }

        // Host entry point: types text at the end of the focused input field (the last one selected
        // or activated, if still active and interactable), within its characterLimit, then submits
        // as the Enter key would: the field loses focus and onSubmit gets the text. Returns false
        // when no field has focus.
        public static bool HostType(string text)
        {
            TMP_InputField field = s_Focused;
            if (field == null || !field.IsUsable()) return false;
            field.text = field.m_Text + text;
            s_Focused = null;
            field.m_OnSubmit.Invoke(field.m_Text);
            return true;
        }
    }
}
