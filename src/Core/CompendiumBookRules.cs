using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CyriBex.UI;

namespace CyriBex.Core
{
    public static class CompendiumBookRules
    {
        public const string FavouritesKey = "cyribex.core.compendium.favourites";
        public const int MaxFavourites = 500;
        public const string Hand = "Hand";
        public const string GatheringGroup = "Gathering";
        public const string GrowingGroup = "Growing";

        public static System.Collections.Generic.List<BookEntry> NewView(System.Collections.Generic.List<BookEntry> view, System.Collections.Generic.IEnumerable<string> snapshot)
        {
            var list = new System.Collections.Generic.List<BookEntry>();
            foreach (string id in snapshot)
            {
                // Entries are matched by id in snapshot order. Ids no longer in view are dropped,
                // and a repeated id adds the entry again.
                var entry = view.Find(e => e.Id == id);
                if (entry != null)
                    list.Add(entry);
            }

            return list;
        }

        public static char Prefix(BookKind kind)
        {
            switch (kind)
            {
                case BookKind.Creature: return 'b';
                case BookKind.Item: return 'i';
                case BookKind.Piece: return 'p';
                case BookKind.Recipe: return 'r';
                case BookKind.Enchantment: return 'n';
                case BookKind.Mutation: return 'm';
                case BookKind.Preset: return 'e';
                case BookKind.Spell: return 's';
                default: return 'c';
            }
        }

        /// <summary>A conversion is harvested by hand, otherwise it is crafted.</summary>
        public static SourceKind SourceOf(BookEntry conversion)
        {
            // A null conversion counts as made at a station, not gathered.
            return conversion != null && conversion.Group == GatheringGroup ? SourceKind.Gathered : SourceKind.Conversion;
        }

        public static string SourceLabel(SourceKind kind)
        {
            switch (kind)
            {
                case SourceKind.Conversion: return Lang.T("core.made_in_2", "MADE IN");
                case SourceKind.Gathered: return Lang.T("core.gathered_from_2", "GATHERED FROM");
                case SourceKind.Creature: return Lang.T("core.drops_from", "DROPS FROM");
                default: return Lang.T("core.crafted_at", "CRAFTED AT");
            }
        }

        /// <summary>What a conversion is called on its page: harvested, grown, or smelted.</summary>
        public static string ConversionWhere(string group)
        {
            if (group == GatheringGroup)
                return Lang.T("core.gathered_from", "Gathered from: ");
            if (group == GrowingGroup)
                return Lang.T("core.grown_from", "Grown from: ");
            return Lang.T("core.made_in", "Made in: ");
        }

        /// <summary>
        /// A pieceable's facts about itself: the tool that builds it and the
        /// station it crafts at, said in words.
        /// </summary>
        public static string PieceWhere(string tool, string station)
        {
            // Either clause is left out when its name is empty, and JoinDetails then returns the
            // other alone or null.
            string built = string.IsNullOrEmpty(tool) ? null : Lang.T("core.built_with", "Built with: {0}", tool);
            string needs = string.IsNullOrEmpty(station) ? null : Lang.T("core.needs", "Needs: {0}", station);
            return JoinDetails(built, needs);
        }

        /// <summary>
        /// Known from the material alone (picked up, even never held): ore,
        /// rock and the like have no creature, so the trophy can never appear
        /// there and must not gate them.
        /// </summary>
        public static bool ItemKnown(bool knownMaterial, bool trophyCollected)
        {
            return knownMaterial || trophyCollected;
        }

        /// <summary>
        /// A creature counts as met once one has been felled, or once its
        /// trophy has been collected.
        /// </summary>
        public static bool CreatureMet(float killCount, bool trophyCollected)
        {
            return killCount > 0f || trophyCollected;
        }

        public static string GrowthLine(float minSeconds, float maxSeconds)
        {
            // Both bounds at or below zero means no growth time, and null lets callers leave the
            // line out.
            if (minSeconds <= 0f && maxSeconds <= 0f)
                return null;
            // The bounds may come in either order. The lower one is clamped at zero, and a range
            // is shown only when both format to different, non-null texts.
            string lo = DurationText.Format(Math.Max(0f, Math.Min(minSeconds, maxSeconds)));
            string hi = DurationText.Format(Math.Max(minSeconds, maxSeconds));
            return lo != hi && lo != null && hi != null ? lo + "–" + hi : hi;
        }

        /// <summary>Two clauses joined with a middle dot, skipping an empty one.</summary>
        internal static string JoinDetails(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
                return second;
            return string.IsNullOrEmpty(second) ? first : first + " · " + second;
        }

        /// <summary>
        /// A drop's odds and size as one clause.
        ///
        /// <paramref name="chance"/> is a probability in [0,1], not a percentage.
        /// </summary>
        public static string DropLine(float chance, int min, int max)
        {
            // The chance is clamped to [0,1] before rounding: 0.333 shows as 33%, and 1.2 shows as
            // 100%.
            int percent = (int)Math.Round(Math.Max(0f, Math.Min(1f, chance)) * 100f);
            // When min is not below max only max is shown. (0.5, 1, 3) gives "50% · 1–3" and (1,
            // 2, 2) gives "100% · 2".
            string amount = min >= max
                ? Math.Max(0, max).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : Math.Max(0, min).ToString(System.Globalization.CultureInfo.InvariantCulture) + "–" + max.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "% · " + amount;
        }

        /// <summary>"MistWraith" → "Mist Wraith". Leaves already-spaced names alone.</summary>
        public static string SplitWords(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            var sb = new StringBuilder(raw.Length + 4);
            for (int i = 0; i < raw.Length; i++)
            {
                // A space goes only before a capital that follows a non-capital, so runs of
                // capitals stay together: "IronHP" gives "Iron HP".
                if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1]))
                    sb.Append(' ');
                sb.Append(raw[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps every prefab that shares a signature to one canonical prefab of
        /// that group: the member another member's prefixed name reduces to,
        /// otherwise the first member in ordinal order.
        /// </summary>
        public static Dictionary<string, string> VariantBases(IEnumerable<KeyValuePair<string, string>> prefabSignatures)
        {
            var bases = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null signature groups with the empty one. Each map key is a prefab, so a prefab
            // listed under two signatures keeps the canonical of whichever group comes later.
            foreach (var group in prefabSignatures.GroupBy(p => p.Value ?? "", StringComparer.Ordinal))
            {
                string[] members = group.Select(p => p.Key)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(p => p, StringComparer.Ordinal)
                    .ToArray();
                if (members.Length == 0)
                    continue;
                // The canonical is the first member, in ordinal order, that another member reduces
                // to once its prefix is dropped. With {"Iron", "Old_Iron"} both map to "Iron".
                // With no such member the ordinally first one wins, so the result does not depend
                // on input order.
                string canonical = members.FirstOrDefault(m => members.Any(o => o != m && Unprefixed(o) == m)) ?? members[0];
                foreach (string member in members)
                    bases[member] = canonical;
            }

            return bases;
        }

        /// <summary>
        /// Signature across curve keys and wrap modes, so curves group like any
        /// other value.
        /// </summary>
        public static string CurveSignature(IEnumerable<CurveKey> keys, int preWrapMode, int postWrapMode)
        {
            var sb = new System.Text.StringBuilder("curve");
            int count = 0;
            foreach (CurveKey k in keys ?? new CurveKey[0])
            {
                sb.Append('[');
                foreach (float v in new[] { k.Time, k.Value, k.InTangent, k.OutTangent, k.InWeight, k.OutWeight })
                    sb.Append(v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                sb.Append(k.WeightedMode.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(']');
                count++;
            }

            // The key count and both wrap modes follow the keys. One key with Value 1, all else 0
            // and both wrap modes 0 gives "curve[0,1,0,0,0,0,0]1:0,0".
            return sb.Append(count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
                .Append(preWrapMode.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                .Append(postWrapMode.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToString();
        }

        /// <summary>
        /// A fresh marker on every call, so no two unsupported values ever
        /// produce the same signature.
        /// </summary>
        public static string Unsupported()
        {
            // Interlocked keeps the counter unique even when callers run on several threads.
            return "unsupported:" + Interlocked.Increment(ref unsupportedCount).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static int unsupportedCount;

        /// <summary>
        /// Reflected graph signature over public instance fields in ordinal
        /// order. Skipped names are left out; reference-type values are named
        /// by <paramref name="reference"/> when it gives a name, and walked
        /// otherwise.
        /// </summary>
        public static string FieldSignature(object value, ICollection<string> skipped, Func<object, string> reference)
        {
            if (value == null)
                return "~";
            var sb = new StringBuilder();
            AppendFields(sb, value, skipped, reference, 0);
            return sb.ToString();
        }

        private static void AppendFields(StringBuilder sb, object value, ICollection<string> skipped, Func<object, string> reference, int depth)
        {
            Type type = value.GetType();
            FieldInfo[] fields;
            // Fields are cached per runtime type and kept in ordinal name order, so the signature
            // does not depend on reflection's field order.
            if (!SignatureFields.TryGetValue(type, out fields))
                SignatureFields[type] = fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();

            sb.Append('{');
            foreach (FieldInfo field in fields)
            {
                // The skipped names apply at every depth, not only to the top-level object, so a
                // nested field with a presentation name is left out too.
                if (skipped != null && skipped.Contains(field.Name))
                    continue;
                sb.Append(field.Name).Append('=');
                AppendValue(sb, field.GetValue(value), skipped, reference, depth + 1);
                sb.Append(';');
            }

            sb.Append('}');
        }

        private static void AppendValue(StringBuilder sb, object value, ICollection<string> skipped, Func<object, string> reference, int depth)
        {
            if (value == null)
            {
                sb.Append('~');
                return;
            }

            string text = value as string;
            if (text != null)
            {
                // Strings are length-prefixed so their content cannot mimic the separators around
                // them: "a;b" becomes "3:a;b", and no field value can pass for a following field.
                // This check must also come before the IEnumerable one, since a string would
                // otherwise be walked as its characters.
                sb.Append(text.Length).Append(':').Append(text);
                return;
            }

            // Floats and doubles by round-trip, not ToString().
            if (value is float) { float f = (float)value; sb.Append(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); return; }
            if (value is double) { double f = (double)value; sb.Append(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); return; }

            Type type = value.GetType();
            if (type.IsEnum)
            {
                sb.Append(type.Name).Append('.').Append(value);
                return;
            }

            if (type.IsPrimitive || value is decimal)
            {
                sb.Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            // Past the depth bound a value gets a fresh marker instead of a walk.
            if (depth > SignatureDepth)
            {
                // The marker comes from Unsupported, so two values cut off at the bound never
                // share a signature and never join one variant group, even when their deeper
                // contents are equal.
                string deep = Unsupported();
                sb.Append(deep.Length).Append(':').Append(deep);
                return;
            }

            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                sb.Append('[');
                foreach (object child in enumerable)
                {
                    AppendValue(sb, child, skipped, reference, depth + 1);
                    sb.Append(',');
                }

                sb.Append(']');
                return;
            }

            if (type.IsValueType)
            {
                // A struct is walked at the current depth. Its fields still add one level each.
                AppendFields(sb, value, skipped, reference, depth);
                return;
            }

            // With no reference callback every reference-type value is named by its type name
            // alone, so two different objects of one type count as equal. When the callback
            // returns null, the object's fields are walked instead.
            string referenceName = reference != null ? reference(value) : type.Name;
            if (referenceName != null)
            {
                sb.Append(referenceName.Length).Append(':').Append(referenceName);
                return;
            }

            AppendFields(sb, value, skipped, reference, depth);
        }

        /// <summary>Bounds the value-member walk.</summary>
        private const int SignatureDepth = 4;

        private static readonly Dictionary<Type, FieldInfo[]> SignatureFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Presentation a variant may differ in without forking a family.</summary>
        public static readonly HashSet<string> PresentationFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "m_icons", "m_hoverOffset", "m_trophyPos", "m_centerCamera",
            "m_armorMaterial", "m_helmetHideHair", "m_helmetHideBeard",
            "m_helmetHairSettings", "m_helmetBeardSettings", "m_itemStandOffsets",
            "m_variants",
            "m_dlc"
        };

        /// <summary>The part of a prefab name after its first underscore, or the whole name.</summary>
        private static string Unprefixed(string prefab)
        {
            int underscore = prefab.IndexOf('_');
            // An underscore at the very start or end gives no usable remainder, so "_Foo" and
            // "Foo_" stay whole.
            if (underscore <= 0 || underscore >= prefab.Length - 1)
                return prefab;
            return prefab.Substring(underscore + 1);
        }

        public static string IdFor(BookKind kind, string key)
        {
            return Prefix(kind) + ":" + key;
        }

        public static string ConversionKey(string station, string input)
        {
            return station + "/" + input;
        }

        internal static string FuelOnlyConversionKey(string station, string fuel, string output)
        {
            // The output is appended so several products of one fuel at one station keep distinct
            // keys, for example "station/fuel/output".
            return ConversionKey(station, fuel) + "/" + output;
        }

        internal static int FuelOnlyAmount(int maxOre, int maxFuel, int fuelPerProduct, bool hasOreInput, bool hasFuel)
        {
            // A fuel-only conversion is one with no ore capacity or ore input but with fuel
            // capacity, a fuel item and a positive fuel cost. Any other case gives 0.
            return maxOre == 0 && maxFuel > 0 && fuelPerProduct > 0 && !hasOreInput && hasFuel ? fuelPerProduct : 0;
        }

        /// <summary>
        /// One <see cref="Piece.Requirement"/> quantity for ordinary crafting,
        /// or 0 if it is upgrade material. Where level 1 prices nothing, the
        /// level-2 amount stands.
        /// </summary>
        internal static int OrdinaryCraftAmount(Piece.Requirement requirement)
        {
            if (requirement == null || requirement.m_upgraderResource)
                return 0;
            int amount = requirement.GetAmount(1);
            // A requirement that prices nothing at level 1 falls back to its level-2 amount.
            return amount > 0 ? amount : requirement.GetAmount(2);
        }

        public static bool Unlocked(bool known, bool allUnlocked, bool noPlacementCost)
        {
            return known || allUnlocked || noPlacementCost;
        }

        public static bool ConversionKnown(bool stationKnown, bool inputKnown)
        {
            // This overload treats the result as known, so only the station and input decide.
            return ConversionKnown(stationKnown, inputKnown, true);
        }

        public static bool ConversionKnown(bool stationKnown, bool inputKnown, bool resultKnown)
        {
            return stationKnown && inputKnown && resultKnown;
        }

        /// <summary>The wanted tab if it is offered, otherwise the first offered one.</summary>
        public static string ResolveTab(IList<string> offered, string wanted)
        {
            if (offered == null || offered.Count == 0)
                return null;
            foreach (string candidate in offered)
                if (string.Equals(candidate, wanted, StringComparison.Ordinal))
                    return candidate;
            return offered[0];
        }

        /// <summary>Kind prefix then a nonempty key: the only shape an id can take.</summary>
        public static bool IsValidId(string id)
        {
            // A length over 2 with ':' second means the key after the prefix is never empty. The
            // first character must be a prefix that some BookKind yields.
            if (id == null || id.Length <= 2 || id[1] != ':')
                return false;
            foreach (BookKind kind in Enum.GetValues(typeof(BookKind)))
                if (Prefix(kind) == id[0])
                    return true;
            return false;
        }

        public static string Encode(IEnumerable<string> ids)
        {
            if (ids == null)
                return "";
            // Deduplicate and bound the encoded value. The favourites list is
            // one flat comma string in a text field; an external writer (or a
            // runaway caller) could otherwise grow it past what the UI can
            // show and what a later read can decode without stalling a frame.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (string id in ids)
            {
                if (!IsValidId(id) || !seen.Add(id))
                    continue;
                // Both Add and the Count check happen only for valid new ids, so at most
                // MaxFavourites ids are ever encoded. Decode stops at the same count.
                if (seen.Count > MaxFavourites)
                    break;
                if (sb.Length > 0)
                    sb.Append(',');
                // Characters are escaped one at a time, so a literal "%2C" in an id becomes
                // "%252C" and is never mistaken for an escaped comma.
                foreach (char c in id)
                    if (c == '%')
                        sb.Append("%25");
                    else if (c == ',')
                        sb.Append("%2C");
                    else
                        sb.Append(c);
            }

            return sb.ToString();
        }

        public static HashSet<string> Decode(string raw)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw))
                return set;
            foreach (string part in raw.Split(','))
            {
                string id = Unescape(part);
                if (IsValidId(id))
                {
                    set.Add(id);
                    // Only valid ids count toward the cap. A malformed part is skipped without
                    // using up a slot.
                    if (set.Count >= MaxFavourites)
                        break;
                }
            }

            return set;
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('%') < 0)
                return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // Only the two upper-case escapes Encode writes are decoded. Any other '%' or a
                // truncated escape is kept literally.
                if (text[i] == '%' && i + 2 < text.Length)
                {
                    string esc = text.Substring(i + 1, 2);
                    if (esc == "25")
                    {
                        sb.Append('%');
                        i += 2;
                        continue;
                    }

                    if (esc == "2C")
                    {
                        sb.Append(',');
                        i += 2;
                        continue;
                    }
                }

                sb.Append(text[i]);
            }

            return sb.ToString();
        }

        public static HashSet<string> Load(IDictionary<string, string> customData)
        {
            string raw;
            // Missing data or a missing key gives an empty ordinal set, the same as an empty
            // stored value.
            return customData != null && customData.TryGetValue(FavouritesKey, out raw)
                ? Decode(raw)
                : new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One-shot rewrite of persisted item favourites from a prefab to its
        /// variant group's canonical, so a variant present in a saved list
        /// does not orphan. Collisions collapse to one id. Returns whether
        /// anything changed.
        /// </summary>
        public static bool MigrateFavourites(IDictionary<string, string> customData, IDictionary<string, string> variantBases)
        {
            if (customData == null || variantBases == null || !customData.ContainsKey(FavouritesKey))
                return false;
            HashSet<string> old = Load(customData);
            var migrated = new HashSet<string>(StringComparer.Ordinal);
            bool changed = false;
            // This is the item kind's prefix with an empty key, used to recognise item ids.
            string itemPrefix = IdFor(BookKind.Item, "");
            foreach (string id in old.OrderBy(s => s, StringComparer.Ordinal))
            {
                string target = id;
                string canonical;
                if (id.StartsWith(itemPrefix, StringComparison.Ordinal)
                    && variantBases.TryGetValue(id.Substring(itemPrefix.Length), out canonical) && canonical != id.Substring(itemPrefix.Length))
                {
                    target = IdFor(BookKind.Item, canonical);
                    changed = true;
                }

                // Ids are visited in ordinal order, so when the cap applies the first 500 in that
                // order are kept. Two variants that map to one canonical collapse in the set.
                if (migrated.Count < MaxFavourites)
                    migrated.Add(target);
            }

            // Nothing is written when no id was rewritten. A list that merely holds more than the
            // cap is left as stored.
            if (!changed)
                return false;
            customData[FavouritesKey] = Encode(migrated.OrderBy(s => s, StringComparer.Ordinal));
            return true;
        }

        public static bool IsFavourite(IDictionary<string, string> customData, string id)
        {
            return id != null && Load(customData).Contains(id);
        }

        /// <summary>
        /// Adds or removes an entry, returning whether it is now a favourite.
        /// At the cap an add is refused rather than growing the write and every
        /// later decode of this persisted list without bound.
        /// </summary>
        public static bool Toggle(IDictionary<string, string> customData, string id)
        {
            if (customData == null || !IsValidId(id))
                return false;
            HashSet<string> set = Load(customData);
            bool added = !set.Remove(id);
            if (added)
            {
                // At the cap an add returns false and leaves the stored value unchanged. A removal
                // is always written back.
                if (set.Count >= MaxFavourites)
                    return false;
                set.Add(id);
            }

            string encoded = Encode(set.OrderBy(s => s, StringComparer.Ordinal));
            // Removing the last favourite deletes the key rather than storing an empty string, so
            // a later Load and Migrate see no list at all.
            if (encoded.Length == 0)
                customData.Remove(FavouritesKey);
            else
                customData[FavouritesKey] = encoded;
            return added;
        }

        public static string Amount(int amount)
        {
            return "×" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string StationLine(string station, int level)
        {
            // An empty station means crafted by hand. Level 1 or lower shows only the station
            // name.
            if (string.IsNullOrEmpty(station))
                return Hand;
            return level > 1 ? station + " " + level.ToString(System.Globalization.CultureInfo.InvariantCulture) : station;
        }

        /// <summary>Known entries only, one per id.</summary>
        public static System.Collections.Generic.List<BookEntry> Discovered(System.Collections.Generic.IEnumerable<BookEntry> entries)
        {
            if (entries == null)
                return new System.Collections.Generic.List<BookEntry>();
            // Of entries sharing an id, the first one kept in input order is returned.
            return entries.Where(e => e != null && e.Known)
                .GroupBy(e => e.Id, StringComparer.Ordinal)
                .Select(g => g.OrderBy(e => e.Id, StringComparer.Ordinal).First())
                .ToList();
        }

        /// <summary>Discovered entries that take the prefab as an input, one per name, by name.</summary>
        public static System.Collections.Generic.List<BookEntry> UsedIn(System.Collections.Generic.IEnumerable<BookEntry> entries, string prefab)
        {
            return Discovered(entries)
                .Where(e => e.Inputs.Any(p => p.Prefab == prefab))
                .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Exact name first, then substring, both ignoring case.</summary>
        public static BookEntry FindByName(IEnumerable<BookEntry> entries, string text)
        {
            // An exact name match wins over an earlier entry that only contains the text.
            return entries.FirstOrDefault(e => string.Equals(e.Name, text, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(e => e.Name != null && e.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Everything a player searches for. Kind is deliberately absent: it is
        /// structure, and the list filter is the way to narrow by kind.
        /// </summary>
        public static bool Matches(BookEntry entry, string query)
        {
            if (entry == null)
                return false;
            if (string.IsNullOrWhiteSpace(query))
                return true;

            // Tokens are split on spaces only and must all match, though each may match a
            // different field.
            foreach (string token in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (!Contains(entry, token))
                    return false;
            return true;
        }

        private static bool Contains(BookEntry e, string token)
        {
            if (Has(e.Name, token) || Has(e.Group, token) || Has(e.Station, token) || Has(e.Detail, token))
                return true;
            foreach (var part in e.Inputs)
                if (Has(part.Name, token))
                    return true;
            foreach (var part in e.Outputs)
                if (Has(part.Name, token))
                    return true;
            foreach (var source in e.Sources)
                if (Has(source.Name, token))
                    return true;
            return false;
        }

        private static bool Has(string text, string token)
        {
            return text != null && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Discovered only, then filtered, then ordered by group, name and id.
        /// </summary>
        public static System.Collections.Generic.List<BookEntry> View(
            System.Collections.Generic.IEnumerable<BookEntry> entries,
            string query,
            bool favouritesOnly,
            System.Collections.Generic.ISet<string> favourites)
        {
            return View(entries, query, favouritesOnly, favourites, false);
        }

        /// <summary>
        /// Optionally every entry rather than the discovered ones only.
        /// </summary>
        internal static System.Collections.Generic.List<BookEntry> View(
            System.Collections.Generic.IEnumerable<BookEntry> entries,
            string query,
            bool favouritesOnly,
            System.Collections.Generic.ISet<string> favourites,
            bool includeUndiscovered)
        {
            var list = new System.Collections.Generic.List<BookEntry>();
            foreach (var entry in includeUndiscovered ? entries : Discovered(entries))
            {
                if (!Matches(entry, query))
                    continue;
                // Asking for favourites only with a null set yields an empty list.
                if (favouritesOnly && (favourites == null || !favourites.Contains(entry.Id)))
                    continue;
                list.Add(entry);
            }

            // Id is the last key so entries with the same group and name still have a fixed order.
            // A null group or name sorts as empty.
            return list.OrderBy(e => e.Group ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Id ?? "", StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Each group's members, under a heading row for the group. The heading
        /// carries the group's label, its detail line and, as its station
        /// level, the number of members. A group with no members in
        /// <paramref name="view"/> gets no heading, and <paramref name="view"/>
        /// itself is left untouched.
        /// </summary>
        internal static System.Collections.Generic.List<BookEntry> ReferenceRows(System.Collections.Generic.List<BookEntry> view, (string Group, string Detail)[] groups)
        {
            // The lookup is ordinal, so group names must match the given headings exactly. Entries
            // whose group is not listed in groups get no row.
            var byGroup = view.ToLookup(entry => entry.Group, StringComparer.Ordinal);
            var rows = new System.Collections.Generic.List<BookEntry>();
            foreach ((string group, string detail) in groups)
            {
                var members = byGroup[group];
                int count = members.Count();
                if (count == 0)
                    continue;
                // A heading row has no Id. The member count travels in StationLevel.
                rows.Add(new BookEntry { Name = group, Detail = detail, StationLevel = count });
                // Members keep their order from view.
                rows.AddRange(members);
            }

            return rows;
        }

        public sealed class SourceIndex
        {
            private readonly Dictionary<string, List<BookSource>> _by = new Dictionary<string, List<BookSource>>(StringComparer.OrdinalIgnoreCase);

            public void Add(string itemPrefab, BookSource source)
            {
                // An item prefab or source name that is null or empty is ignored.
                if (string.IsNullOrEmpty(itemPrefab) || string.IsNullOrEmpty(source.Name))
                    return;
                List<BookSource> sources;
                if (!_by.TryGetValue(itemPrefab, out sources))
                    _by[itemPrefab] = sources = new List<BookSource>();
                // A source is a duplicate only when its kind, name and detail all match exactly.
                // Prefab keys, by contrast, ignore case.
                foreach (BookSource existing in sources)
                    if (existing.Kind == source.Kind && existing.Name == source.Name && existing.Detail == source.Detail)
                        return;
                sources.Add(source);
            }

            public BookSource[] For(string itemPrefab)
            {
                List<BookSource> sources;
                if (string.IsNullOrEmpty(itemPrefab) || !_by.TryGetValue(itemPrefab, out sources))
                    return new BookSource[0];
                // A fresh sorted array is built on each call, grouped by kind and then name.
                return sources.OrderBy(s => s.Kind)
                    .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(s => s.Detail, StringComparer.Ordinal)
                    .ToArray();
            }
        }

        public struct CurveKey
        {
            public float Time;
            public float Value;
            public float InTangent;
            public float OutTangent;
            public float InWeight;
            public float OutWeight;
            public int WeightedMode;
        }
    }
}
