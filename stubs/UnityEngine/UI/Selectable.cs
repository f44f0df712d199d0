// Stand-in for UnityEngine.UI's Selectable, ColorBlock, SpriteState, Button, Slider, Scrollbar and
// ScrollRect (UnityEngine.UI). Transitions are not drawn; values, events, the slider's pointer
// handling and the interactable gating (own flag, enabled, active, parent CanvasGroups) are real.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Tints of a selectable's states.</summary>
    [Serializable]
    public struct ColorBlock
    {
        [SerializeField] private Color m_NormalColor;
        [SerializeField] private Color m_HighlightedColor;
        [SerializeField] private Color m_PressedColor;
        [SerializeField] private float m_FadeDuration;

        public Color normalColor { get { return m_NormalColor; } set { m_NormalColor = value; } }
        public Color highlightedColor { get { return m_HighlightedColor; } set { m_HighlightedColor = value; } }
        public Color pressedColor { get { return m_PressedColor; } set { m_PressedColor = value; } }
        public float fadeDuration { get { return m_FadeDuration; } set { m_FadeDuration = value; } }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    m_NormalColor = new Color(1f, 1f, 1f, 1f),
                    m_HighlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    m_PressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
                    m_FadeDuration = 0.1f
                };
            }
        }
    }

    /// <summary>Sprites of a selectable's states for the SpriteSwap transition.</summary>
    [Serializable]
    public struct SpriteState
    {
        [SerializeField] private Sprite m_HighlightedSprite;
        [SerializeField] private Sprite m_PressedSprite;
        [SerializeField] private Sprite m_SelectedSprite;
        [SerializeField] private Sprite m_DisabledSprite;

        public Sprite highlightedSprite { get { return m_HighlightedSprite; } set { m_HighlightedSprite = value; } }
        public Sprite pressedSprite { get { return m_PressedSprite; } set { m_PressedSprite = value; } }
        public Sprite selectedSprite { get { return m_SelectedSprite; } set { m_SelectedSprite = value; } }
        public Sprite disabledSprite { get { return m_DisabledSprite; } set { m_DisabledSprite = value; } }
    }

    /// <summary>Base of the interactive UI controls.</summary>
    public class Selectable : MonoBehaviour
    {
        /// <summary>How state changes are shown.</summary>
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap
        }

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private SpriteState m_SpriteState;
        [SerializeField] private Graphic m_TargetGraphic;

        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public Transition transition { get { return m_Transition; } set { m_Transition = value; } }
        public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; } }
        public SpriteState spriteState { get { return m_SpriteState; } set { m_SpriteState = value; } }
        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; } }

        /// <summary>Makes this the selected control (selection is only drawn; TMP_InputField takes the typing focus).</summary>
        public virtual void Select()
        {
        }

        /// <summary>Interactable, and every CanvasGroup above allows interaction.</summary>
        internal bool IsUsable()
        {
            if (!m_Interactable || !isActiveAndEnabled) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    /// <summary>A push button raising onClick.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        /// <summary>The click event type.</summary>
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsUsable()) m_OnClick.Invoke();
        }
    }

    /// <summary>A value between minValue and maxValue; moves its fill and handle rects; the pointer
    /// pressed on it sets the value and drags it while the left button is held.</summary>
    public class Slider : Selectable, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;
        [SerializeField] private UnityEvent<float> m_OnValueChanged = new UnityEvent<float>();

        public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }
        public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value); } }

        /// <summary>Clamped to the range; a change raises onValueChanged.</summary>
        public float value { get { return m_Value; } set { Set(value); } }
        public UnityEvent<float> onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        private bool m_Dragging;

        /// <summary>A press sets the value at the pointer (click-to-position) and starts a drag.</summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (!IsUsable()) return;
            m_Dragging = true;
            FollowPointer();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            m_Dragging = false;
        }

        /// <summary>While the left button stays held after the press, the value follows the pointer.</summary>
        private void Update()
        {
            m_Dragging = m_Dragging && Input.GetMouseButton(0) && IsUsable();
            if (m_Dragging) FollowPointer();
        }

        /// <summary>The value at the pointer's place along the slider's screen rect, left to right.</summary>
        private void FollowPointer()
        {
            Rect r = RectTransformUtility.ScreenRect((RectTransform)transform);
            float n = r.width > 0f ? Mathf.Clamp01((Input.mousePosition.x - r.xMin) / r.width) : 0f;
            value = Mathf.Lerp(m_MinValue, m_MaxValue, n);
        }

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            bool changed = v != m_Value;
            m_Value = v;
            UpdateVisuals();
            if (changed) m_OnValueChanged.Invoke(v);
        }

        /// <summary>The fill spans 0..value and the handle sits at value, left to right.</summary>
        private void UpdateVisuals()
        {
            float n = m_MaxValue == m_MinValue ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = new Vector2(0f, 0f);
                m_FillRect.anchorMax = new Vector2(n, 1f);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(n, 0f);
                m_HandleRect.anchorMax = new Vector2(n, 1f);
            }
        }
    }

    /// <summary>A scroll bar.</summary>
    public class Scrollbar : Selectable
    {
        /// <summary>The direction the handle moves as the value grows.</summary>
        public enum Direction
        {
            LeftToRight,
            BottomToTop
        }

        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private RectTransform m_HandleRect;

        public Direction direction { get { return m_Direction; } set { m_Direction = value; } }
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; } }
    }

    /// <summary>A scrolling view of a content rect inside a viewport.</summary>
    public class ScrollRect : MonoBehaviour
    {
        /// <summary>How the content may move past its bounds.</summary>
        public enum MovementType
        {
            Elastic,
            Clamped
        }

        /// <summary>When the scroll bars show.</summary>
        public enum ScrollbarVisibility
        {
            Permanent
        }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private ScrollbarVisibility m_VerticalScrollbarVisibility;
        [SerializeField] private float m_VerticalNormalizedPosition = 1f;

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
        public MovementType movementType { get { return m_MovementType; } set { m_MovementType = value; } }
        public float scrollSensitivity { get { return m_ScrollSensitivity; } set { m_ScrollSensitivity = value; } }
        public Scrollbar verticalScrollbar { get { return m_VerticalScrollbar; } set { m_VerticalScrollbar = value; } }
        public ScrollbarVisibility verticalScrollbarVisibility { get { return m_VerticalScrollbarVisibility; } set { m_VerticalScrollbarVisibility = value; } }

        /// <summary>1 shows the top of the content, 0 the bottom.</summary>
        public float verticalNormalizedPosition { get { return m_VerticalNormalizedPosition; } set { m_VerticalNormalizedPosition = value; } }
    }
}
