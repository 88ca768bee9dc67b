using UnityEngine;

namespace CyriBex.Core
{
    public static partial class HudPickup
    {
        private sealed partial class Rows
        {
            /// <summary>
            /// How far an edge of another box lies below the top of the stack's parent, in the
            /// parent's units: the bottom edge for a card, the top edge for a message.
            /// </summary>
            private float TopDepth(RectTransform rt, bool bottomEdge)
            {
                var parent = (RectTransform)_list.parent;
                rt.GetWorldCorners(_corners);
                return parent.rect.yMax - parent.InverseTransformPoint(_corners[bottomEdge ? 0 : 1]).y;
            }
        }
    }
}
