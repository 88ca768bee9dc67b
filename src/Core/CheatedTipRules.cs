using System;

namespace CyriBex.Core;

/// <summary>Style Valheim's existing cheated marker without importing its semantics.</summary>
public static class CheatedTipRules
{
    // Valheim's exact marker around the cheated line.
    public const string NativeOpen = "<color=#808080><i>";
    public const string NativeClose = "</i></color>";

    /// <summary>
    /// Only the first exact native marker is restyled, as bold text in the given hex colour (no
    /// '#'). If any argument is empty or the marker is absent, the text comes back unchanged.
    /// </summary>
    public static string Mark(string text, string line, string hex)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(line) || string.IsNullOrEmpty(hex)) return text;
        string native = NativeOpen + line + NativeClose;
        int offset = text.IndexOf(native, StringComparison.Ordinal);
        return offset < 0 ? text : text.Substring(0, offset)
            + "<color=#" + hex + "><b>" + line + "</b></color>"
            + text.Substring(offset + native.Length);
    }
}
