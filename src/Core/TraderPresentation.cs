/*
 * Attaches an optional season string to trade items without changing them. It keeps tags in a
 * ConditionalWeakTable keyed by item reference, so a tag does not keep its item alive.
 * MarkSeasonal creates or overwrites a tag. Season returns null for a null or untagged item.
 */
using System.Runtime.CompilerServices;

namespace CyriBex.Core
{
    // Seasonal tags live beside the trade items without changing them.
    public static class TraderPresentation
    {
        private sealed class Tag
        {
            internal string Season;
        }

        private static readonly ConditionalWeakTable<Trader.TradeItem, Tag> Tags =
            new ConditionalWeakTable<Trader.TradeItem, Tag>();

        public static void MarkSeasonal(Trader.TradeItem item, string season)
        {
            if (item == null) return;
            // GetValue creates an empty tag on first use; later calls overwrite its season.
            Tags.GetValue(item, _ => new Tag()).Season = season;
        }

        public static string Season(Trader.TradeItem item)
        {
            Tag tag;
            return item != null && Tags.TryGetValue(item, out tag) ? tag.Season : null;
        }
    }
}
