namespace CyriBex.Core;

using System;

/// <summary>
/// Pure decisions behind the vanilla window skin.
/// </summary>
public static class NativeSkinRules
{
    /// <summary>
    /// Each entry matches anywhere in the label name, ignoring case, so names such as "ErrorText"
    /// or "InvalidName" keep their colour.
    /// </summary>
    private static readonly string[] Warnings = { "warn", "error", "alert", "invalid" };

    // Role of a session player cell label: the platform id reads as meta text.
    public static TextRole PlayerTextRole(string name)
    {
        return string.Equals(name, "PlatformUserID", StringComparison.OrdinalIgnoreCase)
            ? TextRole.Meta
            : TextRole.List;
    }

    // Split dialog role: the amount is a count, the item name body text.
    public static TextRole SplitRole(bool amount, bool itemName, bool button)
    {
        // A button wins over an amount, and with all three false the role is Subheading.
        if (button) { return TextRole.Button; }
        if (amount) { return TextRole.Count; }
        return itemName ? TextRole.Body : TextRole.Subheading;
    }

    // Confirm dialog role: buttons keep the button role, the message is a subheading.
    public static TextRole ConfirmationRole(bool button)
    {
        return button ? TextRole.Button : TextRole.Subheading;
    }

    // Player cell line positions by label name.
    public static float PlayerLineY(string name)
    {
        switch (name)
        {
            case "Gamertag": return 23f;
            case "CharacterName": return 0f;
            // Any other name, including null, goes on the bottom line.
            default: return -23f;
        }
    }

    public static float PlayerLineHeight(string name)
    {
        switch (name)
        {
            case "Gamertag": return 24f;
            case "CharacterName": return 22f;
            default: return 18f;
        }
    }

    // A window is swept again when its own object count changed since the
    // last sweep.
    public static bool SweepNeeded(int sweptWith, int ownNow)
    {
        // Any difference counts, including a drop. Swept with 42 and now 41 means a sweep is
        // needed.
        return ownNow != sweptWith;
    }

    // Panel or field ink.
    public static NativeImageRole ImageRole(string name, string sprite, bool control)
    {
        // This runs before the control check, so a control named "Dropdown List" still gets a
        // panel.
        if (string.Equals(name, "Dropdown List", StringComparison.OrdinalIgnoreCase))
        {
            return NativeImageRole.Panel;
        }

        if (control)
        {
            return NativeImageRole.Preserve;
        }

        // A null name or sprite becomes empty here, so the substring tests below never throw.
        name = (name ?? "").ToLowerInvariant();
        sprite = (sprite ?? "").ToLowerInvariant();

        // Knot art and ornaments are decoration rather than panels.
        if (name.Contains("braid") || sprite.Contains("braid") || name.Contains("knot") ||
            name == "ornament" || name == "tabborder")
        {
            return NativeImageRole.Decoration;
        }

        if (name == "selected" || name == "selection" || name == "highlight")
        {
            return NativeImageRole.Inset;
        }

        // Vanilla names its value boxes Value.
        if (name == "value")
        {
            return NativeImageRole.Field;
        }

        if (name == "bkg" || name == "background" || name == "bg" || name == "panel" || name == "back-panel" ||
            sprite.Contains("wood") || sprite.Contains("panel"))
        {
            return NativeImageRole.Panel;
        }

        return NativeImageRole.Preserve;
    }

    public static bool Heading(string name)
    {
        // A null name is never a heading. "topic" must match exactly, "_topic" only as a suffix,
        // and "title" or "header" anywhere.
        return string.Equals(name, "topic", StringComparison.OrdinalIgnoreCase) ||
               (name ?? "").EndsWith("_topic", StringComparison.OrdinalIgnoreCase) ||
               (name ?? "").IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0 ||
               (name ?? "").IndexOf("header", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool Switch(bool dropdownOption)
    {
        return !dropdownOption;
    }

    public static float SwitchX(float labelRight, float width)
    {
        // This is the switch centre: 16 units of gap plus half the width. A label right edge of
        // 200 and a width of 40 give 236.
        return labelRight + 16f + width * 0.5f;
    }

    public static bool TabSelected(int active, int index)
    {
        return active == index;
    }

    public static bool StylesImages(NativeSkinScope scope)
    {
        return scope != NativeSkinScope.Buttons;
    }

    public static bool StylesText(NativeSkinScope scope, bool heading, bool label)
    {
        // A label is styled under every scope, including Buttons.
        if (label)
        {
            return true;
        }

        switch (scope)
        {
            case NativeSkinScope.Window: return true;
            case NativeSkinScope.Chrome: return heading;
            default: return false;
        }
    }

    public static bool Refont(bool wraps, bool autoSize, float needed, float box)
    {
        if (!wraps || autoSize)
        {
            return true;
        }

        // Wrapping text with a fixed size takes the new font only if it fits. A needed height of
        // 40 in a 36 box refuses it, and a box of zero or less always refuses.
        return box > 0f && needed <= box;
    }

    // Warning-named labels and strongly saturated hues keep their colour;
    // greys and the red-dominant gold-to-orange range take the skin's ink.
    public static bool KeepsColour(string name, float r, float g, float b)
    {
        name = name ?? "";
        foreach (string warning in Warnings)
        {
            if (name.IndexOf(warning, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        float hi = Math.Max(r, Math.Max(g, b));
        float lo = Math.Min(r, Math.Min(g, b));
        float chroma = hi - lo;
        // A chroma of 0.2 or less counts as grey. For example, (0.8, 0.7, 0.65) has a chroma of
        // 0.15 and takes the skin's ink.
        if (chroma <= 0.2f)
        {
            return false;
        }

        // Any colour where green or blue alone is highest keeps its colour. A red that ties for
        // highest still goes through the hue test, so (1, 1, 0) gives hue 60 and is kept.
        if (hi != r)
        {
            return true;
        }

        // The hue is in degrees and is reached only when red is the top channel. For (1, 0.6, 0)
        // the chroma is 1 and the hue is 36, so it takes the skin's ink. For (1, 0.2, 0) the hue
        // is 12, so it is kept. When blue exceeds green the hue is negative, so it is kept.
        float hue = 60f * (g - b) / chroma;
        return hue < 24f || hue > 55f;
    }

    // Packs a toggle's state into flags.
    public static int State(bool on, bool focus, bool enabled, bool chosen)
    {
        // The flags are on = 1, focus = 2, enabled = 4 and chosen = 8. A toggle that is on and
        // enabled packs to 5.
        return (on ? 1 : 0) | (focus ? 2 : 0) | (enabled ? 4 : 0) | (chosen ? 8 : 0);
    }

    public static float CheckAlpha(bool onNow)
    {
        return onNow ? 1f : 0f;
    }

    // A build row's requirement ink: short requirements are pure red and
    // satisfied ones pure white; any other tone is something else.
    public static RequirementTone RequirementInk(float r, float g, float b)
    {
        // A tolerance of 0.02 per channel applies, so (0.99, 0.01, 0) still reads as short.
        if (r >= 0.98f && g <= 0.02f && b <= 0.02f)
        {
            return RequirementTone.Short;
        }

        if (r >= 0.98f && g >= 0.98f && b >= 0.98f)
        {
            return RequirementTone.Enough;
        }

        return RequirementTone.Other;
    }

    // Only an unmasked window root is painted as a panel.
    public static bool BuildWindowPanel(bool isWindow, bool masked)
    {
        return isWindow && !masked;
    }

    public static TextRole BuildTextRole(bool tab, bool row, bool placeholder)
    {
        // Tab wins over row, and row wins over placeholder.
        if (tab) { return TextRole.Tab; }
        if (row) { return TextRole.List; }
        return placeholder ? TextRole.Meta : TextRole.Body;
    }

    // A hint under the hotkey keeps its ink unless it sits in a tab.
    public static bool BuildKeepsHint(bool underHotkey, bool inTab)
    {
        return underHotkey && !inTab;
    }

    // An item cell keeps its icon, upgrade and favourite art.
    public static bool CellKeeps(bool icon, bool upgrade, bool favourite)
    {
        return icon || upgrade || favourite;
    }

    // Assemblies this mod owns by name, and every assembly loaded from the
    // game's managed folder.
    public static bool OwnAssembly(string location, string name)
    {
        name = name ?? "";
        // The dot is part of the prefix, so "CyriBex.Core" counts as owned but "CyriBexExtra"
        // does not.
        if (name.StartsWith("cyribex.", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Backslashes are turned into slashes so that Windows paths such as "X_Data\Managed\a.dll"
        // match the search below.
        location = (location ?? "").Replace('\\', '/');
        return location.IndexOf("_Data/Managed/", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
