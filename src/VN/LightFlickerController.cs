using IxriVia.Core;
using Naninovel;
using UnityEngine;

namespace IxriVia.VN
{
    /// <summary>
    /// Flickers the tint of a background actor while the game is in VN mode.
    /// The tint is written once per frame; leaving VN mode stops the flicker.
    /// A missing actor is skipped silently until it exists.
    /// </summary>
    public class LightFlickerController : MonoBehaviour
    {
        public static LightFlickerController Instance { get; private set; }

        private bool   _active;
        private string _actorId;
        private float  _power;   // flicker depth, clamped to 0..0.5
        private float  _seed;

        /// <summary>
        /// A fixed seed makes the noise pattern the same on every run.
        /// </summary>
        private void Awake() { Instance = this; _seed = 17.31f; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public static void Play(string id, float power)
        {
            // Without a controller in the scene, Play and Stop do nothing.
            if (Instance == null) return;
            // A flicker moving to another actor leaves the first one at full light.
            if (Instance._active && Instance._actorId != id) Instance.ResetTint();
            Instance._actorId = id;
            Instance._power   = Mathf.Clamp(power, 0f, 0.5f);
            Instance._active  = true;
        }

        public static void Stop()
        {
            if (Instance == null) return;
            // The tint is reset while _actorId is still set, because FindActor needs it to find
            // the actor.
            Instance.ResetTint();
            Instance._active = false;
        }

        private void Update()
        {
            if (!_active) return;
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.VN)
            {
                // Leaving VN mode switches the flicker off for good (the tint back to white), and
                // a new Play is needed to restart it.
                ResetTint();
                _active = false;
                return;
            }

            var actor = FindActor();
            // A missing actor is looked up again every frame, so the flicker starts once the actor
            // exists.
            if (actor == null) return;

            // TWO COMPONENTS: continuous slow breathing, plus short bursts whenever
            // the fast noise layer rises above 0.9.
            float steady = Mathf.PerlinNoise(Time.time * 1.6f, _seed);            // slow smooth breathing
            float n      = Mathf.PerlinNoise(Time.time * 14f, _seed + 5.5f);      // fast noise layer
            // The top tenth of the noise maps to 0..1, so n = 0.95 gives a burst of 0.5.
            float burst  = n > 0.9f ? (n - 0.9f) / 0.1f : 0f;                     // only the top of the fast layer bursts
            float gate   = 0.35f * steady + 0.65f * burst;                        // breathing is continuous, burst raises flicker even more
            // Gate stays within 0..1. With power 0.08 and gate 0.5, dim is 0.04, giving a tint of
            // 0.96. The darkest possible tint is 0.5, at power 0.5 and gate 1.
            float dim    = _power * gate;

            float c = 1f - dim;
            actor.TintColor = new Color(c, c, c, 1f);
        }

        private void ResetTint()
        {
            var actor = FindActor();
            if (actor != null)
                actor.TintColor = Color.white;
        }

        private IBackgroundActor FindActor()
        {
            if (!Engine.Initialized) return null;
            var bgMan = Engine.GetService<IBackgroundManager>();
            if (bgMan == null || string.IsNullOrEmpty(_actorId) || !bgMan.ActorExists(_actorId)) return null;
            return bgMan.GetActor(_actorId);
        }
    }
}
