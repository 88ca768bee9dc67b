using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Core;

// What a shortcut may use while the player is cultivating, and when the
// cultivating shortcuts are active at all.
public static class FarmingKeyRules
{
    /// <summary>
    /// Only the four arrow key names, matched exactly, or controller keys.
    /// </summary>
    public static bool AllowsNative(string key)
    {
        return key == "UpArrow" || key == "DownArrow"
            || key == "LeftArrow" || key == "RightArrow" || NativeKeyRules.Controller(key);
    }

    // Everything must be true at once.
    public static bool Active(bool cultivator, bool plantable, bool input, bool window, bool typing)
    {
        // Off while a window is open or text is being typed.
        return cultivator && plantable && input && !window && !typing;
    }
}
