/*
 * Pure placement math for the hover-name popup. Place centres the popup horizontally on an anchor
 * and sets it a gap above the given top. Beside puts it left or right of a target, narrowing its
 * width to the room on that side. Both keep the result within the given bounds.
 */
using System;
namespace CyriBex.UI
{
    /// <summary>
    /// The hover-name popup belongs to the foot border. These pure edges keep it beside the
    /// anchor it names.
    /// </summary>
    public static class HoverNameRules
    {
        public const float Delay = 0.5f;
        public const float Gap = 6f;
        public const float Inset = 4f;
        public const float Radius = 8f;
        public static bool Replaces(bool currentIsInside) => !currentIsInside;
        public static (float Left, float Top) Place(float center, float top, float width, float height,
            float left, float bottom, float right, float ceiling)
        {
            return (Clamp(center - width / 2f, left, right - width),
                Clamp(top + Gap, bottom, ceiling - height));
        }
        /// <summary>Returns one whole row width on the larger open side.</summary>
        public static (float Left, float Bottom, float Width) Beside(float targetLeft, float targetRight,
            float rowCenter, float width, float height, float left, float bottom, float right, float ceiling)
        {
            float rightRoom = Math.Max(0f, right - targetRight - Gap);
            float leftRoom = Math.Max(0f, targetLeft - Gap - left);
            // Right wins if the full width fits there or it has at least as much room as the left,
            // so ties go right.
            bool onRight = rightRoom >= width || rightRoom >= leftRoom;
            width = Math.Min(width, onRight ? rightRoom : leftRoom);
            return (onRight ? targetRight + Gap : targetLeft - Gap - width,
                Clamp(rowCenter - height / 2f, bottom, ceiling - height), width);
        }

        private static float Clamp(float value, float min, float max)
            => Math.Max(min, Math.Min(value, Math.Max(min, max)));
    }
}
