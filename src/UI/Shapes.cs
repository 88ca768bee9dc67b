using System;
using System.Collections.Generic;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// <summary>
    /// Rounded fills, rings, the worn corner and the panel shadow, drawn in code as white alpha
    /// sprites and tinted by their images. Fill and Ring are nine-sliced, so one sprite serves
    /// every size with the same radius. Each shape is drawn once and cached.
    /// </summary>
    public static class Shapes
    {
        // Shadow geometry: falloff past the box, and the box's own corner.
        const int Spread = 36;
        const int ShadowRadius = 12;
        // The worn corner is drawn at 4 texels per unit.
        const int CornerScale = 4;
        static readonly Dictionary<long, Sprite> Cache = new Dictionary<long, Sprite>();

        public static Sprite Fill(float radius)
        {
            radius = Math.Max(0f, radius);
            long key = Key(0, radius, 0f);
            if (Cached(key, out Sprite sprite)) return sprite;
            int border = ShapeMath.PixelRadius(radius);
            int size = 2 * border + 1;
            return Draw(key, "CyriBex.Fill", size, size, 1, border, (x, y) => ShapeMath.Cover(ShapeMath.Edge(radius, size, x, y)));
        }

        // An outline of the given width along the edge of the same rounded box as Fill.
        public static Sprite Ring(float radius, float width)
        {
            radius = Math.Max(0f, radius);
            width = Math.Max(0f, width);
            long key = Key(1, radius, width);
            if (Cached(key, out Sprite sprite)) return sprite;
            // The border holds the whole stroke even where the radius is smaller than the width.
            int border = Math.Max(ShapeMath.PixelRadius(radius), (int)Math.Ceiling(width));
            int size = 2 * border + 1;
            return Draw(key, "CyriBex.Ring", size, size, 1, border, (x, y) =>
            {
                float edge = ShapeMath.Edge(radius, size, x, y);
                return Math.Max(0f, ShapeMath.Cover(edge) - ShapeMath.Cover(edge + width));
            });
        }

        // The worn mark: a right triangle filling the top-left half of a square `leg` units wide,
        // its outer corner rounded to the slot's radius. Drawn Simple, stretched to its rect.
        public static Sprite Corner(float radius, float leg)
        {
            radius = Math.Max(0f, radius);
            leg = Math.Max(1f, leg);
            long key = Key(2, radius, leg);
            if (Cached(key, out Sprite sprite)) return sprite;
            int size = (int)Math.Ceiling(leg * CornerScale);
            float scale = size / leg;
            return Draw(key, "CyriBex.Corner", size, size, scale, 0, (x, y) =>
            {
                // Units from the left and from the top; texture rows count up from the bottom.
                float u = (x + 0.5f) / scale, v = (size - y - 0.5f) / scale;
                // Distance past the hypotenuse u + v = leg, in texels.
                float slant = (u + v - leg) / (float)Math.Sqrt(2) * scale;
                float cover = ShapeMath.Cover(slant);
                if (u < radius && v < radius)
                {
                    float du = u - radius, dv = v - radius;
                    float arc = ((float)Math.Sqrt(du * du + dv * dv) - radius) * scale;
                    cover = Math.Min(cover, ShapeMath.Cover(arc));
                }
                return cover;
            });
        }

        // A soft drop shadow for a box reaching Spread past each side of it, nine-sliced so the
        // falloff keeps its width on any panel.
        public static Sprite Shadow()
        {
            long key = Key(3, 0f, 0f);
            if (Cached(key, out Sprite sprite)) return sprite;
            int border = Spread + ShadowRadius;
            int size = 2 * border + 1;
            int box = size - 2 * Spread;
            return Draw(key, "CyriBex.Shadow", size, size, 1, border, (x, y) =>
            {
                float edge = ShapeMath.Edge(ShadowRadius, box, x - Spread, y - Spread);
                if (edge <= 0f) return 1f;
                // Eases out to nothing at the spread: half way out it is a quarter.
                float t = Math.Min(1f, edge / Spread);
                return (1f - t) * (1f - t);
            });
        }

        static long Key(int shape, float a, float b)
        {
            return ((long)shape << 48) | (((long)Math.Round(a * 4f) & 0xFFFFFF) << 24) | ((long)Math.Round(b * 4f) & 0xFFFFFF);
        }

        // A sprite destroyed elsewhere compares equal to null and is drawn again.
        static bool Cached(long key, out Sprite sprite)
        {
            return Cache.TryGetValue(key, out sprite) && sprite != null;
        }

        static Sprite Draw(long key, string name, int w, int h, float scale, int border, Func<int, int, float> cover)
        {
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(Math.Max(0f, Math.Min(1f, cover(x, y))) * 255f + 0.5f));
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(px);
            texture.Apply(false, true);
            // 100 texels per unit at scale 1, so a border of r texels is r units on the canvas.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f * scale, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.name = name;
            LedgerTrack.Object(texture, "shape texture");
            LedgerTrack.Object(sprite, "shape sprite");
            Cache[key] = sprite;
            return sprite;
        }
    }
}
