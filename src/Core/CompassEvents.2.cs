using System;
using System.Collections.Generic;

// Short-lived compass signals and console colour mapping
namespace CyriBex.Core
{
    /// <summary>
    /// Holds at most Capacity signals, no more than one per sender, in arrival order.
    /// </summary>
    public sealed class CompassSignalRules
    {
        public const int Capacity = 16;

        public struct Signal
        {
            public long Sender; public int Type; public string Name;
            public float X, Z, Until;
        }
        private readonly List<Signal> _signals = new List<Signal>();

        public void Clear()
        {
            _signals.Clear();
        }

        public void Receive(long sender, bool self, int type, string name, float x, float z, float now, float ttl)
        {
            // Only types 7 and 12 are kept; CategoryOf maps both to Signal. The local player's own
            // signals and non-positive lifetimes are ignored.
            if (self || (type != 7 && type != 12 || ttl <= 0f)) return;
            // A sender's new signal replaces its previous one, and expired signals are removed
            // first.
            _signals.RemoveAll(s => s.Sender == sender || s.Until <= now);
            // When the list is still full, the oldest signal is dropped.
            if (_signals.Count == Capacity) _signals.RemoveAt(0);
            // Null becomes "". Angle brackets become spaces, so the name carries no rich-text tags
            // into the label.
            var clean = (name ?? "").Replace('<', ' ').Replace('>', ' ');
            if (clean.Length > 64) clean = clean.Substring(0, 64);
            _signals.Add(new Signal { Sender = sender, Type = type, Name = clean, X = x, Z = z, Until = now + ttl });
        }

        /// <summary>
        /// Expired signals are pruned here too. Positions become offsets from the given eye point,
        /// and none is marked Tracked.
        /// </summary>
        public void Gather(float now, float eyeX, float eyeZ, List<CompassPinRules.Sighting> pins)
        {
            _signals.RemoveAll(s => s.Until <= now);
            foreach (var s in _signals)
                pins.Add(new CompassPinRules.Sighting { Type = s.Type, Name = s.Name, Dx = s.X - eyeX, Dz = s.Z - eyeZ });
        }
    }

    internal static class ConsoleRules
    {
        private static readonly System.Text.RegularExpressions.Regex NativeColour =
            new System.Text.RegularExpressions.Regex(@"<color=(orange|#8b0000|#888888|#FFFFFFFF|#FFFFFFBF)>");

        // Map the console's native colour tags to the given colours.
        internal static string Colours(string text, string body, string dim, string accent, string error)
        {
            // Only exact, case-sensitive matches of the listed tags are replaced. "#888888" and
            // "#FFFFFFBF" both take the dim colour; other colours stay as they are.
            if (string.IsNullOrEmpty(text)) return text;
            return NativeColour.Replace(text, delegate (System.Text.RegularExpressions.Match match)
            {
                switch (match.Groups[1].Value)
                {
                    case "#8b0000": return "<color=" + error + ">";
                    case "orange": return "<color=" + accent + ">";
                    case "#FFFFFFFF": return "<color=" + body + ">";
                    default: return "<color=" + dim + ">";
                }
            });
        }
    }
}
