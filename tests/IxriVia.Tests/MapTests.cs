/*
 * Tests that the map follows gate progress. Nova's gate moves the base platform, camera start and
 * camera bounds forward, and her convoy truck drives in and parks. The truck leaves after its wave
 * and returns when an earlier save is loaded. The world and its creeps show only in gameplay. Each
 * save is built with NewSave from a wave index and the story scenes already seen, entered with
 * Continue, and played on with Advance and KillUntilCleared.
 */
using System.Linq;
using IxriVia.Core;
using TDTK;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    public class MapTests : WaveWorld
    {
        /// <summary>
        /// The seven chapter-one scenes, given as already seen so the save starts past them.
        /// </summary>
        static readonly string[] Chapter1 = { "Scene_1_1", "Scene_1_2", "Scene_1_3", "Scene_1_4", "Scene_1_5", "Scene_1_6", "Scene_1_7" };

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and prefab assets; scene.IsValid
        /// keeps only the copy in a loaded scene, so the truck is found even while switched off.
        /// </summary>
        static GameObject Truck => Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "Convoy_Truck" && g.scene.IsValid());

        [Fact]
        public void NovasGateMovesTheBaseForwardAndHerConvoyArrives()
        {
            SaveData save = NewSave(31, Chapter1);
            save.survivorPoints = 100;
            Continue(save);
            // Before the gate the platform sits at z −26.
            Assert.Equal(-26f, GameObject.Find("Setting7_Platform").transform.position.z);
            Assert.NotNull(Build("WallSlot1", 11));
            // Switched off and on again, the map still follows the gates.
            MapExpansionController.Instance.enabled = false;
            MapExpansionController.Instance.enabled = true;

            Advance();
            Assert.True(KillUntilCleared(32, 40));
            // The gate raise refunds the walls and reloads the scene onto the moved map.
            Assert.DoesNotContain(TowerManager.GetActiveTowerList(), t => t.prefabID == 11);
            // Two seconds cover the reload; the platform then stands at −14, 12 units forward, and
            // the camera start and maxPosZ follow.
            Seconds(2);
            Assert.Equal(-14f, GameObject.Find("Setting7_Platform").transform.position.z);
            Assert.Equal(-6.5f, GameObject.Find("CameraStartPoint").transform.position.z, 3);
            Assert.Equal(4f, CameraControl.instance.maxPosZ);
            Assert.Equal(31, SpawnManager.GetCurrentWaveIndex());

            // The re-raised gate brings the convoy to its parking spot before the banner.
            Assert.Equal("Scene_2_1", Story.PendingGate.storySceneId);
            Assert.True(Truck.activeSelf);
            // Not yet at its parking z of −3, so it is still driving in.
            Assert.NotEqual(-3f, Truck.transform.position.z, 1);
            // The arrival is recorded only once the truck has parked: the session copy lacks it
            // now, the file on disk has it after.
            Assert.DoesNotContain("Scene_2_1", Save.arrivalsPlayed);
            Seconds(9);
            Assert.Equal(new Vector3(7f, 0f, -3f), Truck.transform.position);
            Assert.Contains("Scene_2_1", OnDisk().arrivalsPlayed);
        }

        [Fact]
        public void TheConvoyLeavesAfterItsWaveAndStaysAsEachSaveHasIt()
        {
            // Wave 36 with Scene_2_1 seen and its arrival played, so the truck starts out parked.
            SaveData save = NewSave(36, Chapter1.Append("Scene_2_1").ToArray());
            save.arrivalsPlayed.Add("Scene_2_1");
            Continue(save);
            Assert.True(Truck.activeSelf);

            Advance();
            Assert.True(KillUntilCleared(37, 40));
            // One second after the wave the truck has left its spot; eight more and it is switched
            // off.
            Seconds(1);
            Assert.True(Truck.activeSelf);
            Assert.NotEqual(new Vector3(7f, 0f, -3f), Truck.transform.position);
            Seconds(8);
            Assert.False(Truck.activeSelf);

            // Loading a save from before the departure parks it again.
            SaveSystem.Save(save);
            Session.LoadFromDisk();
            Assert.True(Truck.activeSelf);
            Assert.Equal(new Vector3(7f, 0f, -3f), Truck.transform.position);
        }

        [Fact]
        public void TheWorldShowsOnlyInGameplayAndItsCreepsWaitOutsideIt()
        {
            StartNewGame(1, "Alex");
            // Marked seen so the tutorial is not shown during the wave.
            Save.tutorialSeen = true;
            Advance();
            Seconds(6);
            Camera main = GameObject.Find("Main Camera").GetComponent<Camera>();
            // Idle and wave creeps are taken together here, before the mode changes send the idle
            // ones away.
            UnitCreep[] creeps = SpawnManager.GetActiveUnitList().OfType<UnitCreep>().ToArray();
            Assert.Contains(creeps, c => c.isIdle);
            Assert.True(main.enabled);
            Assert.Null(GameObject.Find("MenuCamera"));
            Vector3 turret = GameObject.Find("MC_Tower").transform.position;
            // The camera is centred on the player turret in x and z.
            Assert.Equal(new Vector2(turret.x, turret.z), new Vector2(CameraControl.instance.transform.position.x, CameraControl.instance.transform.position.z));

            // A story scene hides the world and parks its creeps; the idle trickle is sent away.
            Session.SetMode(AppMode.VN);
            Assert.False(main.enabled);
            Assert.Null(GameObject.Find("Environment"));
            Assert.False(CameraControl.instance.enabled);
            // Only wave creeps are tracked from here; idle ones should be gone from the active
            // list.
            UnitCreep[] wave = creeps.Where(c => !c.isIdle).ToArray();
            Assert.All(wave, c => Assert.False(c.gameObject.activeSelf || c.canBeTargeted));
            Assert.DoesNotContain(SpawnManager.GetActiveUnitList(), u => ((UnitCreep)u).isIdle);

            // The menu shows the scenery through its own camera; the creeps still wait.
            Session.SetMode(AppMode.MainMenu);
            Assert.NotNull(GameObject.Find("Environment"));
            Assert.NotNull(GameObject.Find("MenuCamera"));
            // The main camera stays off in the menu, where MenuCamera draws the scenery.
            Assert.False(main.enabled);
            Assert.All(wave, c => Assert.False(c.gameObject.activeSelf));

            Session.SetMode(AppMode.Gameplay);
            Assert.True(main.enabled);
            Assert.Null(GameObject.Find("MenuCamera"));
            // Back in gameplay the parked wave creeps come back active and targetable.
            Assert.All(wave, c => Assert.True(c.gameObject.activeSelf && c.canBeTargeted));
        }
    }
}
