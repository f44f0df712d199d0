using System.Collections;
using System.Collections.Generic;
using IxriVia.Core;
using Naninovel;
using UnityEngine;

namespace IxriVia.VN
{
    /// <summary>
    /// Plays the takes behind <see cref="Moan"/> and <see cref="StopMoan"/>.
    ///
    /// <para>Takes are discovered by probing the audio loader, not from a literal list,
    /// so anything missing simply never plays.</para>
    ///
    /// <para>The clip advance rides a coroutine on a hidden <see cref="MonoBehaviour"/>
    /// host that is created on first use.</para>
    /// </summary>
    public static class MoanPlayer
    {
        /// <summary>How often the ladder asks whether the clip has ended.</summary>
        private const float PollInterval = 0.1f;
        // Every take after the first fades in over this many seconds; the first one
        // fades in over at least this long.
        private const float TakeFadeIn = 0.35f;

        private static Host host;
        private static Coroutine ladder;
        /// <summary>Prefix of the ladder currently playing, so starting a moan already in progress keeps
        /// the playing clip instead of restarting it.</summary>
        private static string activePrefix;

        /// <summary>Registered path of the clip that is playing right now, if any.</summary>
        private static string playingPath;

        public static void Start(string prefix, float volume, float fade)
        {
            if (string.IsNullOrEmpty(prefix)) return;
            // Asking again for the prefix already playing keeps the current take, and its new
            // volume and fade are ignored.
            if (prefix == activePrefix && ladder != null) return;

            var takes = DiscoverTakes(prefix);
            if (takes.Count == 0)
            {
                // Not an error: the take simply is not there. Say so once, in the
                // log, so a missing moan explains itself.
                Debug.LogWarning($"[MoanPlayer] No audio registered for '{prefix}' (expected {prefix}_01..NN) — command ignored.");
                return;
            }

            EnsureHost();
            // Any earlier ladder and its clip are stopped with the fade given here before the new
            // one starts.
            StopInternal(fade);
            activePrefix = prefix;
            // Volume is clamped to 0..1, and the first fade is at least TakeFadeIn, so a fade of
            // 0.1 becomes 0.35.
            ladder = host.StartCoroutine(RunLadder(takes, Mathf.Clamp01(volume), Mathf.Max(fade, TakeFadeIn)));
        }

        public static void Stop(float fade)
        {
            StopInternal(fade);
            activePrefix = null;
        }

        private static void StopInternal(float fade)
        {
            if (host != null && ladder != null)
            {
                host.StopCoroutine(ladder);
                ladder = null;
            }
            // The clip currently sounding fades out over the given time while the ladder itself
            // stops at once.
            if (playingPath != null)
            {
                var audioManager = Audio();
                if (audioManager != null)
                    Async.Forget(audioManager.StopSfx(playingPath, fade));
                playingPath = null;
            }
        }

        private static IEnumerator RunLadder(List<string> takes, float volume, float firstFade)
        {
            string last = null;
            float fadeIn = firstFade;

            while (true)
            {
                var audioManager = Audio();
                if (audioManager == null) break;

                var path = NextTake(takes, last);
                last = path;
                playingPath = path;

                Async.Forget(audioManager.PlaySfx(path, volume, fadeIn, false, null));
                // Only the FIRST take uses the requested fade; every later one uses TakeFadeIn.
                fadeIn = TakeFadeIn;

                // The fire-and-forget play call gets one interval before the first check, so a
                // take that has not started yet is not taken as already finished.
                yield return new WaitForSeconds(PollInterval);
                while (audioManager.IsSfxPlaying(path))
                {
                    yield return new WaitForSeconds(PollInterval);
                    audioManager = Audio();
                    if (audioManager == null) break;
                }
                playingPath = null;

                // Keep going only while the VN is still running its script.
                if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.VN) break;
                var player = Engine.Initialized ? Engine.GetService<IScriptPlayer>() : null;
                // A new take follows only while the script player is still playing. Otherwise the
                // ladder ends on its own.
                if (player != null && player.Playing) continue;
                break;
            }

            // Clearing both lets a later Start with the same prefix begin a new ladder.
            ladder = null;
            activePrefix = null;
        }

        /// <summary>A random take, never the same one twice in a row.</summary>
        private static string NextTake(List<string> takes, string last)
        {
            if (takes.Count == 1) return takes[0];
            string pick;
            // Takes are distinct paths, so with two or more entries the redraw always ends.
            do { pick = takes[Random.Range(0, takes.Count)]; } while (pick == last);
            return pick;
        }

        /// <summary>
        /// Every registered path of the form prefix_NN (two digits).
        /// When there is none, the bare prefix is used if it exists.
        /// </summary>
        private static List<string> DiscoverTakes(string prefix)
        {
            var found = new List<string>();
            var manager = Audio();
            if (manager == null) return found;

            var all = new List<string>();
            manager.AudioLoader.CollectPaths(all, prefix);
            foreach (var path in all)
            {
                // Exactly two digits after an underscore count: with prefix "x", "x_07" matches
                // while "x_7" and "x_007" do not.
                if (path.Length == prefix.Length + 3
                    && path[prefix.Length] == '_' && char.IsDigit(path[prefix.Length + 1]) && char.IsDigit(path[prefix.Length + 2]))
                    found.Add(path);
            }
            // A clip that is not part of the ladder (written without a take number)
            // is still playable and still stoppable by its own name.
            if (found.Count == 0 && manager.AudioLoader.Exists(prefix))
                found.Add(prefix);
            return found;
        }

        private static IAudioManager Audio()
        {
            if (!Engine.Initialized) return null;
            return Engine.GetService<IAudioManager>();
        }

        private static void EnsureHost()
        {
            if (host != null) return;
            var go = new GameObject("[MoanPlayer]") { hideFlags = HideFlags.HideInHierarchy };
            // The host survives scene loads, so a scene change does not kill the ladder coroutine.
            Object.DontDestroyOnLoad(go);
            host = go.AddComponent<Host>();
        }

        /// <summary>Exists only to own the ladder coroutine.</summary>
        private class Host : MonoBehaviour { }
    }
}
