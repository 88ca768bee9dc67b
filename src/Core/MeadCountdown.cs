using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>Shows time remaining on whichever mead is currently affecting the player.</summary>
    public static class MeadCountdown
    {
        /// <summary>
        /// Cache key: the database instance, the list reference and its count. A change in any of
        /// them rebuilds the effect set.
        /// </summary>
        private static ObjectDB _database;
        private static List<UnityEngine.GameObject> _items;
        private static int _itemCount;
        private static readonly HashSet<int> Effects = new HashSet<int>();
        internal static readonly HashSet<int> Shown = new HashSet<int>();

        /// <summary>Mead is any consumable that gives no food, stamina or eitr.</summary>
        public static bool IsMead(ItemDrop.ItemData.SharedData shared)
        {
            // Zero or negative food, stamina and eitr all count as none.
            return shared != null
                && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f;
        }

        /// <summary>Time left on whichever mead effect is applying to this item.</summary>
        public static string Label(Player player, ItemDrop.ItemData item)
        {
            StatusEffect active = Active(player, item);
            // With no timed effect the label receives 0.
            return FoodCountdownRules.MeadLabel(active != null ? active.GetRemaningTime() : 0f);
        }

        /// <summary>The running effect for this mead: the one with its own name, otherwise any
        /// running effect of the same category. Only effects with a timer count.</summary>
        internal static StatusEffect Active(Player player, ItemDrop.ItemData item)
        {
            StatusEffect e = item != null ? item.m_shared?.m_consumeStatusEffect : null;
            var sem = player != null ? player.GetSEMan() : null;
            if (e == null || sem == null) return null;
            StatusEffect status = sem.GetStatusEffect(e.NameHash());
            // Category fallback takes the first running effect with the same category, in the
            // order GetStatusEffects yields them.
            if (status == null && !string.IsNullOrEmpty(e.m_category))
            {
                foreach (StatusEffect current in sem.GetStatusEffects())
                {
                    if (current != null && current.m_category == e.m_category) { status = current; break; }
                }
            }
            // Effects with no positive ttl are untimed and never count as active.
            return status != null && status.m_ttl > 0f ? status : null;
        }

        /// <summary>Whether an effect hash is a mead's own consumable effect. Cached per database
        /// and rebuilt when the item list is replaced or changes size.</summary>
        public static bool IsEffect(int hash)
        {
            ObjectDB db = ObjectDB.instance;
            var items = db != null ? db.m_items : null;
            int count = items != null ? items.Count : 0;
            if (_database != db || !ReferenceEquals(_items, items) || _itemCount != count)
            {
                // Clear also empties Shown, so it resets along with the effect set.
                Clear();
                _database = db; _items = items; _itemCount = count;
                // With no database the set stays empty, and IsEffect is false for every hash.
                if (items != null)
                {
                    foreach (UnityEngine.GameObject go in items)
                    {
                        ItemDrop.ItemData.SharedData shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                        if (IsMead(shared) && shared.m_consumeStatusEffect != null)
                            Effects.Add(shared.m_consumeStatusEffect.NameHash());
                    }
                }
            }
            return Effects.Contains(hash);
        }
        internal static void Clear()
        {
            _database = null;
            _items = null;
            _itemCount = 0;
            Effects.Clear();
            Shown.Clear();
        }
    }
}
