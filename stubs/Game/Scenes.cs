// Stand-in for the game: its two scenes ("start": the title screen, "main": the world), built in code.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public static class GameScenes
{
    public const string Start = "start";
    public const string Main = "main";

    // Prefabs are kept under an inactive root that survives scene loads, as assets outside any scene.
    static GameObject s_prefabs;
    static Sprite s_icon;

    /// <summary>
    /// Unlike the game, which loads its scenes from built data, this stub assembles each scene in
    /// code. A name other than start or main builds nothing and leaves the scene empty.
    /// </summary>
    public static void Build(string sceneName)
    {
        if (sceneName == Start) BuildStart();
        else if (sceneName == Main) BuildMain();
    }

    // The component is added while its object is inactive, so the setup plays the scene's serialized
    // fields before Awake, as the engine does when it loads a scene. Screens under a canvas fill it.
    static T Add<T>(Transform parent, string name, Action<T> setup = null) where T : Component
    {
        GameObject go = parent is RectTransform || typeof(T) == typeof(Canvas) ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        if (parent is RectTransform) { RectTransform rt = (RectTransform)go.transform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; }
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    static Transform Canvas(string name)
    {
        Canvas canvas = Add<Canvas>(null, name, c => c.gameObject.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize);
        canvas.gameObject.AddComponent<GraphicRaycaster>();
        return canvas.transform;
    }

    static void Common(Vector3 cameraAt)
    {
        ZInput.Initialize();
        _ = Localization.instance;
        Add<EventSystem>(null, "EventSystem").gameObject.AddComponent<InputSystemUIInputModule>();
        Camera camera = Add<Camera>(null, "Main Camera", c => c.gameObject.tag = "MainCamera");
        camera.transform.position = cameraAt;
        camera.transform.rotation = Quaternion.LookRotation(-cameraAt);
    }

    static void BuildStart()
    {
        Common(new Vector3(0f, 1.5f, 5f));
        Transform statics = new GameObject("Static").transform;
        new GameObject("MenuFire").transform.SetParent(statics, false);
        GameObject ground = new GameObject("Ground");
        ground.transform.SetParent(statics, false);
        ground.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Transform gui = Canvas("GUI");
        FejdStartup menu = Add<FejdStartup>(gui, "StartGui", f => f.m_playerPrefab = Prefabs().Find("Player").gameObject);
        Popups(gui);
        menu.m_characterPreviewPoint.SetParent(statics, false);
        menu.m_cameraMarkerCharacter.SetParent(statics, false);
        menu.m_cameraMarkerCharacter.position = new Vector3(0f, 1.5f, 4f);
        menu.m_cameraMarkerCharacter.rotation = Quaternion.LookRotation(-Vector3.forward);
    }

    static void BuildMain()
    {
        Transform prefabs = Prefabs();
        GameObject player = prefabs.Find("Player").gameObject;
        Common(new Vector3(0f, 2f, -4f));
        Transform main = new GameObject("_GameMain").transform;
        Add<ZNet>(main, "ZNet");
        Add<ZNetScene>(main, "ZNetScene", s => { foreach (Transform p in prefabs) s.m_prefabs.Add(p.gameObject); });
        Add<ObjectDB>(main, "ObjectDB", db =>
        {
            foreach (Transform p in prefabs) if (p.GetComponent<ItemDrop>() != null) db.m_items.Add(p.gameObject);
            Recipe arrows = ScriptableObject.CreateInstance<Recipe>();
            arrows.name = "Recipe_ArrowFire";
            arrows.m_item = prefabs.Find("ArrowFire").GetComponent<ItemDrop>();
            arrows.m_amount = 20;
            arrows.m_resources = new[] { Need(prefabs, "Wood", 8), Need(prefabs, "Resin", 8), Need(prefabs, "Feathers", 2) };
            db.m_recipes.Add(arrows);
            db.m_StatusEffects.Add(prefabs.Find("MeadHealthMinor").GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect);
        });
        Add<ZoneSystem>(main, "ZoneSystem", z => z.m_locationProxyPrefab = prefabs.Find("LocationProxy").gameObject);
        Add<EnvMan>(main, "EnvMan");
        Add<DLCMan>(main, "DLCMan");
        Camera.main.gameObject.AddComponent<GameCamera>();
        Add<Game>(main, "Game", g => g.m_playerPrefab = player);
        Transform gui = Canvas("IngameGui");
        Add<Hud>(gui, "Hud");
        Add<InventoryGui>(gui, "Inventory_screen");
        Add<Minimap>(gui, "Minimap");
        Add<Chat>(gui, "Chat");
        Add<Console>(gui, "Console");
        Add<EnemyHud>(gui, "EnemyHud");
        Add<MessageHud>(gui, "MessageHud");
        Add<KeyHints>(gui, "KeyHints");
        Add<StoreGui>(gui, "Store_Screen");
        Add<TextViewer>(gui, "TextViewer");
        Add<DamageText>(gui, "DamageText");
        Add<Menu>(gui, "Menu");
        Popups(gui);
    }

    static void Popups(Transform gui)
    {
        Add<TextInput>(gui, "TextInput");
        Add<UnifiedPopup>(gui, "UnifiedPopup");
    }

    static Piece.Requirement Need(Transform prefabs, string item, int amount) =>
        new Piece.Requirement { m_resItem = prefabs.Find(item).GetComponent<ItemDrop>(), m_amount = amount };

    static Transform Prefabs()
    {
        if (s_prefabs != null) return s_prefabs.transform;
        s_prefabs = new GameObject("Prefabs");
        // Every item and the mead effect get this one blank 4 by 4 sprite as their icon, not art
        // of their own.
        s_icon = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
        s_prefabs.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_prefabs);
        AssetBundle.Create("game", new System.Collections.Generic.Dictionary<string, UnityEngine.Object>
        {
            ["Assets/UI/textures/large/load_bkg.png"] = new Texture2D(16, 9, TextureFormat.RGBA32, false),
            ["Assets/GameElements/Pieces/piece_logbench01.prefab"] = LogBench(),
        });
        GameObject player = new GameObject("Player");
        player.transform.SetParent(s_prefabs.transform, false);
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        new GameObject("Visual").AddComponent<Animator>().transform.SetParent(player.transform, false);
        player.AddComponent<PlayerController>();
        GameObject proxy = new GameObject("LocationProxy");
        proxy.transform.SetParent(s_prefabs.transform, false);
        proxy.AddComponent<ZNetView>().m_persistent = true;
        proxy.AddComponent<LocationProxy>();
        Container box = Piece("piece_chest_wood", "$piece_chestwood").AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        Piece("bed", "$piece_bed").AddComponent<Bed>();
        Piece("portal_wood", "$piece_portal").AddComponent<TeleportWorld>();
        GameObject grave = new GameObject("Player_tombstone");
        grave.transform.SetParent(s_prefabs.transform, false);
        grave.AddComponent<ZNetView>().m_persistent = true;
        grave.AddComponent<Container>().m_name = "$piece_tombstone";
        grave.AddComponent<TombStone>();
        Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f, 4, s => s.m_useDurability = true);
        Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, 1, s => s.m_useDurability = true);
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f, 1);
        Item("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 100, 0.1f, 1);
        Item("Feathers", "$item_feathers", ItemDrop.ItemData.ItemType.Material, 100, 0.1f, 1);
        foreach (string material in new[] { "Crystal", "Coal", "Stone", "Honey", "Bronze", "SurtlingCore", "Chitin", "SerpentScale", "Silver", "WolfFang", "Iron", "Copper", "FineWood", "Blueberries", "Thistle", "LeatherScraps", "DeerHide", "TrophyDraugr", "Obsidian", "BoneFragments" })
            Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 1f, 1);
        Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f, 1, s => s.m_value = 1);
        Item("Amber", "$item_amber", ItemDrop.ItemData.ItemType.Material, 20, 0.1f, 1, s => s.m_value = 5);
        Item("ArrowFire", "$item_arrow_fire", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f, 1);
        Item("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 1, 1f, 4, s => s.m_armor = 1f);
        Item("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility, 1, 1f, 1);
        Item("CookedMeat", "$item_cookedmeat", ItemDrop.ItemData.ItemType.Consumable, 20, 0.5f, 1, s => { s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodBurnTime = 1200f; s.m_foodRegen = 2f; });
        Item("Raspberry", "$item_raspberry", ItemDrop.ItemData.ItemType.Consumable, 50, 1f, 1, s => { s.m_food = 7f; s.m_foodStamina = 20f; s.m_foodBurnTime = 600f; s.m_foodRegen = 1f; });
        StatusEffect mead = ScriptableObject.CreateInstance<StatusEffect>();
        mead.name = "Potion_health_minor";
        mead.m_name = "$item_mead_hp_minor";
        mead.m_ttl = 300f;
        mead.m_icon = s_icon;
        Item("MeadHealthMinor", "$item_mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, 1, s => s.m_consumeStatusEffect = mead);
        return s_prefabs.transform;
    }

    // A building piece saved with the world.
    static GameObject Piece(string prefab, string name)
    {
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(s_prefabs.transform, false);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Piece>().m_name = name;
        return go;
    }

    // A log bench seating two, kept outside the networked prefabs.
    static GameObject LogBench()
    {
        GameObject assets = new GameObject("Assets");
        assets.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(assets);
        GameObject bench = new GameObject("piece_logbench01");
        bench.transform.SetParent(assets.transform, false);
        BoxCollider log = bench.AddComponent<BoxCollider>();
        log.center = new Vector3(0f, 0.25f, 0f);
        log.size = new Vector3(2f, 0.5f, 0.5f);
        for (int i = 0; i < 2; i++)
        {
            GameObject seat = new GameObject("Seat" + i);
            seat.transform.SetParent(bench.transform, false);
            seat.transform.localPosition = new Vector3(i == 0 ? -0.5f : 0.5f, 0.5f, 0f);
            Transform attach = new GameObject("AttachPoint").transform;
            attach.SetParent(seat.transform, false);
            seat.AddComponent<Chair>().m_attachPoint = attach;
        }
        return bench;
    }

    static void Item(string prefab, string name, ItemDrop.ItemData.ItemType type, int stack, float weight, int quality, Action<ItemDrop.ItemData.SharedData> more = null)
    {
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(s_prefabs.transform, false);
        go.AddComponent<ZNetView>();
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_maxQuality = quality;
        shared.m_icons = new[] { s_icon };
        more?.Invoke(shared);
    }
}
