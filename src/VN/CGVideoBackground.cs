using System.Collections.Generic;
using Naninovel;
using UnityEngine;
using UnityEngine.Video;

namespace IxriVia.VN
{
    /// <summary>
    /// The "CGVideo" background actor. Each appearance is a looping CG clip
    /// (Resources "Backgrounds/CGVideo/&lt;appearance&gt;") with a player of its own, so an
    /// appearance prewarmed by CGSceneOverlay switches without loading. CurrentVideo is the player
    /// of the current appearance; CGWatch reads its clock.
    /// </summary>
    public class CGVideoBackground : BackgroundActor
    {
        public const string ActorId = "CGVideo";
        const string ClipFolder = "Backgrounds/CGVideo/";

        readonly Dictionary<string, VideoPlayer> players = new Dictionary<string, VideoPlayer>();
        GameObject host;

        public CGVideoBackground(string id) : base(id)
        {
        }

        /// <summary>Null while no appearance is shown or its clip is missing.</summary>
        public VideoPlayer CurrentVideo
        {
            get
            {
                if (Appearance == null || !players.TryGetValue(Appearance, out VideoPlayer player)) return null;
                return player != null ? player : null;
            }
        }

        /// <summary>Loads the appearance's clip into its player without showing it.</summary>
        public Awaitable Prewarm(string appearance)
        {
            PlayerFor(appearance);
            return Async.Completed;
        }

        public override Awaitable ChangeAppearance(string appearance, Tween tween, Transition transition = default, AsyncToken token = default)
        {
            VideoPlayer previous = CurrentVideo;
            VideoPlayer next = PlayerFor(appearance);
            Appearance = appearance;
            if (previous != null && previous != next) previous.Stop();
            if (next != null && !next.isPlaying) next.Play();
            return Async.Completed;
        }

        VideoPlayer PlayerFor(string appearance)
        {
            if (string.IsNullOrEmpty(appearance)) return null;
            if (players.TryGetValue(appearance, out VideoPlayer known) && known != null) return known;
            VideoClip clip = Resources.Load<VideoClip>(ClipFolder + appearance);
            if (clip == null)
            {
                Debug.LogWarning($"[CGVideoBackground] No CG clip '{appearance}'.");
                return null;
            }
            if (host == null)
            {
                host = new GameObject("CGVideo");
                Object.DontDestroyOnLoad(host);
            }
            var go = new GameObject(appearance);
            go.transform.SetParent(host.transform, false);
            VideoPlayer player = go.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.isLooping = true;
            player.clip = clip;
            players[appearance] = player;
            return player;
        }
    }
}
