/*
 * Compares two triples of integers field by field and reports true as soon as any one of the three
 * differs.
 */
namespace CyriBex.Core
{
    public static class CompendiumDiscoveryRules
    {
        public static bool Changed(System.ValueTuple<int, int, int> before,
            System.ValueTuple<int, int, int> after)
        {
            return before.Item1 != after.Item1 || before.Item2 != after.Item2 ||
                before.Item3 != after.Item3;
        }
    }
}
