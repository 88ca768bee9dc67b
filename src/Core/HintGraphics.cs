using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// The graphics under each key hint root, gathered once and kept until the hints are rebuilt
    /// (Clear) or the root goes (Forget). Entries may since have been destroyed; callers skip them.
    /// </summary>
    public static class HintGraphics
    {
        static readonly Dictionary<GameObject, Graphic[]> Found = new Dictionary<GameObject, Graphic[]>();

        public static IEnumerable<Graphic> Of(GameObject root)
        {
            if (root == null) return new Graphic[0];
            Graphic[] graphics;
            if (!Found.TryGetValue(root, out graphics))
            {
                graphics = root.GetComponentsInChildren<Graphic>(true);
                Found[root] = graphics;
            }
            return graphics;
        }

        public static void Clear() { Found.Clear(); }

        public static void Forget(GameObject root)
        {
            // A root already destroyed still holds its entry, so only a true null is skipped.
            if ((object)root != null) Found.Remove(root);
        }
    }
}
