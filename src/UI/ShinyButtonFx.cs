/*
 * Animates a UI element's border and a diagonal light sweep across it. Awake borrows or adds an
 * Outline (remembering whether it owns it), adds a RectMask2D, and, for elements with no graphic
 * or a faint or semi-transparent sprite-less image, builds four edge bars. It also builds one
 * sheen image that uses a gradient sprite shared by all instances. Update pulses the border colour
 * and moves the sheen on unscaled time. OnEnable and OnDisable restart the sweep and put back the
 * Outline state.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ShinyButtonFx : MonoBehaviour
    {
        [Tooltip("Off = sheen only (kit buttons: the plate already has its frame).")]
        public bool border = true;
        /// <summary>
        /// The border colour swings between borderFrom and borderTo over each borderPulseSeconds
        /// cycle.
        /// </summary>
        [SerializeField] private Color borderFrom = new Color(0.63f, 0.5f, 0.22f);
        [SerializeField] private Color borderTo = new Color(1f, 0.86f, 0.45f);
        [SerializeField] private float borderPulseSeconds = 1.6f;
        [SerializeField] private Vector2 borderDistance = new Vector2(2f, -2f);
        [SerializeField] private Color sheenColor = new Color(1f, 0.93f, 0.7f, 0.38f);
        [SerializeField] private float sheenWidth = 70f;
        [SerializeField] private float sheenAngle = 18f;
        [SerializeField] private float sheenSweepSeconds = 1.1f;
        [SerializeField] private float sheenEverySeconds = 3.2f;

        private readonly Image[] bars = new Image[4];

        private Outline outline;
        private RectTransform rt;
        private RectTransform sheen;
        /// <summary>
        /// Seconds since the sweep cycle started. It begins negative so the first sweep waits 0.6
        /// s.
        /// </summary>
        private float t;
        /// <summary>
        /// Built once and shared by every instance for the whole session.
        /// </summary>
        private static Sprite gradient;
        /// <summary>
        /// The borrowed Outline's own colour, put back on disable.
        /// </summary>
        private Color restingBorder;
        private bool ownOutline;
        private bool useBars;

        private void Awake()
        {
            rt = (RectTransform)transform;
            outline = GetComponent<Outline>();
            if (outline == null)
            {
                outline = gameObject.AddComponent<Outline>();
                ownOutline = true;
            }
            // Read before any pulse overwrites it, so OnDisable can restore the original colour.
            restingBorder = outline.effectColor;
            outline.effectDistance = borderDistance;

            // The mask clips the rotated sheen to the button's rectangle.
            if (GetComponent<RectMask2D>() == null)
                gameObject.AddComponent<RectMask2D>();

            // useBars = the gold edge bars: no graphic, an almost invisible one, or a
            // semi-transparent sprite-less image.
            Graphic g = GetComponent<Graphic>();
            useBars = g == null || g.color.a < 0.05f ||
                      (g is Image im && im.sprite == null && g.color.a < 0.5f);

            // With the border off, no bars are built. An Outline this component added is switched
            // off, but a borrowed one is left as it was.
            if (!border)
            {
                useBars = false;
                if (ownOutline) outline.enabled = false;
            }

            if (useBars)
            for (int e = 0; e < 4; e++)
            {
                var bar = new GameObject("GlowBar" + e, typeof(RectTransform), typeof(Image));
                bar.transform.SetParent(transform, false);
                RectTransform r = (RectTransform)bar.transform;
                // Bar thickness is at least 3. With the default distance of (2,-2), it is max(3,
                // 3) = 3.
                float th = Mathf.Max(3f, Mathf.Abs(borderDistance.x) + 1f);
                switch (e)
                {
                    // Cases 0 to 3 build the top, bottom, left and right strips, each stretched
                    // along its edge and th thick inward.
                    case 0: r.anchorMin = new Vector2(0, 1); r.anchorMax = Vector2.one; r.offsetMin = new Vector2(0, -th); r.offsetMax = Vector2.zero; break;
                    case 1: r.anchorMin = Vector2.zero; r.anchorMax = new Vector2(1, 0); r.offsetMin = Vector2.zero; r.offsetMax = new Vector2(0, th); break;
                    case 2: r.anchorMin = Vector2.zero; r.anchorMax = new Vector2(0, 1); r.offsetMin = Vector2.zero; r.offsetMax = new Vector2(th, 0); break;
                    default: r.anchorMin = new Vector2(1, 0); r.anchorMax = Vector2.one; r.offsetMin = new Vector2(-th, 0); r.offsetMax = Vector2.zero; break;
                }
                bars[e] = bar.GetComponent<Image>();
                bars[e].raycastTarget = false;
            }

            var s = new GameObject("Sheen", typeof(RectTransform), typeof(Image));
            s.transform.SetParent(transform, false);
            // As the first child, the sheen draws beneath the other children, such as labels.
            s.transform.SetAsFirstSibling();
            sheen = (RectTransform)s.transform;
            sheen.anchorMin = sheen.anchorMax = new Vector2(0f, 0.5f);
            sheen.pivot = new Vector2(0.5f, 0.5f);
            sheen.localRotation = Quaternion.Euler(0f, 0f, sheenAngle);
            Image si = s.GetComponent<Image>();
            si.sprite = Gradient();
            si.color = sheenColor;
            si.raycastTarget = false;
            // Delays the first sweep by 0.6 s after Awake.
            t = -0.6f;
        }

        private void OnEnable()
        {
            // Restarting here means every re-enable replays the sweep after the same 0.6 s delay.
            t = -0.6f;
            // With the border off, the Outline this component added stays off.
            if (outline != null && (border || !ownOutline)) outline.enabled = true;
            if (useBars && border)
                foreach (Image bI in bars)
                    if (bI != null) bI.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            // deactivate (don't just hide) so every re-open replays the sweep immediately
            if (sheen != null) sheen.gameObject.SetActive(false);
            if (useBars)
                foreach (Image bI in bars)
                    if (bI != null) bI.gameObject.SetActive(false);
            if (outline == null) return;
            // An owned Outline is switched off. A borrowed one keeps running, but its resting
            // colour comes back.
            if (ownOutline)
                outline.enabled = false;
            else
                outline.effectColor = restingBorder;
        }

        private void Update()
        {
            // Unscaled time keeps the effect moving while Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            // Maps a sine wave to 0..1. With 1.6 s it goes 0.5, 1, 0.5, 0 at t = 0, 0.4, 0.8, 1.2
            // s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (Mathf.PI * 2f / borderPulseSeconds));
            if (border)
            {
                Color c = Color.Lerp(borderFrom, borderTo, pulse);
                outline.effectColor = c;
                if (useBars)
                    foreach (Image bI in bars)
                        if (bI != null) bI.color = c;
            }

            t += dt;
            float w = rt.rect.width;
            float h = rt.rect.height;
            // The sheen is 2.5 times the element's height, so the tilted strip still covers its
            // full height.
            sheen.sizeDelta = new Vector2(sheenWidth, h * 2.5f);
            float period = sheenSweepSeconds + sheenEverySeconds;
            // With the defaults, the period is 1.1 + 3.2 = 4.3 s, and the sheen is visible only
            // for u in 0..1.1. At t = 5.0, u = 0.7.
            float u = t < 0f ? -1f : Mathf.Repeat(t, period);
            if (u < 0f || u > sheenSweepSeconds)
            {
                sheen.gameObject.SetActive(false);
                return;
            }
            sheen.gameObject.SetActive(true);
            // Continuing that example, 0.7 / 1.1 ≈ 0.636, and smoothstep gives about 0.70 of the
            // travel.
            float e = Mathf.SmoothStep(0f, 1f, u / sheenSweepSeconds);
            // The centre travels from -sheenWidth to w + sheenWidth, so the strip starts and ends
            // outside the masked area.
            sheen.anchoredPosition = new Vector2(Mathf.Lerp(-sheenWidth, w + sheenWidth, e), 0f);
        }

        private static Sprite Gradient()
        {
            if (gradient != null) return gradient;
            var tex = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (int x = 0; x < 64; x++)
            {
                // Alpha is sin² across 64 pixels. It is 0 at both ends and 1 at the centre, which
                // gives the strip soft edges.
                float v = Mathf.Sin(x / 63f * Mathf.PI);
                v *= v;
                tex.SetPixel(x, 0, new Color(1f, 1f, 1f, v));
            }
            tex.Apply();
            gradient = Sprite.Create(tex, new Rect(0f, 0f, 64f, 1f), new Vector2(0.5f, 0.5f), 100f);
            gradient.name = "ShinyButtonFx_Gradient";
            return gradient;
        }
    }
}
