namespace CyriBex.Core;

/// <summary>
/// Whether back packs are in play at all. The switch defaults off.
/// </summary>
public static class PackToggleRules
{
    /// <summary>
    /// Packs stay off until the switch is turned on; switching off is refused only when the pack is
    /// worn and its contents would not fit.
    /// </summary>
    public const bool DefaultEnabled = false;

    /// <summary>The rows a pack of this prefab contributes, honouring the switch.</summary>
    public static int Rows(bool enabled, string prefab) => enabled ? PackRules.Rows(prefab) : 0;

    /// <summary>Whether the recipes may exist in the workbench: the switch, then the parent's.</summary>
    public static bool Recipe(bool enabled, bool recipesEnabled) => enabled && recipesEnabled;

    /// <summary>
    /// Whether switching the pack off must be refused: it is worn and its contents do not fit.
    /// </summary>
    public static bool RefuseDisable(bool enabled, bool worn, bool fits)
        => !enabled && worn && !fits;
}
