using System;

namespace CyriBex.Core;

/// <summary>
/// Optional heading plus equipped-gear difference between two item models.
/// </summary>
public sealed class ItemComparison
{
    public string Heading;
    public string Name;
    public System.Collections.Generic.List<ComparisonLine> Lines = new();
}

/// <summary>One line of a comparison, filled by the provider.</summary>
public sealed class ComparisonLine { }

/// <summary>Binds comparison evidence to the model being tooltipped.</summary>
public static class ItemComparisons
{
    public static Func<ItemDrop.ItemData, int, ItemComparison> Provider;

    public static ItemComparison For(ItemDrop.ItemData item, int quality)
    {
        // With no item or no provider, the result is null. A throwing provider also yields null,
        // so the comparison is simply omitted.
        if (item == null || Provider == null) return null;
        try { return Provider.Invoke(item, quality); }
        catch (Exception) { return null; }
    }
}
