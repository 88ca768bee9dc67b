using UnityEngine;

namespace CyriBex.Core;

/// <summary>
/// Forgets the overflow state of its owning container when this component is destroyed.
/// </summary>
public sealed class OverflowContainerLifetime : MonoBehaviour
{
    internal Container Owner;

    /// <summary>
    /// Unity calls this on destruction, so owner state goes with the object.
    /// </summary>
    void OnDestroy() => InventoryPersistence.Forget(this);
}
