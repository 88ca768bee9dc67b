/*
 * Decides which config entries may be shared: SelectedEntries parses a comma list of three-part
 * entry paths, CanShare and CanShareValue screen names and values against two patterns, and
 * TryConvert turns text back into a typed value.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CyriBex.Core
{
    public static class ForeignConfigRules
    {
        internal static ISet<string> SelectedEntries(string text)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in (text ?? "").Split(','))
            {
                // Keeps tokens with exactly three non-empty parts, rejoined without spaces: " a /
                // b / c ,x/y" yields only "a/b/c", and null text yields an empty set.
                var parts = token.Split('/').Select(part => part.Trim()).ToArray();
                if (parts.Length == 3 && parts.All(part => part.Length > 0))
                    result.Add(string.Join("/", parts));
            }
            return result;
        }

        internal static bool CanShare(ConfigDefinition definition)
        {
            return !PrivateName.IsMatch(NormalizeName(definition.Section)) &&
                !PrivateName.IsMatch(NormalizeName(definition.Key));
        }

        internal static bool CanShareValue(string value)
        {
            return value != null && !PrivateValue.IsMatch(value.Trim());
        }

        static string NormalizeName(string name)
        {
            // Strips separators so "Api_Key" becomes "ApiKey" and matches "apikey"; the patterns
            // are unanchored, so a match anywhere in the name counts.
            return new string(name.Where(char.IsLetterOrDigit).ToArray());
        }

        public static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (text == null || type == null) return false;
            try
            {
                value = TomlTypeConverter.ConvertToValue(text, type);
                // A null result, or one of another type, also counts as failure.
                return value != null && type.IsInstanceOfType(value);
            }
            catch (Exception) { return false; }
        }

        static readonly Regex PrivateName = new Regex(
            "password|passwd|passphrase|secret|token|apikey|accesskey|privatekey|credential|cookie|webhook|authorization|connectionstring|path|directory|folder|filename|hostname|serveraddress",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches values holding a slash or backslash, starting with a drive letter, containing a
        /// PEM begin marker, or starting with a bearer or common token prefix.
        /// </summary>
        static readonly Regex PrivateValue = new Regex(
            "[/\\\\]|^[a-z]:|-----BEGIN |^(?:Bearer\\s|(?:gh[pousr]_|github_pat_|sk-|AKIA))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
