/*
 * Pins down text helpers: death recap naming and its ring of recent hits, item tooltip routing and
 * text cleanup, typography keys and markup handling, stable object id ownership and the stamina
 * cost floor. Most checks are direct calls with literal inputs. The DeathHitRing and
 * StableObjectIdRules instances keep state from one assertion to the next.
 */
using System;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class TextRulesTests
    {
        [Fact]
        public void DeathRecapNamesTheDominantDamageAndTheRingKeepsTheEightNewestHits()
        {
            // A star level is appended only above 1, and an empty name stays empty.
            Assert.Equal("Troll ★3", DeathRecapRules.Named("Troll", 3));
            Assert.Equal("Troll", DeathRecapRules.Named("Troll", 1));
            Assert.Equal("", DeathRecapRules.Named("", 3));
            // On a tie between the first two values the first, blunt, wins, and the largest last
            // value gives spirit. When no value is positive there is no dominant type.
            Assert.Equal("blunt", DeathRecapRules.Dominant(10, 10, 0, 0, 0, 0, 0, 0, 0, 0));
            Assert.Equal("spirit", DeathRecapRules.Dominant(1, 2, 3, 4, 5, 6, 7, 8, 9, 10));
            Assert.Equal("", DeathRecapRules.Dominant(0, -1, 0, 0, 0, 0, 0, 0, 0, 0));
            Assert.Equal("Frost", DeathRecapRules.Kind("frost"));
            Assert.Equal("", DeathRecapRules.Kind("Frost"));
            Assert.Equal("Drowning", DeathRecapRules.Cause("Drowning"));
            Assert.Null(DeathRecapRules.Cause("fall"));
            // A negative amount shows as 0, an empty kind leaves only the amount, and a kind equal
            // to the source is not repeated.
            Assert.Equal("Troll · Blunt 12", DeathRecapRules.Line("Troll", "Blunt", 12));
            Assert.Equal("Blunt 0", DeathRecapRules.Line("", "Blunt", -3));
            Assert.Equal("Troll · 5", DeathRecapRules.Line("Troll", "", 5));
            Assert.Equal("Fall · 5", DeathRecapRules.Line("Fall", "Fall", 5));

            // A zero-damage hit is not recorded.
            var ring = new DeathHitRing();
            ring.Add("x", "Blunt", 0);
            Assert.Equal(0, ring.Count);
            // Ten hits leave Capacity entries holding S3 to S10, read oldest first from index 0.
            for (int i = 1; i <= 10; i++) ring.Add("S" + i, "Blunt", i);
            Assert.Equal(DeathHitRing.Capacity, ring.Count);
            Assert.Equal("S3 · Blunt 3", ring.Line(0));
            Assert.Equal("S10 · Blunt 10", ring.Line(7));
            ring.Clear();
            // A null source leaves only the kind and amount.
            ring.Add(null, "Fire", 4);
            Assert.Equal(1, ring.Count);
            Assert.Equal("Fire 4", ring.Line(0));
        }

        [Fact]
        public void TooltipTextStripsMarkupAndTotalsDropsDescriptionAndDuplicateRowsAndAmericanisesLabels()
        {
            Assert.Equal(ItemTooltipRules.HoverAction.DrawCompact, ItemTooltipRules.RouteHover(false, true));
            Assert.Equal(ItemTooltipRules.HoverAction.RestoreNative, ItemTooltipRules.RouteHover(true, false));
            Assert.Equal(ItemTooltipRules.HoverAction.Keep, ItemTooltipRules.RouteHover(false, false));
            // Known tags are removed and br becomes a newline, while an unknown tag is kept as
            // text.
            Assert.Equal("Hot\nline x <unknown>", ItemTooltipText.Plain("<color=#ff0000>Hot</color><br>line <i>x</i> <unknown>"));
            Assert.Equal("", ItemTooltipText.Plain(null));
            // Only a bracketed suffix carrying an $item_total token is removed; other brackets
            // stay.
            Assert.Equal("Health 20", ItemTooltipText.WithoutTotals("Health 20 ($item_total 3)"));
            Assert.Equal("Health 20 (x 3)", ItemTooltipText.WithoutTotals("Health 20 (x 3)"));
            Assert.Equal("$item_armor", ItemTooltipText.LeadingToken("$item_armor: 20"));
            Assert.Equal("word", ItemTooltipText.LeadingToken("word"));
            Assert.True(ItemTooltipText.HasToken("a\tb", "c", "a"));
            Assert.False(ItemTooltipText.HasToken("ab", "a"));
            // The label is recased, the bold description and the skipped line are dropped, the
            // duplicate row appears once, Armour becomes Armor, the $item_current suffix goes and
            // blank lines are discarded.
            var rows = ItemTooltipText.Details("FIRE DAMAGE: 5\n<b>A fine blade</b>\nArmour: 20\nArmour: 20\nFood ($item_current 2)\nskip me\nIt's hot: yes\n\n",
                s => s.StartsWith("skip"), "A fine blade", null, true);
            Assert.Equal(new[] { "Fire damage: 5", "Armor: 20", "Food", "It's hot: yes" }, rows);
            // The localised description is dropped as well. Without the true flag, Armour is left
            // unchanged.
            Assert.Equal(new[] { "Armour: 20" }, ItemTooltipText.Details("Armour: 20\nLocal line", description: "Own", local: s => s == "Own" ? "Local line" : s));
            Assert.Equal("Colors GRAY traveling armoury", ItemTooltipText.English("Colours GREY travelling armoury"));
            Assert.True(ItemTooltipText.IsShortLabel("a b c"));
            Assert.False(ItemTooltipText.IsShortLabel("a b c d"));
            Assert.False(ItemTooltipText.IsShortLabel("a, b"));
            Assert.Equal("Fire damage", ItemTooltipText.Label("FIRE DAMAGE"));
            Assert.Equal("1.23", ItemTooltipText.Number(1.234f));
            Assert.Equal("3", ItemTooltipText.Number(3f));
            Assert.Equal("+2", ItemTooltipText.Signed(2f));
            // Negative numbers use the minus sign U+2212, positive ones get a plus, and zero is
            // shown bare.
            Assert.Equal("−1.5", ItemTooltipText.Signed(-1.5f));
            Assert.Equal("0", ItemTooltipText.Signed(0f));
            // The range scales the base: 10 × 0.5 = 5 and 10 × 1.5 = 15.
            Assert.Equal("(5-15)", ItemTooltipText.DamageRange(10f, 0.5f, 1.5f));
            // Gain is the change relative to the base's size: (15 − 10) / 10 = 50%, and (5 −
            // (−10)) / 10 = 150%. A zero base gives 0.
            Assert.Equal(50f, ItemTooltipText.Gain(15f, 10f));
            Assert.Equal(150f, ItemTooltipText.Gain(5f, -10f));
            Assert.Equal(0f, ItemTooltipText.Gain(5f, 0f));
        }

        [Fact]
        public void TypographyMapsRolesToKeysRelabelsLegacySectionsStripsWeightMarkupAndEscapesStatLines()
        {
            Assert.Equal("listSize", TypographyRules.SizeKey(TextRole.List));
            Assert.Equal("headingSize", TypographyRules.SizeKey(TextRole.WindowTitle));
            Assert.Equal("fontSize", TypographyRules.SizeKey(TextRole.Body));
            Assert.Equal("heading", TypographyRules.ColorKey(TextRole.Subheading));
            Assert.Equal("itemName", TypographyRules.ColorKey(TextRole.ItemName));
            Assert.Equal("textDim", TypographyRules.ColorKey(TextRole.Slot));
            Assert.Equal("text", TypographyRules.ColorKey(TextRole.Button));
            Assert.Equal("Key ring", TypographyRules.SectionLabel("KEY RING"));
            Assert.Equal("Key Ring", TypographyRules.SectionLabel("Key Ring"));
            Assert.Equal("OTHER", TypographyRules.SectionLabel("OTHER"));
            Assert.Equal("", TypographyRules.SectionLabel(null));
            Assert.Equal("Axe <i>x</i>", TypographyRules.RegularMarkup("<b>Axe</b> <i>x</i>"));
            Assert.Equal("A", TypographyRules.RegularMarkup("<font-weight=700>A</FONT-WEIGHT>"));
            Assert.Equal("", TypographyRules.RegularMarkup(null));
            // The results fit the first size minus 2, capped by the second and never below 1: 16,
            // then 14, then 1.
            Assert.Equal(16f, TypographyRules.TooltipBodySize(18f, 18f));
            Assert.Equal(14f, TypographyRules.TooltipBodySize(18f, 14f));
            Assert.Equal(1f, TypographyRules.TooltipBodySize(2f, 10f));
            // The value and base are wrapped in their colours. A trailing full-width colon and a
            // blank value leave only the label.
            Assert.Equal("Armor: <color=#v>20</color> <color=#b>(18)</color>", TypographyRules.StatLine("Armor:", "20", "18", "#v", "#b"));
            Assert.Equal("Note", TypographyRules.StatLine("Note：", " ", null, "#v", "#b"));
            // Angle brackets in the label and value become ‹ and ›, so they are not read as
            // markup.
            Assert.Equal("‹x›: <color=#v>‹y›</color>", TypographyRules.StatLine("<x>", "<y>", "", "#v", "#b"));
            // A colon and a space are added unless the label already ends in a full-width colon. A
            // blank label gives an empty string.
            Assert.Equal("Armor: ", TypographyRules.StatLabel("Armor"));
            Assert.Equal("Armor： ", TypographyRules.StatLabel("Armor："));
            Assert.Equal("", TypographyRules.StatLabel("  "));
        }

        [Fact]
        public void StableObjectIdsResolveOnlyTheSoleFirstHolderAndNeverPromoteACopy()
        {
            var ids = new StableObjectIdRules<int>();
            // The first holder of 100 owns it, and observing again keeps it. A second holder makes
            // the id unresolved until that holder is forgotten.
            Assert.True(ids.Observe(1, 100));
            Assert.True(ids.Observe(1, 100));
            Assert.False(ids.Observe(2, 100));
            Assert.Null(ids.Resolve(100));
            Assert.True(ids.Owns(1, 100));
            Assert.False(ids.Owns(2, 100));
            ids.Forget(2);
            Assert.Equal(1, ids.Resolve(100));
            // Observing 0 is refused and also releases the holder's old id, so 100 is no longer
            // known.
            Assert.False(ids.Observe(1, 0));
            Assert.Equal(0L, ids.Observed(1));
            Assert.False(ids.Contains(100));
            Assert.True(ids.Observe(3, 200));
            Assert.False(ids.Observe(4, 200));
            // Forgetting the first holder of 200 leaves it unresolved rather than handing it to 4.
            // Holder 3 cannot reclaim it, and the id disappears only once both holders are
            // forgotten.
            ids.Forget(3);
            Assert.Null(ids.Resolve(200));
            Assert.True(ids.Contains(200));
            Assert.False(ids.Observe(3, 200));
            Assert.False(ids.Owns(3, 200));
            ids.Forget(4);
            ids.Forget(3);
            Assert.False(ids.Contains(200));
            // Negative costs are raised to 0 and NaN passes through.
            Assert.Equal(0f, StaminaCostRules.Floor(-1f));
            Assert.Equal(5f, StaminaCostRules.Floor(5f));
            Assert.True(float.IsNaN(StaminaCostRules.Floor(float.NaN)));
        }
    }
}
