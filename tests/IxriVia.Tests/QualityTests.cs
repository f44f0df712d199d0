/*
 * Tests the quality tiers in PerformanceMode. The Settings button cycles Low, Medium, High and
 * Very Low and stores the tier's number in PlayerPrefs under LTS_QualityTier. It also sets Unity
 * QualitySettings and switches lights, creep animators and post-processing. The tier is read from
 * PlayerPrefs once per run, so the tests call ForgetTier before each read they want taken afresh;
 * the older LTS_PerformanceMode switch still maps to Low or High. Very Low also replaces the
 * turret's shots with plain boxes.
 */
using IxriVia.Core;
using IxriVia.Towers;
using TDTK;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;
using Tier = IxriVia.Core.PerformanceMode.Tier;

namespace IxriVia.Tests
{
    public class QualityTests : CombatWorld
    {
        /// <summary>
        /// The button keeps this name while its label shows the tier, so it is found by the name.
        /// </summary>
        const string Button = "Button_PERFORMANCE MODE: OFF";

        [Fact]
        public void TheSettingsButtonCyclesTheTierAndAppliesIt()
        {
            Play();
            // A creep's model Animator, to see tiers switch animation off and on.
            Animator rig = CreepAt(new Vector3(0f, 0f, 5f)).transform.Find("Model").GetComponent<Animator>();
            // Scenery a level may hold: a lamp, the sun and the camera's post-processing.
            Light lamp = new GameObject("Lamp").AddComponent<Light>();
            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            PostProcessLayer post = Camera.main.gameObject.AddComponent<PostProcessLayer>();
            // Startup shadows, shadow distance and pixel light count, to compare with once the
            // tiers change.
            ShadowQuality shadows = QualitySettings.shadows;
            float distance = QualitySettings.shadowDistance;
            int lights = QualitySettings.pixelLightCount;
            Key(KeyCode.Escape);
            Assert.Equal("GRAPHICS: HIGH", TextOf(Button));

            Click(Button);
            // From High the next tier is Very Low, stored as 3.
            Assert.Equal("GRAPHICS: VERY LOW", TextOf(Button));
            Assert.Equal(3, PlayerPrefs.GetInt("LTS_QualityTier"));
            Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
            Assert.Equal(0, QualitySettings.antiAliasing);
            Assert.Equal(0, QualitySettings.pixelLightCount);
            Assert.Equal(SkinWeights.OneBone, QualitySettings.skinWeights);
            Assert.Equal(AnisotropicFiltering.Disable, QualitySettings.anisotropicFiltering);
            Assert.False(QualitySettings.softParticles);
            Assert.True(QualitySettings.globalTextureMipmapLimit >= 1);
            Assert.False(rig.enabled);
            // Very Low turns the lamp off but keeps the directional sun.
            Assert.False(lamp.enabled);
            Assert.True(sun.enabled);
            // Post-processing is checked only after 130 frames, as it switches later than the
            // other settings.
            Frames(130);
            Assert.False(post.enabled);

            Click(Button);
            Assert.Equal("GRAPHICS: LOW", TextOf(Button));
            // Low is stored as 0 and restores the pixel light count, while shadows stay off.
            Assert.Equal(0, PlayerPrefs.GetInt("LTS_QualityTier"));
            Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
            Assert.Equal(lights, QualitySettings.pixelLightCount);
            Assert.False(rig.enabled);
            Assert.True(lamp.enabled);

            Click(Button);
            Assert.Equal("GRAPHICS: MEDIUM", TextOf(Button));
            Assert.Equal(ShadowQuality.HardOnly, QualitySettings.shadows);
            // Medium brings back hard shadows at 60% of the starting distance.
            Assert.Equal(distance * 0.6f, QualitySettings.shadowDistance, 3);
            Assert.True(rig.enabled);
            Frames(130);
            Assert.True(post.enabled);

            Click(Button);
            Assert.Equal("GRAPHICS: HIGH", TextOf(Button));
            Assert.Equal(2, PlayerPrefs.GetInt("LTS_QualityTier"));
            // High, stored as 2, restores the shadows and distance captured at the start.
            Assert.Equal(shadows, QualitySettings.shadows);
            Assert.Equal(distance, QualitySettings.shadowDistance);
        }

        [Fact]
        public void TheStoredTierIsClampedReadOnceAndTheOldSwitchStillCounts()
        {
            ForgetTier();
            Assert.Equal(Tier.High, PerformanceMode.Quality);
            PlayerPrefs.SetInt("LTS_PerformanceMode", 1);
            ForgetTier();
            Assert.Equal(Tier.Low, PerformanceMode.Quality);
            PlayerPrefs.SetInt("LTS_PerformanceMode", 0);
            ForgetTier();
            Assert.Equal(Tier.High, PerformanceMode.Quality);

            // 7 is past the highest tier and clamps to Very Low; −2 clamps to Low, the lowest
            // number.
            PlayerPrefs.SetInt("LTS_QualityTier", 7);
            ForgetTier();
            Assert.Equal(Tier.VeryLow, PerformanceMode.Quality);
            PlayerPrefs.SetInt("LTS_QualityTier", -2);
            ForgetTier();
            Assert.Equal(Tier.Low, PerformanceMode.Quality);
            // Read once for the whole run.
            PlayerPrefs.SetInt("LTS_QualityTier", 2);
            // Without ForgetTier the cached Low is still returned despite the stored 2.
            Assert.Equal(Tier.Low, PerformanceMode.Quality);

            PerformanceMode.SetQuality(Tier.VeryLow);
            // Each step of the cycle writes its own tier number to PlayerPrefs.
            var order = new[] { Tier.Low, Tier.Medium, Tier.High, Tier.VeryLow };
            foreach (Tier next in order)
            {
                PerformanceMode.CycleQuality();
                Assert.Equal(next, PerformanceMode.Quality);
                Assert.Equal((int)next, PlayerPrefs.GetInt("LTS_QualityTier"));
            }
        }

        [Fact]
        public void VeryLowTurnsTheTurretsShotsIntoPlainAmberBoxes()
        {
            Play();
            Click("AdvanceWaveButton");
            Aim(new Vector3(0f, 0f, -10f));
            Key(KeyCode.Mouse0);
            PlayerTurretProjectile[] shots = Object.FindObjectsByType<PlayerTurretProjectile>(FindObjectsSortMode.None);
            // One press fires two shots.
            Assert.Equal(2, shots.Length);
            foreach (PlayerTurretProjectile shot in shots) Assert.Null(shot.GetComponent<MinimalShotVisual>());
            Frames(40);

            PerformanceMode.SetQuality(Tier.VeryLow);
            Key(KeyCode.Mouse0);
            shots = Object.FindObjectsByType<PlayerTurretProjectile>(FindObjectsSortMode.None);
            Assert.Equal(2, shots.Length);
            foreach (PlayerTurretProjectile shot in shots)
            {
                Transform box = shot.transform.Find("MinimalShot");
                Assert.True(box.gameObject.activeSelf);
                // lossyScale is the box's world size: 0.12 by 0.12, and 0.34 along z.
                Assert.Equal(new Vector3(0.12f, 0.12f, 0.34f), box.lossyScale);
                Assert.NotNull(box.GetComponent<MeshFilter>().sharedMesh);
                Assert.Equal(new Color(1f, 0.86f, 0.35f, 1f), box.GetComponent<MeshRenderer>().sharedMaterial.color);
            }
        }
    }
}
