using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxriVia.UI
{
    /// <summary>
    /// Generic button feel (code only, put on a node with a Button): shrinks slightly while
    /// pressed, one soft flash on click, springs back on release.
    /// A child named "Flash" is removed first so re-attaching does not stack overlays. Presses
    /// do nothing while not interactable; disabling resets it.
    /// </summary>
    public class KitButtonFx : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        const float PressScale = 0.955f;

        Vector3 baseScale;
        Image flash;
        float flashAlpha;
        bool pressed;

        void Awake()
        {
            baseScale = transform.localScale;
            // Drop any Flash left from an earlier attach so overlays don't stack.
            var old = transform.Find("Flash");
            if (old != null) Destroy(old.gameObject);
            var go = new GameObject("Flash", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(transform, false);
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(6, 5); rt.offsetMax = new Vector2(-6, -5);
            flash = go.GetComponent<Image>();
            // The overlay must not swallow clicks meant for the button.
            flash.raycastTarget = false;
            flash.color = new Color(1f, 1f, 0.85f, 0f);
            var btn = GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(() => { flashAlpha = 0.45f; });
        }

        public void OnPointerDown(PointerEventData e) { if (GetComponent<Button>()?.interactable == false) return; pressed = true; transform.localScale = baseScale * PressScale; }
        public void OnPointerUp(PointerEventData e) { pressed = false; transform.localScale = baseScale; }
        /// <summary>
        /// Only undo a press; plain hover exits leave the scale alone.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { if (pressed) { pressed = false; transform.localScale = baseScale; } }
        void OnDisable() { pressed = false; transform.localScale = baseScale; if (flash != null) { flashAlpha = 0f; flash.color = new Color(1f, 1f, 0.85f, 0f); } }

        void Update()
        {
            if (flashAlpha <= 0f) return;
            // Unscaled time keeps the fade running while the game is paused; from 0.45 at 2.6 per
            // second it clears in about 0.17 s.
            flashAlpha = Mathf.Max(0f, flashAlpha - Time.unscaledDeltaTime * 2.6f);
            flash.color = new Color(1f, 1f, 0.85f, flashAlpha);
        }
    }
}
