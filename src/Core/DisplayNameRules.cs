using System.Globalization;

namespace CyriBex.Core
{
    /// <summary>
    /// Names left as a localization token ("$item_wood_fine") still get a readable form
    /// ("Wood fine"): the "$" and the token's group go, underscores become spaces.
    /// </summary>
    public static class DisplayNameRules
    {
        public static bool IsToken(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2 || text[0] != '$') return false;
            for (int i = 1; i < text.Length; i++)
                if (!char.IsLetterOrDigit(text[i]) && text[i] != '_') return false;
            return true;
        }

        /// <summary>Text that is not a token comes back as it is; null gives the fallback or "".</summary>
        public static string Resolve(string token, string fallback = null)
        {
            if (!IsToken(token)) return token ?? fallback ?? "";
            string name = token.Substring(1);
            int group = name.IndexOf('_');
            if (group > 0 && group < name.Length - 1) name = name.Substring(group + 1);
            name = name.Replace('_', ' ').Trim();
            if (name.Length == 0) return fallback ?? "";
            return char.ToUpper(name[0], CultureInfo.InvariantCulture) + name.Substring(1);
        }
    }
}
