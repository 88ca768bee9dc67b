namespace CyriBex.Core
{
    public static class CompendiumDiscoveryRules
    {
        public static bool Changed(System.ValueTuple<int, int, int> before,
            System.ValueTuple<int, int, int> after)
        {
            System.ValueTuple<int, int, int> oldValue = before, newValue = after;
            return oldValue.Item1 != newValue.Item1 || oldValue.Item2 != newValue.Item2 ||
                oldValue.Item3 != newValue.Item3;
        }
    }
}
