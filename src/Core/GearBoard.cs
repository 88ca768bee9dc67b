namespace CyriBex.Core
{
    /// <summary>
    /// What the gear panel shows per worn slot: whether the row shows, whether it has a wear bar,
    /// the condition in whole percent and whether that is low. Set reports a change only when one
    /// of those, or the item, changed.
    /// </summary>
    public sealed class GearBoard
    {
        /// <summary>At or below this percent the wear bar is tinted.</summary>
        public const int LowPercent = 25;

        private struct Row
        {
            public ItemDrop.ItemData Item;
            public bool Bar;
            public int Percent;
        }

        private readonly Row[] _rows = new Row[7];

        /// <summary>How many slots show a row.</summary>
        public int Count { get; private set; }

        public bool Set(GearSlot slot, ItemDrop.ItemData item, bool durability, float current, float maximum)
        {
            var row = new Row { Item = item, Bar = item != null && durability && maximum > 0f };
            if (row.Bar)
            {
                float share = current / maximum;
                row.Percent = share <= 0f || float.IsNaN(share) ? 0 : share >= 1f ? 100 : (int)System.Math.Round(share * 100f);
            }
            ref Row old = ref _rows[(int)slot];
            if (old.Item == row.Item && old.Bar == row.Bar && old.Percent == row.Percent) return false;
            if ((old.Item != null) != (row.Item != null)) Count += row.Item != null ? 1 : -1;
            old = row;
            return true;
        }

        public bool Shown(GearSlot slot) => _rows[(int)slot].Item != null;
        public bool Bar(GearSlot slot) => _rows[(int)slot].Bar;
        public int Percent(GearSlot slot) => _rows[(int)slot].Percent;
        public bool Low(GearSlot slot) => _rows[(int)slot].Bar && _rows[(int)slot].Percent <= LowPercent;
    }
}
