/*
 * Tests LangRules' reading, checking and writing of translation files against the English text,
 * the rules for language names and slugs, and LangBook's lookup with its English fallback. The
 * first test also reads the embedded English resource, so the shipped file must pass the same
 * reader with no note.
 */
using System.Collections.Generic;
using System.IO;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class LangRulesTests
    {
        [Fact]
        public void TranslationFilesKeepOnlyKnownKeysWithSafePlaces()
        {
            var english = new Dictionary<string, string> { ["a"] = "{0} of {1}", ["b"] = "Plain", ["c"] = "{0}" };
            // c's {2} is not among the English places, zz is not an English key and d is not text,
            // so only a and b survive; a may use fewer places than English.
            string file = "{\"a\":\"{1} von\",\"b\":\"Schlicht\",\"c\":\"{2}\",\"zz\":\"x\",\"d\":5}";
            Assert.True(LangRules.TryRead(file, english, out var words, out string note, out string error), error);
            Assert.Equal(new[] { "a", "b" }, new List<string>(words.Keys));
            // The note counts the rejected entries against all five in the file and names only the
            // first problem.
            Assert.Equal("3 of 5 entries left in English (c: {2} is not in the English text)", note);
            Assert.False(LangRules.TryRead("[1]", english, out _, out _, out error));
            Assert.False(LangRules.TryRead("{bad", english, out _, out _, out _));
            // With no English table every key is allowed, but a 161-character key is too long, and
            // the note cuts it to 64 characters.
            Assert.True(LangRules.TryRead("{\"" + new string('k', 161) + "\":\"x\"}", null, out words, out note, out _));
            Assert.Empty(words);
            Assert.StartsWith("1 of 1 entries left in English (" + new string('k', 64) + ": the key is too long)", note);

            // Places takes indexes with or without a format after a colon and ignores doubled
            // braces; any unbalanced or non-numeric brace makes the whole result null.
            Assert.Equal(new HashSet<int> { 0, 1, 123 }, LangRules.Places("{0} {1:N0} {{x}} {1234}"));
            Assert.Null(LangRules.Places("{0"));
            Assert.Null(LangRules.Places("{x}"));
            Assert.Null(LangRules.Places("a}"));
            // A translation whose places are malformed doesn't fit, and why names the reason;
            // English text with no places lets {5} through.
            Assert.False(LangRules.Fits("{0}", "{0", out string why));
            Assert.Equal("its {} places are not well formed", why);
            Assert.True(LangRules.Fits("none", "{5}", out _));

            // Write sorts the keys, indents by two spaces, escapes newlines and quotes, and ends
            // with a newline; reading the output back returns the same text.
            string written = LangRules.Write(new[] { new KeyValuePair<string, string>("b", "2\n\"q\""), new KeyValuePair<string, string>("a", "1") });
            Assert.Equal("{\n  \"a\": \"1\",\n  \"b\": \"2\\n\\\"q\\\"\"\n}\n", written);
            Assert.True(LangRules.TryRead(written, null, out words, out note, out _));
            Assert.Equal("2\n\"q\"", words["b"]);
            Assert.Null(note);

            // The resource name must match the embedded English file, since a null stream makes
            // StreamReader throw.
            using (var stream = typeof(LangRules).Assembly.GetManifestResourceStream("CyriBex.Core.Lang.English"))
            using (var reader = new StreamReader(stream))
            {
                Assert.True(LangRules.TryRead(reader.ReadToEnd(), null, out words, out note, out error), error);
                Assert.Null(note);
                Assert.NotEmpty(words);
            }
        }

        [Fact]
        public void LanguageNamesSlugsAndBookFallbacks()
        {
            // Path characters, non-ASCII letters and a 49-character name are refused.
            Assert.True(LangRules.ValidLanguage("Portuguese_Brazilian"));
            Assert.False(LangRules.ValidLanguage("../x"));
            Assert.False(LangRules.ValidLanguage("Français"));
            Assert.False(LangRules.ValidLanguage(new string('a', 49)));
            // Lower-case english isn't loaded as a language file, while German is.
            Assert.False(LangRules.Loads("english"));
            Assert.True(LangRules.Loads("German"));
            // Slug lowercases, turns each run of other characters into one underscore, drops
            // leading and trailing ones and non-ASCII letters, and caps the length at 47:
            // forty-seven a's plus " b" come back 47 long.
            Assert.Equal("hello_world", LangRules.Slug("  Hello, World!"));
            Assert.Equal("caf_bar", LangRules.Slug("Café bar"));
            Assert.Equal(47, LangRules.Slug(new string('a', 47) + " b").Length);

            // Missing keys fall back to the English argument; k's German text uses {1}, which the
            // English passed here lacks, so the English is formatted instead, giving 1 of x.
            var book = new LangBook("German", new Dictionary<string, string> { ["k"] = "{0} und {1}", ["j"] = "Hallo" });
            Assert.Equal("Hallo", book.T("j", "Hello"));
            Assert.Equal("Missing", book.T("m", "Missing"));
            Assert.Equal("1 of x", book.T("k", "{0} of x", 1));
            // A null table gives an empty book, and a null language means English.
            Assert.Equal(0, new LangBook(null, new Dictionary<string, string>()).Count);
            Assert.Equal(LangRules.English, new LangBook(null, null).Language);
        }
    }
}
