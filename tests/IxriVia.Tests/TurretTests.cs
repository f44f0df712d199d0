/*
 * Exercises the player turret end to end inside a combat world: each test starts play, places
 * creeps at chosen ground points, moves the pointer and presses keys, steps frames, then checks
 * hit points, shot counts, facing and session totals. The turret is reached through the
 * controller's singleton on every access, so it only exists once play has built the scene. Shot
 * builds a bare projectile, fills its private inspector fields by reflection and launches it, so
 * piercing and burst rules can be checked without aiming. Damage is checked against ranges, since
 * hits vary and may crit.
 */
using System.Reflection;
using IxriVia.Core;
using IxriVia.Example;
using IxriVia.Towers;
using TDTK;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace IxriVia.Tests
{
    public class TurretTests : CombatWorld
    {
        /// <summary>
        /// Looked up afresh on each read, so it only works while a turret controller instance
        /// exists.
        /// </summary>
        static UnitTower Turret => PlayerTurretController.Instance.GetComponent<UnitTower>();

        [Fact]
        public void TheTurretShootsAtThePointerAndKillsTheCreepThere()
        {
            Play();
            // Firing is refused before the first wave, as the second test shows, so the wave is
            // advanced before any creep is placed.
            Click("AdvanceWaveButton");
            UnitCreep creep = CreepAt(new Vector3(-3f, 0f, -8f));
            // A second creep off the line of fire; it must end unhurt, showing the shots go where
            // the pointer is and not to any creep.
            UnitCreep aside = CreepAt(new Vector3(4f, 0f, -8f));

            Aim(creep.GetTargetPoint());
            // At most 20 presses, each followed by 20 frames for the shots to fly; the loop ends
            // as soon as the creep is gone.
            for (int i = 0; i < 20 && !creep.IsDestroyed(); i++)
            {
                Key(KeyCode.Mouse0);
                Frames(20);
            }

            Assert.True(creep.IsDestroyed());
            Assert.Equal(0f, Lost(aside));
            Vector3 facing = Turret.turretPivot.forward;
            // The pivot's forward, flattened to the ground, must be within a degree of (-3, 10.5),
            // the way from a turret at (0, -18.5) to the creep at (-3, -8).
            Assert.True(Vector3.Angle(new Vector3(facing.x, 0f, facing.z), new Vector3(-3f, 0f, 10.5f)) < 1f);
            // Only the aimed creep dies, so exactly one kill is counted.
            Assert.Equal(1, Session.Current.totalKills);
        }

        [Fact]
        public void TheTurretStaysDarkWhenItMayNotFire()
        {
            Play();
            UnitCreep creep = CreepAt(new Vector3(0f, 0f, -8f), 100f);
            Aim(creep.GetTargetPoint());
            // Before the first wave the game has not started.
            Key(KeyCode.Mouse0);
            // With no wave started the press yields no shot at all.
            Assert.Equal(0, Shots);

            Click("AdvanceWaveButton");
            Key(KeyCode.Mouse0);
            // One press on the field yields two shots; the 40 frames after each firing let them
            // clear before the next zero is checked.
            Assert.Equal(2, Shots);
            Frames(40);

            // A press that starts over the HUD stays on the HUD; the next one on the field fires.
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find("AdvanceWaveButton").transform).GetWorldCorners(corners);
            // The pointer goes to the button's centre, the midpoint of its bottom-left and
            // top-right world corners.
            EngineHost.SetMousePosition((corners[0] + corners[2]) * 0.5f);
            // One frame lets the event system register the hover before it is asserted.
            Frames(1);
            Assert.True(EventSystem.current.IsPointerOverGameObject());
            Key(KeyCode.Mouse0);
            Assert.Equal(0, Shots);
            Aim(creep.GetTargetPoint());
            // One frame for the hover to leave the HUD before the press that must fire.
            Frames(1);
            Key(KeyCode.Mouse0);
            Assert.Equal(2, Shots);
            Frames(40);

            // The settings menu stops time.
            Key(KeyCode.Escape);
            // Escape opens the settings menu, which sets time scale to zero.
            Assert.Equal(0f, Time.timeScale);
            Key(KeyCode.Mouse0);
            Assert.Equal(0, Shots);
            Click("Close_X");
            // Closing it must restore full time, which the checks that follow rely on.
            Assert.Equal(1f, Time.timeScale);

            // Outside gameplay mode the press is ignored; the mode is put back so the last check
            // tests the story gate alone.
            Session.SetMode(AppMode.Barracks);
            Key(KeyCode.Mouse0);
            Assert.Equal(0, Shots);
            Session.SetMode(AppMode.Gameplay);

            // A debug GUI button raises a story gate; while its freeze is active, firing is
            // refused.
            Gui("Raise Test Story Gate");
            Assert.True(StoryGateFreeze.Active);
            Key(KeyCode.Mouse0);
            Assert.Equal(0, Shots);
        }

        [Fact]
        public void AShotSkimsTheGroundAndStopsAtTheFirstCreepInItsWay()
        {
            Play();
            Click("AdvanceWaveButton");
            UnitCreep front = CreepAt(new Vector3(0f, 0f, -6f), 100f);
            UnitCreep rear = CreepAt(new Vector3(0f, 0f, -4f), 100f);

            // Aimed at the ground short of them: the shots level off at 0.35 and fly on.
            Aim(new Vector3(0f, 0f, -10f));
            Key(KeyCode.Mouse0);
            // Tracks the lowest height any shot reaches over 30 frames; 0.35 to three decimals
            // shows the shots stop descending at that height.
            float lowest = float.MaxValue;
            for (int i = 0; i < 30; i++)
            {
                foreach (PlayerTurretProjectile p in Object.FindObjectsByType<PlayerTurretProjectile>(FindObjectsSortMode.None))
                    lowest = Mathf.Min(lowest, p.transform.position.y);
                Frames(1);
            }

            Assert.Equal(0.35f, lowest, 3);
            // Both shots land on the front creep (10 to 28 each, so 20 to 56); the rear creep, 2
            // further on the same line, takes nothing, so each shot ends at its first hit.
            Assert.InRange(Lost(front), 20f, 56f);
            Assert.Equal(0f, Lost(rear));
            // By now both shots have been spent on the front creep.
            Assert.Equal(0, Shots);
        }

        [Fact]
        public void AutoFireFromTheHudButtonKillsByItselfAndIsRemembered()
        {
            Play();
            Click("AdvanceWaveButton");
            UnitCreep creep = CreepAt(new Vector3(2f, 0f, -6f));

            Click("dial_autofire");
            Assert.True(PlayerTurretController.Instance.AutoFire);
            // The dial writes the setting straight into save slot 1.
            Assert.True(SaveSystem.PeekSlot(1).mcAutoFire);
            // Up to 300 frames with no input; the creep must die by auto-fire alone.
            for (int i = 0; i < 300 && !creep.IsDestroyed(); i++) Frames(1);
            Assert.True(creep.IsDestroyed());

            // A new start of the game, continuing the slot.
            EngineHost.Reset();
            EngineHost.SceneBuilder = GameScene.Build;
            EngineHost.Boot(0);
            Frames(2);
            Click("NewGameButton");
            Click("Slot1/Button_CONTINUE");
            Frames(5);
            Assert.True(PlayerTurretController.Instance.AutoFire);
        }

        [Fact]
        public void AutoFireTakesTheNearestCreepStrictlyInRangeAtRoundedReducedDamage()
        {
            Play();
            Click("AdvanceWaveButton");
            // F switches auto-fire on.
            Key(KeyCode.F);
            // Exactly the range (18) from the turret, across the ground: not a target, so no shot.
            UnitCreep edge = CreepAt(new Vector3(18f, 0f, -18.5f), 100f);
            Frames(30);
            Assert.Equal(0, Shots);

            // 17.5 straight ahead of the turret at (0, -18.5): inside the range of 18, so it is
            // shot.
            UnitCreep inside = CreepAt(new Vector3(0f, 0f, -1f), 100f);
            Frames(60);
            Assert.True(Lost(inside) > 0f);
            // At (3, -10) this creep is about 9.01 from the turret, nearer than the one 17.5 away,
            // so auto-fire must switch to it.
            UnitCreep near = CreepAt(new Vector3(3f, 0f, -10f), 100f);
            Frames(30);
            // inside's HP is taken here; being unchanged after 120 more frames shows every later
            // shot went to the nearer creep.
            float insideHp = inside.GetHP();
            float last = near.GetHP();
            for (int i = 0; i < 120; i++)
            {
                Frames(1);
                float drop = last - near.GetHP();
                last = near.GetHP();
                // Frames without a hit are skipped; each drop that does occur is checked as one
                // rounded, reduced hit.
                if (drop <= 0f) continue;
                // 10-14 (28 on a crit) × 0.6, rounded: whole numbers from 6 up.
                Assert.Equal(Mathf.Round(drop), drop);
                Assert.True(drop >= 6f);
            }

            Assert.True(Lost(near) > 0f);
            Assert.Equal(insideHp, inside.GetHP());
            Assert.Equal(0f, Lost(edge));
        }

        [Fact]
        public void APiercingShotRehitsAfterItsWindowABurstComesOnceAndDamageNeverRoundsBelowOne()
        {
            Play();
            // Fires one slow piercing shot 4 short of the creep along z and 0.4 above it, with the
            // given rehit window, and counts the frames in 180 where its HP fell, that is, the
            // separate hits.
            int Hits(Unit u, float rehit)
            {
                int n = 0;
                float last = u.GetHP();
                Shot(u.GetPos() + new Vector3(0f, 0.4f, -4f), 5f, ("speed", 2f), ("pierce", true), ("pierceRehitSeconds", rehit));
                for (int i = 0; i < 180; i++)
                {
                    Frames(1);
                    if (u.GetHP() < last) n++;
                    last = u.GetHP();
                }
                return n;
            }
            // A slow shot overlaps the creep for 0.9 s.
            Assert.Equal(2, Hits(CreepAt(new Vector3(0f, 0f, -8f), 100f), 0.5f));
            // With a window of 0 the same overlap lands only once; each call uses a fresh creep at
            // its own x so earlier shots do not interfere.
            Assert.Equal(1, Hits(CreepAt(new Vector3(-3f, 0f, -8f), 100f), 0f));

            UnitCreep hit = CreepAt(new Vector3(3f, 0f, -8f), 100f);
            UnitCreep beside = CreepAt(new Vector3(4.5f, 0f, -8f), 100f);
            int besideHits = 0;
            // Counts damage events on beside alone, to tell a single burst hit from repeated ones.
            void Count(Unit u, UnitTower src, float dmg) { if (u == beside) besideHits++; }
            Unit.onDamagedE += Count;
            // The handler comes off the static event in finally, so a failure here cannot leave it
            // attached for later tests.
            try
            {
                // Launched 2 short of hit; beside is 1.5 to its side, inside the burst radius of
                // 2.
                Shot(new Vector3(3f, 0.4f, -10f), 18f, ("burstRadius", 2f));
                Frames(20);
            }
            finally
            {
                Unit.onDamagedE -= Count;
            }
            Assert.Equal(1, besideHits);
            Assert.InRange(Lost(beside), 10f, 28f);
            Assert.InRange(Lost(hit), 20f, 56f);

            // A burst at a hundredth of a shot still takes 1: scaled damage never rounds below 1.
            UnitCreep grazed = CreepAt(new Vector3(-1.5f, 0f, -3f), 100f);
            Shot(new Vector3(-3f, 0.4f, -4f), 1f, ("burstRadius", 2f), ("burstDamageMul", 0.01f));
            Frames(10);
            Assert.Equal(1f, Lost(grazed));
        }

        /// <summary>
        /// A shot of the turret's kind, set up as its inspector would be, launched from the point
        /// along +z as the turret launches its own.
        /// </summary>
        static void Shot(Vector3 from, float range, params (string, object)[] fields)
        {
            var shot = new GameObject("TestShot").AddComponent<PlayerTurretProjectile>();
            // A name with no matching private instance field makes GetField return null, and the
            // SetValue call then throws.
            foreach ((string name, object value) in fields)
                typeof(PlayerTurretProjectile).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(shot, value);
            // Faces +z before Init, since the shot flies along its forward.
            shot.transform.SetPositionAndRotation(from, Quaternion.LookRotation(Vector3.forward));
            shot.Init(Turret, range, 1f);
        }
    }
}
