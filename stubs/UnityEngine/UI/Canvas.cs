// Stand-in for UnityEngine's Canvas, RenderMode, CanvasGroup, CanvasRenderer and
// RectTransformUtility (UnityEngine.UIModule). Nothing is drawn; a root canvas drives its
// RectTransform to cover the screen (scaled by its CanvasScaler) like Unity does, so the world
// corners of UI elements are screen pixels; ForceUpdateCanvases (at frame start and end) also runs
// the layout groups.
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>How a canvas is placed.</summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera
    }

    /// <summary>The root of a UI tree.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private float m_PlaneDistance = 100f;
        [SerializeField] private Camera m_Camera;

        public Canvas()
        {
            EngineHost.FrameStarted -= EventSystem.OnFrameStarted;
            EngineHost.FrameStarted += EventSystem.OnFrameStarted;
            // Unity lays the canvases out before it draws the frame, too.
            EngineHost.FrameEnded -= ForceUpdateCanvases;
            EngineHost.FrameEnded += ForceUpdateCanvases;
        }

        private void OnEnable()
        {
            DriveRect();
        }

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }
        public int sortingLayerID { get { return m_SortingLayerID; } set { m_SortingLayerID = value; } }
        public float planeDistance { get { return m_PlaneDistance; } set { m_PlaneDistance = value; } }
        public Camera worldCamera { get { return m_Camera; } set { m_Camera = value; } }

        /// <summary>The scale of the root canvas: from its CanvasScaler when it has one, else 1.</summary>
        public float scaleFactor
        {
            get
            {
                CanvasScaler scaler = Root().GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScale() : 1f;
            }
        }

        /// <summary>The outermost enabled canvas above (or this one), its rect sized to the screen.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = Root();
                root.DriveRect();
                return root;
            }
        }

        private Canvas Root()
        {
            Canvas root = this;
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled) root = c;
            }
            return root;
        }

        /// <summary>Sizes the root canvases to the screen, then lays out the UI under each enabled root.</summary>
        public static void ForceUpdateCanvases()
        {
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (Canvas c in canvases) c.DriveRect();
            foreach (Canvas c in canvases)
            {
                if (c.enabled && c.gameObject.activeInHierarchy && c.IsRoot) HorizontalOrVerticalLayoutGroup.Rebuild(c.transform);
            }
        }

        internal bool IsRoot
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return false;
                }
                return true;
            }
        }

        /// <summary>Draw order among root canvases: camera canvases first, then overlays, by sortingOrder.</summary>
        internal long SortKey
        {
            get { return (m_RenderMode == RenderMode.ScreenSpaceOverlay ? 1L << 33 : 0L) + m_SortingOrder; }
        }

        /// <summary>A root canvas sizes its RectTransform to the screen in canvas units, scaled back to pixels.</summary>
        internal void DriveRect()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || !IsRoot) return;
            float s = scaleFactor;
            Vector2 size = new Vector2(Screen.width / s, Screen.height / s), half = new Vector2(0.5f, 0.5f);
            Vector3 scale = new Vector3(s, s, s), centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.zero && rt.pivot == half && rt.sizeDelta == size
                && rt.localScale == scale && rt.position == centre) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = half;
            rt.sizeDelta = size;
            rt.localScale = scale;
            rt.position = centre;
        }
    }

    /// <summary>Fades and gates a UI subtree.</summary>
    public class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;

        public float alpha { get { return m_Alpha; } set { m_Alpha = Mathf.Clamp01(value); } }
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public bool blocksRaycasts { get { return m_BlocksRaycasts; } set { m_BlocksRaycasts = value; } }
    }

    /// <summary>The render state of one UI graphic (tint and alpha set by transitions).</summary>
    public class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

        public void SetAlpha(float alpha)
        {
            m_Color.a = alpha;
        }

        public float GetAlpha()
        {
            return m_Color.a;
        }

        public void SetColor(Color color)
        {
            m_Color = color;
        }

        public Color GetColor()
        {
            return m_Color;
        }
    }

    /// <summary>Conversions between screen points and UI rectangles (overlay canvases: world units are screen pixels).</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        /// <summary>The screen rectangle around a RectTransform's world corners.</summary>
        internal static Rect ScreenRect(RectTransform rect)
        {
            Vector3[] c = new Vector3[4];
            rect.GetWorldCorners(c);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Vector3 p in c)
            {
                x0 = Mathf.Min(x0, p.x);
                y0 = Mathf.Min(y0, p.y);
                x1 = Mathf.Max(x1, p.x);
                y1 = Mathf.Max(y1, p.y);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
    }
}
