/*
 * Exercises the prefab rule helpers with fixed inputs and exact expected outputs: name hashing and
 * validation, ordinal ordering and an order-free fingerprint, the rebuild loop, removal of owned
 * hashes, the per-prefab health report and its message, and the limiter for missing-prefab logs.
 * Every helper is static except the limiter, whose instance remembers hashes across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class PrefabRulesTests
    {
        /// <summary>
        /// P has reference identity, so two instances with the same name count as different prefabs
        /// in the health rules.
        /// </summary>
        sealed class P { public string Name; public P(string n) { Name = n; } }
        static RuntimePrefabHealthRules.Declared<P> D(string name, P prefab, bool refused = false)
            => new RuntimePrefabHealthRules.Declared<P> { Name = name, Prefab = prefab, Refused = refused };

        [Fact]
        public void PrefabNamesHashStablyOrderOrdinallyAndFingerprintTheSet()
        {
            // Exact values pin the hash, so any change to how names are hashed fails here.
            Assert.Equal(-2073635562, RuntimePrefabRules.Hash("MW_A"));
            Assert.Equal(964514935, RuntimePrefabRules.Hash("MW_BackpackHide"));
            // Hashing stops at the first NUL, so a name with a trailing NUL and junk hashes like
            // its prefix.
            Assert.Equal(RuntimePrefabRules.Hash("MW_A"), RuntimePrefabRules.Hash("MW_A\0junk"));
            Assert.True(RuntimePrefabRules.ValidName("MW_Pack_2"));
            Assert.False(RuntimePrefabRules.ValidName("MW_"));
            Assert.False(RuntimePrefabRules.ValidName("mw_pack"));
            Assert.False(RuntimePrefabRules.ValidName("MW_pa-ck"));
            // Ordinal order puts uppercase B before lowercase a because it compares character
            // codes, not culture rules.
            Assert.Equal(new[] { "MW_B", "MW_a" }, RuntimePrefabRules.Ordered(new[] { "MW_a", "MW_B" }));
            Assert.Throws<ArgumentException>(() => RuntimePrefabRules.Ordered(new[] { "MW_a", "bad" }));
            Assert.Equal(RuntimePrefabRules.Fingerprint(new[] { "MW_a", "MW_B" }), RuntimePrefabRules.Fingerprint(new[] { "MW_B", "MW_a" }));
            Assert.NotEqual(RuntimePrefabRules.Fingerprint(new[] { "MW_a" }), RuntimePrefabRules.Fingerprint(new[] { "MW_b" }));
            Assert.False(RuntimePrefabRules.MayClear(true, true));
            Assert.True(RuntimePrefabRules.MayClear(false, true));

            var names = new List<string> { "MW_A" };
            int builds = 0;
            // Three builds: MW_A once, when it adds MW_B and reports a change, then a further pass
            // over both names that reports none and ends the loop.
            RuntimePrefabRules.BuildUntilStable(names, n => { builds++; if (n == "MW_A" && names.Count == 1) { names.Add("MW_B"); return true; } return false; });
            Assert.Equal(3, builds);
            var lists = new[] { new List<int> { 1, 2, 3 }, new List<int> { 3 } };
            RuntimePrefabRules.RemoveOwned(lists, new[] { 3 });
            Assert.Equal(new[] { 1, 2 }, lists[0]);
            Assert.Empty(lists[1]);
            // Hashes not in the owned list come back as a set, so the duplicate 2 appears once.
            Assert.Equal(new HashSet<int> { 2 }, RuntimePrefabRules.ForeignHashes(new[] { 1, 2, 2 }, new[] { 1 }, i => i));
        }

        [Fact]
        public void HealthNamesTheFirstProblemPerPrefabAndWarnsWithTheRightNote()
        {
            var ok = new P("MW_Ok");
            var renamed = new P("Other");
            var bound = new P("MW_Bound");
            var clash = new P("MW_Clash");
            var declared = new[] { D("MW_Ok", ok), D("MW_Refused", null, true), D("MW_Missing", null), D("MW_Renamed", renamed), D("MW_Bound", bound), D("MW_Clash", clash), D(null, null) };
            // The hash of MW_Bound maps to a fresh P, a different object from the declared one;
            // every other hash maps to its declared prefab.
            Func<int, P> boundAt = h => h == RuntimePrefabRules.Hash("MW_Bound") ? new P("x") : declared.FirstOrDefault(d => d.Name != null && RuntimePrefabRules.Hash(d.Name) == h).Prefab;
            // Scene prefabs: ok itself raises nothing, a second object named MW_Clash is a name
            // clash, a name that hashes like MW_Ok is a hash clash, and null is passed over.
            var scene = new[] { ok, new P("MW_Clash"), new P("MW_Ok\0x"), null };
            string[] problems = RuntimePrefabHealthRules.Problems(true, declared, p => p.Name, boundAt, scene);
            // Problems come one per prefab, ordered by name, and the nameless entry adds none.
            Assert.Equal(new[]
            {
                "MW_Bound (hash bound to another prefab)", "MW_Clash (name used by another prefab)", "MW_Missing (not built)",
                "MW_Ok (hash used by another prefab)", "MW_Refused (refused)", "MW_Renamed (renamed)",
            }, problems);
            Assert.Null(RuntimePrefabHealthRules.Problems(false, declared, p => p.Name, boundAt, scene));

            var ten = Enumerable.Range(0, 10).Select(i => "p" + i).ToArray();
            // Ten names show the first eight, through p7, and then the remaining 2 as a count.
            Assert.EndsWith("p7 and 2 more. Check the log for conflicting mods.", RuntimePrefabHealthRules.Message(ten));
            Assert.Equal(RuntimePrefabHealthRules.Outcome.Pass, RuntimePrefabHealthRules.Judge(true, new string[0]).Outcome);
            var warn = RuntimePrefabHealthRules.Judge(false, new string[0], true);
            Assert.Equal(RuntimePrefabHealthRules.CheckFailedMessage + " " + RuntimePrefabHealthRules.ContinuingNote, warn.Message);
            Assert.EndsWith(RuntimePrefabHealthRules.JoinNote, RuntimePrefabHealthRules.Judge(true, ten).Message);

            var seen = new MissingPrefabRules();
            Assert.True(seen.ShouldLog(5));
            Assert.False(seen.ShouldLog(5));
            // The limiter already holds 5, so this loop offers one more hash than MaximumHashes;
            // the count stays at the cap and, once full, a new hash is neither stored nor logged.
            for (int i = 0; i < MissingPrefabRules.MaximumHashes; i++) seen.ShouldLog(100 + i);
            Assert.Equal(MissingPrefabRules.MaximumHashes, seen.Count);
            Assert.False(seen.ShouldLog(-1));
        }
    }
}
