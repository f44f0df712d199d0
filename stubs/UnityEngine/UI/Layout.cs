// Stand-in for UnityEngine.UI's layout components (LayoutElement, HorizontalLayoutGroup,
// VerticalLayoutGroup, ContentSizeFitter), RectMask2D, CanvasScaler and GraphicRaycaster
// (UnityEngine.UI), and UnityEngine's RectOffset and TextAnchor. Each time the canvases are brought
// up to date, the groups lay out their active children by Unity's rules (padding, spacing, alignment,
// child size control and force-expand, LayoutElement sizes) and fitters size their object.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>Where content sits inside a rectangle.</summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    /// <summary>Insets on four sides.</summary>
    [Serializable]
    public class RectOffset
    {
        [SerializeField] private int m_Left;
        [SerializeField] private int m_Right;
        [SerializeField] private int m_Top;
        [SerializeField] private int m_Bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            m_Left = left;
            m_Right = right;
            m_Top = top;
            m_Bottom = bottom;
        }

        public int left { get { return m_Left; } set { m_Left = value; } }
        public int right { get { return m_Right; } set { m_Right = value; } }
        public int top { get { return m_Top; } set { m_Top = value; } }
        public int bottom { get { return m_Bottom; } set { m_Bottom = value; } }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Size wishes of one element inside a layout group.</summary>
    public class LayoutElement : MonoBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;

        public bool ignoreLayout { get { return m_IgnoreLayout; } set { m_IgnoreLayout = value; } }
        public float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; } }
        public float minHeight { get { return m_MinHeight; } set { m_MinHeight = value; } }
        public float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; } }
        public float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; } }
        public float flexibleWidth { get { return m_FlexibleWidth; } set { m_FlexibleWidth = value; } }
        public float flexibleHeight { get { return m_FlexibleHeight; } set { m_FlexibleHeight = value; } }

        /// <summary>Min, preferred and flexible size of a laid-out object on an axis (0 x, 1 y): its
        /// enabled LayoutElement's values where set, else min 0, preferred from its TMP_Text or its
        /// current size, flexible 0.</summary>
        internal static Vector3 SizesOf(RectTransform rt, int axis)
        {
            LayoutElement le = rt.GetComponent<LayoutElement>();
            if (le != null && !le.enabled) le = null;
            float min = le == null ? -1f : axis == 0 ? le.m_MinWidth : le.m_MinHeight;
            float pref = le == null ? -1f : axis == 0 ? le.m_PreferredWidth : le.m_PreferredHeight;
            float flex = le == null ? -1f : axis == 0 ? le.m_FlexibleWidth : le.m_FlexibleHeight;
            if (pref < 0f)
            {
                TMP_Text text = rt.GetComponent<TMP_Text>();
                pref = text != null && text.enabled ? (axis == 0 ? text.preferredWidth : text.preferredHeight)
                    : axis == 0 ? rt.rect.width : rt.rect.height;
            }
            min = Mathf.Max(0f, min);
            return new Vector3(min, Mathf.Max(min, pref), Mathf.Max(0f, flex));
        }
    }

    /// <summary>Settings shared by the horizontal and vertical layout groups.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();
        [SerializeField] private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [SerializeField] private float m_Spacing;
        [SerializeField] private bool m_ChildForceExpandWidth = true;
        [SerializeField] private bool m_ChildForceExpandHeight = true;
        [SerializeField] private bool m_ChildControlWidth = true;
        [SerializeField] private bool m_ChildControlHeight = true;

        public RectOffset padding { get { return m_Padding; } set { m_Padding = value; } }
        public TextAnchor childAlignment { get { return m_ChildAlignment; } set { m_ChildAlignment = value; } }
        public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }
        public bool childForceExpandWidth { get { return m_ChildForceExpandWidth; } set { m_ChildForceExpandWidth = value; } }
        public bool childForceExpandHeight { get { return m_ChildForceExpandHeight; } set { m_ChildForceExpandHeight = value; } }
        public bool childControlWidth { get { return m_ChildControlWidth; } set { m_ChildControlWidth = value; } }
        public bool childControlHeight { get { return m_ChildControlHeight; } set { m_ChildControlHeight = value; } }

        internal abstract bool IsVertical { get; }

        /// <summary>Fits, then lays out, every active object from t down (parents before children).</summary>
        internal static void Rebuild(Transform t)
        {
            if (!t.gameObject.activeSelf) return;
            ContentSizeFitter fitter = t.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled) fitter.Fit();
            HorizontalOrVerticalLayoutGroup group = t.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.enabled && t is RectTransform rt)
            {
                List<RectTransform> children = group.Children();
                group.Place(rt, children, 0);
                group.Place(rt, children, 1);
            }
            for (int i = 0; i < t.childCount; i++) Rebuild(t.GetChild(i));
        }

        /// <summary>The active child rects that do not ignore layout.</summary>
        internal List<RectTransform> Children()
        {
            List<RectTransform> list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                RectTransform c = transform.GetChild(i) as RectTransform;
                if (c == null || !c.gameObject.activeSelf) continue;
                LayoutElement le = c.GetComponent<LayoutElement>();
                if (le == null || !le.enabled || !le.ignoreLayout) list.Add(c);
            }
            return list;
        }

        /// <summary>A child's min, preferred and flexible size: its own when the group controls the size,
        /// else its sizeDelta; force-expand makes the flexible size at least 1.</summary>
        private Vector3 ChildSizes(RectTransform c, int axis)
        {
            Vector3 s = (axis == 0 ? m_ChildControlWidth : m_ChildControlHeight) ? LayoutElement.SizesOf(c, axis)
                : new Vector3(Get(c.sizeDelta, axis), Get(c.sizeDelta, axis), 0f);
            if (axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight) s.z = Mathf.Max(s.z, 1f);
            return s;
        }

        /// <summary>Total min, preferred and flexible size of the content on an axis, padding included.</summary>
        internal Vector3 Totals(List<RectTransform> children, int axis)
        {
            bool along = IsVertical == (axis == 1);
            float pad = axis == 0 ? m_Padding.left + m_Padding.right : m_Padding.top + m_Padding.bottom;
            Vector3 total = new Vector3(pad, pad, 0f);
            foreach (RectTransform c in children)
            {
                Vector3 s = ChildSizes(c, axis);
                total = along ? total + s + new Vector3(m_Spacing, m_Spacing, 0f)
                    : new Vector3(Mathf.Max(total.x, s.x + pad), Mathf.Max(total.y, s.y + pad), Mathf.Max(total.z, s.z));
            }
            if (along && children.Count > 0) total -= new Vector3(m_Spacing, m_Spacing, 0f);
            total.y = Mathf.Max(total.x, total.y);
            return total;
        }

        /// <summary>Sizes and places the children on one axis: one after another along the group's
        /// direction (min to preferred as room allows, then surplus shared by flexible size), each within
        /// the padded rect across it; childAlignment places what does not fill the space.</summary>
        private void Place(RectTransform rt, List<RectTransform> children, int axis)
        {
            float size = Get(rt.rect.size, axis);
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float align = axis == 0 ? (int)m_ChildAlignment % 3 * 0.5f : (int)m_ChildAlignment / 3 * 0.5f;
            float pad = axis == 0 ? m_Padding.left + m_Padding.right : m_Padding.top + m_Padding.bottom;
            float start = axis == 0 ? m_Padding.left : m_Padding.top;
            Vector3 total = Totals(children, axis);
            bool along = IsVertical == (axis == 1);
            float pos = start, multiplier = 0f, lerp = 0f;
            if (along && size > total.y)
            {
                if (total.z == 0f) pos += (size - total.y) * align;
                else multiplier = (size - total.y) / total.z;
            }
            if (along && total.x != total.y) lerp = Mathf.Clamp01((size - total.x) / (total.y - total.x));
            foreach (RectTransform c in children)
            {
                Vector3 s = ChildSizes(c, axis);
                float space = along ? Mathf.Lerp(s.x, s.y, lerp) + s.z * multiplier
                    : Mathf.Clamp(size - pad, s.x, s.z > 0f ? size : s.y);
                float at = along ? pos : start + (size - pad - space) * align;
                float own = control ? space : Get(c.sizeDelta, axis);
                SetChild(c, axis, at + (space - own) * align, own);
                if (along) pos += space + m_Spacing;
            }
        }

        /// <summary>Anchors the child to the parent's left (x) or top (y) edge, inset by pos, size long.</summary>
        private static void SetChild(RectTransform c, int axis, float pos, float size)
        {
            float edge = axis == 0 ? 0f : 1f;
            float anchored = axis == 0 ? pos + size * c.pivot.x : -pos - size * (1f - c.pivot.y);
            Vector2 min = Set(c.anchorMin, axis, edge), max = Set(c.anchorMax, axis, edge);
            Vector2 delta = Set(c.sizeDelta, axis, size), position = Set(c.anchoredPosition, axis, anchored);
            if (c.anchorMin != min) c.anchorMin = min;
            if (c.anchorMax != max) c.anchorMax = max;
            if (c.sizeDelta != delta) c.sizeDelta = delta;
            if (c.anchoredPosition != position) c.anchoredPosition = position;
        }

        internal static float Get(Vector2 v, int axis)
        {
            return axis == 0 ? v.x : v.y;
        }

        internal static Vector2 Set(Vector2 v, int axis, float value)
        {
            return axis == 0 ? new Vector2(value, v.y) : new Vector2(v.x, value);
        }
    }

    /// <summary>Lays its children out in a row.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical { get { return false; } }
    }

    /// <summary>Lays its children out in a column.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical { get { return true; } }
    }

    /// <summary>Sizes its rect to its content.</summary>
    public class ContentSizeFitter : MonoBehaviour
    {
        /// <summary>Which size an axis is fitted to.</summary>
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        [SerializeField] private FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] private FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get { return m_HorizontalFit; } set { m_HorizontalFit = value; } }
        public FitMode verticalFit { get { return m_VerticalFit; } set { m_VerticalFit = value; } }

        /// <summary>Sets each PreferredSize axis of the rect (anchors kept) to the preferred size of its
        /// layout group's content, or of the object itself when it has no group.</summary>
        internal void Fit()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null) return;
            HorizontalOrVerticalLayoutGroup group = GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && !group.enabled) group = null;
            for (int axis = 0; axis < 2; axis++)
            {
                if ((axis == 0 ? m_HorizontalFit : m_VerticalFit) != FitMode.PreferredSize) continue;
                float pref = group != null ? group.Totals(group.Children(), axis).y : LayoutElement.SizesOf(rt, axis).y;
                Vector2 parent = rt.parent is RectTransform p ? p.rect.size : Vector2.zero;
                float spread = HorizontalOrVerticalLayoutGroup.Get(Vector2.Scale(parent, rt.anchorMax - rt.anchorMin), axis);
                Vector2 delta = HorizontalOrVerticalLayoutGroup.Set(rt.sizeDelta, axis, pref - spread);
                if (rt.sizeDelta != delta) rt.sizeDelta = delta;
            }
        }
    }

    /// <summary>Clips its children to its rect; the pointer only hits children inside it.</summary>
    public class RectMask2D : MonoBehaviour
    {
    }

    /// <summary>Scales a root canvas with the screen size.</summary>
    public class CanvasScaler : MonoBehaviour
    {
        /// <summary>How the scale is chosen.</summary>
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; } }
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; } }

        /// <summary>The canvas scale: 1, or the width/height ratios to the reference blended in log space.</summary>
        internal float ComputeScale()
        {
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize || m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f) return 1f;
            double w = Math.Log2(Screen.width / m_ReferenceResolution.x);
            double h = Math.Log2(Screen.height / m_ReferenceResolution.y);
            return (float)Math.Pow(2.0, w + (h - w) * Mathf.Clamp01(m_MatchWidthOrHeight));
        }
    }

    /// <summary>Lets the pointer hit the graphics of its canvas.</summary>
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
