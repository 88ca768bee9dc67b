namespace CyriBex.UI;

/// <summary>key binder rules the UI asks rather than writes</summary>
public static class KeyBinderRules
{
    /// <summary>the text a row without a key shows</summary>
    public const string Unbound = "None";

    /// <summary>the text a row shows while it waits for a key</summary>
    public const string Listening = "…";

    /// <summary>the key name for a mouse button bind, or null when none of the buttons is pressed</summary>
    public static string MouseKey(bool middle, bool back, bool forward)
    {
        // Checked in this order, so with several buttons pressed at once middle wins, then back,
        // then forward.
        if (middle) return "Mouse2";
        if (back) return "Mouse3";
        return forward ? "Mouse4" : null;
    }

    /// <summary>the text for the key a row holds right now</summary>
    public static string Shown(bool waiting, bool refused, string combo, string tried)
    {
        if (waiting) return Listening;
        // A refused bind shows the combo that was tried, not the one the row still holds.
        string[] caps = KeyHintMath.Caps(refused ? tried : combo);
        // No caps at all, as from an empty combo, reads as Unbound.
        return 0u < caps.Length ? string.Join(" + ", caps) : Unbound;
    }
}
