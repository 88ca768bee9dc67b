using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace CyriBex.Core
{
    // Lang - the words CyriBex says to the player, from the book in force.
    public static class Lang
    {
        /// <summary>
        /// Never null, because Use swaps a null book for None.
        /// </summary>
        static LangBook _book = LangBook.None;

        public static string Language => _book.Language;

        public static int Count => _book.Count;

        // raised after the words change; a failing listener does not stop the rest.
        public static event Action Changed;

        public static string T(string key, string english) => _book.T(key, english);

        public static string T(string key, string english, params object[] args) => _book.T(key, english, args);

        public static string Derived(string key, string english) => _book.T(key, english);

        public static string Derived(string key, string english, params object[] args) => _book.T(key, english, args);

        internal static void Use(LangBook book)
        {
            _book = book ?? LangBook.None;
            // Delegates are immutable, so this is a snapshot. Each listener runs in its own try,
            // so one that throws or unsubscribes cannot stop the others.
            Action changed = Changed;
            if (changed == null) return;
            foreach (Action listener in changed.GetInvocationList())
                try { listener(); }
                catch (Exception) { }
        }
    }

    // a language's words, with the English text as the fallback for every
    // key the language lacks.
    public sealed class LangBook
    {
        public static readonly LangBook None = new LangBook(LangRules.English, null);

        readonly Dictionary<string, string> words;

        public LangBook(string language, Dictionary<string, string> words)
        {
            Language = string.IsNullOrEmpty(language) ? LangRules.English : language;
            // An empty table is kept as null, so Count reads 0 and every key falls back.
            this.words = words != null && words.Count > 0 ? words : null;
        }

        public string Language { get; }

        public int Count => words == null ? 0 : words.Count;

        public string T(string key, string english)
            => words != null && words.TryGetValue(key, out string text) ? text : english;

        public string T(string key, string english, params object[] args)
        {
            // A translation that breaks string.Format falls back to formatting the English text
            // with the same args.
            if (words != null && words.TryGetValue(key, out string text))
                try { return string.Format(text, args); }
                catch (FormatException) { /* a bad table must not silence a warning */ }
            return string.Format(english, args);
        }
    }

    public static class LangRules
    {
        public const string English = "English";

        // generous enough for every word the mod has, while still refusing a
        // disk-filler.
        public const int MaxFileBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Keys must be 1 to 160 characters and texts at most 4096. Longer entries stay in English.
        /// </summary>
        public const int MaxKey = 160;
        public const int MaxText = 4096;

        // a language name becomes a file name, so it is letters, digits and
        // underscore only: no path, no folder.
        public static bool ValidLanguage(string language)
        {
            // ASCII only, at most 48 characters: an accented letter is refused just like a slash.
            if (string.IsNullOrEmpty(language) || language.Length > 48) return false;
            foreach (char c in language)
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_')
                    return false;
            return true;
        }

        // one file per named language.
        public static string FileName(string language) => language + ".json";

        // the language whose translations CyriBex loads at all.
        public static bool Loads(string language)
            => ValidLanguage(language)
            && !string.Equals(language, English, StringComparison.OrdinalIgnoreCase);

        // every letter and digit of a phrase, lower-cased, every run of other
        // characters one underscore, at most 48 characters.
        public static string Slug(string text)
        {
            StringBuilder key = new StringBuilder();
            if (text != null)
                foreach (char c in text)
                {
                    // After lowering, anything outside a-z and 0-9 acts as a separator, accented
                    // letters included. Example: "Hello, World!" gives "hello_world".
                    char l = char.ToLowerInvariant(c);
                    if ((l >= 'a' && l <= 'z') || (l >= '0' && l <= '9')) key.Append(l);
                    else if (key.Length > 0 && key[key.Length - 1] != '_') key.Append('_');
                    // Building stops at 48 characters. A trailing underscore is then trimmed, so
                    // the result can be 47 long. Leading separators add nothing.
                    if (key.Length >= 48) break;
                }
            return key.ToString().Trim('_');
        }

        // the {n} places a message takes. A null return is a malformed
        // message, whose places are not known: a brace that never closes,
        // or a place without a number.
        public static HashSet<int> Places(string text)
        {
            HashSet<int> found = new HashSet<int>();
            if (text == null) return found;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '}')
                {
                    if (i + 1 < text.Length && text[i + 1] == '}') i++;
                    else return null;
                }
                else if (c == '{' && i + 1 < text.Length && text[i + 1] == '{') i++;
                else if (c == '{')
                {
                    int t = i + 1, n = 0, digits = 0;
                    // At most three digits are read, so "{1234}" counts as place 123.
                    while (t < text.Length && text[t] >= '0' && text[t] <= '9' && digits < 3)
                    {
                        n = n * 10 + (text[t] - '0');
                        t++;
                        digits++;
                    }
                    if (digits == 0) return null;
                    while (t < text.Length && text[t] != '}' && text[t] != '{') t++;
                    if (t >= text.Length || text[t] != '}') return null;
                    found.Add(n);
                    i = t;
                }
            }
            return found;
        }

        // a translated message must only point at slots the English one
        // has: string.Format throws on {2} in a one-argument line, which is
        // not a cosmetic fault but the whole warning going missing.
        public static bool Fits(string english, string translated, out string why)
        {
            why = null;
            HashSet<int> slots = Places(english);
            // With no readable places in the English, any translation fits. A translation may use
            // fewer places than the English; only extra ones are refused. Against "{0} of {1}",
            // "{1}" fits and "{2}" does not.
            if (slots == null || slots.Count == 0) return true;
            HashSet<int> used = Places(translated);
            if (used == null)
            {
                why = "its {} places are not well formed";
                return false;
            }
            foreach (int s in used)
                if (!slots.Contains(s))
                {
                    why = "{" + s + "} is not in the English text";
                    return false;
                }
            return true;
        }

        // read one language file: {"key": "text", ...}. Returned pairs are
        // keys of the CyriBex message book only, every one with a safe
        // number of slots; note counts the entries that were left in English
        // and names the first, for the startup log.
        public static bool TryRead(string text, IReadOnlyDictionary<string, string> english,
                                   out Dictionary<string, string> words, out string note, out string error)
        {
            words = null;
            note = null;
            if (!BoundedJson.TryParse(text, MaxFileBytes, 4, false, out object root, out error))
                return false;

            if (!(root is Dictionary<string, object> map))
            {
                error = "not an object of key and text";
                return false;
            }
            // From here a bad entry is skipped, not the whole file. The method returns true even
            // when every entry is left in English.
            words = new Dictionary<string, string>(map.Count, StringComparer.Ordinal);
            int skipped = 0;
            string first = null;
            foreach (KeyValuePair<string, object> pair in map)
            {
                string trouble = null;
                string value = pair.Value as string;
                string fromEnglish = null;
                // With english null, as when the English file itself is read, every key is
                // accepted and no place check is made.
                if (pair.Key.Length == 0 || pair.Key.Length > MaxKey)
                    trouble = "the key is too long";
                else if (value == null) trouble = "its value is not text";
                else if (value.Length > MaxText)
                    trouble = "its text is longer than " + MaxText + " characters";
                else if (english != null && !english.TryGetValue(pair.Key, out fromEnglish))
                    trouble = "CyriBex has no such key";
                else if (fromEnglish != null) Fits(fromEnglish, value, out trouble);

                if (trouble == null) words[pair.Key] = value;
                else
                {
                    skipped++;
                    // Only the first refused entry is named, with its key cut to 64 characters.
                    // Example: "3 of 10 entries left in English (key: reason)".
                    if (first == null)
                        first = (pair.Key.Length > 64 ? pair.Key.Substring(0, 64) : pair.Key) + ": " + trouble;
                }
            }
            if (skipped > 0)
                note = skipped + " of " + map.Count + " entries left in English (" + first + ")";
            return true;
        }

        // A language file in the shape the parser reads back and a player can
        // edit: one string per line, in key order.
        public static string Write(IEnumerable<KeyValuePair<string, string>> words)
        {
            List<KeyValuePair<string, string>> sorted = new List<KeyValuePair<string, string>>(words);
            // Ordinal key order makes the same words always write the same file. The last pair
            // gets no comma.
            sorted.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            StringBuilder sb = new StringBuilder("{\n");
            for (int i = 0; i < sorted.Count; i++)
                sb.Append("  ").Append(BoundedJson.Quote(sorted[i].Key)).Append(": ")
                  .Append(BoundedJson.Quote(sorted[i].Value)).Append(i + 1 < sorted.Count ? ",\n" : "\n");
            return sb.Append("}\n").ToString();
        }
    }

    // LangLoader - the English lives in the assembly (CyriBex.Core.Lang.English);
    // a "language" is a file in Config/CyriBex/lang named Language.json that
    // shadows it.
    internal static class LangLoader
    {
        const string Resource = "CyriBex.Core.Lang.English";

        static IReadOnlyDictionary<string, string> _english;
        static string _loaded;           // the language whose file is in force
        static int _session;             // the session Pump last saw
        static bool _checked;            // Pump has run at least once

        internal static string Folder
            => Path.Combine(BepInEx.Paths.ConfigPath, "CyriBex", "lang");

        internal static void Init()
        {
            // The English table must exist before the first Reload, because Read checks
            // translations against it. If the resource is missing, it stays null and translations
            // are then taken without any key or place check.
            _english = English();
            WriteKeyList();
            Localization.OnLanguageChange += Reload;
            // Undoes the subscription and resets every field, so a later Init starts from nothing
            // and the words return to English.
            Ledger.Add("language words", () =>
            {
                Localization.OnLanguageChange -= Reload;
                _loaded = null;
                _english = null;
                _session = 0;
                _checked = false;
                Lang.Use(null);
            });
            Reload();
        }

        // cheap enough to call every frame: it reloads only when the session
        // has changed since the last call.
        internal static void Pump()
        {
            int session = SessionWatch.Live;
            // _checked forces a reload on the first call even when the session equals the default
            // 0.
            if (_checked && session == _session) return;
            _checked = true;
            _session = session;
            Reload();
        }

        static string Selected()
        {
            try { return PlatformPrefs.GetString("language", LangRules.English); }
            catch (Exception) { return LangRules.English; }
        }

        static void Reload()
        {
            string selected = Selected();
            if (string.IsNullOrEmpty(selected)) selected = LangRules.English;
            // A language already in force is not read again, even after a session change. Edits to
            // its file take effect only after the selection moves to another language and back.
            if (string.Equals(selected, _loaded, StringComparison.Ordinal)) return;
            // Set before reading, so a failing file is not retried or warned about on every call.
            // English stays in force meanwhile.
            _loaded = selected;
            Lang.Use(Read(selected));
        }

        static LangBook Read(string language)
        {
            // English and invalid names get no file read. A missing file falls back to English
            // without a warning.
            if (!LangRules.Loads(language)) return null;
            string file = LangRules.FileName(language);
            try
            {
                BulkFileText doc = BulkTableFiles.Read(Path.Combine(Folder, file), LangRules.MaxFileBytes);
                if (doc.Missing) return null;
                string reason = doc.Problem;
                if (reason == null && LangRules.TryRead(doc.Text, _english, out var words, out string note, out reason))
                {
                    if (note != null) MwLog.Warn("Language file " + file + ": " + note);
                    return new LangBook(language, words);
                }
                MwLog.Warn("Language file " + file + " is not usable (" + reason + "); using English");
            }
            catch (Exception ex)
            {
                MwLog.Warn("Language file " + file + " could not be read: " + ex.Message + "; using English");
            }
            return null;
        }

        static IReadOnlyDictionary<string, string> English()
        {
            try
            {
                string text = EnglishText();
                if (text != null && LangRules.TryRead(text, null, out var words, out _, out _))
                    return words;
            }
            catch (Exception) { }
            return null;
        }

        static string EnglishText()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            {
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
                    return reader.ReadToEnd();
            }
        }

        // English.json is the translation template: written into the language
        // folder whenever it is missing or changed.
        static void WriteKeyList()
        {
            try
            {
                string text = EnglishText();
                if (text == null) return;
                string at = Path.Combine(Folder, LangRules.FileName(LangRules.English));
                // The file is rewritten whenever its text differs, so a player's edits to
                // English.json are replaced at the next start.
                if (File.Exists(at) && File.ReadAllText(at) == text) return;
                Directory.CreateDirectory(Folder);
                File.WriteAllText(at, text, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                MwLog.WarnOnce("language key list", "The language key list could not be written: " + ex.Message);
            }
        }
    }
}
