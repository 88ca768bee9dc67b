using System;
using System.Globalization;

namespace CyriBex.UI
{
    // The value is the slot's side in units.
    public enum SlotSize { S40 = 40, S56 = 56 }

    public enum SlotEdge { None, Hit, Chosen }

    /// Pure geometry and labels of an item slot.
    public static class SlotMath
    {
        public const float Gap = 6f;
        public const float DimAlpha = 0.4f;
        public const float LowDurability = 0.25f;

        public static float Side(SlotSize size) { return (int)size; }
        // A 56 slot gets 6, a 40 slot 4.
        public static float Radius(SlotSize size) { return Side(size) < 48f ? 4f : 6f; }
        public static float Icon(SlotSize size) { return Side(size) - (Side(size) < 48f ? 8f : 12f); }
        // Eight 56 slots with 6 between them give 8 × 56 + 7 × 6 = 490.
        public static float RowWidth(SlotSize size, int count) { return count <= 0 ? 0f : count * Side(size) + (count - 1) * Gap; }
        // The empty glyph rises to leave room for the name caption; small slots show no caption.
        public static float EmptyGlyphLift(SlotSize size) { return ShowsName(size) ? 6f : 0f; }
        public static bool ShowsName(SlotSize size) { return Side(size) >= 56f; }
        public static float ContentAlpha(bool dimmed) { return dimmed ? DimAlpha : 1f; }
        // A stack of one shows no number.
        public static string Count(int count) { return count > 1 ? count.ToString(CultureInfo.InvariantCulture) : ""; }
        // Zero shows nothing.
        public static string Stars(int quality) { return quality > 0 ? quality.ToString(CultureInfo.InvariantCulture) : ""; }
        // A quality is shown only on items that can be upgraded; 0 hides it.
        public static int ShownQuality(int quality, int maxQuality) { return maxQuality > 1 ? Math.Max(1, quality) : 0; }
        // The star is 3/8 of the slot, never under 14: 21 on a 56 slot.
        public static float QualityStar(float side) { return Math.Max(14f, (float)Math.Round(side * 0.375f)); }
        // The number sits a little low in the star, where its body is widest.
        public static float QualityNumberDrop(float star) { return star * 0.08f; }
        public static float QualityNumberSize(float star) { return Math.Max(7f, (float)Math.Round(star * 0.48f)); }
        public static bool ShowsDurability(float? durability) { return durability.HasValue && durability.Value < 1f; }
        public static bool Low(float durability) { return durability <= LowDurability; }
        // The track is inset 6 on each side.
        public static float DurabilityFill(SlotSize size, float durability)
        {
            float share = durability < 0f ? 0f : (durability > 1f ? 1f : durability);
            return Math.Max(0f, Side(size) - 12f) * share;
        }
        // Chosen wins over a hit.
        public static SlotEdge Edge(bool chosen, bool hit) { return chosen ? SlotEdge.Chosen : hit ? SlotEdge.Hit : SlotEdge.None; }
        // Fixed labels keep their size; the others scale, never below 1.
        public static float ScaledText(float size, float factor, bool fixedText) { return fixedText ? size : Math.Max(1f, size * factor); }
    }
}
