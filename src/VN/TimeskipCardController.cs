/*
 * Plays a full-screen time-skip card on its own overlay canvas, which is built in code at Awake.
 * It is reached through static methods that do nothing until an instance exists. Run picks one of
 * two paths by whether a clip exists under the key: a black scrim with the clip and a spreading
 * caption, or closing bars with an easing caption. Either path opens back onto the scene or leaves
 * the bars shut and sets curtainHeld, which OpenCurtainAndWait clears by animating the bars open,
 * and which Update clears by itself after HeldTimeout. All timing runs on unscaled time through
 * Animate and Wait, which finish at once when the token is cancelled or completed.
 */
using IxriVia.UI.Localization;
using Naninovel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace IxriVia.VN
{
    /// <summary>
    /// A time skip shown as a card: the screen darkens behind closing bars (or a short
    /// clip), a localized caption appears, holds and fades, and the bars open onto the
    /// next scene.
    /// </summary>
    public class TimeskipCardController : MonoBehaviour
    {
        /// <summary>
        /// Durations in seconds of unscaled time. TextIn, Hold and CurtainClose are used only by
        /// the bars path, and FadeIn and FadeOut only by the clip path.
        /// </summary>
        private const float FadeIn = 0.4f;
        private const float BarsIn = 0.35f;
        private const float TextIn = 0.6f;
        private const float Hold = 1.15f;
        private const float FadeOut = 0.55f;
        private const float CurtainClose = 0.7f;
        private const float CurtainOpen = 0.6f;
        private const float TextOut = 0.3f;
        /// <summary>
        /// Fraction of the root's height that each bar reaches when fully closed; at 0.5 the two
        /// bars meet in the middle.
        /// </summary>
        private const float BarHeightPct = 0.5f;
        /// <summary>
        /// Seconds a held curtain may stay shut before Update releases it without animation.
        /// </summary>
        private const float HeldTimeout = 8f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static entry points skip silently while it is
        /// null.
        /// </summary>
        public static TimeskipCardController Instance { get; private set; }

        private GameObject root;
        private Image scrim;
        private RectTransform topBar;
        private RectTransform bottomBar;
        private TMP_Text caption;
        private RawImage videoImage;
        private VideoPlayer videoPlayer;
        private RenderTexture videoRt;

        /// <summary>
        /// Curtain held shut, waiting for the next scene to reveal behind it. Set when a
        /// timeskip ends with <c>open: false</c>; the caller swaps the scene at its own
        /// point and then awaits <see cref="OpenCurtainAndWait"/>.
        /// </summary>
        private bool curtainHeld;
        private float curtainHeldAt; // real-time stamp — Update() reaps a forgotten curtain

        private void Awake()
        {
            Instance = this;
            BuildUI();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The render texture is created by PrepareVideo and owned by this component, so it is
            // released and destroyed here.
            if (videoRt != null) { videoRt.Release(); Destroy(videoRt); }
        }

        /// <summary>
        /// Blocks until the card plays out (holding or opening) or the player skips it.
        /// </summary>
        public static async Awaitable ShowAndWait(string key, AsyncToken token, bool open = true)
        {
            if (Instance != null) await Instance.Run(key, token, open);
        }

        /// <summary>
        /// Opens a curtain left closed after a timeskip and waits for it to finish. No-op
        /// when nothing is being held.
        /// </summary>
        public static async Awaitable OpenCurtainAndWait(AsyncToken token)
        {
            if (Instance != null && Instance.curtainHeld)
                await Instance.OpenHeldCurtain(token);
        }

        private void Update()
        {
            // Covers a caller that ends a timeskip with open false and never calls
            // OpenCurtainAndWait: a curtain held at 10.0 s is released on the first frame after
            // 18.0 s.
            if (curtainHeld && Time.unscaledTime - curtainHeldAt > HeldTimeout)
                ReleaseCurtain();
        }

        /// <summary>
        /// Snaps straight to the hidden state with no animation: bars collapsed, scrim and caption
        /// transparent, root deactivated.
        /// </summary>
        private void ReleaseCurtain()
        {
            curtainHeld = false;
            SetBars(0f);
            scrim.color = new Color(0, 0, 0, 0);
            caption.alpha = 0f;
            root.SetActive(false);
        }

        private async Awaitable OpenHeldCurtain(AsyncToken token)
        {
            curtainHeld = false; // granted up front — the open itself yields per-frame
            try
            {
                await Animate(CurtainOpen, token, t =>
                {
                    // Reverse smoothstep, so the bar fraction goes from 1 to 0 as t goes from 0 to
                    // 1, slow at both ends; at t = 0.25 it is 1 − 0.15625 ≈ 0.84. The scrim
                    // follows at half the bar fraction, matching the close in Run.
                    float open = 1f - (t * t * (3f - 2f * t));
                    SetBars(open);
                    scrim.color = new Color(0, 0, 0, 0.5f * open);
                });
            }
            finally
            {
                // A Run started during the open's frames may have held the curtain again, and
                // releasing then would wipe that new hold, so cleanup happens only while nothing
                // is held.
                if (!curtainHeld) ReleaseCurtain();
            }
        }

        /// <summary>
        /// Fades to black, holds it and fades back out, all within
        /// <paramref name="seconds"/>. Blocks for the whole fade.
        /// </summary>
        public static async Awaitable BlackFadeAndWait(float seconds, AsyncToken token)
        {
            if (Instance != null) await Instance.RunBlackFade(seconds, token);
        }

        private async Awaitable RunBlackFade(float seconds, AsyncToken token)
        {
            // Hold the black for most of the requested time, then dissolve over the
            // final stretch.
            float dissolve = Mathf.Max(0f, seconds - 0.9f);
            // Each fade takes 0.45 s, so for seconds ≥ 0.9 the total matches the request: for 2 s
            // that is 0.45 in, 1.1 held and 0.45 out. Below 0.9 the hold is zero and the two fades
            // still take 0.9 s.
            root.SetActive(true);
            caption.alpha = 0f;
            SetBars(0f);
            // Resets every layer so only the scrim shows during the fade.
            videoImage.gameObject.SetActive(false);
            scrim.color = new Color(0, 0, 0, 0f);
            try
            {
                await Animate(0.45f, token, t =>
                    scrim.color = new Color(0, 0, 0, t));
                await Wait(dissolve, token);
                await Animate(0.45f, token, t =>
                    scrim.color = new Color(0, 0, 0, 1f - t));
            }
            finally
            {
                // Runs on every exit and hides the root, but leaves curtainHeld as it was.
                root.SetActive(false);
            }
        }

        private async Awaitable Run(string key, AsyncToken token, bool open = true)
        {
            // The key names both the localized caption and an optional clip under Resources; a
            // missing clip selects the bars path below.
            string text = LocalizationTable.Get("timeskip." + key);
            var clip = Resources.Load<VideoClip>("UI/Timeskips/" + key);

            curtainHeld = false; // a held curtain belongs to the previous timeskip
            // Each run starts from hidden bars, a transparent scrim and an invisible caption,
            // whichever path follows.
            root.SetActive(true);
            caption.text = text;
            caption.alpha = 0f;
            scrim.color = new Color(0, 0, 0, 0);
            SetBars(0);
            videoImage.gameObject.SetActive(false);

            try
            {
                if (clip != null)
                {
                    // The scrim reaches full black before playback, so the clip plays over an
                    // opaque background.
                    await Animate(FadeIn, token, t =>
                        scrim.color = new Color(0, 0, 0, t));

                    PrepareVideo(clip);
                    videoImage.gameObject.SetActive(true);
                    videoPlayer.Play();

                    // Caption fades in over the clip's first second while its letter
                    // spacing spreads across the whole clip.
                    {
                        // clip.length is a double in seconds. One Animate spans the whole clip, so
                        // a cancelled token ends playback on the next frame.
                        float dur = (float)clip.length;

                        await Animate(dur, token, t =>
                        {
                            // t·dur is elapsed seconds, so alpha reaches 1 after one second
                            // whatever the clip length: for a 4 s clip, t = 0.125 gives 0.5 s and
                            // alpha 0.5. spread reduces to t, widening the spacing from 2 to 14
                            // across the clip.
                            float textIn = Mathf.Clamp01((t * dur) / 1.0f);
                            caption.alpha = textIn;
                            float spread = Mathf.Clamp01((t * dur) / dur);
                            caption.characterSpacing = Mathf.Lerp(2f, 14f, spread);
                        });
                    }

                    // Playback stops when the animation time ends, whether or not the clip has
                    // shown its last frame.
                    videoPlayer.Stop();
                    videoImage.gameObject.SetActive(false);

                    if (!open && !token.Canceled)
                    {
                        // Curtain stays shut over the black, as in the bars card below: the
                        // caption fades and OpenCurtainAndWait reveals the new scene. A run
                        // cancelled meanwhile never holds.
                        await Animate(TextOut, token, t => caption.alpha = 1f - t);
                        // The bars close at once here because the scrim is already fully black.
                        SetBars(1f);
                        curtainHeld = !token.Canceled;
                        curtainHeldAt = Time.unscaledTime;
                    }
                    else
                    {
                        // Scrim and caption fade together from full to zero, revealing the scene
                        // without bars.
                        await Animate(FadeOut, token, t =>
                        {
                            float o = 1f - t;
                            scrim.color = new Color(0, 0, 0, o);
                            caption.alpha = o;
                        });
                    }
                }
                else
                {
                    await Animate(CurtainClose, token, t =>
                    {
                        // Smoothstep ease: bar = t²(3 − 2t), which is 0.5 at t = 0.5. The scrim
                        // only reaches half black while the bars close.
                        float bar = t * t * (3f - 2f * t);
                        SetBars(bar);
                        scrim.color = new Color(0, 0, 0, 0.5f * bar);
                    });

                    await Animate(TextIn, token, t =>
                    {
                        // Ease-out: at t = 0.5, eased is 0.75, giving spacing −6 + 0.75·20 = 9 and
                        // scale 1.08 − 0.75·0.08 = 1.02. The caption widens and shrinks to normal
                        // size as it brightens.
                        float eased = 1f - (1f - t) * (1f - t);
                        caption.alpha = eased;
                        caption.characterSpacing = Mathf.Lerp(-6f, 14f, eased);
                        caption.transform.localScale = Vector3.one * Mathf.Lerp(1.08f, 1f, eased);
                    });

                    // The caption holds at full alpha; Wait returns early on a cancelled or
                    // completed token.
                    await Wait(Hold, token);

                    await Animate(TextOut, token, t => caption.alpha = 1f - t);

                    // A run cancelled during any earlier step falls through to the open, whose
                    // Animate snaps the bars straight to fully open.
                    if (!open && !token.Canceled)
                    {
                        // Curtain stays shut: the caller swaps the scene behind it and
                        // OpenCurtainAndWait reveals it when the new scene is set.
                        SetBars(1f);
                        curtainHeld = true;
                        curtainHeldAt = Time.unscaledTime;
                    }
                    else
                    {
                        // Curtain closes and opens — the passage of time between two scenes.
                        await Animate(CurtainOpen, token, t =>
                        {
                            float open = 1f - (t * t * (3f - 2f * t));
                            SetBars(open);
                            scrim.color = new Color(0, 0, 0, 0.5f * open);
                        });
                    }
                }
            }
            finally
            {
                // Runs on every exit, including exceptions: playback stops, and the root hides
                // unless this run left the curtain held for OpenCurtainAndWait.
                if (videoPlayer != null) videoPlayer.Stop();
                if (!curtainHeld) root.SetActive(false);
            }
        }

        /// <summary>Drives <paramref name="cb"/> 0→1 over the real time span, one frame per step.</summary>
        private async Awaitable Animate(float seconds, AsyncToken token, System.Action<float> cb)
        {
            // Unscaled time, so a paused time scale does not stall the card.
            float elapsed = 0f;
            while (elapsed < seconds)
            {
                // On a cancelled or completed token, cb gets the end value 1 before returning, so
                // callers land in their final visual state rather than midway.
                if (token.Canceled || token.Completed)
                {
                    cb(1f);
                    return;
                }
                // elapsed grows before cb, so the first call is already past 0. The trailing cb(1)
                // lands exactly on the end, and with seconds ≤ 0 only that call runs.
                elapsed += Time.unscaledDeltaTime;
                cb(Mathf.Clamp01(elapsed / seconds));
                await Awaitable.NextFrameAsync();
            }
            cb(1f);
        }

        /// <summary>
        /// The same frame loop as Animate without a callback; an early return leaves nothing to
        /// snap.
        /// </summary>
        private async Awaitable Wait(float seconds, AsyncToken token)
        {
            float elapsed = 0f;
            while (elapsed < seconds)
            {
                if (token.Canceled || token.Completed) return;
                elapsed += Time.unscaledDeltaTime;
                await Awaitable.NextFrameAsync();
            }
        }

        private void SetBars(float t)
        {
            // Sizes are in the root's own units. Each bar gets half the height plus 2, so at t = 1
            // they overlap by 4 in the middle; a 1080-unit root gives 542 per bar.
            float h = ((RectTransform)root.transform).rect.height * BarHeightPct + 2f;
            // Width delta is 0 because the anchors already stretch each bar across the full width,
            // and pivots at the outer edges make the height grow inward.
            topBar.sizeDelta = new Vector2(0, h * t);
            bottomBar.sizeDelta = new Vector2(0, h * t);
        }

        private void PrepareVideo(VideoClip clip)
        {
            int w = (int)clip.width, h = (int)clip.height;
            // The render texture is reused while the clip size matches and rebuilt only when the
            // size changes.
            if (videoRt == null || videoRt.width != w || videoRt.height != h)
            {
                if (videoRt != null)
                {
                    // The player is detached before the old texture is released so it does not
                    // keep pointing at it.
                    videoPlayer.targetTexture = null;
                    videoRt.Release();
                    Destroy(videoRt);
                }
                videoRt = new RenderTexture(w, h, 0);
            }
            videoPlayer.targetTexture = videoRt;
            videoImage.texture = videoRt;
            // Reassigning is skipped when the same clip is already loaded; otherwise playback is
            // stopped before the swap.
            if (videoPlayer.clip != clip)
            {
                videoPlayer.Stop();
                videoPlayer.clip = clip;
            }
        }

        private void BuildUI()
        {
            var canvasGo = new GameObject("Canvas_Timeskip", typeof(Canvas), typeof(CanvasScaler));
            canvasGo.transform.SetParent(base.transform, false);

            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay drawn by sorting order against other overlay canvases.
            canvas.sortingOrder = 85;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales with screen size, weighting width and height equally against 1920×1080, so
            // the root height read in SetBars is in these units.
            scaler.matchWidthOrHeight = 0.5f;

            root = new GameObject("Root", typeof(RectTransform));
            root.transform.SetParent(canvasGo.transform, false);
            var rootRt = (RectTransform)root.transform;
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;

            // Children draw in creation order (scrim, video, bars, caption), so the caption sits
            // above both the bars and the video.
            scrim = NewImage("Scrim", root.transform, new Color(0, 0, 0, 0));
            Stretch(scrim.transform as RectTransform);

            var videoGo = new GameObject("Video", typeof(RectTransform), typeof(RawImage));
            videoGo.transform.SetParent(root.transform, false);
            videoImage = videoGo.GetComponent<RawImage>();
            Stretch(videoImage.transform as RectTransform);
            videoImage.raycastTarget = false;
            videoImage.gameObject.SetActive(false);

            // The player lives on this object and renders silently into the texture that
            // PrepareVideo supplies; skipOnDrop drops frames to keep up with real time.
            videoPlayer = base.gameObject.AddComponent<VideoPlayer>();
            videoPlayer.playOnAwake = false;
            videoPlayer.isLooping = false;
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            videoPlayer.skipOnDrop = true;

            topBar = NewImage("BarTop", root.transform, Color.black).rectTransform;
            topBar.anchorMin = new Vector2(0, 1);
            topBar.anchorMax = new Vector2(1, 1);
            topBar.pivot = new Vector2(0.5f, 1f);
            topBar.offsetMin = Vector2.zero;
            topBar.offsetMax = Vector2.zero;
            topBar.sizeDelta = Vector2.zero;

            bottomBar = NewImage("BarBottom", root.transform, Color.black).rectTransform;
            bottomBar.anchorMin = new Vector2(0, 0);
            bottomBar.anchorMax = new Vector2(1, 0);
            bottomBar.pivot = new Vector2(0.5f, 0f);
            bottomBar.offsetMin = Vector2.zero;
            bottomBar.offsetMax = Vector2.zero;
            bottomBar.sizeDelta = Vector2.zero;

            var captionGo = new GameObject("Caption", typeof(RectTransform), typeof(TextMeshProUGUI));
            captionGo.transform.SetParent(root.transform, false);
            caption = captionGo.GetComponent<TextMeshProUGUI>();
            Stretch(captionGo.transform as RectTransform);
            caption.alignment = TextAlignmentOptions.Center;
            caption.fontSize = 44;
            caption.fontStyle = FontStyles.Bold;
            caption.color = new Color(232f / 255f, 220f / 255f, 192f / 255f, 1f);
            caption.raycastTarget = false;

            // Built hidden; Run and RunBlackFade activate it only while they play.
            root.SetActive(false);
        }

        private static Image NewImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = color;
            // None of the card's images catch raycasts, so clicks pass through to whatever lies
            // beneath.
            img.raycastTarget = false;
            return img;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }
}
