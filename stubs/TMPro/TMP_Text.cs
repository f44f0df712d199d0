// Stand-in for TextMeshPro's TMP_Text, TextMeshProUGUI and text enums (Unity.TextMeshPro). Nothing is
// drawn; sizes are measured approximately: 0.5 x fontSize per visible character (plus character
// spacing), fontSize x 1.2 per line (plus line spacing), rich-text tags not counted, words wrapped when wrapping is on.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Text styles; they combine.</summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    /// <summary>Where text sits in its rect.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        TopRight,
        Left,
        Center,
        MidlineLeft,
        MidlineRight,
        BottomLeft
    }

    /// <summary>What happens to text past the rect.</summary>
    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    /// <summary>Whether lines wrap at the rect width.</summary>
    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    /// <summary>Base of TextMeshPro text components.</summary>
    public abstract class TMP_Text : Graphic
    {
        private static readonly Regex s_Tags = new Regex("<[^<>]*>");

        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private float m_characterSpacing;
        [SerializeField] private float m_lineSpacing;
        [SerializeField] private Vector4 m_margin;
        [SerializeField] private bool m_isRichText = true;
        [NonSerialized] private List<UnityAction> m_DirtyLayoutCallbacks;

        /// <summary>The text; a change calls the dirty-layout callbacks.</summary>
        public string text
        {
            get { return m_text; }
            set
            {
                value = value ?? "";
                if (value == m_text) return;
                m_text = value;
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; SetLayoutDirty(); } }
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; SetLayoutDirty(); } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { m_fontSizeMin = value; } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { m_enableAutoSizing = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; SetLayoutDirty(); } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
        public TextWrappingModes textWrappingMode { get { return m_TextWrappingMode; } set { m_TextWrappingMode = value; SetLayoutDirty(); } }

        /// <summary>The older switch for textWrappingMode.</summary>
        public bool enableWordWrapping
        {
            get { return m_TextWrappingMode == TextWrappingModes.Normal; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { m_overflowMode = value; } }
        public float characterSpacing { get { return m_characterSpacing; } set { m_characterSpacing = value; SetLayoutDirty(); } }
        public float lineSpacing { get { return m_lineSpacing; } set { m_lineSpacing = value; SetLayoutDirty(); } }
        public Vector4 margin { get { return m_margin; } set { m_margin = value; SetLayoutDirty(); } }
        public bool richText { get { return m_isRichText; } set { m_isRichText = value; SetLayoutDirty(); } }

        /// <summary>The alpha of color.</summary>
        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>Width of the text on one line per paragraph, margins included.</summary>
        public float preferredWidth { get { return GetPreferredValues(m_text).x; } }

        /// <summary>Height of the text wrapped at the rect width (when wrapping), margins included.</summary>
        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float width = rt != null && rt.rect.width > 0f ? rt.rect.width : float.PositiveInfinity;
                return GetPreferredValues(m_text, width, 0f).y;
            }
        }

        public Vector2 GetPreferredValues(string text)
        {
            return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        }

        /// <summary>The size the text needs, wrapped within width when wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = m_isRichText ? s_Tags.Replace(text ?? "", "") : (text ?? "");
            float charWidth = m_fontSize * (0.5f + m_characterSpacing * 0.01f);
            float available = width - m_margin.x - m_margin.z;
            bool wrap = m_TextWrappingMode == TextWrappingModes.Normal && available > 0f && !float.IsInfinity(available);
            int maxLine = wrap ? Math.Max(1, (int)(available / charWidth)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (string paragraph in plain.Length == 0 ? new string[0] : plain.Split('\n'))
            {
                int length = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int next = length == 0 ? word.Length : length + 1 + word.Length;
                    if (next > maxLine && length > 0)
                    {
                        lines++;
                        widest = Math.Max(widest, length);
                        next = word.Length;
                    }
                    length = next;
                }
                lines++;
                widest = Math.Max(widest, length);
            }
            return new Vector2(widest * charWidth + m_margin.x + m_margin.z,
                lines * m_fontSize * 1.2f + Math.Max(0, lines - 1) * m_lineSpacing * m_fontSize * 0.01f + m_margin.y + m_margin.w);
        }

        /// <summary>Adds a callback run whenever the layout of the text changes (text, size, style, margins).</summary>
        public void RegisterDirtyLayoutCallback(UnityAction action)
        {
            if (m_DirtyLayoutCallbacks == null) m_DirtyLayoutCallbacks = new List<UnityAction>();
            m_DirtyLayoutCallbacks.Add(action);
        }

        private void SetLayoutDirty()
        {
            if (m_DirtyLayoutCallbacks == null) return;
            foreach (UnityAction action in m_DirtyLayoutCallbacks.ToArray()) action();
        }
    }

    /// <summary>TextMeshPro text on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
