using TMPro;

namespace CyriBex.Core
{
    /// <summary>Compendium names keep one size per role: a long one shrinks to three quarters of it, then ends in an ellipsis.</summary>
    internal static class CompendiumNames
    {
        internal static void Bind(TMP_Text label, TextRole role)
        {
            if (label == null) return;
            float size = Theme.TextSize(role);
            label.fontSizeMax = size;
            label.fontSizeMin = (float)System.Math.Floor(size * 0.75f);
            label.enableAutoSizing = true;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
    }
}
