// Stand-in for the game: items, inventories, containers, graves, the object database and build pieces.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Legs = 11, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleWeightByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_variants;
            public string m_subtitle = "";
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_eitrRegenModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockAdrenaline;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_tamedOnly;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_consumeStatusEffect;
            public bool m_projectileToolTip;
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public ItemDrop m_appendToolTip;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs
            or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Trinket;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name
            && (m_shared.m_maxQuality > 1 ? m_quality == other.m_quality : true) && m_variant == other.m_variant;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public float GetWeight(int stackOverride = -1) => GetNonStackedWeight() * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetNonStackedWeight() => m_shared.m_weight * (1f + (m_quality - 1) * m_shared.m_scaleWeightByQuality);
        public int GetValue() => m_shared.m_value * m_stack;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel + worldLevel * 2f;
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(int quality, float skillFactor) => GetBaseBlockPower(quality) * (1f + skillFactor * 0.5f);
        public float GetBlockPowerTooltip(int quality) => GetBlockPower(quality, Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Blocking) : 0f);
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Math.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        /// <summary>
        /// In this stub, this method and the projectile one below always return an empty string, so
        /// no chain or projectile text ever reaches a tooltip. The game's methods build that text
        /// for items that have such attacks or ammo.
        /// </summary>
        public string GetChainTooltip(int quality, float skillLevel) => "";
        public string GetProjectileTooltip(int itemQuality) => "";
        public string GetSetStatusEffectTooltip(int quality, float skillLevel) => m_shared.m_setStatusEffect != null ? m_shared.m_setStatusEffect.GetTooltipString() : "";

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>
        /// This stub writes only the description, stack, weight, quality, durability, armor, value
        /// and crafter lines, and ignores the appending flag. The game's tooltip also lists damage,
        /// block, set and status effect details, which never appear here.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_shared.m_maxStackSize > 1) text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stackOverride >= 0 ? stackOverride : item.m_stack, item.m_shared.m_maxStackSize);
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.GetNonStackedWeight());
            if (item.m_shared.m_maxQuality > 1 && !crafting) text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability) text.AppendFormat("\n$item_durability: <color=orange>{0:0}/{1:0}</color>", item.m_durability, item.GetMaxDurability(qualityLevel));
            if (item.m_shared.m_armor > 0f) text.AppendFormat("\n$item_armor: <color=orange>{0:0}</color>", item.GetArmor(qualityLevel, worldLevel));
            if (item.m_shared.m_value > 0) text.AppendFormat("\n$item_value: <color=orange>{0}</color>", item.GetValue());
            if (!string.IsNullOrEmpty(item.m_crafterName)) text.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            return text.ToString();
        }

        // One item, version 110: durability in hundredths, cell, world level, a flag byte saying which
        // optional parts follow (1 picked up, 2 equipped, 4 quality, 8 count, 16 variant, 32 crafter,
        // 64 prefab, 128 custom data), then those parts and a closing byte (1 = cheated).
        public void Save(ZPackage pkg)
        {
            int prefab = m_dropPrefab != null ? Utils.GetPrefabName(m_dropPrefab).GetStableHashCode() : 0;
            int flags = (m_pickedUp ? 1 : 0) | (m_equipped ? 2 : 0) | (m_quality != 1 ? 4 : 0) | (m_stack != 1 ? 8 : 0)
                | (m_variant != 0 ? 16 : 0) | (m_crafterID != 0L ? 32 : 0) | (prefab != 0 ? 64 : 0) | (m_customData.Count != 0 ? 128 : 0);
            pkg.Write((int)(m_durability * 100f));
            pkg.Write((byte)m_gridPos.x);
            pkg.Write((byte)m_gridPos.y);
            pkg.Write((byte)m_worldLevel);
            pkg.Write((byte)flags);
            if ((flags & 4) != 0) pkg.Write((ushort)m_quality);
            if ((flags & 8) != 0) pkg.Write((ushort)m_stack);
            if ((flags & 16) != 0) pkg.Write(m_variant);
            if ((flags & 32) != 0) { pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? ""); }
            if ((flags & 64) != 0) pkg.Write(prefab);
            if ((flags & 128) != 0)
            {
                int pairs = m_customData.Count;
                if (pairs < 128) pkg.Write((byte)pairs);
                else { pkg.Write((byte)(128 | (pairs >> 8))); pkg.Write((byte)pairs); }
                foreach (KeyValuePair<string, string> entry in m_customData) { pkg.Write(entry.Key); pkg.Write(entry.Value ?? ""); }
            }
            pkg.Write((byte)(m_cheated ? 1 : 0));
        }

        // Reads one saved item: its prefab hash and the per-instance data (shared data is the prefab's).
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            ItemData item = new ItemData { m_durability = pkg.ReadInt() / 100f };
            item.m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            item.m_worldLevel = pkg.ReadByte();
            int flags = pkg.ReadByte();
            item.m_pickedUp = (flags & 1) != 0;
            item.m_equipped = (flags & 2) != 0;
            item.m_quality = (flags & 4) != 0 ? pkg.ReadUShort() : 1;
            item.m_stack = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
            if ((flags & 16) != 0) item.m_variant = pkg.ReadInt();
            if ((flags & 32) != 0) { item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString(); }
            int hash = (flags & 64) != 0 ? pkg.ReadInt() : 0;
            if ((flags & 128) != 0)
            {
                int pairs = pkg.ReadByte();
                if ((pairs & 128) != 0) pairs = ((pairs & 127) << 8) | pkg.ReadByte();
                for (int i = 0; i < pairs; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            }
            item.m_cheated = (pkg.ReadByte() & 1) != 0;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) { item.m_shared = drop.m_itemData.m_shared; item.m_dropPrefab = prefab; }
            return (hash, item);
        }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Action<ItemDrop> m_onDrop;

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_itemData.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    public void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (data == null) return;
        ItemData.SharedData shared = m_itemData.m_shared;
        GameObject prefab = m_itemData.m_dropPrefab;
        m_itemData = ItemData.Load(new ZPackage(data), Version.Item.Current).Item2;
        m_itemData.m_shared = shared;
        m_itemData.m_dropPrefab = prefab;
    }

    // Merges loose drops of the same item lying close by into this one.
    public void AutoStackItems()
    {
        int max = m_itemData.m_shared.m_maxStackSize;
        if (max <= 1 || m_itemData.m_stack >= max) return;
        // Unity treats a layer mask of 0 as no layers, so this overlap always returns an empty
        // array in this stub; no nearby drop is ever merged and the method only re-saves the
        // unchanged stack. The game's own method searches with a nonzero item mask, so there
        // nearby matching drops do get merged.
        Collider[] near = Physics.OverlapSphere(transform.position, 4f, 0);
        foreach (Collider collider in near)
        {
            ItemDrop other = collider != null ? collider.GetComponentInParent<ItemDrop>() : null;
            if (other == null || other == this || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name) continue;
            if (other.m_itemData.m_quality != m_itemData.m_quality) continue;
            if (other.m_itemData.m_stack + m_itemData.m_stack > m_itemData.m_shared.m_maxStackSize) continue;
            m_itemData.m_stack += other.m_itemData.m_stack;
            other.m_nview.Destroy();
            if (m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) break;
        }
        Save();
    }

    // Stands a copy of the item in the world.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemData copy = item.Clone();
        if (amount > 0) copy.m_stack = amount;
        GameObject go = copy.m_dropPrefab != null ? UnityEngine.Object.Instantiate(copy.m_dropPrefab, position, rotation) : new GameObject(copy.m_shared.m_name);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = copy;
        drop.Save();
        drop.AutoStackItems();
        return drop;
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);
    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_value > 0) items.Add(item);
    }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool TopFirst(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Utility;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize) space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return space >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int remaining = item.m_stack;
            while (remaining > 0)
            {
                ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack != null)
                {
                    int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, remaining);
                    stack.m_stack += moved;
                    remaining -= moved;
                    continue;
                }
                Vector2i slot = FindEmptySlot(TopFirst(item));
                if (slot.x < 0) { added = false; break; }
                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = Math.Min(item.m_shared.m_maxStackSize, remaining);
                copy.m_gridPos = slot;
                m_inventory.Add(copy);
                remaining -= copy.m_stack;
            }
            item.m_stack = remaining > 0 ? remaining : item.m_stack;
        }
        else
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0) added = false;
            else { item.m_gridPos = slot; m_inventory.Add(item); }
        }
        Changed();
        return added;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData target = GetItemAt(pos.x, pos.y);
        if (target != null)
        {
            if (!target.IsSameType(item)) return false;
            int room = target.m_shared.m_maxStackSize - target.m_stack;
            if (room <= 0) return false;
            int moved = Math.Min(room, item.m_stack);
            target.m_stack += moved;
            item.m_stack -= moved;
            Changed();
            return true;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool changed = true)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData target = GetItemAt(x, y);
        bool result;
        if (target != null)
        {
            if (!target.IsSameType(item)) return false;
            int moved = Math.Min(target.m_shared.m_maxStackSize - target.m_stack, amount);
            target.m_stack = target.m_stack + moved;
            item.m_stack = item.m_stack - moved;
            result = moved == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            item.m_stack = item.m_stack - amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            result = true;
        }
        if (changed) Changed();
        return result;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp = false, bool placeAnywhere = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = Game.m_worldLevel;
        bool added = position.x >= 0 && !placeAnywhere ? AddItem(item, position) : AddItem(item);
        return added ? item : null;
    }

    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID,
        string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = new Dictionary<string, string>(customData);
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        return AddItem(item, pos);
    }

    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID,
        string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated, bool silent)
    {
        return AddItem(prefabHash, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp, cheated);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool ItemCheated(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name && item.m_cheated) return true;
        return false;
    }


    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false)) fromInventory.RemoveItem(item);
            else if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
        }
        Changed();
        fromInventory.Changed();
    }

    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    public void Changed(bool skipWeight = false, bool loading = false)
    {
        if (!skipWeight || !loading) UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int hash, ItemDrop.ItemData data) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            if (hash == 0) continue;
            AddItem(hash, data.m_stack, data.m_durability, data.m_gridPos, data.m_equipped, data.m_quality, data.m_variant, data.m_crafterID,
                data.m_crafterName, data.m_customData, data.m_worldLevel, data.m_pickedUp, data.m_cheated, true);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<GameObject> m_terrainOps = new List<GameObject>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<int, GameObject> m_terrainOpsByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_StatusEffects = other.m_StatusEffects;
        m_terrainOps = other.m_terrainOps;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        m_terrainOpsByHash.Clear();
        foreach (GameObject op in m_terrainOps) if (op != null) m_terrainOpsByHash[op.name.GetStableHashCode()] = op;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects) if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public ZNetView m_nview;
    public Piece m_piece;
    [NonSerialized] public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;
    public float m_lastTakeAllTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
    }

    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsOwner()) m_inventory.RemoveAll();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool CheckAccess(long playerID) => m_piece == null || m_piece.IsCreator() || m_piece.GetCreator() == playerID || m_piece.GetCreator() == 0L;

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0, false);
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if ((IsInUse() || (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0)) && uid != ZNet.GetUID())
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        if (!CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance?.Show(this, 1);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse() && uid != ZNet.GetUID() || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_StackResponse", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_StackResponse", true);
    }

    public void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Inventory player = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in player.GetAllItems().ToArray())
            if (!item.m_equipped && m_inventory.ContainsItem(m_inventory.FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)))
            {
                int space = m_inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                int moved = Math.Min(space, item.m_stack);
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = moved;
                if (m_inventory.AddItem(part)) player.RemoveItem(item, moved);
            }
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse() && uid != ZNet.GetUID() || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", false);
            return;
        }
        if (Time.time - m_lastTakeAllTime < 2f) return;
        m_lastTakeAllTime = Time.time;
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", true);
    }

    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        m_nview.ClaimOwnership();
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    public void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsOwner()) return;
        Save();
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        string text = data == null ? zdo.GetString(ZDOVars.s_items, "") : null;
        if (data == null && string.IsNullOrEmpty(text)) return;
        m_loading = true;
        try { m_inventory.Load(data != null ? new ZPackage(data) : new ZPackage(text)); }
        finally { m_loading = false; }
    }

    public void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }
}

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public Container m_container;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName);
        zdo.Set(ZDOVars.s_owner, ownerUID);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public void Update() => UpdateDespawn();

    public void UpdateDespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_container == null || m_container.IsInUse()) return;
        if (m_container.GetInventory().NrOfItems() <= 0) m_nview.Destroy();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { }
    public enum ComfortGroup { }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Sprite m_icon;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public string m_dlc = "";
    public ZNetView m_nview;

    public void Awake() { s_allPieces.Add(this); m_nview = GetComponent<ZNetView>(); }
    public void OnDestroy() => s_allPieces.Remove(this);

    public int GetComfort() => m_comfort;
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    public bool IsCreator() => Game.instance != null && GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.m_comfort > 0 && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
}

public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Beehive : MonoBehaviour
{
    public string m_name = "";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_name = "";
        public Sprite m_icon;
        public string m_tooltip = "";
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
    public int m_soldCount;

    public List<TradeItem> GetAvailableItems()
        => m_items.FindAll(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)));

    public void OnSold() => m_soldCount++;
}

public class Talker : MonoBehaviour
{
    public enum Type { Shout, Ping }
}
