using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using TDTK;

namespace IxriVia.Core
{
    /// <summary>
    /// Performance setting: a four-step quality preset applied to the running scene.
    ///   High    = the project's normal quality settings, post-processing on, terrain fog at full rate.
    ///   Medium  = hard shadows at 60% distance, no MSAA, terrain fog at half rate.
    ///   Low     = shadows off, no MSAA, no post-processing, creep animators off, terrain fog stopped.
    ///   VeryLow = Low + one-bone skinning, no per-pixel lights, a raised texture mip limit, no
    ///             anisotropic filtering, no soft particles, and non-unit scenery animation frozen.
    /// A tier change is applied immediately; a 2-second poll keeps newly spawned creeps, the camera's
    /// post layer, the fog and the scenery in line with the current tier.
    /// </summary>
    public class PerformanceMode : MonoBehaviour
    {
        /// <summary>
        /// The numeric values are what is stored under Pref, so renumbering them changes the
        /// meaning of saved settings. VeryLow is 3 even though it is the lowest tier.
        /// </summary>
        public enum Tier { Low = 0, Medium = 1, High = 2, VeryLow = 3 }

        const string Pref = "LTS_QualityTier";     // 0 Low / 1 Medium / 2 High / 3 VeryLow
        const string LegacyPref = "LTS_PerformanceMode";   // old bool key, read-only migration
        const float PollInterval = 2f;

        public static PerformanceMode Instance { get; private set; }

        // Cached so button colors in the Settings panel can query without poking PlayerPrefs each frame.
        static int cached = -1;
        public static Tier Quality
        {
            get
            {
                // -1 means the preference has not been read yet. The first read resolves it once,
                // and later reads never touch PlayerPrefs.
                if (cached < 0)
                {
                    // An out-of-range stored value is clamped (7 becomes 3, VeryLow; -2 becomes 0,
                    // Low). Without the new key, a legacy value of 1 maps to Low and anything
                    // else, including no key at all, maps to High.
                    if (PlayerPrefs.HasKey(Pref)) cached = Mathf.Clamp(PlayerPrefs.GetInt(Pref, 2), 0, 3);
                    else cached = PlayerPrefs.GetInt(LegacyPref, 0) == 1 ? 0 : 2;
                }
                return (Tier)cached;
            }
        }
        /// <summary>True for the two degraded tiers (Low and VeryLow). Drives post/anims/visibility.</summary>
        public static bool Low => Quality == Tier.Low || Quality == Tier.VeryLow;
        /// <summary>True only for the most aggressive tier. Skinning + per-pixel-light extra degradation.</summary>
        public static bool VeryLow => Quality == Tier.VeryLow;

        /// <summary>Set the quality tier. Drives Low/Medium/High/VeryLow renderer/particle/post/anim state across the scene.</summary>
        public static void SetQuality(Tier tier)
        {
            // The cache is written first because every Apply* call below reads Quality, not the
            // argument.
            cached = (int)tier;
            PlayerPrefs.SetInt(Pref, cached);
            PlayerPrefs.Save();
            // Instance is null until a PerformanceMode has run Awake. In that case only the
            // preference is stored, and Awake applies it later.
            Instance?.ApplyQuality();
            // force=true makes creeps and fog re-apply even when the poll would see no change.
            Instance?.ApplyToCreeps(true);
            Instance?.ApplyToScenery(true);
            Instance?.ApplyToFog(true);
        }

        /// <summary>Cycle to the next quality tier (Settings button). 0 → 1 → 2 → 3 → 0.</summary>
        public static void CycleQuality()
        {
            // Steps up one tier at a time, and High wraps to VeryLow: 3 → 0 → 1 → 2 → 3.
            Tier next = Quality switch
            {
                Tier.VeryLow => Tier.Low,
                Tier.Low => Tier.Medium,
                Tier.Medium => Tier.High,
                _ => Tier.VeryLow,
            };
            SetQuality(next);
        }

        /// <summary>Back-compat entry point: low==true → Low tier; low==false → High tier.</summary>
        public static void SetLow(bool low) => SetQuality(low ? Tier.Low : Tier.High);

        // the normal quality settings, captured once so leaving a degraded tier restores them exactly
        ShadowQuality normalShadows;
        float normalShadowDistance;
        int normalAA;
        SkinWeights normalSkin;
        int normalPixelLights;
        int normalMipLimit;
        AnisotropicFiltering normalAniso;
        bool normalSoftParticles;

        // scenery freeze (VeryLow during gameplay only): animators, non-directional lights and looping
        // decor particles outside the units; only what was frozen here is restored on unfreeze
        bool sceneryFrozen;
        readonly System.Collections.Generic.List<Behaviour> frozenBehaviours = new System.Collections.Generic.List<Behaviour>();
        readonly System.Collections.Generic.List<ParticleSystem> frozenParticles = new System.Collections.Generic.List<ParticleSystem>();
        int sceneryHandle = -1;

        void Awake()
        {
            Instance = this;
            // remember the "normal" settings once, so toggling back off restores exactly what was set
            normalShadows = QualitySettings.shadows;
            normalShadowDistance = QualitySettings.shadowDistance;
            normalAA = QualitySettings.antiAliasing;
            normalSkin = QualitySettings.skinWeights;
            normalPixelLights = QualitySettings.pixelLightCount;
            normalMipLimit = QualitySettings.globalTextureMipmapLimit;
            normalAniso = QualitySettings.anisotropicFiltering;
            normalSoftParticles = QualitySettings.softParticles;

            // Only the scalar settings are applied here. The first Update has timer at 0, so
            // creeps, post, fog and scenery follow on the very first frame.
            ApplyQuality();
        }

        // Tier → renderer/particle/light state. ApplyToCreeps + scenery + fog + post consult Quality
        // directly, so this scalar pass is the central hook for the Low-vs-VeryLow skinning/light/mip deltas.
        void ApplyQuality()
        {
            // Every case writes all three knobs, so any tier-to-tier change fully overwrites the
            // previous tier's values.
            switch (Quality)
            {
                case Tier.High:
                    QualitySettings.shadows = normalShadows;
                    QualitySettings.shadowDistance = normalShadowDistance;
                    QualitySettings.antiAliasing = normalAA;
                    break;
                case Tier.Medium:
                    QualitySettings.shadows = ShadowQuality.HardOnly;
                    // With a normal shadow distance of 150 this gives 90.
                    QualitySettings.shadowDistance = normalShadowDistance * 0.6f;
                    QualitySettings.antiAliasing = 0;
                    break;
                case Tier.Low:
                case Tier.VeryLow:
                    QualitySettings.shadows = ShadowQuality.Disable;
                    // Shadows are off here, but the distance is reset so a later Medium pass
                    // scales from the normal value.
                    QualitySettings.shadowDistance = normalShadowDistance;
                    QualitySettings.antiAliasing = 0;
                    break;
            }
            // Skinning + per-pixel lighting + mip budget are extra knobs on VeryLow only.
            bool very = VeryLow;
            QualitySettings.skinWeights = very ? SkinWeights.OneBone : normalSkin;
            QualitySettings.pixelLightCount = very ? 0 : normalPixelLights;
            // Max keeps a higher project mip limit instead of lowering it: normal 0 becomes 1, and
            // normal 2 stays 2.
            QualitySettings.globalTextureMipmapLimit = very ? Mathf.Max(1, normalMipLimit) : normalMipLimit;
            QualitySettings.anisotropicFiltering = very ? AnisotropicFiltering.Disable : normalAniso;
            // soft particles query the scene depth buffer per particle frame.
            QualitySettings.softParticles = !very && normalSoftParticles;
        }

        // hard freeze of combat-unrelated animation while in VeryLow: disable Animator + non-directional
        // Light components, and stop (with clear) looping particle systems whose parent chain has no
        // Unit/ShootObject (i.e. decor FX, not creep/projectile FX).
        void ApplyToScenery(bool force)
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (scene.handle != sceneryHandle)
            {   // scene reload: old lists hold dead refs
                sceneryHandle = scene.handle;
                frozenBehaviours.Clear();
                frozenParticles.Clear();
                sceneryFrozen = false;    // nothing frozen in the new scene yet — rebuild on demand
            }

            // Freezes only in VeryLow during gameplay. Without a GameSession the scenery is never
            // frozen.
            bool want = VeryLow && GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay;
            // Work happens only when the wanted state flips, so the 2-second poll is cheap.
            // Scenery that appears after a freeze stays animated until the state flips off and on
            // again.
            if (want == sceneryFrozen) return;
            sceneryFrozen = want;

            // Fog must be known before the particle pass, or its systems would be frozen with the
            // decor.
            if (want && fogSystems.Count == 0) FindFogSystems();   // before any exclusions are checked

            if (!want)
            {   // unfreeze (leaving VeryLow or leaving gameplay) — only touch what we froze
                foreach (var b in frozenBehaviours) if (b != null) b.enabled = true;
                // Play(false) restarts just that system, matching the non-recursive Stop(false)
                // used when freezing.
                foreach (var ps in frozenParticles) if (ps != null) ps.Play(false);
                frozenBehaviours.Clear();
                frozenParticles.Clear();
                return;
            }

            // freeze: active scene only (the scene check also skips DontDestroyOnLoad objects)
            var anims = FindObjectsByType<Animator>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < anims.Length; i++)
            {
                var a = anims[i];
                // Components that were already disabled are skipped, so unfreezing never enables
                // something that was off before.
                if (a == null || !a.enabled) continue;
                if (a.gameObject.scene != scene) continue;
                if (a.GetComponentInParent<Unit>() != null) continue;    // creep anim path (ApplyToCreeps)
                if (IsUiOrCamera(a)) continue;
                a.enabled = false;
                frozenBehaviours.Add(a);
            }
            var lights = FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                var l = lights[i];
                if (l == null || !l.enabled) continue;
                if (l.type == LightType.Directional) continue;           // sun: shadows are already off in this tier
                if (l.gameObject.scene != scene) continue;
                if (l.GetComponentInParent<Unit>() != null) continue;
                if (IsUiOrCamera(l)) continue;
                l.enabled = false;
                frozenBehaviours.Add(l);
            }
            // env particles: looping + not part of a unit/shot, and not fog (that has its own
            // per-tier treatment in ApplyToFog)
            var pss = FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < pss.Length; i++)
            {
                var ps = pss[i];
                // Only playing, looping systems are touched. One-shot effects are left to finish
                // on their own.
                if (ps == null || !ps.isPlaying) continue;
                if (!ps.main.loop) continue;
                if (ps.gameObject.scene != scene) continue;
                if (ps.GetComponentInParent<Unit>() != null) continue;
                if (ps.GetComponentInParent<ShootObject>() != null) continue;
                if (fogSystems.Contains(ps)) continue;
                if (IsUiOrCamera(ps)) continue;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);  // clean stop — no leftover trails
                frozenParticles.Add(ps);
            }
        }

        float timer;
        void Update()
        {
            // Unscaled time keeps the poll running while timeScale is 0, for example when paused.
            timer -= Time.unscaledDeltaTime;
            if (timer > 0) return;
            timer = PollInterval;
            ApplyToCreeps(false);
            ApplyToPostProcessing();   // cached layer lookup, only toggles on change
            ApplyToFog(false);
            ApplyToScenery(false);     // returns early unless the freeze state changes
        }

        PostProcessLayer ppLayer;
        void ApplyToPostProcessing()
        {
            // A destroyed layer compares equal to null, so a camera replaced on scene load is
            // looked up again. With no main camera or no layer, the lookup repeats every poll.
            if (ppLayer == null)
            {
                var cam = Camera.main;
                if (cam != null) ppLayer = cam.GetComponent<PostProcessLayer>();
                if (ppLayer == null) return;
            }
            // Post-processing stays on for High and Medium.
            bool want = !Low;
            if (ppLayer.enabled != want) ppLayer.enabled = want;
        }

        void ApplyToCreeps(bool force)
        {
            var creeps = SpawnManager.GetActiveUnitList();
            if (creeps == null) return;
            bool disableAnim = Low;

            for (int i = 0; i < creeps.Count; i++)
            {
                var c = creeps[i];
                if (c == null || c.IsDestroyed()) continue;
                var anims = c.GetComponentsInChildren<Animator>();
                for (int a = 0; a < anims.Length; a++)
                {
                    var an = anims[a];
                    if (an == null) continue;
                    // Never touch animators that sit on a Rigidbody (boss rigs): their combat and
                    // death sequences are driven by the Animator.
                    if (an.GetComponent<Rigidbody>() != null) continue;
                    // Runs on the 2s poll and immediately on a setting change (force).
                    if (an.enabled != !disableAnim || force) an.enabled = !disableAnim;
                }
            }
        }

        // UI and camera children must survive the freeze or the screen goes visually dead
        static bool IsUiOrCamera(Component c)
            => c.GetComponentInParent<Canvas>(true) != null || c.GetComponentInParent<Camera>(true) != null;

        // terrain fog rides ParticleSystem.emission.rateOverTimeMultiplier — captured once per live
        // system so Medium/High restore exactly. Emission rate is the cheap thin: it drops
        // particles before the soft-particle depth pass ever sees them (cost scales with overdraw).
        readonly System.Collections.Generic.List<ParticleSystem> fogSystems = new System.Collections.Generic.List<ParticleSystem>();
        /// <summary>
        /// The base rate is captured before this class first writes the multiplier, so later passes
        /// scale from it instead of compounding. For example, a base of 20 becomes 10 at Medium and
        /// returns to 20 at High, not 10.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, float> fogBaseRate = new System.Collections.Generic.Dictionary<int, float>();
        Tier fogAppliedTier = (Tier)(-1);   // sentinel: first call always applies

        void ApplyToFog(bool force)
        {
            // Destroyed systems compare equal to null and are dropped. Once all are gone, for
            // example after a scene change, the search runs again.
            for (int i = fogSystems.Count - 1; i >= 0; i--)
                if (fogSystems[i] == null) fogSystems.RemoveAt(i);
            if (fogSystems.Count == 0)
            {
                FindFogSystems();
                if (fogSystems.Count == 0) return;
                force = true;   // fresh discovery must still apply the current preset
            }
            if (!force && fogAppliedTier == Quality) return;
            fogAppliedTier = Quality;

            // Low and VeryLow both get 0, which stops the fog entirely.
            float mult = Quality == Tier.High ? 1f : Quality == Tier.Medium ? 0.5f : 0f;   // 50% medium thin
            foreach (var ps in fogSystems)
            {
                if (ps == null) continue;
                int id = ps.GetInstanceID();
                if (!fogBaseRate.TryGetValue(id, out float baseRate))
                {
                    baseRate = ps.emission.rateOverTimeMultiplier;
                    fogBaseRate[id] = baseRate;
                }
                var em = ps.emission;
                if (mult <= 0f)
                {
                    // A stopped system keeps its old rate; the next Medium or High pass rewrites
                    // it from the base before playing.
                    if (ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                else
                {
                    em.rateOverTimeMultiplier = baseRate * mult;
                    if (!ps.isPlaying) ps.Play(true);
                }
            }
        }

        void FindFogSystems()
        {
            // The terrain fog lives under the "Setting7_Platform" object — take the first scene-owned hit.
            var all = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t.name != "Setting7_Platform") continue;
                if (!t.gameObject.scene.IsValid()) continue;   // prefab asset, not an instance
                // Collects from the named object and all its children, including inactive ones.
                t.GetComponentsInChildren(true, fogSystems);
                break;
            }
        }
    }
}
