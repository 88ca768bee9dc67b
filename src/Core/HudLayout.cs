namespace CyriBex.Core;

using UnityEngine;

// One HUD surface, one measured frame. The map side column anchors
// here and reflows whenever the HUD root changes size. HudRules.cs
// holds the pure half.
internal static class HudLayout
{
    // The HUD root's width, or the 1920 reference before Hud exists.
    internal static float Width =>
        Hud.instance != null
            ? ((RectTransform)Hud.instance.m_rootObject.transform).rect.width
            : 1920f;

    // How far the captions sit below their default top, given the map
    // side column's current height.
    internal static float CaptionOffset => HudLayoutRules.CaptionTop(Width, HudMapSide.Height) - HudMatchRules.TextTop;

    // Make `root` reflow the map side column whenever its size changes.
    internal static void Canvas(RectTransform root) =>
        root.gameObject.AddComponent<LayoutCanvas>();

    /// <summary>
    /// Added only to a stretch rect on the HUD root (see HudParts.Stretch), so the side column
    /// follows canvas resizes.
    /// </summary>
    private sealed class LayoutCanvas : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this when this rect's size changes; Reflow re-measures the lines and
        /// re-anchors the plate for the new width.
        /// </summary>
        private void OnRectTransformDimensionsChange() { HudMapSide.Reflow(); }
    }
}

// The minimap box's edges, as the map base reports them.
public static class HudMapFrame
{
    /// <summary>
    /// Null passes straight through from the map base.
    /// </summary>
    public static float? Bottom => MapBase.Bottom;

    public static float Left => MapBase.Left;

    public static float Right => MapBase.Right;
}
