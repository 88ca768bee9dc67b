using System;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>Whether backpacks may be worn, and one event when that changes.</summary>
public static class PackAvailability
{
    static Setting<bool> _setting;

    public static event Action Changed;

    /// <summary>
    /// False while no setting is bound.
    /// </summary>
    public static bool Enabled => _setting?.Value ?? false;

    /// <summary>One binding; a later one replaces this, as the selector itself does.</summary>
    public static void Bind(Setting<bool> setting)
    {
        if (_setting != null) _setting.Changed -= Notify;
        _setting = setting;
        if (_setting != null) _setting.Changed += Notify;
        // Fires on every bind, including a bind to null, so listeners read the new state at once.
        Notify();
    }

    private static void Notify() => Changed?.Invoke();
}
