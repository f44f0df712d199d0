/*
 * Checks the two balances held by Currency. Survivor points are scaled by a drop multiplier and
 * rounded before they are credited, while supplies can be set, added and spent. Each change is
 * reported through an event that carries the new balance, which these tests collect in a list. A
 * second Currency leaves the first one as Instance and removes its own GameObject.
 */
using System.Collections.Generic;
using IxriVia.Core;
using Xunit;

namespace IxriVia.Tests
{
    public class CurrencyTests : World
    {
        [Fact]
        public void CreditsAreScaledRoundedToEvenAndNotified()
        {
            var wallet = Spawn<Currency>();
            var seen = new List<long>();
            wallet.OnSurvivorPointsChanged += seen.Add;

            wallet.SurvivorPointsDropMultiplier = 1.5f;
            wallet.AddSurvivorPoints(7);                 // 10.5 → 10
            wallet.AddSurvivorPoints(0);                 // ignored, no event
            wallet.SurvivorPointsDropMultiplier = -2f;   // clamps to 0
            wallet.AddSurvivorPoints(5);                 // credits nothing, still notifies

            // Two events arrive, both carrying 10: one from the scaled add and one from the add
            // under a zero multiplier. The zero-amount call sends none.
            Assert.Equal(new List<long> { 10, 10 }, seen);
            Assert.Equal(0f, wallet.SurvivorPointsDropMultiplier);
        }

        [Fact]
        public void SpendingNeedsTheBalanceAndSetClampsAndAlwaysNotifies()
        {
            var wallet = Spawn<Currency>();
            var seen = new List<long>();
            wallet.OnSuppliesChanged += seen.Add;
            // A negative set clamps the balance to 0 and still notifies. Adding 30 then reports
            // 30.
            wallet.SetSupplies(-4);
            wallet.AddSupplies(30);

            // Spending more than the balance, or spending zero, fails and sends no event. Spending
            // exactly 30 empties the balance and reports 0.
            Assert.False(wallet.SpendSupplies(31));
            Assert.False(wallet.SpendSupplies(0));
            Assert.True(wallet.SpendSupplies(30));
            Assert.Equal(new List<long> { 0, 30, 0 }, seen);
        }

        [Fact]
        public void ASecondWalletRemovesItsGameObject()
        {
            var first = Spawn<Currency>();
            var second = Spawn<Currency>("Second");
            // One frame lets the second wallet find the first and destroy itself. Comparing with
            // == null checks Unity's destroyed state.
            UnityEngine.EngineHost.Frame();

            Assert.Same(first, Currency.Instance);
            Assert.True(second.gameObject == null);
        }
    }
}
