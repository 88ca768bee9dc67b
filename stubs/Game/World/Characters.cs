// Stand-in for the game: characters, the player, damage, status effects and skills.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Ignore }
    public enum HitType { Fall = 3, Drowning, Burning, Poisoned = 7, Water, Smoke, Impact = 11 }

    [Flags]
    public enum DamageType { Damage = 0, Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public void IncreaseEqually(float totalDamageIncrease, bool seperateUtilityDamage = false)
        {
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float factor = 1f + totalDamageIncrease / total;
            m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
            if (seperateUtilityDamage) { m_chop += totalDamageIncrease; m_pickaxe += totalDamageIncrease; }
        }

        public DamageTypes Clone() => this;
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write((int)m_hitType); pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_pushForce); pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker); pkg.Write((int)m_skill);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(),
            m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        m_hitType = (HitType)pkg.ReadInt(); m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_pushForce = pkg.ReadSingle();
        m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID(); m_skill = (Skills.SkillType)pkg.ReadInt();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, Crossbows = 14, Fishing = 104
    }

    public float m_DeathLowerFactor = 0.25f;
    public Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        min = Mathf.Lerp(0.4f, 1f, factor * 0.85f);
        max = Mathf.Lerp(0.4f, 1f, Mathf.Min(1f, factor * 0.85f + 0.15f));
    }


    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, float> skill in m_skillData) { pkg.Write((int)skill.Key); pkg.Write(skill.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_skillData[(SkillType)pkg.ReadInt()] = pkg.ReadSingle();
    }
}

public class Attack
{
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public bool m_isHomeItem;
    public string m_attackAnimation = "";
    public float m_attackHealthPercentage;
    public float m_attackHealthReturnHit;
    public float m_attackEitrAdd;
    public float m_drawStaminaDrain;
    public float m_damageMultiplierPerMissingHP;
    public float m_damageMultiplierByTotalHealthMissing;
    public bool m_harvest;
    public bool m_snowShovel;
    public GameObject m_attackProjectile;
    public Attack Clone() => (Attack)MemberwiseClone();
}

public static class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1 }
}

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute { None = 0 }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_hidden;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public float m_ttl;
    public float m_time;
    public float m_cooldown;
    public Character m_character;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void Stop() { }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual string GetTooltipString() => m_tooltip;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int minutes = Mathf.FloorToInt(time / 60f), seconds = Mathf.FloorToInt(time % 60f);
        string text = minutes > 0 || alwaysShowMinutes ? minutes + ":" + seconds.ToString("00") : seconds.ToString();
        return sufix ? text + (minutes > 0 ? "m" : "s") : text;
    }
}

public class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        effects.Clear();
        foreach (StatusEffect effect in m_statusEffects) if (effect.m_icon != null) effects.Add(effect);
    }
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(s => s.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short slot = 0)
    {
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab == null ? null : AddStatusEffect(prefab, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        return copy;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) { effect.Stop(); m_statusEffects.Remove(effect); }
        }
    }

    /// <summary>
    /// Only negative stamina use is raised to zero in this stub, and baseStaminaUse is ignored,
    /// unlike the game, where active status effects can change the stamina a block costs.
    /// </summary>
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
}

public class Character : MonoBehaviour
{
    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    public int m_level = 1;
    public ZNetView m_nview;
    [NonSerialized] public SEMan m_seman;
    public BaseAI m_baseAI;
    [NonSerialized] public HitData m_lastHit;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    // The owner ticks its status effects (Player.Update overrides this and ticks its own).
    public virtual void Update()
    {
        if (m_nview != null && m_nview.IsOwner()) m_seman.Update(Time.deltaTime);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : m_health;
    public void SetHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health); }
    public virtual float GetMaxHealth() => m_health;
    public virtual string GetHoverName() => m_name;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public virtual bool IsDead() => GetHealth() <= 0f;
    public virtual bool IsPVPEnabled() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>
    /// Only a status effect and the raw total damage are applied in this stub, unlike the game,
    /// where this handler also applies damage modifiers, armor and blocking before the health
    /// changes.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_lastHit = hit;
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>
    /// The damage-text and effect flags and the modifier are ignored in this stub, which only
    /// lowers health; in the game, ApplyDamage uses the first two to show damage numbers and play
    /// hit effects.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(Mathf.Max(0f, health));
        if (health <= 0f) OnDeath();
    }

    public virtual void OnDeath() { }
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop m_unarmedWeapon;

    public override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public virtual void OnInventoryChanged() { }
    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
        || item == m_ammoItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    public int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && !string.IsNullOrEmpty(setName) && item.m_shared.m_setName == setName) count++;
        return count;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item) || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item, false);
    }

    /// <summary>
    /// The body is empty in this stub, unlike the game, where equipping or unequipping refreshes
    /// the visible gear and the equipment's status effects.
    /// </summary>
    public void SetupEquipment() { }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || IsDead()) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        bool added = m_inventory.AddItem(item);
        if (added)
        {
            if (drop.m_nview != null && drop.m_nview.IsValid()) drop.m_nview.Destroy();
            else UnityEngine.Object.Destroy(go);
            if (autoequip && item.IsWeapon() && m_rightItem == null) EquipItem(item);
            Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        }
        return added;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount == item.m_stack) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// Only the existence of the chosen attack is checked in this stub, unlike the game, where
    /// starting an attack also checks stamina and starts the animation.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        return attack != null;
    }

    /// <summary>
    /// Every blocked hit is cleared to zero damage in this stub, unlike the game, where a block
    /// only absorbs damage up to the shield's block power.
    /// </summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        if (shield == null) return false;
        float blockStamina = 10f * (1f + shield.m_shared.m_blockStaminaModifier);
        m_seman.ModifyBlockStaminaUsage(10f, ref blockStamina, true);
        float perfectStamina = blockStamina * 0.5f;
        m_seman.ModifyBlockStaminaUsage(10f, ref perfectStamina, true);
        hit.m_damage = new HitData.DamageTypes();
        UseStamina(Time.time - shield.m_lastAttackTime < 0.25f ? perfectStamina : blockStamina);
        return true;
    }

    public virtual void UseStamina(float v) { }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static bool m_debugMode;
    public static readonly string[] s_equipmentModifierSources = {
        "m_movementModifier", "m_homeItemsStaminaModifier", "m_heatResistanceModifier", "m_jumpStaminaModifier", "m_attackStaminaModifier",
        "m_blockStaminaModifier", "m_dodgeStaminaModifier", "m_swimStaminaModifier", "m_sneakStaminaModifier", "m_runStaminaModifier", "m_eitrRegenModifier" };

    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSources.Length];
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_adrenaline;
    public float m_maxAdrenaline;
    public long m_playerID;
    public string m_playerName = "";
    public bool m_isLoading;
    public bool m_noPlacementCost;
    public bool m_teleporting;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public PieceTable m_buildPieces;
    public Skills m_skills;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public int m_comfortLevel;
    public bool m_pvp;
    public float m_timeSinceDeath = 999999f;
    public float m_hardDeathCooldown = 600f;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        TakeInput();
        m_timeSinceDeath += Time.deltaTime;
        foreach (Food food in m_foods) food.m_time -= Time.deltaTime;
        m_foods.RemoveAll(food => food.m_time <= 0f);
        UpdateTeleport(Time.deltaTime);
        m_seman.Update(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;

    // Eats one of a consumable: a food burns down from its burn time; a mead starts its effect instead.
    public void EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        else m_foods.Add(new Food { m_name = shared.m_name, m_item = item.Clone(), m_time = shared.m_foodBurnTime, m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr });
        m_inventory.RemoveItem(item, 1);
    }

    public void SetLocalPlayer()
    {
        if (m_localPlayer == this) return;
        m_localPlayer = this;
        ZNet.instance?.SetReferencePosition(transform.position);
        EnvMan.instance?.SetForceEnvironment("");
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set(ZDOVars.s_playerName, name); }
    }

    // Only the local player has m_playerID; a remote player's id comes with its object.
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public override string GetHoverName() => m_playerName;
    public override bool IsPVPEnabled() => m_pvp;

    public void OnSpawned(bool spawnValkyrie) { }

    public bool TakeInput() => m_localPlayer == this && !IsDead();

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        m_teleporting = false;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    public override void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Clamp(m_stamina - v, 0f, m_maxStamina);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public List<Food> GetFoods() => m_foods;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public int GetComfortLevel() => m_comfortLevel;
    /// <summary>
    /// The answer is always false in this stub, unlike the game, where this tests the cover around
    /// the player.
    /// </summary>
    public bool InShelter() => false;
    /// <summary>
    /// The value is always 300 in this stub, unlike the game, where status effects such as a
    /// strength belt can raise the limit.
    /// </summary>
    public float GetMaxCarryWeight() => 300f;
    public bool InPlaceMode() => m_buildPieces != null;
    public List<string> GetTrophies() => new List<string>(m_trophies);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    float EquipmentModifier(string field)
    {
        int index = Array.IndexOf(s_equipmentModifierSources, field);
        return index < 0 ? 0f : m_equipmentModifierValues[index];
    }

    public float GetEquipmentHomeItemModifier() => EquipmentModifier("m_homeItemsStaminaModifier");
    public float GetEquipmentAttackStaminaModifier() => EquipmentModifier("m_attackStaminaModifier");

    public void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe");
    }

    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newpiece");
    }

    public override void OnInventoryChanged()
    {
        if (m_isLoading) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) m_trophies.Add(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        }
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                && recipe.m_resources.Length > 0 && Array.TrueForAll(recipe.m_resources, r => r.m_resItem != null && m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                AddKnownRecipe(recipe);
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;

    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_customData.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_customData[key] = value;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_localPlayer == this && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // A death soon after the previous one does not lower skills.
    public bool HardDeath() => m_timeSinceDeath > m_hardDeathCooldown;

    public override void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        Game.instance?.GetPlayerProfile().SetDeathPoint(transform.position);
        UnequipAllItems();
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab != null && m_inventory.NrOfItems() > 0)
        {
            GameObject grave = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
            Container container = grave.GetComponent<Container>();
            container.GetInventory().MoveInventoryToGrave(m_inventory);
            TombStone stone = grave.GetComponent<TombStone>();
            stone.Setup(m_playerName, m_playerID);
            Minimap.instance?.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday " + EnvMan.instance.GetDay(), true, false);
        }
        if (Game.instance == null) return;
        Game.instance.GetPlayerProfile().m_playerStats[0][PlayerStatType.Deaths] += 1f;
        Game.instance.RequestRespawn(10f);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(29);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_maxStamina);
        pkg.Write(m_stamina);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        pkg.Write(m_knownMaterial.Count);
        foreach (string material in m_knownMaterial) pkg.Write(material);
        pkg.Write(m_trophies.Count);
        foreach (string trophy in m_trophies) pkg.Write(trophy);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> entry in m_customData) { pkg.Write(entry.Key); pkg.Write(entry.Value); }
        m_skills.Save(pkg);
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            pkg.Write(item != null ? m_inventory.GetAllItems().IndexOf(item) : -1);
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        try
        {
            pkg.ReadInt();
            m_health = pkg.ReadSingle();
            float health = pkg.ReadSingle();
            m_maxStamina = pkg.ReadSingle();
            m_stamina = pkg.ReadSingle();
            m_inventory.Load(pkg);
            m_knownRecipes.Clear();
            for (int i = pkg.ReadInt(); i > 0; i--) m_knownRecipes.Add(pkg.ReadString());
            m_knownMaterial.Clear();
            for (int i = pkg.ReadInt(); i > 0; i--) m_knownMaterial.Add(pkg.ReadString());
            m_trophies.Clear();
            for (int i = pkg.ReadInt(); i > 0; i--) m_trophies.Add(pkg.ReadString());
            m_customData.Clear();
            for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
            m_skills.Load(pkg);
            List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
            for (int slot = 0; slot < 9; slot++)
            {
                int index = pkg.ReadInt();
                if (index >= 0 && index < items.Count) { items[index].m_equipped = false; EquipItem(items[index], false); }
            }
            SetHealth(health);
        }
        finally { m_isLoading = false; }
    }

    public void GiveDefaultItems()
    {
        foreach ((string name, int stack) in new[] { ("Hammer", 1), ("SwordIron", 1), ("Wood", 20), ("CookedMeat", 5) })
            m_inventory.AddItem(name, stack, 1, 0, 0L, "", new Vector2i(-1, -1), false);
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;
    public void Awake() => m_character = GetComponent<Player>();
    public bool TakeInput() => m_character != null && m_character == Player.m_localPlayer && !Game.IsPaused();
}
