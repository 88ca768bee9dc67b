/*
 * Pins the trader rules by example: purchase sizing and limits, block reasons with their message
 * and tone, price text, saturating sale totals, and how a sale's credit relates to the item's
 * removal. Each assertion gives fixed values to a static rule and checks one outcome, so the cases
 * read as a table of boundaries.
 */
using System;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class TraderRulesTests
    {
        [Fact]
        public void BuyingIsLimitedByCoinsStockAndRoomAndSaysWhyNot()
        {
            Assert.Equal(5, TraderRules.BundlesThatFit(3, 2, 50, 20));
            Assert.Equal(0, TraderRules.BundlesThatFit(3, 2, 50, 0));
            // A zero first argument with maximal inputs yields int.MaxValue instead of overflowing
            // or failing.
            Assert.Equal(int.MaxValue, TraderRules.BundlesThatFit(0, int.MaxValue, int.MaxValue, 1));
            // 100 divided by 30 floors to 3. When the flag is true, the fifth argument caps that
            // result, and a negative cap gives 0. A false flag ignores the fifth argument.
            Assert.Equal(3, TraderRules.MaxBuy(30, 100, 5));
            Assert.Equal(7, TraderRules.MaxBuy(0, 0, 7));
            Assert.Equal(0, TraderRules.MaxBuy(-1, 100, 7));
            Assert.Equal(2, TraderRules.MaxBuy(30, 100, 5, true, 2));
            Assert.Equal(0, TraderRules.MaxBuy(30, 100, 5, true, -4));
            Assert.Equal(3, TraderRules.MaxBuy(30, 100, 5, false, 0));
            Assert.Equal(TraderBuyBlock.Coins, TraderRules.Blocked(50, 10, true, 0));
            Assert.Equal(TraderBuyBlock.Room, TraderRules.Blocked(5, 10, true, 0));
            Assert.Equal(TraderBuyBlock.None, TraderRules.Blocked(5, 10, false, 0));
            Assert.Equal(TraderBuyBlock.None, TraderRules.Blocked(0, 0, true, 1));
            Assert.False(TraderRules.Affordable(-1, 10));
            Assert.Equal("$inventory_full", TraderRules.BlockMessage(TraderBuyBlock.Room));
            Assert.Null(TraderRules.BlockMessage(TraderBuyBlock.None));
            Assert.Equal(PriceTone.Bad, TraderRules.Tone(false));
            Assert.Equal("12,345 each", TraderRules.Each(12345));
        }

        [Fact]
        public void SellingSaturatesAndACreditStandsOnlyWithTheItemRemoved()
        {
            // Totals clamp at int.MaxValue instead of wrapping, and a negative first value yields
            // 0.
            Assert.Equal(int.MaxValue, TraderRules.Sale(int.MaxValue, 2));
            Assert.Equal(0, TraderRules.Sale(-3, 5));
            Assert.Equal(int.MaxValue, TraderRules.SellAll(new[] { new[] { int.MaxValue, 1 }, new[] { 5, 5 } }));
            // Null rows and one-entry rows add nothing, so the total is 2×5 + 5×5 = 35.
            Assert.Equal(35, TraderRules.SellAll(new[] { new[] { 2, 5 }, null, new[] { 9 }, new[] { 5, 5 } }));
            Assert.Equal(0, TraderRules.SellAll(null));

            // The counter shows whether a credit stands: credit adds one and undo takes it back.
            // It stays at 1 after a failed or throwing removal, and the exception still reaches
            // the caller.
            int credits = 0;
            Func<bool> credit = () => { credits++; return true; };
            Action undo = () => credits--;
            Assert.True(TraderSaleRules.Sell(2, 2, 5, credit, () => true, undo));
            Assert.Equal(1, credits);
            Assert.False(TraderSaleRules.Sell(2, 2, 5, credit, () => false, undo));
            Assert.Equal(1, credits);
            Assert.Throws<InvalidOperationException>(() => TraderSaleRules.Sell(1, 2, 5, credit, () => throw new InvalidOperationException(), undo));
            Assert.Equal(1, credits);
            // Rejected inputs return false and leave the count unchanged.
            Assert.False(TraderSaleRules.Sell(3, 2, 5, credit, () => true, undo));
            Assert.False(TraderSaleRules.Sell(0, 2, 5, credit, () => true, undo));
            Assert.False(TraderSaleRules.Sell(2, 2, int.MaxValue, credit, () => true, undo));
            Assert.Equal(1, credits);
        }
    }
}
