/*
 * Works out HUD placement and visibility from constants and the caller's own measurements, leaving
 * the scene code only to apply the results. HudLayoutRules chooses whether the map side column
 * sits beside the minimap or stacks under it, using HudMapSideRules.ClearsCompass, and derives the
 * column's offsets, the caption top and side widths from that choice. HudMapSideRules holds the
 * column's sizes and its height and width tests. HudMatchRules holds fixed anchors plus small
 * rules for hints, visibility and the vertical stacking of lines, effects and tracked rows.
 */
namespace CyriBex.Core;

using System;
using System.Collections.Generic;
using CyriBex.UI;

// HUD geometry as data -- the part that can be got wrong silently. Each
// rule returns where something goes; the UI applies the coordinates.
//
// Pure: anchors come from constants and the caller's measurements;
// nothing here reads a scene.
//
// Coordinates are canvas pixels measured from the top-right corner.
public static class HudLayoutRules
{
    // The map side column stacks under the minimap when it can't sit
    // beside it without reaching the compass.
    public static bool StackSide(float width)
    {
        return !HudMapSideRules.ClearsCompass(width);
    }

    public static float SideRight(float width)
    {
        // Stacked, the column takes the match text anchor, 30 px from the right and 238 px down;
        // beside the minimap it sits 238 px from the right and 30 px down.
        return StackSide(width) ? HudMatchRules.Inset : HudMapSideRules.Right;
    }

    public static float SideTop(float width)
    {
        return StackSide(width) ? HudMatchRules.TextTop : HudMapSideRules.Top;
    }

    public static float CaptionTop(float width, float sideHeight)
    {
        // The negated test treats zero, negative and NaN heights alike as no column. Example:
        // stacked at width 1500 with a 60 px column, max(238, 238 + 60 + 12) gives 310; beside at
        // 1920 with 100 px, 30 + 100 + 12 is 142, so 238 stands.
        if (!(sideHeight > 0f)) { return HudMatchRules.TextTop; }
        return Math.Max(HudMatchRules.TextTop, SideTop(width) + sideHeight + 8f + 4f);
    }

    public static float CompassTop(float width)
    {
        // (width - 600) / 2 is the room on either side of a 600 px middle span. When 30 px, an
        // eight-slot S56 row and 16 px fit in that room, the compass top is 16, otherwise 102.
        return 30f + SlotMath.RowWidth(SlotSize.S56, 8) + 16f <= (width - 600f) * 0.5f ? 16f : 102f;
    }

    public static float LeftWidth(float width, float left, float desired)
    {
        // Example: width 1920, left 30, desired 500 gives min(500, 660 - 30 - 16 = 614) = 500;
        // width 1000 gives 200 - 46 = 154; negative room is floored at 0.
        return Math.Max(0f, Math.Min(desired, (width - 600f) * 0.5f - left - 16f));
    }
}

public static class HudMapSideRules
{
    public const int MaxLines = 8;
    public const float Gap = 8f;
    public const float Icon = 24f;
    public const float IconGap = 8f;
    public const float TitleSize = 15f;
    public const float LineSize = 13f;
    public const float TitleHeight = 22f;
    public const float LineHeight = 18f;
    public const float Width = 240f;
    public const float CompassMargin = 16f;
    public const float Right = 238f;
    public const float Top = 30f;
    public const float Left = 478f;
    public const float TextWidth = 192f;

    public static float Height(int titles, int lines)
    {
        if (titles + lines > 0)
        {
            // Negative counts are treated as zero. Example: one title and three lines give 22 + 54
            // + 8 = 84.
            return Math.Max(0, titles) * TitleHeight + Math.Max(0, lines) * LineHeight + 8f;
        }
        return 0f;
    }

    public static bool ClearsCompass(float canvasWidth)
    {
        // Solved for width, this holds from 1588 up: at 1920, 1442 >= 1276, so the column sits
        // beside the minimap; at 1500, 1022 < 1066, so it stacks.
        return canvasWidth - Left >= canvasWidth * 0.5f + 300f + CompassMargin;
    }

    public static bool ClearsCaption(int titles, int lines)
    {
        // Holds while Height is at most 208: one title and ten lines give 210 and fail.
        return Top + Height(titles, lines) <= HudMatchRules.TextTop;
    }

    public static float CanvasWidth(float screenWidth, float screenHeight, float guiScale)
    {
        if (screenWidth <= 0f || screenHeight <= 0f || guiScale <= 0f) { return 0f; }
        // Fits the 1920x1080 reference inside the screen, then divides the screen width by that
        // scale. At GUI scale 1, 3840x2160 gives 1920, while 2560x1080 gives 2560 because the
        // height sets the scale. Any non-positive input returns 0.
        float scale = Math.Min(screenWidth / 1920f, screenHeight / 1080f) * guiScale;
        return screenWidth / scale;
    }
}

public struct HudHintRect
{
    public float Left;
    public float Right;
    public float Bottom;
    public float Top;

    public HudHintRect(float left, float right, float bottom, float top)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Top = top;
    }
}

public static class HudMatchRules
{
    public const float Inset = 30f;
    public const float MapSize = 200f;
    public const float Radius = 12f;
    public const float Border = 1f;
    public const float MarkerSize = 20f;
    public const float BossTop = 78f;
    public const float BodySize = 20f;
    public const float TextTop = 238f;
    public const float TextWidth = 400f;
    public const string TimerColour = "#cfc3ae";

    public static float RelativeScale(float native, float parent)
    {
        // The negated tests also catch NaN, so a non-positive or NaN input on either side yields
        // 1.
        if (!(native > 0f) || !(parent > 0f)) { return 1f; }
        return native / parent;
    }

    public static float AboveHints(float bottom, float? hintTop)
    {
        if (!hintTop.HasValue) { return bottom; }
        // Bottom is raised to 8 px past the hint's top when that is higher; with no hint it is
        // kept as given.
        return Math.Max(bottom, hintTop.Value + 8f);
    }

    public static bool HideMinimap(bool hud, bool inventoryOpen)
    {
        return hud && inventoryOpen;
    }

    public static bool HideMapWidget(bool underMap, bool smallVisible, bool inventoryHidesMap)
    {
        return underMap && (!smallVisible || inventoryHidesMap);
    }

    // The highest top edge among the hints that overlap [left, right]
    // and start above `limit`, capped at `limit`; null when none do.
    public static float? HintTop(IList<HudHintRect> hints, float left, float right, float limit)
    {
        float? top = null;
        foreach (HudHintRect hint in hints)
        {
            // Example: two hints overlapping the span, both with bottoms at or below a limit of
            // 250 and tops of 120 and 300, give candidates 120 and 250, so 250 is returned.
            if (hint.Bottom > limit || hint.Right < left || hint.Left > right) { continue; }
            float candidate = Math.Min(hint.Top, limit);
            if (!top.HasValue || candidate > top.Value) { top = candidate; }
        }
        return top;
    }

    public static bool Enabled(bool hud, bool headless)
    {
        return hud && !headless;
    }

    public static bool NativeMenuOpen(bool exists, bool active)
    {
        return exists && active;
    }

    public static bool GivesWay(bool hidesOnMap, bool mapOpen, bool topBand, bool bandSuppressed)
    {
        return (hidesOnMap && mapOpen) || (topBand && bandSuppressed);
    }

    public static bool HideRight(bool rightColumn, bool suppressed)
    {
        return rightColumn && suppressed;
    }

    public static float LineTop(int row)
    {
        // Row 0 is at 238 and row 1 at 260, 22 px lower; later rows step by 20 px, so row 3 is at
        // 300.
        if (row != 0) { return 260f + (row - 1) * 20f; }
        return TextTop;
    }

    public static float EffectsTop(int lines)
    {
        // Example: with three lines the last sits at LineTop(2) = 280, so effects start at 316.
        if (lines > 0) { return LineTop(lines - 1) + 36f; }
        return TextTop;
    }

    public static float TrackedTop(int lines, int effects, float details = 0f)
    {
        // Each effect takes 38 px, negative details count as 0, and 10 px follow. Three lines, two
        // effects and 12 px of details give 316 + 76 + 12 + 10 = 414.
        return EffectsTop(lines) + effects * 38f + Math.Max(0f, details) + 10f;
    }
}
