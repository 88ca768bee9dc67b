namespace CyriBex.Core;

using System;

// Holds one built object and destroys the old one whenever it is
// replaced or dropped.
public sealed class OwnedPart<T> where T : class
{
    public T Value { get; private set; }

    /// <summary>
    /// The old value is destroyed before create runs; a null create leaves Value null.
    /// </summary>
    public T Replace(Func<T> create, Action<T> destroy)
    {
        Drop(destroy);
        Value = create != null ? create() : null;
        return Value;
    }

    public void Drop(Action<T> destroy)
    {
        T old = Value;
        // Cleared before destroy, so Value is empty even if destroy throws.
        Value = null;
        if (old != null && destroy != null) { destroy(old); }
    }
}
