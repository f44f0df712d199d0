// Stand-in for UnityEngine.EventSystems' EventSystem (UnityEngine.UI). At each frame start it
// sizes the root canvases, raycasts Input.mousePosition against the UI (topmost raycastable
// graphic of a canvas with a GraphicRaycaster) and sends pointer enter/exit/down/up/click as
// Unity's input module does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>Routes pointer input to the UI.</summary>
    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        private static List<GameObject> s_Hovered = new List<GameObject>();
        private static GameObject s_Over;
        private static GameObject s_Press;

        public EventSystem()
        {
            EngineHost.FrameStarted -= OnFrameStarted;
            EngineHost.FrameStarted += OnFrameStarted;
        }

        /// <summary>The first enabled EventSystem, or null.</summary>
        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
        }

        private void OnEnable()
        {
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        private void OnDisable()
        {
            s_Systems.Remove(this);
        }

        /// <summary>True while a raycastable UI graphic is under the pointer.</summary>
        public bool IsPointerOverGameObject()
        {
            return s_Over != null;
        }

        // Host entry point: clicks the active UI object named nameOrPath ("Name" or "Parent/Child",
        // matched at the end of its path). Of the matches whose own or nearest parent Button is
        // active, enabled and interactable (with every CanvasGroup above interactable), the one
        // drawn last (topmost) gets pointer down, up and click, which fires Button.onClick. Objects
        // under a disabled Canvas are hidden and not clicked; objects under no Canvas are tried last.
        // Returns false when there is no such match.
        public static bool HostClick(string nameOrPath)
        {
            string[] parts = nameOrPath.Split('/');
            GameObject target = null;
            Action<Transform> consider = t =>
            {
                Transform p = t;
                for (int i = parts.Length - 1; i >= 0; i--, p = p.parent)
                {
                    if (p == null || p.name != parts[i]) return;
                }
                Button button = t.GetComponentInParent<Button>();
                if (button != null && button.IsUsable()) target = t.gameObject;
            };
            VisitUI(Vector2.zero, (t, canvas, raycastable) => consider(t));
            if (target == null)
            {
                foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                {
                    if (t.GetComponentInParent<Canvas>(true) == null) consider(t);
                }
            }
            if (target == null) return false;
            Press(target);
            Release(target);
            return true;
        }

        internal static void OnFrameStarted()
        {
            Canvas.ForceUpdateCanvases();
            if (current == null)
            {
                s_Over = null;
                return;
            }
            Vector3 mouse = Input.mousePosition;
            Vector2 point = new Vector2(mouse.x, mouse.y);
            GameObject hit = null;
            VisitUI(point, (t, canvas, raycastable) =>
            {
                Graphic g = t.GetComponent<Graphic>();
                if (!raycastable || g == null || !Inside(t, point)) return;
                GraphicRaycaster r = canvas.GetComponent<GraphicRaycaster>();
                if (g != null && g.enabled && g.raycastTarget && r != null && r.enabled) hit = t.gameObject;
            });
            s_Over = hit;
            Hover(hit);
            if (Input.GetMouseButtonDown(0)) Press(hit);
            if (Input.GetMouseButtonUp(0)) Release(hit);
        }

        /// <summary>Exit to the objects no longer under the pointer, enter to the new ones (each chain from the hit upwards).</summary>
        private static void Hover(GameObject hit)
        {
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            PointerEventData data = new PointerEventData(current);
            foreach (GameObject go in s_Hovered)
            {
                if (go != null && !chain.Contains(go)) Send<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            }
            foreach (GameObject go in chain)
            {
                if (!s_Hovered.Contains(go)) Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            }
            s_Hovered = chain;
        }

        /// <summary>Pointer down goes to the first down handler from the hit upwards; that (or the click handler) is the pressed object.</summary>
        private static void Press(GameObject hit)
        {
            PointerEventData data = new PointerEventData(current);
            s_Press = Handler<IPointerDownHandler>(hit);
            if (s_Press != null) Send<IPointerDownHandler>(s_Press, h => h.OnPointerDown(data));
            else s_Press = Handler<IPointerClickHandler>(hit);
        }

        /// <summary>Pointer up goes to the pressed object; click too when the release is over its click handler.</summary>
        private static void Release(GameObject hit)
        {
            GameObject pressed = s_Press;
            s_Press = null;
            if (pressed == null) return;
            PointerEventData data = new PointerEventData(current);
            Send<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            if (Handler<IPointerClickHandler>(hit) == pressed) Send<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
        }

        /// <summary>The first object from go upwards with an active handler of type T.</summary>
        private static GameObject Handler<T>(GameObject go) where T : class
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            }
            return null;
        }

        private static List<T> Handlers<T>(GameObject go) where T : class
        {
            List<T> list = new List<T>();
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (b is T h && b.gameObject == go && b.isActiveAndEnabled) list.Add(h);
            }
            return list;
        }

        private static void Send<T>(GameObject go, Action<T> call) where T : class
        {
            foreach (T h in Handlers<T>(go)) call(h);
        }

        private static bool Inside(Transform t, Vector2 p)
        {
            RectTransform rt = t as RectTransform;
            if (rt == null) return false;
            Rect r = RectTransformUtility.ScreenRect(rt);
            return p.x >= r.xMin && p.x < r.xMax && p.y >= r.yMin && p.y < r.yMax;
        }

        /// <summary>
        /// Visits every active object under the enabled root canvases in draw order (canvases by
        /// render mode and sortingOrder, then depth first), with its nearest canvas and whether the
        /// pointer at point may hit it (no CanvasGroup above blocking raycasts, inside every
        /// RectMask2D above).
        /// </summary>
        internal static void VisitUI(Vector2 point, Action<Transform, Canvas, bool> visit)
        {
            List<Canvas> roots = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.IsRoot).OrderBy(c => c.SortKey).ToList();
            foreach (Canvas c in roots) Visit(c.transform, c, true, point, visit);
        }

        private static void Visit(Transform t, Canvas canvas, bool raycastable, Vector2 point, Action<Transform, Canvas, bool> visit)
        {
            if (!t.gameObject.activeSelf) return;
            Canvas c = t.GetComponent<Canvas>();
            if (c != null)
            {
                if (!c.enabled) return;
                canvas = c;
            }
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && !group.blocksRaycasts) raycastable = false;
            RectMask2D mask = t.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled && !Inside(t, point)) raycastable = false;
            visit(t, canvas, raycastable);
            for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i), canvas, raycastable, point, visit);
        }
    }
}
