using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CyriBex.UI;
using TMPro;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>Reads and composes the CyriBex HUD status effect rows.</summary>
    public static class HudEffectBoard
    {
        /// <summary>
        /// One row of the status list. Hidden drops a native row before ordering. Cozy marks the
        /// comfort row, whose name and tip Compose replaces. Seconds orders native rows and drives
        /// their clock.
        /// </summary>
        public sealed class Line
        {
            public string Name = "";
            public string Time = "";
            public string Detail = "";
            public string Tip = "";
            public Sprite Icon;
            public HudEffectTone Tone = HudEffectTone.Dim;
            public float Seconds;
            public bool Hidden;
            public bool Cozy;
        }

        /// <summary>
        /// Buffers shared by every call and reused each time, so calls must not overlap.
        /// </summary>
        static readonly List<Piece> ComfortNear = new List<Piece>();
        static readonly List<ComfortSource> ComfortSorted = new List<ComfortSource>();
        static readonly List<string> ComfortNames = new List<string>();
        /// <summary>
        /// Runs on the live effect list before any filtering, so it can add or remove effects that
        /// later become rows.
        /// </summary>
        public static Action<Player, List<StatusEffect>> Feed;

        /// <summary>The Comfort row label: the rested status's own name beside the number.</summary>
        public static string ComfortLabel(string word, int level)
        {
            return word + " " + level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>How long sleeping for a comfort level lasts, in seconds: the rested status's own two numbers.</summary>
        public static float RestedSeconds(int comfort, float baseSeconds, float perLevel)
        {
            // Example: comfort 3, base 300, per level 60 gives 300 + 2 * 60 = 420 seconds.
            return baseSeconds + (comfort - 1) * perLevel;
        }

        /// <summary>The comfort row's tip: how much rested you actually get, not the formula.</summary>
        public static string ComfortTip(int comfort, float baseSeconds, float perLevel)
        {
            float minutes = RestedSeconds(comfort, baseSeconds, perLevel) / 60f;
            // Whole minutes are used when within 0.02 of a minute, about 1.2 seconds. 420 s gives
            // "Grants 7 minutes", while 450 s is 7.5 and falls through to "7:30".
            int rounded = (int)Math.Round(minutes);
            if (Math.Abs(minutes - rounded) < 0.02f)
            {
                return rounded == 1
                    ? Lang.T("core.comfort_rested_minute", "Grants 1 minute of Rested.")
                    : Lang.T("core.comfort_rested_minutes", "Grants {0} minutes of Rested.", rounded);
            }
            return Lang.T("core.comfort_rested_time", "Grants {0} of Rested.", Clock(minutes * 60f));
        }

        /// <summary>Comfort group first, then higher comfort, then the name decides ties.</summary>
        public static int ComfortOrder(ComfortSource a, ComfortSource b)
        {
            // Group ascending, then comfort descending, then name in reverse ordinal order. The
            // highest-comfort piece of a group therefore comes first, and equal names end up next
            // to each other.
            if (a.Group != b.Group) return a.Group.CompareTo(b.Group);
            if (a.Comfort != b.Comfort) return b.Comfort.CompareTo(a.Comfort);
            return string.CompareOrdinal(b.Name, a.Name);
        }

        /// <summary>Which ordered comfort pieces count for the displayed comfort: only in shelter, the first piece of each named group, no repeated name, none without comfort or name.</summary>
        public static void ContributingComfort(IList<ComfortSource> sorted, bool inShelter,
            List<string> names)
        {
            // Out of shelter or with no input, the list is still cleared, so it ends empty rather
            // than stale.
            if (names == null) return;
            names.Clear();
            if (!inShelter || sorted == null) return;
            for (int i = 0; i < sorted.Count; i++)
            {
                ComfortSource source = sorted[i];
                if (i > 0)
                {
                    ComfortSource previous = sorted[i - 1];
                    // Only the immediate predecessor is compared, so this relies on the
                    // ComfortOrder sort. Group 0 means ungrouped: each such piece counts unless it
                    // repeats the previous name.
                    if ((source.Group != 0 && source.Group == previous.Group)
                        || source.Name == previous.Name)
                        continue;
                }
                // The group and name checks above run first, so a skipped piece still blocks later
                // members of its group. The sort has already put the group's best piece first.
                if (source.Comfort <= 0) continue;
                if (source.Name.Length == 0) continue;
                names.Add(source.Name);
            }
        }

        /// <summary>The comfort effect's card: the rested explanation, then each counted comfort piece's name on its own line.</summary>
        public static string ComfortCardText(int comfort, float baseSeconds, float perLevel,
            IList<string> pieces)
        {
            string explanation = ComfortTip(comfort, baseSeconds, perLevel);
            if (pieces == null || pieces.Count == 0) return explanation;
            StringBuilder sb = new StringBuilder(explanation);
            for (int i = 0; i < pieces.Count; i++)
            {
                string piece = pieces[i];
                // Blank names are skipped so the card gets no empty lines.
                if (string.IsNullOrEmpty(piece)) continue;
                sb.Append('\n').Append(piece);
            }
            return sb.ToString();
        }

        /// <summary>The comfort effect's hover card: the game's own reading of the player's comfort, then the localized names of the comfort pieces that count nearby.</summary>
        public static string ComfortHover(Player player)
        {
            if (player == null) return "";
            // Refreshes the rested numbers before the tip is computed from them.
            RestedSpan();
            int comfort = player.GetComfortLevel();
            ComfortNames.Clear();
            // Outside shelter no pieces are listed, which matches ContributingComfort's rule.
            if (player.InShelter())
            {
                ComfortNear.Clear();
                Piece.GetAllComfortPiecesInRadius(player.transform.position, 10f, ComfortNear);
                ComfortSorted.Clear();
                for (int i = 0; i < ComfortNear.Count; i++)
                {
                    Piece piece = ComfortNear[i];
                    if (piece == null) continue;
                    ComfortSorted.Add(new ComfortSource(piece.m_name, (int)piece.m_comfortGroup,
                        piece.GetComfort()));
                }
                // Must run before ContributingComfort, which only compares neighbours.
                ComfortSorted.Sort((a, b) => ComfortOrder(a, b));
                ContributingComfort(ComfortSorted, true, ComfortNames);
                // Localized after selection, so ordering and duplicate checks use the raw tokens.
                for (int i = 0; i < ComfortNames.Count; i++) ComfortNames[i] = Local(ComfortNames[i]);
            }
            return ComfortCardText(comfort, _baseTtl, _perLevel, ComfortNames);
        }

        /// <summary>Seconds as a countdown, "m:ss" or plain seconds under a minute, or "" when there is nothing left.</summary>
        public static string Clock(float time)
        {
            // NaN, zero and negative all mean no countdown.
            if (float.IsNaN(time) || time <= 0f) return "";
            // Rounded up, so 0.2 s shows "1" and 59.5 s shows "1:00". Example: 125.3 becomes 126,
            // shown as "2:06".
            int seconds = (int)Math.Ceiling(time);
            int minutes = seconds / 60;
            seconds -= minutes * 60;
            return minutes > 0
                ? minutes.ToString(CultureInfo.InvariantCulture) + ":"
                    + seconds.ToString("00", CultureInfo.InvariantCulture)
                : seconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The hover card's countdown line from a clock value: "" when there is none, the shared Time left sentence when it holds a digit, otherwise the text as it is.</summary>
        public static string TimeCaption(string time)
        {
            if (string.IsNullOrEmpty(time)) return "";
            for (int i = 0; i < time.Length; i++)
            {
                // Any digit counts as a countdown. Text without digits, such as a ready word, is
                // returned unchanged.
                if (time[i] < '0' || time[i] > '9') continue;
                return Lang.T("core.effect_time_left", "Time left {0}", time);
            }
            return time;
        }

        public static string Applied()
        {
            return Lang.T("core.effect_applied", "This is affecting you.");
        }

        /// <summary>A tooltip's body under its own name line, or "" when there is nothing further than the icon already shows: a blank tooltip, or one that is only the name.</summary>
        public static string Body(string tooltip, string name)
        {
            if (string.IsNullOrWhiteSpace(tooltip)) return "";
            // Tags are stripped only for the comparisons; the returned text keeps its tags.
            string plain = Plain(tooltip).Trim();
            if (plain.Length == 0) return "";
            if (string.Equals(plain, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return "";

            return tooltip.Trim();
        }

        /// <summary>The first line of a possibly HTML-bearing string, tags out: the foot summary of a longer reading.</summary>
        public static string FirstLine(string text)
        {
            string plain = Plain(text).Trim();
            // Plain keeps newlines, so the split happens on the tag-free text.
            int i = plain.IndexOf('\n');
            return (i < 0 ? plain : plain.Substring(0, i)).Trim();
        }

        /// <summary>A row's value colour from its tone.</summary>
        public static Color ToneColor(HudEffectTone tone)
        {
            switch (tone)
            {
                case HudEffectTone.Ready: return Theme.Good;
                case HudEffectTone.Harmful: return Theme.Bad;
                case HudEffectTone.Normal: return Theme.Text;
                default: return Theme.HudDim;
            }
        }

        /// <summary>Whether a native effect still gets its own row: not when the shown mead countdown already covers it, nor when it is the selected guardian power without a timer.</summary>
        public static bool ShowNative(StatusEffect effect, bool foodShown, int guardianHash)
        {
            if (effect == null) return false;
            int hash = effect.NameHash();
            // All three must hold: the food panel is shown, the effect is listed there, and it
            // counts as a mead effect.
            if (foodShown && MeadCountdown.Shown.Contains(hash) && MeadCountdown.IsEffect(hash)) return false;

            // A hash of 0 means no guardian power is selected and never matches.
            return HudEffectRows.KeepNativeEffect(effect.m_ttl, guardianHash != 0 && hash == guardianHash);
        }

        static readonly List<StatusEffect> Effects = new List<StatusEffect>();
        static readonly List<Line> Natives = new List<Line>();
        static readonly List<Line> Added = new List<Line>();
        static readonly List<HudEffectRows.Row> Rows = new List<HudEffectRows.Row>();

        /// <summary>Composes the view list: the natives in countdown order, then the added lines; hidden natives are dropped. The comfort line takes the comfort label and the comfort tip.</summary>
        public static void Compose(IList<Line> natives, int comfort, string comfortWord,
            string comfortTip, IList<Line> added, IList<Line> dest)
        {
            // dest is cleared before natives and added are read, so it must be a different list
            // from both.
            dest.Clear();
            int count = natives == null ? 0 : natives.Count;
            List<int> indices = new List<int>(count);
            List<float> seconds = new List<float>(count);
            for (int i = 0; i < count; i++)
            {
                Line row = natives[i];
                if (row == null || row.Hidden) continue;
                indices.Add(i);
                // Untimed and expired rows sort as 0.
                seconds.Add(row.Seconds > 0f ? row.Seconds : 0f);
            }

            int[] order = new int[indices.Count];
            int[] ties = new int[indices.Count];
            // order[i] indexes into the filtered indices list, not into natives directly.
            EffectMath.Order(seconds, indices.Count, order, ties);
            for (int i = 0; i < indices.Count; i++)
            {
                Line row = natives[indices[order[i]]];
                Line line = new Line
                {
                    Icon = row.Icon,
                    Tone = HudEffectTone.Dim,
                };
                // The comfort row gets no clock; the level in its name stands in for one.
                if (row.Cozy)
                {
                    line.Name = ComfortLabel(comfortWord, comfort);
                    line.Tip = comfortTip ?? "";
                }
                else
                {
                    line.Name = row.Name ?? "";
                    line.Time = Clock(row.Seconds);
                    line.Tip = row.Tip ?? "";
                }
                // Set after Tip, since the detail is derived from it.
                line.Detail = RowDetail(line.Tip);
                dest.Add(line);
            }

            if (added == null) return;

            for (int i = 0; i < added.Count; i++)
            {
                Line row = added[i];
                if (row == null) continue;
                // Copied so dest never shares Line objects with the inputs. Detail is taken as
                // given rather than derived from the tip.
                dest.Add(new Line
                {
                    Name = row.Name ?? "",
                    Time = row.Time ?? "",
                    Detail = row.Detail ?? "",
                    Tip = row.Tip ?? "",
                    Icon = row.Icon,
                    Tone = row.Tone,
                });
            }
        }

        /// <summary>Reads the whole HUD feed into dest: the game's active status effects, passed through the Feed hook first, then the rows set through HudEffectRows, ending with the selected guardian power when no row stands for it.</summary>
        public static void Read(Player player, List<Line> dest)
        {
            if (dest == null) return;

            dest.Clear();
            if (player == null || player.GetSEMan() == null) return;

            Effects.Clear();
            player.GetSEMan().GetHUDStatusEffects(Effects);
            // Hook output is filtered below like any native effect.
            Feed?.Invoke(player, Effects);
            StatusEffect signature;
            float cooldown;
            // Read before filtering, because ShowNative needs the guardian hash.
            player.GetGuardianPowerHUD(out signature, out cooldown);
            int guardianHash = signature != null ? signature.NameHash() : 0;
            bool foodShown = HudShell.FoodShown;
            RestedSpan();
            int comfort = player.GetComfortLevel();
            string comfortWord = Local("$se_rested_comfort");
            string comfortTip = ComfortTip(comfort, _baseTtl, _perLevel);
            Natives.Clear();
            for (int i = 0; i < Effects.Count; i++)
            {
                StatusEffect effect = Effects[i];
                if (effect == null || string.IsNullOrEmpty(effect.m_name)) continue;
                if (!ShowNative(effect, foodShown, guardianHash)) continue;
                string name = Local(effect.m_name);
                bool cozy = effect is SE_Cozy;
                // The comfort row's tip is only the rested explanation; the piece list is added by
                // ComfortHover.
                string tip = cozy ? comfortTip : Describe(effect, name);
                Natives.Add(new Line
                {
                    Name = name,
                    Seconds = effect.m_ttl > 0f ? Mathf.Max(0.01f, effect.GetRemaningTime()) : 0f,
                    Icon = effect.m_icon,
                    Cozy = cozy,
                    Tip = tip,
                });
            }

            Added.Clear();
            HudEffectRows.CopyShown(Rows);
            // CopyShown always puts the selected guardian row last, so checking the last entry is
            // enough.
            bool selectedGuardian = Rows.Count > 0 && Rows[Rows.Count - 1].SelectedGuardian;
            for (int i = 0; i < Rows.Count; i++)
            {
                Added.Add(FromRow(Rows[i]));
            }
            // The game's own guardian power is added only when no HudEffectRows row claims that
            // place.
            if (!selectedGuardian && signature != null)
                Added.Add(FromGuardian(signature, cooldown));

            Compose(Natives, comfort, comfortWord, comfortTip, Added, dest);
        }

        static Line FromRow(HudEffectRows.Row row)
        {
            string name = row.Name ?? "";
            // Only the tip uses the cleaned body; Detail keeps the row's raw text.
            string detail = Body(row.Detail, name);
            return new Line
            {
                Name = name,
                Time = row.Time ?? "",
                Detail = row.Detail ?? "",
                Tip = string.IsNullOrEmpty(detail) ? Applied() : detail,
                Icon = row.Icon,
                Tone = row.Tone,
            };
        }

        static Line FromGuardian(StatusEffect guardian, float cooldown)
        {
            string name = Local(guardian.m_name);
            string tip = Local(guardian.GetTooltipString());
            string detail = Body(tip, name);
            // A zero or negative cooldown counts as ready.
            bool ready = cooldown <= 0f;
            return new Line
            {
                Name = name,
                Time = ready ? Local("$hud_ready") : Clock(cooldown),
                Detail = FirstLine(detail),
                Tip = string.IsNullOrEmpty(detail) ? Applied() : tip.Trim(),
                Icon = guardian.m_icon,
                Tone = ready ? HudEffectTone.Ready : HudEffectTone.Normal,
            };
        }

        /// <summary>A row's rail detail: the first line of its tip, but not the plain "this is affecting you" line, which stays in the tip only.</summary>
        static string RowDetail(string tip)
        {
            string line = FirstLine(tip);
            // The applied sentence is compared after localization, the same text Applied returns
            // elsewhere.
            return line.Length == 0 || line == Applied() ? "" : line;
        }

        /// <summary>A native status effect's description for its card: its own tooltip body, else the environment sentence, else the applied line.</summary>
        static string Describe(StatusEffect effect, string name)
        {
            string own = Body(Local(effect.GetTooltipString()), name);
            if (!string.IsNullOrEmpty(own)) return own;

            // Falls back to the status object's own name when the localization token is not known.
            string known = EnvironmentLine(effect.m_name, effect.name);
            if (!string.IsNullOrEmpty(known)) return known;

            return Applied();
        }

        /// <summary>The sentences for the environmental effects, keyed by the m_name token or the status asset's own name. Empty for anything else.</summary>
        internal static string EnvironmentLine(string token, string asset)
        {
            string line = LineFor(Bare(token));
            return line.Length > 0 ? line : LineFor(asset ?? "");
        }

        static string Bare(string token)
        {
            // Only one leading '$' is removed, so "$se_wet_name" matches "se_wet_name".
            return string.IsNullOrEmpty(token) ? "" : token[0] == '$' ? token.Substring(1) : token;
        }

        static string LineFor(string key)
        {
            switch (key)
            {
                case "se_fire_name":
                case "CampFire":
                    return Lang.T("core.effect_fire", "Warm from a cozy fire.");
                case "se_warm_name":
                case "Warm":
                    return Lang.T("core.effect_warm", "You are warm.");
                case "se_shelter_name":
                case "Shelter":
                    return Lang.T("core.effect_shelter", "You are sheltered from the weather.");
                case "se_wet_name":
                case "Wet":
                    return Lang.T("core.effect_wet", "Lowers your health and stamina regeneration.");
                case "se_cold_name":
                case "Cold":
                    return Lang.T("core.effect_cold", "Lower health and stamina regeneration.");
                case "se_resting_name":
                case "Resting":
                    return Lang.T("core.effect_resting", "You are currently resting. Health and stamina regeneration are significantly higher.");
                case "se_rested_name":
                case "Rested":
                    return Lang.T("core.effect_rested", "You feel rested. Health and stamina regeneration are higher.");
                default:
                    return "";
            }
        }

        /// <summary>The data rested status's base and per-level duration, read again whenever the status table's size changes.</summary>
        static float _baseTtl = 300f;
        static float _perLevel = 60f;
        /// <summary>
        /// -1 forces the first call to scan. The count is stored before scanning, so a table
        /// without a rested status is not rescanned until its size changes. Until then the defaults
        /// or the last values found stay in use.
        /// </summary>
        static int _restedSeen = -1;

        static void RestedSpan()
        {
            var db = ObjectDB.instance;
            int count = db != null && db.m_StatusEffects != null ? db.m_StatusEffects.Count : 0;
            if (count == _restedSeen) return;
            _restedSeen = count;
            if (db == null) return;
            for (int i = 0; i < count; i++)
            {
                var rested = db.m_StatusEffects[i] as SE_Rested;
                if (rested == null) continue;
                _baseTtl = rested.m_baseTTL;
                _perLevel = rested.m_TTLPerComfortLevel;
                return;
            }
        }

        static string Local(string token)
        {
            // A null token comes back as "", never null.
            if (string.IsNullOrEmpty(token) || Localization.instance == null) return token ?? "";
            return Localization.instance.Localize(token);
        }

        /// <summary>A tooltip's plain text: status tooltips carry HTML colour tags the external card must not draw as words.</summary>
        static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '<') { sb.Append(text[i]); continue; }
                // Everything from '<' to the next '>' is dropped; a '<' without a closing '>'
                // stays as text. Example: "<color=red>Hot</color>" becomes "Hot".
                int close = text.IndexOf('>', i);
                if (close < 0) { sb.Append(text[i]); continue; }
                i = close;
            }
            return sb.ToString();
        }

        public struct ComfortSource
        {
            public string Name;
            public int Group;
            public int Comfort;

            public ComfortSource(string name, int group, int comfort)
            {
                // A null name becomes "", so the Length check and CompareOrdinal never see null.
                Name = name ?? "";
                Group = group;
                Comfort = comfort;
            }
        }
    }

    /// <summary>Public add and update API for CyriBex HUD status effect rows.</summary>
    public static class HudEffectRows
    {
        /// <summary>
        /// Insertion order is display order. Updates keep a row in place; new rows go to the end.
        /// </summary>
        internal static readonly List<Row> Rows = new List<Row>();

        internal sealed class Row
        {
            internal string Key;
            internal string Name;
            internal string Time;
            internal string Detail;
            internal Sprite Icon;
            internal HudEffectTone Tone;
            internal bool SelectedGuardian;
        }

        /// <summary>Adds or updates one row and sets its icon. A selected guardian row replaces any other selected guardian row, so picking another power swaps it instead of leaving both.</summary>
        public static void Set(string key, string name, Sprite icon, string time,
            HudEffectTone tone = HudEffectTone.Dim, bool selectedGuardian = false)
        {
            Row row = SetText(key, name, time, tone, selectedGuardian);
            if (row != null) row.Icon = icon;
        }

        internal static Row SetText(string key, string name, string time, HudEffectTone tone,
            bool selectedGuardian)
        {
            // A null or empty key is ignored and returns null, so Set skips the icon.
            if (string.IsNullOrEmpty(key)) return null;
            if (selectedGuardian)
            {
                // Runs backwards so RemoveAt does not skip entries. The row with this key survives
                // and is updated below.
                for (int i = Rows.Count - 1; i >= 0; i--)
                    if (Rows[i].SelectedGuardian && Rows[i].Key != key) Rows.RemoveAt(i);
            }
            Row row = Find(key);
            if (row == null)
            {
                row = new Row { Key = key };
                Rows.Add(row);
            }
            row.Name = name ?? "";
            row.Time = time ?? "";
            row.Tone = tone;
            // Calling again without the flag turns the row back into an ordinary one.
            row.SelectedGuardian = selectedGuardian;
            return row;
        }

        /// <summary>Sets a row's detail line.</summary>
        public static void SetDetail(string key, string detail)
        {
            Row row = Find(key);
            // Does nothing for an unknown key, so Set must come first.
            if (row != null) row.Detail = detail ?? "";
        }

        internal static Row Find(string key)
        {
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i].Key == key) return Rows[i];
            return null;
        }

        /// <summary>Takes a row off the feed.</summary>
        public static void Remove(string key)
        {
            for (int i = Rows.Count - 1; i >= 0; i--)
                if (Rows[i].Key == key) Rows.RemoveAt(i);
        }

        internal static void Clear()
        {
            Rows.Clear();
        }

        internal static void CopyShown(List<Row> dest)
        {
            dest.Clear();
            Row guardian = null;
            for (int i = 0; i < Rows.Count; i++)
            {
                Row row = Rows[i];
                if (row.SelectedGuardian)
                {
                    // Only the first selected guardian row is kept, and it is always moved to the
                    // end.
                    if (guardian == null) guardian = row;
                    continue;
                }
                dest.Add(row);
            }
            if (guardian != null) dest.Add(guardian);
        }

        /// <summary>A native effect stays unless it is the selected guardian power without a timer.</summary>
        public static bool KeepNativeEffect(float ttl, bool selectedGuardian)
        {
            // A timed effect is always kept; only an untimed selected guardian is dropped.
            return ttl != 0f || !selectedGuardian;
        }
    }
}
