using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// The foods the player has eaten, each with its time left. A food that runs out stays as a
    /// faded entry in its place until another food is eaten into it.
    /// </summary>
    public static class FoodCountdown
    {
        /// <summary>In a food's last minute its timer shows as a warning.</summary>
        const float LastMinute = 60f;

        public sealed class Entry
        {
            public string Name;
            public float Time;
            public bool Active;
            internal ItemDrop.ItemData Item;
        }

        public sealed class FoodState
        {
            public readonly List<Entry> Entries = new List<Entry>();

            /// <summary>
            /// For each cell, the entry shown there: a named cell takes the food of that name, and
            /// the unnamed cells take the remaining entries in order; -1 for none.
            /// </summary>
            public int[] SlotMap(string[] names)
            {
                var map = new int[names.Length];
                var used = new bool[Entries.Count];
                for (int i = 0; i < names.Length; i++)
                {
                    map[i] = names[i] == null ? -1 : Entries.FindIndex(e => e.Name == names[i]);
                    if (map[i] >= 0) used[map[i]] = true;
                }
                int next = 0;
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] != null) continue;
                    while (next < used.Length && used[next]) next++;
                    map[i] = next < used.Length ? next++ : -1;
                }
                return map;
            }
        }

        public sealed class Reading
        {
            public FoodState State;
            public ItemDrop.ItemData Item(int index) => State.Entries[index].Item;
        }

        static readonly FoodState Eaten = new FoodState();

        public static Reading Read(Player player)
        {
            var foods = player.GetFoods();
            foreach (var entry in Eaten.Entries) entry.Active = false;
            var fresh = new List<Player.Food>();
            foreach (var food in foods)
            {
                var entry = Eaten.Entries.Find(e => !e.Active && e.Name == food.m_item.m_shared.m_name);
                if (entry == null) { fresh.Add(food); continue; }
                entry.Item = food.m_item; entry.Time = food.m_time; entry.Active = true;
            }
            // A newly eaten food takes the place of a faded one, or goes last.
            foreach (var food in fresh)
            {
                var entry = new Entry { Name = food.m_item.m_shared.m_name, Item = food.m_item, Time = food.m_time, Active = true };
                int faded = Eaten.Entries.FindIndex(e => !e.Active);
                if (faded >= 0) Eaten.Entries[faded] = entry;
                else Eaten.Entries.Add(entry);
            }
            return new Reading { State = Eaten };
        }

        /// <summary>The timer as the "hud_food_timers" choice asks: always, only in the last minute, or off.</summary>
        public static string Label(Entry entry, out bool holdsRest)
        {
            holdsRest = entry != null && entry.Active && entry.Time < LastMinute;
            string mode = HudShell.FoodTimers;
            bool shown = entry != null && entry.Active && (mode == "Always" || mode == "Low" && holdsRest);
            return shown ? FoodCountdownRules.MeadLabel(entry.Time) : "";
        }

        internal static void Clear() => Eaten.Entries.Clear();
    }
}
