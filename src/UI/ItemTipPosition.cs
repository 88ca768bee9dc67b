using System;
namespace CyriBex.UI
{
    public static class ItemTipPosition
    {
        /// <summary>A top-left in Valheim screen space. The comparison card is root-local so
        /// scale, alignment, sorting and destruction remain subordinate to the primary tip.</summary>
        public readonly struct TipPlacement
        {
            public readonly float Left, Top, CardGap;
            public readonly bool CardRight;
            public TipPlacement(float left, float top, bool cardRight, float cardGap)
            { Left = left; Top = top; CardRight = cardRight; CardGap = cardGap; }
        }
        public static TipPlacement Place(float slotLeft, float slotBottom, float slotRight, float slotTop,
            float tipWidth, float tipHeight, float cardWidth, float cardHeight, float gap,
            float screenWidth, float screenHeight)
        {
            // The card counts only when both of its dimensions are positive. Otherwise the tip is
            // placed alone.
            bool compare = cardWidth > 0f && cardHeight > 0f;
            float totalWidth = tipWidth + (compare ? gap + cardWidth : 0f);
            float totalHeight = Math.Max(tipHeight, compare ? cardHeight : 0f);
            // Try both ordinary sides at the slot's clamped top edge before accepting a split
            // card side or moving the block below or above the slot.
            float top = Fit(slotTop, totalHeight, screenHeight);
            if (slotRight + gap + totalWidth <= screenWidth)
            {
                return new TipPlacement(slotRight + gap, top, true, gap);
            }
            if (slotLeft - gap - totalWidth >= 0f)
            {
                // On the left, the card goes on the tip's far side (CardRight false), so the order
                // is card, gap, tip, gap, slot.
                return new TipPlacement(slotLeft - gap - tipWidth, top, false, gap);
            }

            if (compare)
            {
                // When the card is split to the slot's other side, its offset from the tip edge
                // spans the slot plus both gaps. A 60-wide slot with gap 8 gives 76.
                float fullGap = slotRight - slotLeft + 2f * gap;
                if (slotRight + gap + tipWidth <= screenWidth && slotLeft - gap - cardWidth >= 0f)
                {
                    return new TipPlacement(slotRight + gap, top, false, fullGap);
                }
                if (slotLeft - gap - tipWidth >= 0f && slotRight + gap + cardWidth <= screenWidth)
                {
                    return new TipPlacement(slotLeft - gap - tipWidth, top, true, fullGap);
                }
            }

            // Both side placements failed. Clamp the block next to the slot and prefer below.
            float left = Math.Max(0f, Math.Min(slotLeft, screenWidth - totalWidth));
            float below = slotBottom - gap;
            // Below is used when it fits, or when above would overflow the screen too. In that
            // case Fit pushes the block up into view.
            if (below - totalHeight >= 0f || slotTop + gap + totalHeight > screenHeight)
            {
                return new TipPlacement(left, Fit(below, totalHeight, screenHeight), true, gap);
            }
            // The block's bottom sits one gap above the slot top.
            return new TipPlacement(left, slotTop + gap + totalHeight, true, gap);
        }

        private static float Fit(float top, float height, float screenHeight)
        {
            // A block taller than the screen gets top = screenHeight and overflows at the bottom.
            return Math.Min(screenHeight, Math.Max(top, Math.Min(height, screenHeight)));
        }
    }
}
