namespace CyriBex.UI
{
    // Default and Normal name the one regular size.
    public enum ButtonSize { Default, Compact, Large, Normal = Default }

    // Where a look slot's picture sits on a panel; Stretch covers it whole.
    public enum LookPlace { Stretch, Foot, Corners, Hang, Lead }

    // What the open screen is, for the window key hints.
    public enum WindowHintContext { None, Window, Inventory, Map, Build, Characters }
}
