/*
 * Glyph outlines are kept as polylines of x,y pairs on a 24-unit square grid and looked up by name
 * through Strokes. Rasterize turns them into a size-by-size byte mask of antialiased coverage.
 * Every stroke built through Of gets the shared Width, so all glyphs draw with the same line
 * weight, scaled with the output size. Unknown names give no strokes and therefore an all-zero
 * mask. Each call to Strokes allocates fresh arrays, so a caller holding one result is not
 * affected by later calls.
 */
using System;
using CyriBex.UI;

namespace CyriBex.Core
{
    // Stroke outlines for the HUD glyphs on a 24-unit grid and their antialiased coverage mask.
    public static class HudGlyphMath
    {
        /// <summary>
        /// Grid units per glyph side; Rasterize divides the pixel size by this, so a 48-pixel mask
        /// maps 2 pixels to each unit.
        /// </summary>
        public const float Grid = 24f;
        /// <summary>
        /// Line width in grid units, not pixels; in a 48-pixel mask it spans 1.7 * 2 = 3.4 pixels.
        /// </summary>
        public const float Width = 1.7f;

        /// <summary>
        /// Each name in these two lists has a matching case in Strokes; a name outside both falls
        /// through to the empty default.
        /// </summary>
        public static readonly string[] Names = { "god", "ghost", "fly", "nocost", "dev", "stamina", "loot" };
        public static readonly string[] WeatherNames = { "cloud", "rain", "snow", "fog", "wind", "sun", "clock", "warn", "storm" };

        /// <summary>
        /// One polyline: Points holds x,y pairs in grid units with consecutive pairs joined by
        /// segments, and a shape is closed by repeating its first pair at the end.
        /// </summary>
        public sealed class Stroke
        {
            public float[] Points;
            public float Width;
        }

        /// <summary>
        /// A glyph with several parts builds one stroke per part, so no segment bridges the gaps
        /// between separate lines or dots.
        /// </summary>
        public static Stroke[] Strokes(string name)
        {
            switch (name)
            {
                case "stamina":
                    // The first and last pairs are equal, which closes the outline.
                    return new[] { Of(new[] { 14f, 3f, 5f, 14f, 11f, 14f, 10f, 21f, 19f, 10f, 13f, 10f, 14f, 3f }) };
                case "loot":
                    return new[]
                    {
                        Of(new[] { 8f, 3f, 16f, 3f, 14f, 8f, 18f, 12f, 20f, 17f, 18f, 21f, 6f, 21f, 4f, 17f, 6f, 12f, 10f, 8f, 8f, 3f }),
                        Of(new[] { 8f, 8f, 16f, 8f })
                    };
                case "god":
                    return new[]
                    {
                        Of(new[] { 12f, 8f, 18.5f, 10f, 18.5f, 14f, 17f, 18f, 12f, 21.5f, 7f, 18f, 5.5f, 14f, 5.5f, 10f, 12f, 8f }),
                        Of(new[] { 17.5f, 4.25f, 17.08f, 4.92f, 15.89f, 5.49f, 14.1f, 5.87f, 12f, 6f, 9.9f, 5.87f, 8.11f, 5.49f, 6.92f, 4.92f, 6.5f, 4.25f, 6.92f, 3.58f, 8.11f, 3.01f, 9.9f, 2.63f, 12f, 2.5f, 14.1f, 2.63f, 15.89f, 3.01f, 17.08f, 3.58f, 17.5f, 4.25f })
                    };
                case "ghost":
                    return new[]
                    {
                        Of(new[] { 6f, 19.5f, 6f, 10f, 6.46f, 7.7f, 7.76f, 5.76f, 9.7f, 4.46f, 12f, 4f, 14.3f, 4.46f, 16.24f, 5.76f, 17.54f, 7.7f, 18f, 10f, 18f, 19.5f, 17.41f, 20.91f, 16f, 21.5f, 14.59f, 20.91f, 14f, 19.5f, 13.41f, 20.91f, 12f, 21.5f, 10.59f, 20.91f, 10f, 19.5f, 9.41f, 20.91f, 8f, 21.5f, 6.59f, 20.91f, 6f, 19.5f }),
                        Of(new[] { 9.75f, 9.5f, 9.75f, 11.75f }),
                        Of(new[] { 14.25f, 9.5f, 14.25f, 11.75f })
                    };
                case "fly":
                    return new[] { Of(new[] { 5f, 19.5f, 6f, 13.5f, 9f, 8.5f, 14f, 5f, 20.5f, 3.5f, 16f, 9f, 18.5f, 10.25f, 13.5f, 14f, 15.75f, 15.75f, 10f, 19.5f, 5f, 19.5f }) };
                case "nocost":
                    // GlyphMath.Circle supplies the point lists for the first two parts, at radii
                    // 8.5 and 4.25 about the grid center 12,12; the third is a single segment from
                    // 4,20 to 20,4.
                    return new[]
                    {
                        Of(GlyphMath.Circle(12f, 12f, 8.5f)),
                        Of(GlyphMath.Circle(12f, 12f, 4.25f)),
                        Of(new[] { 4f, 20f, 20f, 4f })
                    };
                case "dev":
                    return new[]
                    {
                        Of(new[] { 19f, 4.5f, 20.41f, 5.09f, 21f, 6.5f, 21f, 17.5f, 20.41f, 18.91f, 19f, 19.5f, 5f, 19.5f, 3.59f, 18.91f, 3f, 17.5f, 3f, 6.5f, 3.59f, 5.09f, 5f, 4.5f, 19f, 4.5f }),
                        Of(new[] { 7f, 9.5f, 10.5f, 12f, 7f, 14.5f }),
                        Of(new[] { 12.5f, 15f, 17f, 15f })
                    };
                case "sun":
                    return new[]
                    {
                        Of(GlyphMath.Circle(12f, 12f, 4f)),
                        Of(new[] { 18.75f, 12f, 21.25f, 12f }),
                        Of(new[] { 16.77f, 16.77f, 18.54f, 18.54f }),
                        Of(new[] { 12f, 18.75f, 12f, 21.25f }),
                        Of(new[] { 7.23f, 16.77f, 5.46f, 18.54f }),
                        Of(new[] { 5.25f, 12f, 2.75f, 12f }),
                        Of(new[] { 7.23f, 7.23f, 5.46f, 5.46f }),
                        Of(new[] { 12f, 5.25f, 12f, 2.75f }),
                        Of(new[] { 16.77f, 7.23f, 18.54f, 5.46f })
                    };
                case "cloud":
                    return new[] { Of(new[] { 8f, 18f, 6.8f, 17.79f, 5.75f, 17.18f, 4.97f, 16.25f, 4.55f, 15.11f, 4.55f, 13.89f, 4.97f, 12.75f, 5.75f, 11.82f, 7.97f, 9.89f, 9.07f, 8.36f, 10.65f, 7.35f, 12.5f, 7f, 14.35f, 7.35f, 15.93f, 8.36f, 17.03f, 9.89f, 17.7f, 11.21f, 18.75f, 11.82f, 19.53f, 12.75f, 19.95f, 13.89f, 19.95f, 15.11f, 19.53f, 16.25f, 18.75f, 17.18f, 17.7f, 17.79f, 16.5f, 18f, 8f, 18f }) };
                case "rain":
                    return new[]
                    {
                        Of(new[] { 8f, 14f, 6.8f, 13.79f, 5.75f, 13.18f, 4.97f, 12.25f, 4.55f, 11.11f, 4.55f, 9.89f, 4.97f, 8.75f, 5.75f, 7.82f, 7.97f, 5.89f, 9.07f, 4.36f, 10.65f, 3.35f, 12.5f, 3f, 14.35f, 3.35f, 15.93f, 4.36f, 17.03f, 5.89f, 17.7f, 7.21f, 18.75f, 7.82f, 19.53f, 8.75f, 19.95f, 9.89f, 19.95f, 11.11f, 19.53f, 12.25f, 18.75f, 13.18f, 17.7f, 13.79f, 16.5f, 14f, 8f, 14f }),
                        Of(new[] { 8.5f, 16.5f, 7.25f, 20f }),
                        Of(new[] { 12.5f, 16.5f, 11.25f, 20f }),
                        Of(new[] { 16.5f, 16.5f, 15.25f, 20f })
                    };
                case "snow":
                    // The last stroke is a 0.01-unit segment, which Rasterize draws as a round dot
                    // of the stroke width because coverage depends only on distance to the
                    // segment.
                    return new[]
                    {
                        Of(new[] { 8f, 14f, 6.8f, 13.79f, 5.75f, 13.18f, 4.97f, 12.25f, 4.55f, 11.11f, 4.55f, 9.89f, 4.97f, 8.75f, 5.75f, 7.82f, 7.97f, 5.89f, 9.07f, 4.36f, 10.65f, 3.35f, 12.5f, 3f, 14.35f, 3.35f, 15.93f, 4.36f, 17.03f, 5.89f, 17.7f, 7.21f, 18.75f, 7.82f, 19.53f, 8.75f, 19.95f, 9.89f, 19.95f, 11.11f, 19.53f, 12.25f, 18.75f, 13.18f, 17.7f, 13.79f, 16.5f, 14f, 8f, 14f }),
                        Of(new[] { 8f, 16.5f, 8f, 19.5f }),
                        Of(new[] { 6.5f, 18f, 9.5f, 18f }),
                        Of(new[] { 16f, 16.5f, 16f, 19.5f }),
                        Of(new[] { 14.5f, 18f, 17.5f, 18f }),
                        Of(new[] { 12f, 20f, 12.01f, 20f })
                    };
                case "fog":
                    return new[]
                    {
                        Of(new[] { 4f, 7.5f, 15f, 7.5f }),
                        Of(new[] { 18f, 7.5f, 20f, 7.5f }),
                        Of(new[] { 6f, 12f, 20f, 12f }),
                        Of(new[] { 4f, 16.5f, 9f, 16.5f }),
                        Of(new[] { 12f, 16.5f, 20f, 16.5f }),
                        Of(new[] { 7f, 21f, 17f, 21f })
                    };
                case "storm":
                    return new[]
                    {
                        Of(new[] { 8f, 14f, 6.8f, 13.79f, 5.75f, 13.18f, 4.97f, 12.25f, 4.55f, 11.11f, 4.55f, 9.89f, 4.97f, 8.75f, 5.75f, 7.82f, 7.97f, 5.89f, 9.07f, 4.36f, 10.65f, 3.35f, 12.5f, 3f, 14.35f, 3.35f, 15.93f, 4.36f, 17.03f, 5.89f, 17.7f, 7.21f, 18.75f, 7.82f, 19.53f, 8.75f, 19.95f, 9.89f, 19.95f, 11.11f, 19.53f, 12.25f, 18.75f, 13.18f, 17.7f, 13.79f, 16.5f, 14f, 8f, 14f }),
                        Of(new[] { 12.5f, 14f, 9.75f, 17.75f, 13.5f, 17.75f, 11f, 21.5f })
                    };
                case "wind":
                    return new[]
                    {
                        Of(new[] { 3f, 9f, 14.5f, 9f, 15.62f, 8.7f, 16.45f, 7.88f, 16.75f, 6.75f, 16.45f, 5.62f, 15.62f, 4.8f, 14.5f, 4.5f, 13.38f, 4.8f, 12.55f, 5.62f, 12.25f, 6.75f }),
                        Of(new[] { 3f, 13f, 17.5f, 13f, 18.62f, 13.3f, 19.45f, 14.12f, 19.75f, 15.25f, 19.45f, 16.38f, 18.62f, 17.2f, 17.5f, 17.5f, 16.38f, 17.2f, 15.55f, 16.38f, 15.25f, 15.25f }),
                        Of(new[] { 3f, 17f, 10.5f, 17f, 11.62f, 17.3f, 12.45f, 18.12f, 12.75f, 19.25f, 12.45f, 20.38f, 11.62f, 21.2f, 10.5f, 21.5f })
                    };
                case "clock":
                    return new[]
                    {
                        Of(GlyphMath.Circle(12f, 12f, 8.5f)),
                        Of(new[] { 12f, 7f, 12f, 12f, 15.5f, 14f })
                    };
                case "warn":
                    // As in snow, the final near-zero segment draws a dot below the vertical line.
                    return new[]
                    {
                        Of(new[] { 10.5f, 4.25f, 3f, 18f, 3f, 18.75f, 3.2f, 19.5f, 3.75f, 20.05f, 4.5f, 20.25f, 19.5f, 20.25f, 20.25f, 20.05f, 20.8f, 19.5f, 21f, 18.75f, 20.8f, 18f, 13.5f, 4.25f, 12.75f, 3.7f, 12f, 3.5f, 11.25f, 3.7f, 10.7f, 4.25f }),
                        Of(new[] { 12f, 9.5f, 12f, 14f }),
                        Of(new[] { 12f, 16.75f, 12.01f, 16.75f })
                    };
                // An unknown name gets an empty array rather than null, so the stroke loop in
                // Rasterize adds nothing and every pixel stays zero.
                default:
                    return new Stroke[0];
            }
        }

        // Coverage per pixel, rows top-down: the nearest segment of each stroke against half its width, the
        // strongest stroke winning.
        public static byte[] Rasterize(string name, int size)
        {
            Stroke[] strokes = Strokes(name);
            // Pixels per grid unit; pixel centers are divided by it to land in grid space, and
            // distances are multiplied by it to return to pixels.
            float scale = size / Grid;
            var mask = new byte[size * size];
            for (int r = 0; r < size; r++)
                for (int x = 0; x < size; x++)
                {
                    float cover = 0f;
                    foreach (Stroke s in strokes)
                    {
                        // Stays at float.MaxValue when a stroke has fewer than two points, which
                        // clamps its alpha to zero.
                        float nearest = float.MaxValue;
                        // The i + 3 bound covers the second point of each segment, so an odd
                        // trailing value is ignored.
                        for (int i = 0; i + 3 < s.Points.Length; i += 2)
                        {
                            float dist = GlyphMath.Segment((x + 0.5f) / scale, (r + 0.5f) / scale,
                                s.Points[i], s.Points[i + 1], s.Points[i + 2], s.Points[i + 3]);
                            if (dist < nearest) nearest = dist;
                        }
                        // A one-pixel ramp centered on the stroke edge: with scale 2 and half
                        // width 0.85, a pixel at distance 0 gives 2.2, clamped to 1; at 0.85 it
                        // gives 0.5; at 1.1 it gives 0.
                        float alpha = Math.Max(0f, Math.Min(1f, (s.Width * 0.5f - nearest) * scale + 0.5f));
                        // Overlapping strokes take the maximum rather than a sum, so crossings
                        // never exceed full coverage.
                        if (alpha > cover) cover = alpha;
                    }
                    // Rounds to the nearest byte, so coverage 0.5 becomes 128.
                    mask[r * size + x] = (byte)(cover * 255f + 0.5f);
                }
            return mask;
        }

        /// <summary>
        /// The given array is stored as is rather than copied, and the stroke always gets the
        /// shared Width.
        /// </summary>
        private static Stroke Of(float[] points)
        {
            return new Stroke { Points = points, Width = Width };
        }
    }
}
