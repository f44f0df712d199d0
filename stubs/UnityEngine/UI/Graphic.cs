// Stand-in for UnityEngine.UI's Graphic, Image, RawImage, Text, Shadow and Outline (UnityEngine.UI).
// Nothing is drawn; the state the game sets is kept and read back.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>Base of every drawn UI element; the pointer raycast hits graphics.</summary>
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public Color color { get { return m_Color; } set { m_Color = value; } }
        public bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>The nearest enabled Canvas on this object or above.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>(); } }
    }

    /// <summary>A sprite drawn in a rectangle.</summary>
    public class Image : Graphic
    {
        /// <summary>How the sprite fills the rectangle.</summary>
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        /// <summary>How a Filled image grows with fillAmount.</summary>
        public enum FillMethod
        {
            Horizontal
        }

        /// <summary>The side a horizontal fill starts from.</summary>
        public enum OriginHorizontal
        {
            Left
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Horizontal;
        [SerializeField] private int m_FillOrigin;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public Type type { get { return m_Type; } set { m_Type = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public FillMethod fillMethod { get { return m_FillMethod; } set { m_FillMethod = value; } }
        public int fillOrigin { get { return m_FillOrigin; } set { m_FillOrigin = value; } }
        public bool preserveAspect { get { return m_PreserveAspect; } set { m_PreserveAspect = value; } }
        public float pixelsPerUnitMultiplier { get { return m_PixelsPerUnitMultiplier; } set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); } }
    }

    /// <summary>A texture drawn in a rectangle.</summary>
    public class RawImage : Graphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
    }

    /// <summary>A legacy UGUI text label.</summary>
    public class Text : Graphic
    {
        [SerializeField] private string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    }

    /// <summary>A drop shadow effect on the graphic of its object.</summary>
    public class Shadow : MonoBehaviour
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; } }
        public Vector2 effectDistance { get { return m_EffectDistance; } set { m_EffectDistance = value; } }
    }

    /// <summary>An outline effect on the graphic of its object.</summary>
    public class Outline : Shadow
    {
    }
}
