/*
 * Checks CompendiumBookRules. Favourites are kept as one escaped, comma-joined string under
 * FavouritesKey, capped at MaxFavourites and toggled one id at a time. Variant names fold to one
 * canonical name, and stored favourites migrate to it. Entries are filtered, sorted and looked up
 * for the view, and the drop, growth and station lines are formatted for display. Ids carry a
 * prefix such as "i:" or "b:", and unknown prefixes are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class CompendiumRulesTests
    {
        /// <summary>
        /// Builds a BookEntry; an entry is known unless told otherwise.
        /// </summary>
        static BookEntry E(string id, string name, string group = null, bool known = true, string detail = null)
            => new BookEntry { Id = id, Name = name, Group = group, Known = known, Detail = detail };

        [Fact]
        public void FavouritesEncodeEscapedDeduplicatedAndCappedAndToggleDropsAnEmptyList()
        {
            // A comma in an id becomes %2C and a percent sign becomes %25, so "i:50%2C" is stored
            // as "i:50%252C". The repeated id, the unknown "x:" prefix and the empty "i:" are
            // dropped, and the order is kept.
            string raw = CompendiumBookRules.Encode(new[] { "i:a,b", "i:50%2C", "i:a,b", "x:bad", "i:", "b:Troll" });
            Assert.Equal("i:a%2Cb,i:50%252C,b:Troll", raw);
            Assert.Equal(new HashSet<string> { "i:a,b", "i:50%2C", "b:Troll" }, CompendiumBookRules.Decode(raw));
            // Decode leaves "%41" as it stands and drops the empty item and the unknown "q:"
            // prefix.
            Assert.Equal(new HashSet<string> { "i:%41" }, CompendiumBookRules.Decode("i:%41,,q:z"));
            var many = Enumerable.Range(0, 600).Select(i => "i:" + i).ToList();
            // 600 ids are cut down to MaxFavourites.
            Assert.Equal(CompendiumBookRules.MaxFavourites, CompendiumBookRules.Decode(CompendiumBookRules.Encode(many)).Count);
            Assert.True(CompendiumBookRules.IsValidId("n:x"));
            Assert.False(CompendiumBookRules.IsValidId("z:x"));

            var data = new Dictionary<string, string>();
            // Toggle returns whether the id is a favourite afterwards. Removing the last favourite
            // deletes the key instead of leaving an empty string.
            Assert.True(CompendiumBookRules.Toggle(data, "i:Wood"));
            Assert.True(CompendiumBookRules.IsFavourite(data, "i:Wood"));
            Assert.False(CompendiumBookRules.Toggle(data, "i:Wood"));
            Assert.False(data.ContainsKey(CompendiumBookRules.FavouritesKey));
            Assert.False(CompendiumBookRules.Toggle(data, "bad"));
            // At the cap a new id is not added, and Toggle returns false.
            data[CompendiumBookRules.FavouritesKey] = CompendiumBookRules.Encode(many);
            Assert.False(CompendiumBookRules.Toggle(data, "i:new"));
            Assert.False(CompendiumBookRules.IsFavourite(data, "i:new"));
        }

        [Fact]
        public void VariantsShareOneCanonicalAndFavouritesMigrateToIt()
        {
            // Names sharing one value fold to one canonical name: Old_Iron to Iron and Zeta to
            // Alpha. _Lone maps to Lone_ even though their values are null and empty.
            var bases = CompendiumBookRules.VariantBases(new Dictionary<string, string>
            {
                ["Old_Iron"] = "s1", ["Iron"] = "s1", ["Zeta"] = "s2", ["Alpha"] = "s2", ["_Lone"] = null, ["Lone_"] = "",
            });
            Assert.Equal("Iron", bases["Old_Iron"]);
            Assert.Equal("Alpha", bases["Zeta"]);
            Assert.Equal("Lone_", bases["_Lone"]);
            var data = new Dictionary<string, string> { [CompendiumBookRules.FavouritesKey] = "i:Old_Iron,i:Iron,b:Old_Iron" };
            // Migration rewrites "i:Old_Iron" to "i:Iron", which merges with the one already
            // there. It leaves the "b:" id alone and returns true, and a second run finds nothing
            // to change.
            Assert.True(CompendiumBookRules.MigrateFavourites(data, bases));
            Assert.Equal(new HashSet<string> { "i:Iron", "b:Old_Iron" }, CompendiumBookRules.Load(data));
            Assert.False(CompendiumBookRules.MigrateFavourites(data, bases));
            // A run of capitals stays one word, and a blank name gives an empty string.
            Assert.Equal("Iron HP", CompendiumBookRules.SplitWords("IronHP"));
            Assert.Equal("Mist Wraith", CompendiumBookRules.SplitWords("MistWraith"));
            Assert.Equal("", CompendiumBookRules.SplitWords("  "));
        }

        [Fact]
        public void ViewShowsDiscoveredMatchesSortedAndLinesReadAsDocumented()
        {
            var entries = new[]
            {
                E("i:b", "Bronze", "Metals"),
                E("i:a", "axe", "Tools", detail: "chops wood"),
                E("i:c", "Copper", "Metals", known: false),
                E("i:b", "Bronze again", "Metals"),
                E("i:d", "Bronze nails", "Metals"),
            };
            // The view drops the unknown Copper and the second "i:b", keeping the first entry for
            // an id, and lists b, d, a.
            Assert.Equal(new[] { "i:b", "i:d", "i:a" }, CompendiumBookRules.View(entries, "", false, null).Select(e => e.Id));
            Assert.Equal("Bronze", CompendiumBookRules.Discovered(entries).First().Name);
            // Search ignores case, and its words may match the detail and the group: "WOOD" is
            // found only in axe's detail and "tools" only in its group.
            Assert.Equal(new[] { "i:a" }, CompendiumBookRules.View(entries, "WOOD tools", false, null).Select(e => e.Id));
            // With favourites only, a null set shows nothing.
            Assert.Empty(CompendiumBookRules.View(entries, "", true, null));
            Assert.Equal(new[] { "i:d" }, CompendiumBookRules.View(entries, "", true, new HashSet<string> { "i:d" }).Select(e => e.Id));
            // A whole name matches regardless of case, and "ronz", only part of a name, still
            // finds the first Bronze.
            Assert.Equal("i:d", CompendiumBookRules.FindByName(entries.Skip(4).Concat(entries), "bronze nails").Id);
            Assert.Equal("i:b", CompendiumBookRules.FindByName(entries, "ronz").Id);
            // The wanted tab is kept when present; otherwise the first tab is used, and null is
            // returned when there are no tabs.
            Assert.Equal("i:a", CompendiumBookRules.ResolveTab(new[] { "i:x", "i:a" }, "i:a"));
            Assert.Equal("i:x", CompendiumBookRules.ResolveTab(new[] { "i:x" }, "i:a"));
            Assert.Null(CompendiumBookRules.ResolveTab(new string[0], "i:a"));

            // The chance shows as a whole percent: 0.333 gives 33% and 1.2 is capped at 100%. A
            // minimum below 0 is raised to 0, and equal bounds show one number.
            Assert.Equal("50% · 1–3", CompendiumBookRules.DropLine(0.5f, 1, 3));
            Assert.Equal("100% · 2", CompendiumBookRules.DropLine(1.2f, 2, 2));
            Assert.Equal("33% · 0–1", CompendiumBookRules.DropLine(0.333f, -4, 1));
            // There is no growth line for 0 and -1. The two values may come in either order and
            // show as a range with an en dash.
            Assert.Null(CompendiumBookRules.GrowthLine(0, -1));
            Assert.Equal(CompendiumBookRules.GrowthLine(60, 120), CompendiumBookRules.GrowthLine(120, 60));
            Assert.Contains("–", CompendiumBookRules.GrowthLine(120, 60));
            // An empty station reads as Hand whatever the level, and a level above 1 is appended
            // to the name.
            Assert.Equal(CompendiumBookRules.Hand, CompendiumBookRules.StationLine("", 3));
            Assert.Equal("Forge", CompendiumBookRules.StationLine("Forge", 1));
            Assert.Equal("Forge 2", CompendiumBookRules.StationLine("Forge", 2));
            // Entries in GatheringGroup count as gathered, and a null entry counts as a
            // conversion.
            Assert.Equal(SourceKind.Gathered, CompendiumBookRules.SourceOf(E("c:x", "x", CompendiumBookRules.GatheringGroup)));
            Assert.Equal(SourceKind.Conversion, CompendiumBookRules.SourceOf(null));
            Assert.True(CompendiumBookRules.CreatureMet(0, true));
            Assert.False(CompendiumBookRules.CreatureMet(0, false));
            Assert.False(CompendiumBookRules.ConversionKnown(true, true, false));
            // NewView keeps the given ids in their given order and drops those with no entry.
            var kept = CompendiumBookRules.NewView(entries.ToList(), new[] { "i:d", "gone", "i:a" });
            Assert.Equal(new[] { "i:d", "i:a" }, kept.Select(e => e.Id));
        }
    }
}
