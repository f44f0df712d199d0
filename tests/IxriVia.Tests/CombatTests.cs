using System.Collections.Generic;
using System.Reflection;
using IxriVia.Core;
using IxriVia.Towers;
using TDTK;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>
    /// Base of the combat tests: a new game in gameplay with the tutorial seen, helpers to build the
    /// girls' towers and to place creeps held in place where a test needs them. The quality tier is
    /// read afresh for each test, as at a process start, and left at High.
    /// </summary>
    public abstract class CombatWorld : GameWorld
    {
        static readonly FieldInfo TierCache = typeof(PerformanceMode).GetField("cached", BindingFlags.NonPublic | BindingFlags.Static);

        protected static bool ForgetTier()
        {
            TierCache.SetValue(null, -1);
            return true;
        }

        public override void Dispose()
        {
            if (PerformanceMode.Quality != PerformanceMode.Tier.High) PerformanceMode.SetQuality(PerformanceMode.Tier.High);
            base.Dispose();
        }

        protected static void Play()
        {
            StartNewGame(1, "Marcus");
            Session.Current.tutorialSeen = true;
            Frames(2);
        }

        /// <summary>Presses a button of the debug overlay, then runs a frame.</summary>
        protected static void Gui(string label)
        {
            GUI.HostPress(label);
            EngineHost.Frame();
        }

        /// <summary>Every girl recruited and the money to build, through the debug overlay.</summary>
        protected static void RecruitAll()
        {
            Gui("Unlock All Turrets + Slots");
            Gui("+10M money");
        }

        /// <summary>Builds her tower on the platform as the build menu does; her own gun is held, so only her ability hits.</summary>
        protected static UnitTower Girl(string platform, GirlId girl)
        {
            UnitTower t = TowerManager.HostBuild(platform, GirlChainLevels.GirlTowerPid[girl.ToString()]);
            Assert.NotNull(t);
            t.manualFireOverride = true;
            EngineHost.Frame();
            return t;
        }

        /// <summary>A creep of that kind standing at the position (held by a speed modifier).</summary>
        protected static UnitCreep CreepAt(Vector3 pos, float hpMul = 1f, string kind = "Creep_Walker")
        {
            UnitCreep prefab = Resources.Load<GameObject>("Creeps/" + kind).GetComponent<UnitCreep>();
            UnitCreep c = SpawnManager.SpawnIdle(prefab, null, hpMul, null);
            c.transform.position = pos;
            Hold(c, 60f);
            return c;
        }

        /// <summary>Holds the creep still for the seconds (0 lets it walk again).</summary>
        protected static void Hold(Unit u, float seconds)
        {
            var e = new Effect { ID = -1, duration = seconds };
            e.SetAsModifier(true);
            e.stats.speed = -100f;
            u.ApplyEffect(e);
        }

        protected static void Aim(Vector3 world) => EngineHost.SetMousePosition(Camera.main.WorldToScreenPoint(world));

        protected static int Shots => Object.FindObjectsByType<PlayerTurretProjectile>(FindObjectsSortMode.None).Length;

        protected static float Lost(Unit u) => u.GetFullHP() - u.GetHP();
    }

    public class CombatTests : CombatWorld
    {
        [Fact]
        public void MishasMortarShakesTheCameraWhichSettlesBack()
        {
            Play();
            RecruitAll();
            Girl("Tower1", GirlId.Misha);
            Gui("Reset Ability Cooldowns");
            Transform cam = Camera.main.transform;
            Vector3 rest = cam.localPosition;

            Aim(new Vector3(0f, 0.1f, -5f));
            Key(KeyCode.Alpha1);
            Key(KeyCode.Mouse0);
            float most = 0f;
            for (int i = 0; i < 150; i++)
            {
                Frames(1);
                most = Mathf.Max(most, Vector3.Distance(cam.localPosition, rest));
            }

            Assert.InRange(most, 0.001f, 0.14f);
            Assert.True(Vector3.Distance(cam.localPosition, rest) < 1e-4f);
        }

        [Fact]
        public void AKickOnlyOverridesALongerOrStrongerShake()
        {
            Play();
            Transform cam = Camera.main.transform;
            Vector3 rest = cam.localPosition;
            float Shake(int frames)
            {
                float most = 0f;
                for (int i = 0; i < frames; i++)
                {
                    Frames(1);
                    most = Mathf.Max(most, Vector3.Distance(cam.localPosition, rest));
                }
                return most;
            }

            // A weaker, shorter kick is ignored: the 1 s shake goes on past its 0.2 s.
            CameraShake.Kick(0.3f, 1f);
            Frames(6);
            CameraShake.Kick(0.05f, 0.2f);
            Frames(24);
            Assert.True(Shake(6) > 0f);
            Shake(40);
            Assert.True(Vector3.Distance(cam.localPosition, rest) < 1e-4f);

            // A stronger kick takes over with its own, shorter time.
            CameraShake.Kick(0.02f, 1f);
            Frames(6);
            CameraShake.Kick(0.3f, 0.1f);
            Assert.True(Shake(4) > 0.01f);
            Frames(3);
            Assert.True(Vector3.Distance(cam.localPosition, rest) < 1e-4f);

            // No kick lasts less than 0.05 s.
            CameraShake.Kick(0.2f, 0f);
            Assert.True(Shake(1) > 0f);
            Frames(3);
            Assert.True(Vector3.Distance(cam.localPosition, rest) < 1e-4f);
        }

        [Fact]
        public void GroundMistAndTheFogWallShowInGameplayAndHideInStoryScenes()
        {
            Play();
            Frames(200);
            Vector3 anchor = GameObject.Find("Setting7_Platform").transform.position;
            for (int i = 0; i < 5; i++)
                Assert.Equal(anchor + Vector3.up * (0.5f + i), GameObject.Find("LTS_CheapFog_Mist" + i).transform.position);
            // The wall stands 5 behind the spawn points (z 10), across the road.
            Transform wall = GameObject.Find("LTS_CheapFog_Wall1").transform;
            Assert.Equal(15f, wall.position.z, 3);
            Assert.Equal(7f + 44f, wall.localScale.x, 3);

            Session.SetMode(AppMode.VN);
            Frames(2);
            Assert.Null(GameObject.Find("LTS_CheapFog_Mist0"));
            Assert.Null(GameObject.Find("LTS_CheapFog_Wall1"));
            Session.SetMode(AppMode.Gameplay);
            Frames(2);
            Assert.NotNull(GameObject.Find("LTS_CheapFog_Wall2"));
        }

        [Fact]
        public void AKillSometimesFlingsTheCreepsRigButNeverInLowQuality()
        {
            Play();
            var flung = new List<Vector3>();
            void Watch(UnitCreep c, bool reached)
            {
                Rigidbody rb = c.transform.Find("Model").GetComponent<Rigidbody>();
                if (rb != null && !c.transform.Find("Model").GetComponent<Animator>().enabled) flung.Add(rb.linearVelocity);
            }
            TDTK.TDTK.onCreepDestroyedE += Watch;
            try
            {
                for (int i = 0; i < 40; i++) CreepAt(new Vector3(0f, 0f, i * 0.5f));
                Gui("Kill All Enemies");
                // About one kill in five, at most 8 corpses at once, thrown up and away from the base.
                Assert.InRange(flung.Count, 1, 8);
                foreach (Vector3 v in flung)
                {
                    Assert.InRange(v.x, -1.5f, 1.5f);
                    Assert.InRange(v.y, 3.5f, 5.5f);
                    Assert.InRange(v.z, 1.5f, 4f);
                }

                flung.Clear();
                PerformanceMode.SetQuality(PerformanceMode.Tier.Low);
                for (int i = 0; i < 40; i++) CreepAt(new Vector3(0f, 0f, i * 0.5f));
                Gui("Kill All Enemies");
                Assert.Empty(flung);
            }
            finally
            {
                TDTK.TDTK.onCreepDestroyedE -= Watch;
            }
        }

        [Fact]
        public void ACreepReachingTheEndVanishesInADustPuff()
        {
            Play();
            Path right = GameObject.Find("PathRight").GetComponent<Path>();
            UnitCreep prefab = Resources.Load<GameObject>("Creeps/Creep_Runner").GetComponent<UnitCreep>();
            UnitCreep runner = SpawnManager.SpawnIdle(prefab, right, 1f, null);
            for (int i = 0; i < 900 && !runner.IsDestroyed(); i++) Frames(1);

            Assert.True(runner.IsDestroyed());
            Transform puff = GameObject.Find("Systems/Effects/ReachDestPoof(Auto)").transform;
            Assert.True(Vector3.Distance(right.waypointTList[1].position + new Vector3(0f, 0.7f, 0f), puff.position) < 0.01f);

            // Outside gameplay (the barracks still show the field) no puff is placed.
            Session.SetMode(AppMode.Barracks);
            UnitCreep other = SpawnManager.SpawnIdle(prefab, GameObject.Find("PathLeft").GetComponent<Path>(), 1f, null);
            other.transform.position = new Vector3(-3.5f, 0f, -10f);
            for (int i = 0; i < 200 && !other.IsDestroyed(); i++) Frames(1);
            Assert.True(other.IsDestroyed());
            Assert.True(Vector3.Distance(right.waypointTList[1].position + new Vector3(0f, 0.7f, 0f), puff.position) < 0.01f);
        }

        [Fact]
        public void ANewTowerGetsAClickCapsuleOverItsModel()
        {
            Play();
            RecruitAll();
            UnitTower riley = Girl("Tower1", GirlId.Riley);

            Transform target = riley.transform.Find("LTS_ClickTarget");
            var capsule = target.GetComponent<CapsuleCollider>();
            Assert.True(capsule.isTrigger);
            Assert.Equal(TDTK.TDTK.GetLayerTower(), target.gameObject.layer);
            Assert.Equal(riley.transform.position + new Vector3(0f, 0.75f, 0f), target.position);
            Assert.Equal(0.15f, capsule.radius);
            Assert.Equal(1.5f, capsule.height);
            // The pointer over the tower's middle is over the capsule.
            Ray ray = Camera.main.ScreenPointToRay(Camera.main.WorldToScreenPoint(target.position));
            Assert.True(capsule.bounds.IntersectRay(ray, out float _));
        }
    }

    /// <summary>The fog and the view-range culler on their own, without the level.</summary>
    public class CombatPartsTests : World
    {
        [Fact]
        public void FogNeedsItsAnchorAndAWallNeedsSpawnPointsAwayFromIt()
        {
            Spawn<CheapFog>();
            EngineHost.Frames(2);
            Assert.Null(GameObject.Find("LTS_CheapFog_Mist0"));

            new GameObject("Setting7_Platform").transform.position = new Vector3(0f, 0f, -20f);
            var path = Spawn<Path>();
            var wp = new GameObject("WP0");
            wp.transform.position = new Vector3(0f, 0f, -20.05f);
            path.waypointTList.Add(wp.transform);
            EngineHost.Frames(200);
            Assert.NotNull(GameObject.Find("LTS_CheapFog_Mist4"));
            // A spawn point on the anchor gives no direction: no wall.
            Assert.Null(GameObject.Find("LTS_CheapFog_Wall1"));

            wp.transform.position = new Vector3(0f, 0f, 10f);
            EngineHost.Frames(200);
            Transform wall = GameObject.Find("LTS_CheapFog_Wall1").transform;
            Assert.Equal(15f, wall.position.z, 3);
            Assert.Equal(44f, wall.localScale.x, 3);
        }

        [Fact]
        public void TheCullerHidesAPieceNoCameraPoseSeesOnlyWhileItsRigIsInUse()
        {
            // A TDTK camera rig: the rig pitches, the camera sits behind it at a zoom distance.
            var session = Spawn<GameSession>();
            session.SetMode(AppMode.Gameplay);
            var rig = new GameObject("CameraRig");
            rig.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
            rig.AddComponent<CameraControl>();
            var cam = new GameObject("Main Camera");
            cam.transform.SetParent(rig.transform, false);
            cam.transform.localPosition = new Vector3(0f, 0f, -20f);
            cam.AddComponent<Camera>().tag = "MainCamera";
            // A small piece behind every pose the rig can take.
            MeshRenderer piece = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshRenderer>();
            piece.transform.position = new Vector3(0f, 0.5f, -60f);
            Spawn<ViewRangeCuller>();
            QualitySettings.shadows = ShadowQuality.All;
            try
            {
                EngineHost.Frames(300);
                // Shadows on: it only casts its shadow.
                Assert.True(piece.enabled);
                Assert.Equal(ShadowCastingMode.ShadowsOnly, piece.shadowCastingMode);

                QualitySettings.shadows = ShadowQuality.Disable;
                EngineHost.Frames(2);
                Assert.False(piece.enabled);

                session.SetMode(AppMode.MainMenu);
                EngineHost.Frames(1);
                Assert.True(piece.enabled);
                Assert.Equal(ShadowCastingMode.On, piece.shadowCastingMode);

                session.SetMode(AppMode.Gameplay);
                EngineHost.Frames(2);
                Assert.False(piece.enabled);
                // The camera panned out of the sampled area: all shown again.
                rig.transform.position = new Vector3(40f, 0f, 0f);
                EngineHost.Frames(1);
                Assert.True(piece.enabled);

                rig.transform.position = Vector3.zero;
                EngineHost.Frames(2);
                Assert.False(piece.enabled);
                ViewRangeCuller.Enabled = false;
                EngineHost.Frames(1);
                Assert.True(piece.enabled);
            }
            finally
            {
                ViewRangeCuller.Enabled = true;
                QualitySettings.shadows = ShadowQuality.All;
            }
        }
    }
}
