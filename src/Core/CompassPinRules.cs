/*
 * Decides which map pins appear on the compass, how each is labelled and where its tag sits in the
 * row, using no engine state. CategoryOf sorts raw pin type codes into categories. Pick filters a
 * sighting list by category toggles, range and compass visibility, then sorts it by distance and
 * trims it to MaxShown. Nearest chooses the mark to highlight, Label and LabelCache build its text
 * from Shorten and FormatDistance, and PlaceInto lays tags out left to right without overlap
 * inside fixed bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Pure compass pin selection, labelling and placement.
namespace CyriBex.Core
{
    public static class CompassPinRules
    {
        /// <summary>
        /// Pick trims its result to this many marks, and the driver sizes its layout arrays to
        /// match.
        /// </summary>
        public const int MaxShown = 6;
        /// <summary>
        /// Largest horizontal offset, in the same units as Dx and Dz, at which Pick treats a grave
        /// pin as the recorded grave.
        /// </summary>
        public const float GraveTolerance = 2f;

        // Tag row layout.
        public const float TagHeight = 20f;
        public const float RowPad = 2f;
        public const float TagGap = 4f;
        public const float EdgeInset = 10f;
        /// <summary>
        /// Tag height plus padding above and below: 20 + 2 × 2 = 24.
        /// </summary>
        public const float RowHeight = TagHeight + 2f * RowPad;

        // Icon and label share an anchor.
        public const float AnchorX = 0.5f, AnchorY = 1f;
        public const float GlyphSize = 14f, TextSize = 13f;
        public const int MaxNameChars = 12;

        /// <summary>
        /// Hidden covers every type code that CategoryOf does not list, and Pick drops those
        /// sightings before any other check.
        /// </summary>
        public enum Category { Own, Portal, Location, Players, Signal, Grave, Hidden }

        public sealed class Options
        {
            public bool Own = true, Portal = true, Location = true, Players = true, Grave = true;
            public float Range = 200f;
            public bool HasGrave;
            public float GraveDx, GraveDz;
            public string GraveName = "Grave";
            /// <summary>
            /// When set, Pick takes this as the matched grave's index in the sighting list and
            /// skips the search by GraveDx and GraveDz; -1 matches no sighting.
            /// </summary>
            internal int? DeathPinIndex;
        }

        /// <summary>
        /// One candidate pin: Dx and Dz are its horizontal offset from the viewer, and Tracked asks
        /// Pick to exempt it from the range check.
        /// </summary>
        public struct Sighting
        {
            public int Type;
            public string Name;
            public float Dx, Dz;
            public bool Tracked;
        }

        /// <summary>
        /// A pin that Pick kept: Index points back into the sighting list, X is its compass
        /// position from CompassMath.X, and the flags protect it from eviction.
        /// </summary>
        public struct Mark
        {
            public int Index;
            public float X, Distance;
            public bool Grave, Signal, Tracked;
        }

        public static Category CategoryOf(int pinType)
        {
            switch (pinType)
            {
                case 0: case 1: case 2: case 3: case 5: return Category.Own;
                case (int)Minimap.PinType.Death: return Category.Grave;
                case 6: return Category.Portal;
                case 8: case 9: case 14: case 15: case 16: case 17: return Category.Location;
                case (int)Minimap.PinType.Player: return Category.Players;
                case 7: case 12: return Category.Signal;
                default: return Category.Hidden;
            }
        }

        // Distance ignores height. The matched grave, the first tracked pin and signals skip the
        // range check; over the cap the furthest ordinary pin is dropped first.
        public static void Pick(List<Sighting> pins, Options o, float yaw, List<Mark> marks)
        {
            marks.Clear();

            // -1 never equals a list index, so no pin counts as the grave unless one is set or
            // found below.
            var deathPinIndex = o.DeathPinIndex.HasValue ? o.DeathPinIndex.Value : -1;
            if (!o.DeathPinIndex.HasValue && o.Grave && o.HasGrave)
            {
                var best = float.MaxValue;
                for (var i = 0; i < pins.Count; i++)
                {
                    var sighting = pins[i];
                    if (CategoryOf(sighting.Type) != Category.Grave)
                        continue;
                    var offset = Distance(sighting.Dx - o.GraveDx, sighting.Dz - o.GraveDz);
                    // A grave pin must sit within GraveTolerance of the recorded spot; using >=
                    // keeps the earliest of equally close pins.
                    if (offset > GraveTolerance || offset >= best)
                        continue;
                    best = offset;
                    deathPinIndex = i;
                }
            }

            var trackedTaken = false;
            for (var i = 0; i < pins.Count; i++)
            {
                var sighting = pins[i];
                var category = CategoryOf(sighting.Type);
                if (category == Category.Hidden)
                    continue;

                var distance = Distance(sighting.Dx, sighting.Dz);
                var matchedGrave = i == deathPinIndex;
                // Disabled categories are dropped before the tracked check, so a tracked pin in a
                // switched-off category does not use up the tracked slot.
                if ((category == Category.Own && !o.Own)
                    || (category == Category.Portal && !o.Portal)
                    || (category == Category.Location && !o.Location)
                    || (category == Category.Players && !o.Players)
                    || (category == Category.Grave && !o.Grave))
                    continue;

                // Only the first tracked sighting in list order is flagged; later tracked ones are
                // treated as ordinary pins.
                var first = sighting.Tracked && !trackedTaken;
                trackedTaken |= first;
                // With Range 200, a pin 350 away is dropped unless it is the matched grave, the
                // first tracked pin or a signal.
                if (!matchedGrave && !first && category != Category.Signal && distance > o.Range)
                    continue;
                var x = CompassMath.X(yaw, Bearing(sighting.Dx, sighting.Dz));
                // Pins outside the visible compass arc are dropped here, whatever exemptions they
                // have.
                if (!CompassMath.Visible(x))
                    continue;
                marks.Add(new Mark { Index = i, X = x, Distance = distance, Grave = matchedGrave, Signal = category == Category.Signal, Tracked = first });
            }

            // Nearest first, so the eviction scans below start from the furthest mark.
            marks.Sort(delegate (Mark a, Mark b) { return a.Distance.CompareTo(b.Distance); });
            // Eviction takes the furthest ordinary mark first, then the furthest signal, and only
            // when every remaining mark is a grave or tracked does it take the last one. For
            // example, with eight marks whose two furthest are ordinary, those two go and six
            // remain.
            while (marks.Count > MaxShown)
            {
                var evict = -1;
                for (var i = marks.Count - 1; i >= 0; i--)
                    if (!marks[i].Grave && !marks[i].Signal && !marks[i].Tracked)
                    {
                        evict = i; break;
                    }
                if (evict < 0)
                    for (var i = marks.Count - 1; i >= 0; i--)
                        if (!marks[i].Grave && !marks[i].Tracked)
                        {
                            evict = i; break;
                        }
                marks.RemoveAt(evict >= 0 ? evict : marks.Count - 1);
            }
        }

        // The nearest tracked mark wins. Otherwise return the nearest mark.
        public static int Nearest(IList<Mark> marks)
        {
            // Returns an index into marks, or -1 for null or empty input; strict comparisons keep
            // the earlier of equally distant marks.
            var nearest = -1;
            var tracked = -1;
            if (marks == null)
                return nearest;
            for (var i = 0; i < marks.Count; i++)
            {
                if (marks[i].Tracked && (tracked < 0 || marks[i].Distance < marks[tracked].Distance))
                    tracked = i;
                if (nearest < 0 || marks[i].Distance < marks[nearest].Distance)
                    nearest = i;
            }
            return tracked >= 0 ? tracked : nearest;
        }

        public static float Distance(float dx, float dz)
        {
            // Horizontal length only: (3, 4) gives 5.
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
        public static float Bearing(float dx, float dz)
        {
            // Degrees clockwise from +z toward +x: (0, 1) gives 0, (1, 0) gives 90, (-1, 0) gives
            // -90 and (0, -1) gives 180.
            return (float)(Math.Atan2(dx, dz) * (180.0 / Math.PI));
        }

        public static string FormatDistance(float meters)
        {
            if (meters < 0f) meters = 0f;
            // Whole metres below 1000; 999.7 passes the check unrounded and prints as 1000m.
            if (meters < 1000f) return ((int)Math.Round(meters)).ToString(CultureInfo.InvariantCulture) + "m";
            var km = meters / 1000f;
            // One optional decimal below 10 km and whole kilometres above: 2500 gives 2.5km, 3000
            // gives 3km and 12400 gives 12km.
            return (km < 10f ? km.ToString("0.#", CultureInfo.InvariantCulture) : ((int)Math.Round(km)).ToString(CultureInfo.InvariantCulture)) + "km";
        }

        // Trim, then cap at twelve characters ending in U+2026.
        public static string Shorten(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            name = name.Trim();
            // A 16-character name keeps its first 11 characters plus the ellipsis, 12 in all.
            return name.Length > MaxNameChars ? name.Substring(0, MaxNameChars - 1) + "…" : name;
        }

        public static string Label(string name, float distance, bool names, bool distances)
        {
            // Either part can be switched off, and a space joins them only when both are
            // non-empty, as in "Cave 42m", "Cave" or "42m"; with both off the result is empty.
            var n = names ? Shorten(name) : "";
            var d = distances ? FormatDistance(distance) : "";
            if (n.Length == 0) return d;
            return d.Length == 0 ? n : n + " " + d;
        }

        /// <summary>
        /// Allocating wrapper over PlaceInto that covers every tag and returns left edges indexed
        /// like xs.
        /// </summary>
        public static float[] Place(float[] xs, float[] widths, float minX, float maxX)
        {
            var positions = new float[xs.Length];
            var order = new int[xs.Length];
            PlaceInto(xs, widths, xs.Length, minX, maxX, positions, order);
            return positions;
        }

        // Fills caller-owned arrays for the first count tags; a tag that does not fit gets NaN.
        public static void PlaceInto(float[] xs, float[] widths, int count, float minX, float maxX,
            float[] lefts, int[] order)
        {
            if (count < 0 || count > xs.Length || count > widths.Length || count > lefts.Length || count > order.Length)
                throw new ArgumentOutOfRangeException("count");
            for (var i = 0; i < count; i++)
            {
                var j = i;
                // Stable insertion sort of indices by centre X, so equal centres keep their input
                // order; xs itself is not reordered.
                while (j > 0 && xs[order[j - 1]] > xs[i]) { order[j] = order[j - 1]; j--; }
                order[j] = i;
            }

            // Starts one gap left of minX so that the first tag may sit flush at minX.
            var previousRight = minX - TagGap;
            for (var sorted = 0; sorted < count; sorted++)
            {
                var index = order[sorted];
                var width = Math.Max(0f, widths[index]);
                // The tag is centred on its X, clamped inside minX..maxX, then pushed right past
                // the previous tag. With bounds -100..100 and two 40-wide tags centred at 0 and
                // 10, the first gets -20 (right edge 20) and the second, wanting -10, is pushed to
                // 24.
                var left = Math.Max(previousRight + TagGap, Math.Max(minX, Math.Min(xs[index] - width * 0.5f, maxX - width)));
                // A tag pushed past maxX leaves previousRight unchanged, so a narrower tag further
                // right may still fit.
                if (left + width > maxX)
                {
                    lefts[index] = float.NaN;
                    continue;
                }
                lefts[index] = left;
                previousRight = left + width;
            }
        }
        /// <summary>
        /// Keeps the last inputs and text, and Label runs again only when any input differs; _text
        /// is null until the first Read, which forces the first computation.
        /// </summary>
        public sealed class LabelCache
        {
            private (string name, float distance, bool names, bool distances) _inputs;
            private string _text;

            public string Read(string name, float distance, bool names, bool distances)
            {
                var next = (name, distance, names, distances);
                if (_text != null && _inputs.name == next.name && _inputs.distance == next.distance
                    && _inputs.names == next.names && _inputs.distances == next.distances)
                    return _text;
                _inputs = next;
                return _text = Label(name, distance, names, distances);
            }
        }
    }
}
