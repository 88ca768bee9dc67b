using System.Collections.Generic;
using UnityEngine;
namespace CyriBex.UI
{
    /// <summary>
    /// Procedural line icons for the inventory tabs. The atlas's icons read as heavy filled
    /// solids at tab size, so the clasp is stroked in code instead - one mark, cached, no asset.
    /// </summary>
    public static class Glyphs
    {
        private const int Size = 56;
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Gets a glyph by its registered name.
        /// </summary>
        public static Sprite Get(string name)
        {
            // Unity reports a destroyed Sprite as equal to null, so a cached entry whose sprite
            // was destroyed elsewhere is rebuilt and replaced here instead of being returned.
            if (Cache.TryGetValue(name, out Sprite cached) && cached != null)
            {
                return cached;
            }
            byte[] alpha = GlyphMath.Rasterize(name, Size, GlyphMath.StrokeOf(name));
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Raster row y goes to texture row Size-1-y because Texture2D rows count up
                    // from the bottom. Without the flip every glyph draws upside down.
                    pixels[(Size - 1 - y) * Size + x] = new Color32(255, 255, 255, alpha[y * Size + x]);
                }
            }
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "CyriBex.Glyph." + name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels32(pixels);
            // The second argument frees the CPU-side copy after upload, so this texture can no
            // longer be read or written with SetPixels.
            texture.Apply(true, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            CyriBex.Core.LedgerTrack.Object(texture, "glyph texture");
            CyriBex.Core.LedgerTrack.Object(sprite, "glyph sprite");
            Cache[name] = sprite;
            return sprite;
        }
    }
}
