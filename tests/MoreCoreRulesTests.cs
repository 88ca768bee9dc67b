/*
 * Pins down pure rule helpers with xUnit facts: chat scrolling, recolouring and visibility, the
 * restyling of the native cheated marker, paging and checked unpacking of stored container
 * records, cost-tile layout numbers and colour contrast, and which gear counts as a harvest tool
 * or may roll rarity. Most facts call static rule methods with literal inputs, so the expected
 * values read as a specification of ranges and edge cases. Only ChatVisibility and
 * ContainerStoreRules.Record carry state. The chat fact depends on its call order to show that the
 * shown state sticks until Reset. Unity's Vector3 and GameObject are built directly as plain
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using Xunit;

namespace CyriBex.Tests
{
    public class MoreCoreRulesTests
    {
        [Fact]
        public void ChatScrollsWithinTheLastFiveLinesRecoloursNativeTagsAndStaysShownOnceOpened()
        {
            // The expected values fit a clamp of the offset moved by the third argument in the
            // direction of the fourth, kept within 0 and count minus five: 5+3=8 is capped at
            // 12−5=7, 2−3 stops at 0, 4 lines leave no room to scroll, and 1+3=4 stays in range.
            Assert.Equal(7, ChatRules.Scroll(5, 12, 3, 1));
            Assert.Equal(0, ChatRules.Scroll(2, 12, 3, -1));
            Assert.Equal(0, ChatRules.Scroll(0, 4, 3, 1));
            Assert.Equal(4, ChatRules.Scroll(1, 12, 3, 1));
            // Clicks are blocked only when both flags are set.
            Assert.True(ChatRules.BlocksClicks(true, true));
            Assert.False(ChatRules.BlocksClicks(true, false));
            Assert.False(ChatRules.BlocksClicks(false, true));
            // Each known native colour tag maps to one supplied colour: orange to the fourth
            // argument, opaque white and the yellow tag to the first, and the translucent white to
            // the second. Closing tags and text stay as they are.
            Assert.Equal("<color=#a>x</color><color=#b>y<color=#w>z<color=#b>s",
                ChatRules.Colours("<color=orange>x</color><color=#FFFFFFFF>y<color=#FFFFFFBF>z<color=#FFFF00FF>s", "#b", "#w", "#a"));
            // A fifth argument gives the yellow tag its own colour instead of the first one.
            Assert.Equal("<color=#s>s", ChatRules.Colours("<color=#FFFF00FF>s", "#b", "#w", "#a", "#s"));
            // Null input gives null rather than an empty string.
            Assert.Null(ChatRules.Colours(null, "#b", "#w", "#a"));

            // The calls run in sequence on one instance, so each result depends on the earlier
            // ones. The first flag alone shows the chat, and a call with the third flag latches it
            // shown (33, 34). A call with the second flag false hides it and clears the latch (35,
            // 36). Reset also clears a latch (37–39).
            var v = new ChatVisibility();
            Assert.False(v.Show(false, true, false));
            Assert.True(v.Show(true, true, false));
            Assert.False(v.Show(true, false, true));
            Assert.True(v.Show(false, true, true));
            Assert.True(v.Show(false, true, false));
            Assert.False(v.Show(false, false, false));
            Assert.False(v.Show(false, true, false));
            v.Show(false, true, true);
            v.Reset();
            Assert.False(v.Show(false, true, false));
        }

        [Fact]
        public void CheatedMarkerRestylesOnlyTheFirstExactNativeMarker()
        {
            // The marker under test is the label wrapped in the exact native open and close
            // strings, not the bare word.
            string native = CheatedTipRules.NativeOpen + "Cheated" + CheatedTipRules.NativeClose;
            // Only the first native marker becomes bold and coloured. The second copy is left
            // untouched.
            Assert.Equal("a<color=#ff0000><b>Cheated</b></color>b" + native,
                CheatedTipRules.Mark("a" + native + "b" + native, "Cheated", "ff0000"));
            // A bare label without the native wrapper is not changed.
            Assert.Equal("a Cheated b", CheatedTipRules.Mark("a Cheated b", "Cheated", "ff0000"));
            // An empty colour or an empty label leaves the text exactly as given.
            Assert.Equal("a" + native, CheatedTipRules.Mark("a" + native, "Cheated", ""));
            Assert.Equal("a" + native, CheatedTipRules.Mark("a" + native, "", "ff0000"));
        }

        [Fact]
        public void ContainerStorePagesAreFullButTheLastAndUnpackRefusesMalformedPagesHeadersAndPayloads()
        {
            // Empty input packs to no pages, and no pages unpack to an empty result.
            Assert.Empty(ContainerStoreRules.Pack(new List<ContainerStoreRules.Record>()));
            Assert.Empty(ContainerStoreRules.Unpack(new List<byte[]>()));
            // A 40000-byte payload cannot fit in one page, so Pack spreads it over two pages.
            var big = new ContainerStoreRules.Record(5, new Vector3(1, 2, 3), new byte[40000]);
            var pages = ContainerStoreRules.Pack(new[] { big });
            Assert.Equal(2, pages.Count);
            Assert.Equal(ContainerStoreRules.PageBytes, pages[0].Length);
            // The second page holds the serialized record length minus one full page. This shows
            // that every page except the last is exactly PageBytes long.
            Assert.Equal(4 + 4 + 8 + 12 + 4 + 32 + 40000 - ContainerStoreRules.PageBytes, pages[1].Length);
            // A repeated last page, an empty trailing page and a missing last page are each
            // refused.
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new[] { pages[1], pages[1] }));
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new[] { pages[0], new byte[0] }));
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new[] { pages[0] }));
            // Even the complete, unaltered pages are refused, so Unpack checks the payload bytes
            // as well as the framing. The round trip below succeeds only with bytes that
            // DetachCustody produced.
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(pages));
            var one = ContainerStoreRules.Pack(new[] { new ContainerStoreRules.Record(5, Vector3.zero, new byte[] { 1 }) });
            var bad = (byte[])one[0].Clone();
            // Altering the first byte of a valid single page makes Unpack refuse it.
            bad[0] = 2;
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new[] { bad }));
            var changed = (byte[])one[0].Clone();
            changed[changed.Length - 1] = 9;
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new[] { changed }));
            var record = new ContainerStoreRules.Record(5, Vector3.zero, new byte[] { 1 });
            // Matches compares hash contents, not references: a cloned copy of the hash still
            // matches, and a different payload does not.
            Assert.True(record.Matches((byte[])record.Hash.Clone()));
            Assert.False(new ContainerStoreRules.Record(5, Vector3.zero, new byte[] { 2 }).Matches(record.Hash));
            // More than MaxPages pages are refused even though every entry is null.
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new byte[ContainerStoreRules.MaxPages + 1][]));

            // Builds a version-prefixed stored item list with one entry. The list then goes
            // through Project, with every entry classed as Kind.Ours, and DetachCustody to make a
            // payload the store accepts.
            var stored = new List<byte>(BitConverter.GetBytes(ContainerProjectionRules.ItemVersion));
            stored.AddRange(BitConverter.GetBytes((ushort)1));
            stored.AddRange(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0x48, 25, 0, 77, 0, 0, 0, 0 });
            var custody = ContainerProjectionRules.DetachCustody(ContainerProjectionRules.Project(stored.ToArray(), null, 2, p => ContainerProjectionRules.Kind.Ours));
            var good = ContainerStoreRules.Pack(new[] { new ContainerStoreRules.Record(9, new Vector3(1, 2, 3), custody) });
            // The unpacked records are keyed by record id, so id 9 finds the packed record.
            var back = ContainerStoreRules.Unpack(good)[9];
            Assert.Equal(custody, back.Items);
            Assert.Equal(new Vector3(1, 2, 3), back.Position);
            // Splitting a valid page in two is refused, because a page that is not last must be
            // full.
            var split = new[] { good[0].Take(10).ToArray(), good[0].Skip(10).ToArray() };
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(split));
            // Even one trailing byte after a record is refused.
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(new[] { good[0].Concat(new byte[] { 0 }).ToArray() }));
            // Two records with the same id are refused, while distinct ids 9 and 8 give two
            // entries.
            var twice = ContainerStoreRules.Pack(new[] { new ContainerStoreRules.Record(9, Vector3.zero, custody), new ContainerStoreRules.Record(9, Vector3.zero, custody) });
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(twice));
            Assert.Equal(2, ContainerStoreRules.Unpack(ContainerStoreRules.Pack(new[] { new ContainerStoreRules.Record(9, Vector3.zero, custody), new ContainerStoreRules.Record(8, Vector3.zero, custody) })).Count);
            // Id 0 and a NaN position are both refused when unpacking, although Pack accepts them.
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(ContainerStoreRules.Pack(new[] { new ContainerStoreRules.Record(0, Vector3.zero, custody) })));
            Assert.Throws<InvalidDataException>(() => ContainerStoreRules.Unpack(ContainerStoreRules.Pack(new[] { new ContainerStoreRules.Record(9, new Vector3(float.NaN, 0, 0), custody) })));
        }

        [Fact]
        public void CostTilesSpreadSixtyApartAndStackNameAndAmountBandsUnderTheIcon()
        {
            // Line height has a floor: a 0.5 font still gives 2.
            Assert.Equal(19f, CostTileRules.LineHeight(14f));
            Assert.Equal(2f, CostTileRules.LineHeight(0.5f));
            // The smallest name size never exceeds the given size in these samples: 12 gives 10,
            // 20 gives 14 and 8 stays 8.
            Assert.Equal(10f, CostTileRules.SmallestName(12f));
            Assert.Equal(14f, CostTileRules.SmallestName(20f));
            Assert.Equal(8f, CostTileRules.SmallestName(8f));
            // For size 14 the compact tile spans 0 to 80. The amount band sits at 23 and the name
            // band above it at 42, which matches Height(14).
            var c = CostTileRules.Compact(14f);
            Assert.Equal(42f, c.NameTop);
            Assert.Equal(23f, c.AmountTop);
            Assert.Equal(80f, c.BoxTop);
            Assert.Equal(0f, c.BoxBottom);
            Assert.Equal(80f, CostTileRules.Height(14f));
            // The widths fit tile centres 60 apart plus one 56-wide tile: three tiles span
            // −60..60, and 120+56=176.
            Assert.Equal(0f, CostTileRules.RowWidth(0));
            Assert.Equal(176f, CostTileRules.RowWidth(3));
            // The row is centred on zero: three tiles put index 0 at −60, and two tiles sit at
            // ±30.
            Assert.Equal(-60f, CostTileRules.TileCenter(0, 3));
            Assert.Equal(30f, CostTileRules.TileCenter(1, 2));
            Assert.Equal((176f, 116f, 86f, 136f), CostTileRules.Card(3, 14f, 20f, 30f));
            // With no tiles the width is 0 and only the fixed spacing of the other arguments is
            // left in the card.
            Assert.Equal((0f, 30f, 0f, 50f), CostTileRules.Card(0, 14f, 20f, 30f));
            // CRLF, CR and LF each collapse to a single space. A hidden header gives two empty
            // strings even when the name is null.
            Assert.Equal(("Axe", "a b c d"), CostTileRules.Header(true, "Axe", "a\r\nb\rc\nd"));
            Assert.Equal(("", ""), CostTileRules.Header(false, null, "text"));
            // These values match the WCAG contrast ratio on linearised sRGB: white on black is 21,
            // equal colours give 1, and the order of the two colours does not matter. For 0.02,
            // 0.02/12.92≈0.00155, and (0.00155+0.05)/0.05≈1.031.
            Assert.Equal(21f, CostTileRules.Contrast(1, 1, 1, 0, 0, 0), 3);
            Assert.Equal(1f, CostTileRules.Contrast(0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f), 3);
            Assert.Equal(CostTileRules.Contrast(0, 0, 0, 0.02f, 0.02f, 0.02f), CostTileRules.Contrast(0.02f, 0.02f, 0.02f, 0, 0, 0));
            Assert.Equal(1.031f, CostTileRules.Contrast(0, 0, 0, 0.02f, 0.02f, 0.02f), 3);
        }

        [Fact]
        public void HarvestToolsComeFromAttackFlagsThenTheNameAndOnlyUnstackableLastingGearRollsRarity()
        {
            // Attack flags win over the name: the harvest flag gives Scythe even for an item named
            // Shovel. The snow-shovel flag counts only with the "shovel" attack animation.
            Assert.Equal(HarvestToolKind.Scythe, GearEligibilityRules.ClassifyHarvestTool("Shovel", harvest: true));
            Assert.Equal(HarvestToolKind.Shovel, GearEligibilityRules.ClassifyHarvestTool("Axe", snowShovel: true, attackAnimation: "shovel"));
            Assert.Equal(HarvestToolKind.None, GearEligibilityRules.ClassifyHarvestTool("Axe", snowShovel: true, attackAnimation: "swing"));
            // Without flags the name decides, and the match ignores case.
            Assert.Equal(HarvestToolKind.Scythe, GearEligibilityRules.ClassifyHarvestTool("scythe"));
            Assert.Equal(HarvestToolKind.Shovel, GearEligibilityRules.ClassifyHarvestTool("SHOVEL"));
            // With a default attack and no name argument, the drop prefab's name decides. A name
            // argument passed in overrides the prefab name, and null gives None.
            var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_attack = new Attack() }, m_dropPrefab = new GameObject("Scythe") };
            Assert.Equal(HarvestToolKind.Scythe, GearEligibilityRules.HarvestToolOf(item));
            Assert.Equal(HarvestToolKind.None, GearEligibilityRules.HarvestToolOf(item, "Axe"));
            Assert.Equal(HarvestToolKind.None, GearEligibilityRules.HarvestToolOf(null));
            // An item counts as expendable only when the flag is set and the third value is
            // positive.
            Assert.False(GearEligibilityRules.IsExpendable("Tool", true, 0f));
            Assert.True(GearEligibilityRules.IsExpendable("Tool", true, 1f));
            Assert.False(GearEligibilityRules.IsExpendable("Tool", false, 1f));
            // A stack size above 1 or an expendable item cannot roll rarity. A Material rolls only
            // when it is a harvest tool, and an expendable harvest tool still cannot.
            Assert.True(GearEligibilityRules.CanRollRarity("Helmet", 1, true, 0f));
            Assert.False(GearEligibilityRules.CanRollRarity("Helmet", 2, false, 0f));
            Assert.False(GearEligibilityRules.CanRollRarity("Helmet", 1, true, 1f));
            Assert.False(GearEligibilityRules.CanRollRarity("helmet", 1, false, 0f));
            Assert.False(GearEligibilityRules.CanRollRarity("Material", 1, false, 0f));
            Assert.True(GearEligibilityRules.CanRollRarity("Material", 1, false, 0f, HarvestToolKind.Shovel));
            Assert.False(GearEligibilityRules.CanRollRarity("Material", 1, true, 2f, HarvestToolKind.Shovel));
        }
    }
}
