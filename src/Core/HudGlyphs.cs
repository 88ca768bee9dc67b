using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core
{
    // Glyph sprites for the HUD, one cached white-mask texture per name, drawn from the HudGlyphMath strokes.
    public static class HudGlyphs
    {
        private const int Size = 48;

        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            Sprite hit;
            // A cached sprite destroyed elsewhere compares equal to null under Unity object
            // equality, so it is built again.
            if (Cache.TryGetValue(name, out hit) && hit != null) return hit;
            // The per-name glyph: HudGlyphMath gives antialiased coverage with rows top-down, flipped here into the
            // texture's bottom-up order.
            var mask = HudGlyphMath.Rasterize(name, Size);
            var px = new Color32[Size * Size];
            for (int r = 0; r < Size; r++)
                for (int x = 0; x < Size; x++)
                    px[(Size - 1 - r) * Size + x] = new Color32(255, 255, 255, mask[r * Size + x]);
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "CyriBex.HudGlyph." + name;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            // Making the texture no longer readable frees its CPU copy; the pixels cannot be read
            // back afterwards.
            tex.Apply(false, true);
            hit = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            hit.name = tex.name;
            // The clearing cleanup is registered with the first cached entry, and again after each
            // clear.
            if (Cache.Count == 0) Ledger.Add("hud glyphs", () => Cache.Clear());
            LedgerTrack.Object(tex, "hud glyph texture");
            LedgerTrack.Object(hit, "hud glyph sprite");
            Cache[name] = hit;
            return hit;
        }
    }
}
