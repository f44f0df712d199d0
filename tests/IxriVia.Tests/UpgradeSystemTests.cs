/*
 * Tests upgrade pricing and purchases against a real TDTK resource list. Wallet spawns the
 * resource manager with survivor points at index 0 and supplies at index 1 and returns the list
 * purchases spend from, so spending shows up in that same list. Character levels spend index 0,
 * general levels index 1, and the multiplier checks need no wallet.
 */
using System.Collections.Generic;
using IxriVia.Core;
using TDTK;
using Xunit;
using Col = IxriVia.Core.UpgradeSystem.GeneralCol;

namespace IxriVia.Tests
{
    public class UpgradeSystemTests : World
    {
        /// <summary>TDTK's wallet with the given survivor points and supplies.</summary>
        static List<int> Wallet(int sp, int supplies)
        {
            var rsc = Spawn<RscManager>();
            rsc.rscList = new List<int> { sp, supplies };
            // The returned list is kept, so wallet[1] = 13 below changes what the next purchase
            // can spend.
            return RscManager.GetResourceList();
        }

        [Fact]
        public void CharacterLevelsCostSurvivorPointsFromTheResourceList()
        {
            List<int> wallet = Wallet(1300, 50);
            var save = new SaveData();
            int changes = 0;
            // The local handler is removed in finally so the static event keeps no test handler.
            UpgradeSystem.OnLevelsChanged += Count;
            void Count() => changes++;
            try
            {
                // 500 + 755 = 1255 spent from 1300 leaves 45.
                Assert.True(UpgradeSystem.TryBuyCharacter(save, "Riley"));   // 500
                Assert.True(UpgradeSystem.TryBuyCharacter(save, "Riley"));   // 755
                // A refused buy spends nothing and raises no event, hence 2 changes.
                Assert.False(UpgradeSystem.TryBuyCharacter(save, "Riley"));  // 1020 > 45 left
                // A null save is refused.
                Assert.False(UpgradeSystem.TryBuyCharacter(null, "Riley"));
            }
            finally { UpgradeSystem.OnLevelsChanged -= Count; }

            Assert.Equal(2, UpgradeSystem.GetCharLevel(save, "Riley"));
            Assert.Equal(new List<int> { 45, 50 }, wallet);
            Assert.Equal(2, changes);
            Assert.Equal(3500, UpgradeSystem.CharCost(10));
            // A negative level costs the same 500 as the first.
            Assert.Equal(500, UpgradeSystem.CharCost(-3));
        }

        [Fact]
        public void GeneralLevelsCostSuppliesAndWallsStopAtFifteen()
        {
            List<int> wallet = Wallet(0, 1000000);
            var save = new SaveData();
            Assert.Equal(14, UpgradeSystem.GeneralCost(Col.Damage, 0));
            Assert.Equal(16, UpgradeSystem.GeneralCost(Col.Damage, 1));
            Assert.Equal(4, UpgradeSystem.GeneralCost(Col.KillRewards, 0));
            Assert.Equal(1859, UpgradeSystem.GeneralCost(Col.KillRewards, 20));
            Assert.Equal(120, UpgradeSystem.GeneralCost(Col.Walls, 1));

            // Fifteen wall levels succeed and the sixteenth is refused; wallet[0] stays 0, so
            // walls are paid from supplies.
            for (int i = 0; i < 15; i++) Assert.True(UpgradeSystem.TryBuyGeneral(save, Col.Walls));
            Assert.False(UpgradeSystem.TryBuyGeneral(save, Col.Walls));
            Assert.Equal(15, UpgradeSystem.WallBonus(save));
            Assert.Equal(0, wallet[0]);

            // 13 is one short of the level-0 damage price of 14.
            wallet[1] = 13;
            Assert.False(UpgradeSystem.TryBuyGeneral(save, Col.Damage));
            Assert.Equal(0, UpgradeSystem.GetGeneralLevel(save, Col.Damage));
        }

        [Fact]
        public void MultipliersFollowTheHalfStepTables()
        {
            // Level 2 gives 5% more damage and 0.02 crit.
            Assert.Equal(1.05f, UpgradeSystem.DamageMulAt(2), 4);
            Assert.Equal(0.02f, UpgradeSystem.CritAddAt(2), 4);
            // Levels 20 to 25 divide cooldown by 1.10; levels 20 to 45 multiply range by 1.25, and
            // 60 gives the same range as 45.
            Assert.Equal(UpgradeSystem.CooldownMulAt(20) / 1.10f, UpgradeSystem.CooldownMulAt(25), 4);
            Assert.Equal(UpgradeSystem.RangeMulAt(20) * 1.25f, UpgradeSystem.RangeMulAt(45), 4);
            Assert.Equal(UpgradeSystem.RangeMulAt(45), UpgradeSystem.RangeMulAt(60));
            Assert.Equal(1.3f, UpgradeSystem.CharDamageMul(10), 4);
            // Negative character levels and a null save both give 1.
            Assert.Equal(1f, UpgradeSystem.CharDamageMul(-5));
            Assert.Equal(1f, UpgradeSystem.GeneralDamageMul(null));
        }
    }
}
