using UnityEngine;

namespace CyriBex.UI
{
    /// One requirement of a row: the item, how many are needed and how many are held.
    public sealed class KitNeed
    {
        public Sprite Icon;
        public string Name;
        public int Amount;
        public int Have;
    }
}
