using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Core
{
    public static class TraderRules
    {
        /// <summary>The coin sprite's edge.</summary>
        public const float CoinSize = 14f;
        /// <summary>Space between a number and its coin.</summary>
        public const float CoinGap = 5f;
        /// <summary>Width of the trader panel.</summary>
        public const float PanelWidth = 560f;

        /// <summary>
        /// Room is the free space in partial stacks plus the empty slots times the stack size,
        /// computed in long. For example, 3 free, 2 empty, stack 50 and bundle 20 gives 103 / 20 =
        /// 5. A non-positive bundle or stack gives 0.
        /// </summary>
        public static int BundlesThatFit(int freeInStacks, int emptySlots, int maxStack, int bundle)
        {
            if (bundle < 1 || maxStack < 1) return 0;
            long space = Math.Max(0, freeInStacks) + (long)Math.Max(0, emptySlots) * maxStack;
            return (int)Math.Min(int.MaxValue, space / bundle);
        }

        /// <summary>Why a Buy action is unavailable: not enough coins, or no room
        /// for the goods.</summary>
        public static TraderBuyBlock Blocked(int price, int coins, bool needsRoom, int bundlesThatFit)
        {
            // Coins are checked first, so a purchase short on both reports Coins.
            if (!Affordable(price, coins)) return TraderBuyBlock.Coins;
            if (needsRoom && bundlesThatFit < 1) return TraderBuyBlock.Room;
            return TraderBuyBlock.None;
        }

        public static int MaxBuy(int price, int coins, int limit, bool needsRoom, int bundlesThatFit)
        {
            int byCoins = MaxBuy(price, coins, limit);
            if (!needsRoom) return byCoins;
            // The count is limited by whichever is lower, coins or room. Negative room counts as
            // none.
            return Math.Min(byCoins, Math.Max(0, bundlesThatFit));
        }

        /// <summary>How a price reads: plain when affordable, marked bad when not.</summary>
        public static PriceTone Tone(bool affordable)
        {
            return affordable ? PriceTone.Text : PriceTone.Bad;
        }

        /// <summary>The localisation key behind each refusal, because the player
        /// cannot act on an explanation in the wrong language.</summary>
        public static string BlockMessage(TraderBuyBlock block)
        {
            switch (block)
            {
                case TraderBuyBlock.Coins: return "$msg_missingrequirement";
                case TraderBuyBlock.Room: return "$inventory_full";
                default: return null;
            }
        }

        /// <summary>Whether a price can be paid at all. A price of zero is a free purchase,
        /// not an unaffordable one, and a negative price is never affordable.</summary>
        public static bool Affordable(int price, int coins)
        {
            return price >= 0 && price <= coins;
        }

        /// <summary>How many of something the player can buy with the coins they hold:
        /// neither more than the stock left nor more than the coins cover.</summary>
        public static int MaxBuy(int price, int coins, int limit)
        {
            if (price < 0) return 0;
            // A free item is limited only by stock.
            if (price == 0) return Math.Max(0, limit);
            // For example, price 30, 100 coins and limit 5 gives 3.
            return Math.Max(0, Math.Min(limit, coins / price));
        }

        /// <summary>What one stack of an item is worth. Saturates rather than wrapping.</summary>
        public static int Sale(int count, int each)
        {
            // Negative counts and prices count as zero.
            return (int)Math.Min((long)int.MaxValue, (long)Math.Max(0, count) * Math.Max(0, each));
        }

        /// <summary>What selling every stack is worth — the sum over its stacks.
        /// Each entry is <c>{ count, pricePerUnit }</c>, so the caller supplies the prices
        /// and this stays free of anything Valheim-shaped.</summary>
        public static int SellAll(IEnumerable<int[]> stacks)
        {
            long total = 0;
            if (stacks != null)
            {
                foreach (var stack in stacks)
                {
                    if (stack == null || stack.Length < 2) continue;
                    // The total is capped at every step, so the long never overflows and the cast
                    // below stays in range. Null or short entries are skipped, and a null sequence
                    // gives 0.
                    total = Math.Min((long)int.MaxValue, total + Sale(stack[0], stack[1]));
                }
            }
            return (int)total;
        }

        public static string Coins(int amount)
        {
            // Invariant grouping means 12345 reads "12,345" in every locale.
            return amount.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string Each(int price)
        {
            return Lang.T("core.price_each", "{0} each", Coins(price));
        }
    }
}
