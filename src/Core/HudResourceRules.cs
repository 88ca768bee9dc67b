using System;

namespace CyriBex.Core
{
    /// <summary>Whether a hover name is a readable display name rather than a token, a
    /// bracketed tag, or the object's prefab name with or without ``(Clone)``.</summary>
    public static class HudResourceRules
    {
        public static bool HasDisplayName(string name, string prefab)
        {
            if (string.IsNullOrWhiteSpace(name) || name[0] == '$' || name[0] == '[') return false;
            // Some pieces set their name to their own prefab name.
            if (string.Equals(name, prefab, StringComparison.OrdinalIgnoreCase)) return false;
            // "Bench" against "Bench(Clone)": 12 = 5 + 7 and the prefix matches, so it is not a
            // display name.
            return prefab == null || prefab.Length != name.Length + 7 ||
                   !prefab.EndsWith("(Clone)", StringComparison.Ordinal) ||
                   string.Compare(prefab, 0, name, 0, name.Length,
                       StringComparison.OrdinalIgnoreCase) != 0;
        }
    }

}
