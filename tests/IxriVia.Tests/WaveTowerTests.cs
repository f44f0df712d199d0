using IxriVia.Bridge;
using IxriVia.Core;
using TDTK;
using UnityEngine;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The currency mirror and what the wave loop sets on girl towers as they are built.</summary>
    public class WaveTowerTests : WaveWorld
    {
        [Fact]
        public void SavedCurrencyIsMirroredIntoTdtkAndEveryChangeBackIntoTheSave()
        {
            SaveData save = NewSave(1, "Scene_1_1");
            save.survivorPoints = 300;
            save.supplies = 7;
            Continue(save);

            Assert.Equal(new[] { 300, 7 }, Rsc.ToArray());
            Assert.Equal(300, Currency.Instance.SurvivorPoints);
            Assert.Equal("SP: 300", TextOf("UI/Canvas_HUD/RunStats/SurvivorPointsLabel"));

            Assert.NotNull(Build("Tower2", 100));
            Assert.Equal(275, Save.survivorPoints);
            Assert.Equal(0, Save.totalSurvivorPointsEarned);
            Assert.True(Save.GetOrCreateGirl("Riley").isUnlocked);
            Dev("+100K money");
            Assert.Equal(100275, Save.survivorPoints);
            Assert.Equal(100007, Save.supplies);
            Assert.Equal(100000, Save.totalSurvivorPointsEarned);
            Assert.Equal(100275, Currency.Instance.SurvivorPoints);

            // More SP than TDTK's int holds: the push and its echo leave int.MaxValue in the save.
            save.survivorPoints = 3000000000L;
            Continue(save);
            Assert.Equal(int.MaxValue, Rsc[0]);
            Assert.Equal(int.MaxValue, Save.survivorPoints);
        }

        [Fact]
        public void GirlTowersTakeTheirUpgradesPriorityAndShotLimitsWhenBuilt()
        {
            SaveData save = NewSave(30, "Scene_1_1", "Scene_1_5", "Scene_3_5");
            save.survivorPoints = 1000;
            save.characterUpgrades.Add(new SaveData.LevelEntry { id = "Riley", level = 10 });
            save.generalUpgrades.Add(new SaveData.LevelEntry { id = "Range", level = 40 });
            save.generalUpgrades.Add(new SaveData.LevelEntry { id = "AttackSpeed", level = 40 });
            // Riley (0) targets the weakest; Ember's (2) stored mode is out of range and ignored.
            save.girlTargetModes.AddRange(new[] { 3, -1, 9 });
            Continue(save);

            UnitTower riley = Build("Tower1", 100), ember = Build("Tower2", 120), yuki = Build("Tower3", 180);
            Seconds(2);
            Assert.Equal(Unit._TargetMode.LeastHP, riley.targetMode);
            Assert.Equal(Unit._TargetMode.Nearest, ember.targetMode);
            Assert.Equal(8f * UpgradeSystem.CharDamageMul(10), riley.GetDamageMin(), 3);
            Assert.Equal(11f * UpgradeSystem.GeneralRangeMul(Save), riley.GetAttackRange(), 3);
            // Ember's range stops at 12; Yuki never fires faster than every 0.5 s, the others every 0.1 s.
            Assert.True(9f * UpgradeSystem.GeneralRangeMul(Save) > 12f);
            Assert.Equal(12f, ember.GetAttackRange());
            Assert.True(ember.GetCooldown() < 0.1f && yuki.GetCooldown() < 0.5f);
            Assert.Equal(0.1f, ember.GetVolleyCooldown(), 4);
            Assert.Equal(0.5f, yuki.GetVolleyCooldown(), 4);
            UnitTower mc = GameObject.Find("MC_Tower").GetComponent<UnitTower>();
            Assert.Equal(mc.GetCooldown(), mc.GetVolleyCooldown());
        }
    }
}
