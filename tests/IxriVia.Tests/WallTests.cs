/*
 * Tests the wall, driving waves through the WaveWorld helpers: creeps stop at it and take lives on
 * a timer, idle leaks lower the life cap until the wave is cleared, and the Walls upgrade raises
 * how many wall slots can be built. Each test sets tutorialSeen so that no overlay pauses the
 * game, then steps frames or seconds and reads GameControl and the save.
 */
using System.Linq;
using IxriVia.Core;
using TDTK;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    public class WallTests : WaveWorld
    {
        /// <summary>
        /// Built fresh on each read, so each poll sees the field as it is now: active units that
        /// are creeps and not idle.
        /// </summary>
        static UnitCreep[] Creeps => SpawnManager.GetActiveUnitList().OfType<UnitCreep>().Where(c => !c.isIdle).ToArray();

        [Fact]
        public void CreepsStopAtTheWallAndTakeALifeEveryTwelveSeconds()
        {
            StartNewGame(1, "Alex");
            Save.tutorialSeen = true;
            // Uncapped lives: idle leaks then cost nothing, so only the siege takes lives.
            GameControl.instance.capLife = false;
            Advance();
            // Polls for the first siege in steps of 3 frames, up to 1800 frames.
            for (int i = 0; i < 600 && !Creeps.Any(c => c.IsSieging()); i++) Frames(3);

            UnitCreep first = Creeps.First(c => c.IsSieging());
            Bounds wall = GameObject.Find("TheWall/WallCenter").GetComponent<Renderer>().bounds;
            // The first sieging creep must stand within 0.6 units past the wall's far z face.
            Assert.InRange(first.transform.position.z, wall.max.z, wall.max.z + 0.6f);
            Assert.Equal(20, GameControl.GetLife());
            Seconds(0.5f);
            Assert.Equal(20, GameControl.GetLife());
            Seconds(0.5f);
            // The first hit lands between 0.5 s and 1 s after the siege is first seen.
            Assert.Equal(19, GameControl.GetLife());
            // With capLife off the cap stays at 20 while life falls.
            Assert.Equal(20, GameControl.GetLifeCap());

            // Six walkers, each at its wall spot: one hit each, then the first strikes again at 12.8 s.
            Seconds(11.3f);
            Assert.Equal(6, Creeps.Count(c => c.IsSieging()));
            // 19 after the first hit, less five more walkers' hits, gives 14 before the first
            // walker's second strike takes it to 13.
            Assert.Equal(14, GameControl.GetLife());
            Seconds(0.5f);
            Assert.Equal(13, GameControl.GetLife());
        }

        [Fact]
        public void IdleLeaksShaveTheLifeCapUntilTheWaveIsCleared()
        {
            StartNewGame(1, "Alex");
            Save.tutorialSeen = true;
            Advance();
            // Polls in steps of one second for up to 60 seconds, with capLife left as a new game
            // sets it.
            for (int i = 0; i < 60 && GameControl.GetLifeCap() == 20; i++) Seconds(1);
            Assert.True(GameControl.GetLifeCap() < 20);
            Assert.Contains(GameObject.Find("GameManager/Canvas_WaveBanner").GetComponentsInChildren<TMP_Text>(),
                t => t.text.StartsWith("WALL BREACHED"));
            int life = GameControl.GetLife();

            // Clearing wave 1 must put the cap back to 20 and raise life above the value noted
            // before.
            Assert.True(KillUntilCleared(1));
            Assert.Equal(20, GameControl.GetLifeCap());
            Assert.True(GameControl.GetLife() > life);
            // The raised story gate stops the trickle.
            Dev("Kill All Enemies");
            Seconds(8);
            Assert.Empty(SpawnManager.GetActiveUnitList());
        }

        [Fact]
        public void TheWallLimitFollowsTheWallsUpgrade()
        {
            SaveData save = NewSave(1, "Scene_1_1");
            save.survivorPoints = 1000;
            save.supplies = 500;
            Continue(save);
            // Without the upgrade only five wall slots accept tower 11, and the sixth refuses it.
            for (int i = 1; i <= 5; i++) Assert.NotNull(Build("WallSlot" + i, 11));
            Assert.Null(Build("WallSlot6", 11));

            Assert.True(UpgradeSystem.TryBuyGeneral(Save, UpgradeSystem.GeneralCol.Walls));
            // The purchase costs 100 supplies (500 to 400) and opens exactly one more slot.
            Assert.Equal(400, Save.supplies);
            Assert.NotNull(Build("WallSlot6", 11));
            Assert.Null(Build("WallSlot7", 11));
        }
    }
}
