using System;
using System.Collections.Generic;

namespace CyriBex.UI
{
    /// <summary>
    /// The kit's line glyphs as polylines on a 24-unit grid, y growing downward, and their
    /// antialiased coverage. Solid glyphs also fill their first outline. A name with no outline
    /// here rasterises blank.
    /// </summary>
    public static class GlyphMath
    {
        public const float Grid = 24f;
        public const float Stroke = 2f;

        static readonly Dictionary<string, float[][]> Outlines = new Dictionary<string, float[][]>
        {
            { "check", new[] { new[] { 5f, 12.5f, 10f, 17.5f, 19f, 7f } } },
            { "close", new[] { new[] { 6f, 6f, 18f, 18f }, new[] { 18f, 6f, 6f, 18f } } },
            { "left", new[] { new[] { 15f, 5f, 8f, 12f, 15f, 19f } } },
            { "right", new[] { new[] { 9f, 5f, 16f, 12f, 9f, 19f } } },
            { "caret", new[] { new[] { 5f, 9f, 12f, 16f, 19f, 9f } } },
            { "plus", new[] { new[] { 5f, 12f, 19f, 12f }, new[] { 12f, 5f, 12f, 19f } } },
            { "minus", new[] { new[] { 5f, 12f, 19f, 12f } } },
            { "search", new[] { Circle(10.5f, 10.5f, 6f), new[] { 15f, 15f, 20f, 20f } } },
            { "lock", new[] { Body(), Join(new[] { 8f, 11f }, Arc(12f, 8f, 4f, 180f, 360f), new[] { 16f, 11f }) } },
            // The shackle stands open on the left.
            { "unlock", new[] { Body(), Join(Arc(12f, 8f, 4f, 180f, 360f), new[] { 16f, 11f }) } },
            { "star", new[] { Star() } },
            { "starsolid", new[] { Star() } },
            { "staredge", new[] { Star() } },
            { "coin", new[] { Circle(12f, 12f, 8f), Circle(12f, 12f, 4.5f) } },
            { "diamond", new[] { new[] { 12f, 3f, 20f, 12f, 12f, 21f, 4f, 12f, 12f, 3f } } },
            // The map marker: an arrow pointing the way the player faces.
            { "heading", new[] { new[] { 12f, 3f, 19f, 20f, 12f, 16f, 5f, 20f, 12f, 3f } } },
            // A curl over the top, coming down to its head at the left end.
            { "undo", new[] { Arc(12f, 13f, 7f, 180f, 390f), new[] { 1.5f, 9.5f, 5f, 13f, 8.5f, 9.5f } } }
        };

        static readonly HashSet<string> Solid = new HashSet<string> { "starsolid", "heading" };

        /// <summary>
        /// The stroke width in grid units. The star's edge is a heavy outline that shows round the
        /// solid star drawn over it; solid glyphs only fill.
        /// </summary>
        public static float StrokeOf(string name)
        {
            if (name == "staredge") return 5f;
            return name != null && Solid.Contains(name) ? 0f : Stroke;
        }

        /// <summary>
        /// Coverage per pixel, rows top-down: the nearest segment against half the stroke, and for
        /// a solid glyph the inside of its first outline, the stronger winning.
        /// </summary>
        public static byte[] Rasterize(string name, int size, float stroke)
        {
            var mask = new byte[size * size];
            float[][] lines;
            if (name == null || !Outlines.TryGetValue(name, out lines)) return mask;
            bool solid = Solid.Contains(name);
            // Pixels per grid unit; a size of 48 gives 2.
            float scale = size / Grid;
            for (int r = 0; r < size; r++)
                for (int x = 0; x < size; x++)
                {
                    float px = (x + 0.5f) / scale, py = (r + 0.5f) / scale;
                    float nearest = float.MaxValue;
                    foreach (float[] line in lines)
                        for (int i = 0; i + 3 < line.Length; i += 2)
                            nearest = Math.Min(nearest, Segment(px, py, line[i], line[i + 1], line[i + 2], line[i + 3]));
                    float cover = stroke > 0f ? Clamp01((stroke * 0.5f - nearest) * scale + 0.5f) : 0f;
                    if (solid)
                    {
                        float edge = Nearest(lines[0], px, py);
                        float signed = Inside(lines[0], px, py) ? -edge : edge;
                        cover = Math.Max(cover, Clamp01(0.5f - signed * scale));
                    }
                    mask[r * size + x] = (byte)(cover * 255f + 0.5f);
                }
            return mask;
        }

        /// <summary>Distance from (px, py) to the segment from (ax, ay) to (bx, by).</summary>
        public static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float length = dx * dx + dy * dy;
            // A zero-length segment is a point.
            float t = length > 0f ? Clamp01(((px - ax) * dx + (py - ay) * dy) / length) : 0f;
            float qx = ax + t * dx - px, qy = ay + t * dy - py;
            return (float)Math.Sqrt(qx * qx + qy * qy);
        }

        /// <summary>
        /// A closed polyline round the circle, about one unit per side and never under 12 sides;
        /// the first point is repeated at the end.
        /// </summary>
        public static float[] Circle(float cx, float cy, float radius)
        {
            return Arc(cx, cy, radius, 0f, 360f);
        }

        // Angles in degrees, clockwise on screen from the +x axis since y grows downward.
        static float[] Arc(float cx, float cy, float radius, float from, float to)
        {
            double sweep = (to - from) * Math.PI / 180.0;
            int sides = Math.Max(12, (int)Math.Ceiling(Math.Abs(sweep) * radius));
            var points = new float[(sides + 1) * 2];
            for (int i = 0; i <= sides; i++)
            {
                double a = from * Math.PI / 180.0 + sweep * i / sides;
                points[2 * i] = cx + radius * (float)Math.Cos(a);
                points[2 * i + 1] = cy + radius * (float)Math.Sin(a);
            }
            // A full turn closes exactly on its first point.
            if (Math.Abs(to - from) >= 360f) { points[2 * sides] = points[0]; points[2 * sides + 1] = points[1]; }
            return points;
        }

        static float[] Join(params float[][] parts)
        {
            var all = new List<float>();
            foreach (float[] part in parts) all.AddRange(part);
            return all.ToArray();
        }

        static float[] Body() { return new[] { 5f, 11f, 19f, 11f, 19f, 20f, 5f, 20f, 5f, 11f }; }

        // Five points round (12, 12.5): outer radius 9, inner 3.8, the first point straight up.
        static float[] Star()
        {
            var points = new float[22];
            for (int i = 0; i <= 10; i++)
            {
                double a = (-90.0 + 36.0 * i) * Math.PI / 180.0;
                float radius = i % 2 == 0 ? 9f : 3.8f;
                points[2 * i] = 12f + radius * (float)Math.Cos(a);
                points[2 * i + 1] = 12.5f + radius * (float)Math.Sin(a);
            }
            return points;
        }

        static float Nearest(float[] line, float px, float py)
        {
            float nearest = float.MaxValue;
            for (int i = 0; i + 3 < line.Length; i += 2)
                nearest = Math.Min(nearest, Segment(px, py, line[i], line[i + 1], line[i + 2], line[i + 3]));
            return nearest;
        }

        // Even-odd rule over the closed outline.
        static bool Inside(float[] line, float px, float py)
        {
            bool inside = false;
            for (int i = 0; i + 3 < line.Length; i += 2)
            {
                float ay = line[i + 1], by = line[i + 3];
                if ((ay > py) == (by > py)) continue;
                float x = line[i] + (py - ay) / (by - ay) * (line[i + 2] - line[i]);
                if (px < x) inside = !inside;
            }
            return inside;
        }

        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
    }
}
