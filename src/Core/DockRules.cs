using System;
using System.Collections.Generic;
using System.Text;

namespace CyriBex.Core
{
    /// <summary>Layout and line-picking rules for the information dock.</summary>
    public static class DockRules
    {
        public const int MaxLines = 3, MaxTracked = 3;
        public const float LineSize = 15f, SmallSize = 13f;
        public const float TrackedSize = 14f, HeadSize = 11f, RowHeight = 20f;
        public const float CaptionPadX = 8f, CaptionPadY = 4f;
        public const float JoinWidth = 184f;
        /// <summary>Separator used when two lines share one row.</summary>
        public const string JoinSeparator = " · ";

        /// <summary>The first line is taller; every other line holds its reserved height.</summary>
        public static float LineHeight(int row) => row == 0 ? 22f : RowHeight;

        /// <summary>Whether a joined line's measured width fits the join width.</summary>
        public static bool JoinFits(float textWidth) => textWidth >= 0f && textWidth <= JoinWidth;

        /// <summary>
        /// Digit runs collapse to one '#' and PM is read as AM, so "3:05 PM" and "12:40 AM" both
        /// give "#:# AM" and share a cached fit.
        /// </summary>
        public static string JoinKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var key = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsDigit(text[i]))
                {
                    // Each run of digits becomes one '#', so changing numbers reuse the last fit.
                    if (i == 0 || !char.IsDigit(text[i - 1])) key.Append('#');
                    continue;
                }
                key.Append(text[i]);
            }
            return key.Replace(" PM", " AM").ToString();
        }

        /// <summary>
        /// Every digit run becomes at least two '8's and AM or PM becomes MM, so "7:05 PM" is
        /// measured as "88:88 MM", the same wide form one-digit and two-digit values share.
        /// </summary>
        public static string JoinStandIn(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var standIn = new StringBuilder(text.Length + 4);
            for (int i = 0; i < text.Length;)
            {
                if (!char.IsDigit(text[i]))
                {
                    standIn.Append(text[i++]);
                    continue;
                }
                int start = i;
                while (i < text.Length && char.IsDigit(text[i])) i++;
                standIn.Append('8', Math.Max(2, i - start));
            }
            return standIn.Replace(" AM", " MM").Replace(" PM", " MM").ToString();
        }

        /// <summary>Removes a trailing separator and weather name when the text already
        /// ends with them; any other text is returned unchanged.</summary>
        public static string WithoutRepeatedWeather(string text, string weatherName)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(weatherName))
                return text;
            string suffix = JoinSeparator + weatherName;
            // Matching ignores case.
            return text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? text.Substring(0, text.Length - suffix.Length)
                : text;
        }

        /// <summary>
        /// Example: preferred 17.2 with minimum 20 gives 20; preferred 23.1 gives 24.
        /// </summary>
        public static float MeasuredHeight(float minimum, float preferred) =>
            Math.Max(minimum, (float)Math.Ceiling(preferred));
        public static float CaptionWidth(float textWidth, float maxWidth)
        {
            // A negative text width counts as zero and padding adds 16; a maxWidth of zero or less
            // means no cap.
            float width = (textWidth < 0f ? 0f : textWidth) + 2f * CaptionPadX;
            if (maxWidth > 0f && width > maxWidth) width = maxWidth;
            return width;
        }

        /// <summary>Stacked height of the first <paramref name="lines"/> rows, before the caption padding.</summary>
        public static float CaptionBlock(int lines)
        {
            if (lines <= 0) return 0f;
            int count = lines < MaxLines ? lines : MaxLines;
            float height = 0f;
            // Three or more lines give 22 + 20 + 20 = 62, and CaptionHeight adds 8 for 70.
            for (int i = 0; i < count; i++) height += LineHeight(i);
            return height;
        }

        /// <summary>Caption block of the first <paramref name="lines"/> rows plus vertical padding
        /// on both sides; zero when there is nothing to label.</summary>
        public static float CaptionHeight(int lines)
        {
            float block = CaptionBlock(lines);
            return block > 0f ? block + 2f * CaptionPadY : 0f;
        }

        public struct Line
        {
            public string Id;
            /// <summary>Id of the line this one joins onto when both are shown.</summary>
            public string JoinTo;
            public int Order;
            public int Sequence;
            public string Text;

            public Line(string id, int order, int sequence, string text, string joinTo = null)
            {
                Id = id; Order = order; Sequence = sequence; Text = text; JoinTo = joinTo;
            }
        }

        /// <summary>Caches whether a joined line fits, keyed by its text with digit runs
        /// collapsed; measures a stand-in with widened digits.</summary>
        public sealed class JoinFit
        {
            private string _key;
            private bool _fits;

            public bool Fits(string text, Func<string, float> measure)
            {
                string key = JoinKey(text);
                if (_key != null && key == _key) return _fits;
                _key = key;
                _fits = measure == null || JoinFits(measure(JoinStandIn(text)));
                return _fits;
            }

            public void Reset() => _key = null;
        }

        /// <summary>Highest-priority non-empty rows, capped; ties keep arrival order. A row that
        /// names a target already shown is joined onto that row when <paramref name="fits"/>
        /// accepts the result (or is not supplied); otherwise it takes the next free row.</summary>
        public static List<string> Pick(IList<Line> lines, int max, Func<string, bool> fits = null)
        {
            var live = new List<Line>();
            if (lines != null)
                foreach (Line l in lines)
                    if (!string.IsNullOrEmpty(l.Text)) live.Add(l);
            // Sequence breaks Order ties, which keeps arrival order even though List.Sort is
            // unstable.
            live.Sort((a, b) => a.Order != b.Order
                ? a.Order.CompareTo(b.Order) : a.Sequence.CompareTo(b.Sequence));
            var picked = new List<string>();
            var owners = new List<string>();
            foreach (Line l in live)
            {
                // Only a row already picked can host a join. Joins take no slot, and several lines
                // may join the same host.
                int host = string.IsNullOrEmpty(l.JoinTo) ? -1 : owners.IndexOf(l.JoinTo);
                if (host >= 0)
                {
                    string joined = picked[host] + JoinSeparator + l.Text;
                    if (fits == null || fits(joined)) { picked[host] = joined; continue; }
                }
                // A join that does not fit falls through to a row of its own. A negative max
                // counts as zero, and lines past the cap are dropped.
                if (picked.Count >= Math.Max(0, max)) continue;
                picked.Add(l.Text);
                owners.Add(l.Id);
            }
            return picked;
        }

        public static bool ShowsLines(bool hud, bool text) => hud && text;
        public static bool ShowsTracked(bool hud) => hud;
        public static float Size(int line) => line == 0 ? LineSize : SmallSize;
    }
}
