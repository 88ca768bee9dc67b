using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Core
{
    /// <summary>The accumulating pickup notification, decoupled from Valheim and Unity.
    /// Each collected object is one row holding a running total; a repeat bumps
    /// the amount and restarts the hold timer. At most four rows show at once,
    /// the fifth waiting, and a row fades when the hold runs out.
    /// Parsing Valheim's "$msg_added" and "$msg_skillup" formats lives here too.</summary>
    public sealed class PickupFeed
    {
        public sealed class Row
        {
            public string Key;
            public string Name;
            public string Total;
            public string Shown;
            public string Gained;
            public int Amount;
            public float Born;
            public object Icon;
            public bool Unlock;
            public bool New;
            public string ItemKey;
            public string BuildTopic;
            public float EventAt;
            public List<Notice> Notices;
        }

        public sealed class Notice
        {
            public string Topic;
            public string Description;
            public object Icon;
        }

        public const int MaxRows = 4;
        public const float Hold = 3.5f, Fade = 1f, Pitch = 52f;
        public const float IconSize = 36f, TextSize = 20f, TotalSize = 16f, Width = 420f;
        public const float StackGap = 10f, Drop = 50f;
        public const float UnlockMoment = 0.25f;
        public const string Added = "$msg_added ", SkillUp = "$msg_skillup ";

        // Clearance for a stacked element: past the element above when that has
        // one, else the element it follows - one gap either way, from the actual
        // bottoms rather than from a constant.
        public static float Below(float precedingBottom, float? otherBottom = null)
        {
            // E.g. preceding bottom 100 and other bottom 120 give 130.
            return Math.Max(precedingBottom, otherBottom ?? precedingBottom) + StackGap;
        }

        private readonly List<Row> _rows = new List<Row>();
        private readonly Queue<Row> _pending = new Queue<Row>();

        public IList<Row> Rows { get { return _rows; } }

        public bool HasPendingUnlocks
        {
            get
            {
                foreach (Row row in _pending)
                {
                    if (row.Notices != null && row.Notices.Count > 0) return true;
                }
                return false;
            }
        }

        public Row Add(string key, string name, int amount, string total, float now, object icon = null)
        {
            Expire(now);
            Row row = null;
            // The last match wins. A queued match stays queued.
            foreach (Row r in _rows) if (r.Key == key) row = r;
            if (row == null) foreach (Row r in _pending) if (r.Key == key) row = r;
            if (row == null && key != null && key.StartsWith("item:", StringComparison.Ordinal))
            {
                // A pickup within UnlockMoment of its item's unlock joins that unlock row rather
                // than opening a second one.
                row = Find(r => r.Unlock && r.ItemKey == key && now - r.EventAt <= UnlockMoment);
            }
            if (row == null)
            {
                row = new Row { Key = key, Name = name, Icon = icon };
                Enqueue(row);
            }
            else if (_rows.Remove(row)) _rows.Add(row);
            if (row.Unlock)
            {
                // A first pickup merged with its already-posted unlock becomes a
                // normal item row that keeps its notices.
                row.Unlock = false;
                row.New = true;
                row.Key = key;
            }
            row.Name = name;
            // Negative amounts are ignored, so the total never drops.
            row.Amount += Math.Max(0, amount);
            row.Shown = Text(row.Name, row.Amount);
            // This is the running total, e.g. pickups of 2, 2 and 2 give "+6".
            row.Gained = row.Amount > 0 ? "+" + row.Amount.ToString(CultureInfo.InvariantCulture) : "";
            row.Total = total;
            row.Born = now;
            if (icon != null) row.Icon = icon;
            return row;
        }

        public static string UnlockText(string topic, string name) { return topic + ": " + name; }

        public static string UnlockItemKey(string topic, string name)
        {
            // Only these three topics tie an unlock to an item row.
            return topic == "$msg_newitem" || topic == "$msg_newmaterial" || topic == "$msg_newtrophy"
                ? "item:" + name : null;
        }

        public Row RecordUnlock(string topic, string name, float now, object icon, Func<string, string> localize, Action<string> log, string buildTopic)
        {
            log(UnlockText(topic, name));
            // The log gets the raw topic and name, and the item key is built from the raw name so
            // it can match raw pickup keys. Only the row text is localized.
            return AddUnlock(localize(topic), localize(name), now, icon,
                UnlockItemKey(topic, name), topic == "$msg_newpiece" ? buildTopic : null);
        }

        private Row Find(Predicate<Row> matches)
        {
            foreach (Row row in _rows) if (matches(row)) return row;
            foreach (Row row in _pending) if (matches(row)) return row;
            return null;
        }

        private void Remove(Row row)
        {
            if (_rows.Remove(row)) return;
            // Queue has no removal, so it is rotated once with the count taken up front. The other
            // rows keep their order.
            for (int i = _pending.Count; i > 0; i--)
            {
                Row queued = _pending.Dequeue();
                if (queued != row) _pending.Enqueue(queued);
            }
        }

        public Row AddUnlock(string topic, string name, float now, object icon = null, string itemKey = null, string buildTopic = null)
        {
            Expire(now);
            var notice = new Notice { Topic = topic, Description = name, Icon = icon };
            if (itemKey != null)
            {
                // An item already on screen or queued takes the notice itself. It is flagged New
                // and its hold restarts.
                var existing = Find(r => !r.Unlock && r.Key == itemKey);
                if (existing != null)
                {
                    existing.New = true;
                    existing.Born = now;
                    (existing.Notices ?? (existing.Notices = new List<Notice>())).Add(notice);
                    return existing;
                }
            }
            if (buildTopic != null)
            {
                // The window is measured from each row's own EventAt, which is never moved, so a
                // burst groups only within 0.25s of its first unlock.
                Row first = Find(r => r.BuildTopic == buildTopic && now - r.EventAt <= UnlockMoment);
                if (first != null)
                {
                    Row second = Find(r => r != first && r.BuildTopic == buildTopic
                        && now - r.EventAt <= UnlockMoment);
                    // Grouping starts only with the third unlock of one build topic inside
                    // UnlockMoment. Two stay as separate rows; the third folds the second into the
                    // first and relabels it with the count, e.g. topic + ": 3".
                    bool seen = second != null || first.Notices.Count > 1;
                    if (seen)
                    {
                        if (second != null)
                        {
                            first.Notices.AddRange(second.Notices);
                            Remove(second);
                        }
                        first.Notices.Add(notice);
                        first.Name = first.Shown = UnlockText(buildTopic, first.Notices.Count.ToString(
                            CultureInfo.InvariantCulture));
                        first.Born = now;
                        return first;
                    }
                }
            }
            // Every unlock row shares this key, so item pickups find them through ItemKey, never
            // through Key.
            Row row = new Row { Key = "unlock:", Name = UnlockText(topic, name), Unlock = true,
                Icon = icon, Born = now, EventAt = now, Gained = "", ItemKey = itemKey,
                BuildTopic = buildTopic, Notices = new List<Notice> { notice } };
            row.Shown = row.Name;
            Enqueue(row);
            return row;
        }

        private void Enqueue(Row row)
        {
            if (_rows.Count < MaxRows) _rows.Add(row);
            else _pending.Enqueue(row);
        }

        /// <summary>Takes the notices of all queued rows. Queued unlock rows are
        /// dropped; item rows keep their queued place without their notices.</summary>
        public List<Notice> TakePendingUnlocks()
        {
            var result = new List<Notice>();
            // The count is fixed before re-enqueueing so each row is visited once.
            for (int i = _pending.Count; i > 0; i--)
            {
                Row row = _pending.Dequeue();
                if (row.Notices != null)
                {
                    result.AddRange(row.Notices);
                    row.Notices = null;
                    row.New = false;
                }
                // Unlock rows leave the queue; item rows return in their old order.
                if (!row.Unlock) _pending.Enqueue(row);
            }
            return result;
        }

        /// <summary>Hold timers run on game time, which pauses while Valheim is
        /// paused: the span is given back when the game resumes.</summary>
        public void Pause(float now, float since)
        {
            float span = now - since;
            if (span <= 0f) return;
            // Only shown rows shift; queued rows are retimed when promoted in Expire.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Born += span;
        }

        public void Expire(float now)
        {
            // Walks backwards so RemoveAt does not skip rows.
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                if (Done(now - _rows[i].Born)) _rows.RemoveAt(i);
            }
            // A vacated slot takes the next waiting pickup, freshly timed.
            while (_rows.Count < MaxRows && _pending.Count > 0)
            {
                Row row = _pending.Dequeue();
                row.Born = now;
                _rows.Add(row);
            }
        }

        public void Clear()
        {
            _rows.Clear();
            _pending.Clear();
        }

        /// <summary>Drops the shown rows and every queued row that carries no
        /// unlock notices.</summary>
        public void Attach()
        {
            _rows.Clear();
            for (int i = _pending.Count; i > 0; i--)
            {
                Row row = _pending.Dequeue();
                // Only queued rows with notices survive.
                if (row.Notices != null && row.Notices.Count > 0) _pending.Enqueue(row);
            }
        }

        public static float Alpha(float age)
        {
            if (age <= Hold) return 1f;
            if (age >= Hold + Fade) return 0f;
            // E.g. age 4.0 gives 1 - 0.5/1 = 0.5.
            return 1f - (age - Hold) / Fade;
        }

        /// <summary>
        /// Matches the point where Alpha reaches 0.
        /// </summary>
        public static bool Done(float age) { return age >= Hold + Fade; }
        public static bool IsSkill(Row row) { return row != null && row.Key != null && row.Key.StartsWith("skill:", StringComparison.Ordinal); }

        // One pitch for every row.
        public static float Height(Row row) { return Pitch; }
        public static string AmountText(Row row) { return (row != null ? row.Gained : null) ?? ""; }

        public static float Top(IList<Row> rows, int index)
        {
            float top = 0f;
            // Sums the rows above index and stops at the list end, e.g. index 2 gives 104.
            for (int i = 0; rows != null && i < index && i < rows.Count; i++)
                top += Height(rows[i]);
            return top;
        }

        /// <summary>The display string: the name, plus "+N" once the total is
        /// positive; with no amount it is just the name.</summary>
        public static string Text(string name, int amount)
        {
            return amount > 0 ? name + " +" + amount.ToString(CultureInfo.InvariantCulture) : (name ?? "");
        }

        /// <summary>Classify a raw notification.
        ///   "$msg_added Wood"       -> item,  token "Wood"
        ///   "$msg_skillup $skill_x: 2" or "$msg_skillup Literature: 3"
        ///                            -> skill, token "Literature", value "3"
        /// Anything else is text.</summary>
        public static void Parse(string raw, out string kind, out string token, out string value)
        {
            kind = "text";
            token = raw ?? "";
            value = null;
            // Null or empty input is text with an empty token.
            if (string.IsNullOrEmpty(raw)) return;

            if (raw.StartsWith(Added, StringComparison.Ordinal))
            {
                kind = "item";
                // Added ends in a space, so a bare "$msg_added" stays text.
                token = raw.Substring(Added.Length).Trim();
                return;
            }
            if (raw.StartsWith(SkillUp, StringComparison.Ordinal))
            {
                kind = "skill";
                string body = raw.Substring(SkillUp.Length);
                // The last colon splits, so "$skill_x: 2" gives token "$skill_x" and value "2".
                // With no colon the value stays null.
                int colon = body.LastIndexOf(':');
                token = (colon >= 0 ? body.Substring(0, colon) : body).Trim();
                value = colon >= 0 ? body.Substring(colon + 1).Trim() : null;
            }
        }
    }
}
