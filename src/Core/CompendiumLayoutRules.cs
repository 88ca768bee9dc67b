using System;

namespace CyriBex.Core
{
    /// <summary>Sizes of the compendium: the list column, and where the book fits.</summary>
    public static class CompendiumLayoutRules
    {
        /// <summary>The spacing between the list and detail columns.</summary>
        public const float Spacing = 16f;
        public const float MinHeight = 420f;
        public const float MaxHeight = 780f;
        public const float Margin = 60f;

        /// <summary>Conversions and recipes carry longer names, so their list takes more of the row.</summary>
        public static float ListShare(BookKind kind)
            => kind == BookKind.Conversion || kind == BookKind.Recipe ? 0.45f : 0.4f;

        public static float ListWidth(float rowWidth, BookKind kind)
            => (float)Math.Floor(Math.Max(0f, rowWidth - Spacing) * ListShare(kind));

        /// <summary>The book is hosted beside the inventory only when the hosted panel is tall enough and on screen.</summary>
        public static bool FitsHost(float hostedHeight, float screenHeight)
            => hostedHeight >= MinHeight && (screenHeight <= 0f || hostedHeight <= screenHeight);

        /// <summary>Its own window follows the screen, less a margin above and below, within 420 to 780.</summary>
        public static float StandaloneHeight(float screenHeight)
            => Math.Min(MaxHeight, Math.Max(MinHeight, screenHeight - Margin * 2f));
    }
}
