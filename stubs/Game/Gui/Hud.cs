// Stand-in for the game: the in-world HUD (Hud, HotkeyBar, EnemyHud, MessageHud, KeyHints).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a bare in-world HUD from GameObjects made in code. GuiParts creates named RectTransform
/// children, and Hud, HotkeyBar, EnemyHud, MessageHud and KeyHints each build their own child tree
/// in Awake and refresh it from the local player every frame. Each singleton clears its static
/// instance in OnDestroy only while that instance still points to itself.
/// </summary>
internal static class GuiParts
{
    public static T Add<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    public static GameObject Panel(Transform parent, string name) => Add<RectTransform>(parent, name).gameObject;

    public static Button LabelButton(Transform parent, string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        Button button = Add<Button>(parent, name);
        Add<TextMeshProUGUI>(button.transform, "Text").text = Localization.instance.Localize(label);
        button.onClick.AddListener(onClick);
        return button;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public GameObject m_shipHudRoot;
    public GameObject m_hoveredPieceAuthorWindow;
    public GameObject m_loadingIndicator;
    public GameObject[] m_requirementItems = new GameObject[0];
    public CanvasGroup m_loadingScreen;
    public Image m_loadingImage;
    public Image m_buildIcon;
    public Image m_snappingIcon;
    public TMP_Text m_loadingTip;
    public TMP_Text m_hoverName;
    public TMP_Text m_actionName;
    public TMP_Text m_eventName;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public TMP_Text m_mountNameText;
    public TMP_Text m_mountHealthText;
    public TMP_Text m_mountStaminaText;
    public RectTransform m_healthBarRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public RectTransform m_gpRoot;
    public RectTransform m_pieceHealthRoot;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 6;
    public BuildUi m_buildUi;
    public List<string> m_loadingTips = new List<string>();
    public int m_currentLoadingTipIndex;
    public bool m_haveSetupLoadScreen;
    public bool m_userHidden;
    public bool m_pieceSelectionVisible;
    public bool m_radialOpen;
    public float m_adrenalineFlash;
    public float m_eitrFlash;

    public void Awake()
    {
        instance = this;
        m_rootObject = GuiParts.Panel(transform, "hudroot");
        Transform root = m_rootObject.transform;
        m_buildHud = GuiParts.Panel(root, "BuildHud");
        m_shipHudRoot = GuiParts.Panel(root, "ShipHud");
        m_hoveredPieceAuthorWindow = GuiParts.Panel(root, "PieceAuthor");
        m_loadingIndicator = GuiParts.Panel(transform, "LoadingIndicator");
        m_loadingScreen = GuiParts.Add<CanvasGroup>(transform, "LoadingBlack");
        m_loadingImage = GuiParts.Add<Image>(m_loadingScreen.transform, "LoadingImage");
        m_loadingTip = GuiParts.Add<TextMeshProUGUI>(m_loadingScreen.transform, "LoadingTip");
        Transform info = GuiParts.Panel(m_buildHud.transform, "PieceInfo").transform;
        Transform selected = GuiParts.Panel(info, "selected").transform;
        Transform requirements = GuiParts.Panel(info, "requirements").transform;
        m_buildIcon = GuiParts.Add<Image>(selected, "BuildIcon");
        m_snappingIcon = GuiParts.Add<Image>(selected, "SnappingIcon");
        m_buildSelection = GuiParts.Add<TextMeshProUGUI>(selected, "SelectedPiece");
        m_pieceDescription = GuiParts.Add<TextMeshProUGUI>(selected, "PieceDescription");
        m_requirementItems = new GameObject[5];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            m_requirementItems[i] = GuiParts.Panel(requirements, "req" + i);
            GuiParts.Add<Image>(m_requirementItems[i].transform, "res_icon");
            GuiParts.Add<TextMeshProUGUI>(m_requirementItems[i].transform, "res_name");
            GuiParts.Add<TextMeshProUGUI>(m_requirementItems[i].transform, "res_amount");
        }
        m_hoverName = GuiParts.Add<TextMeshProUGUI>(root, "HoverName");
        m_actionName = GuiParts.Add<TextMeshProUGUI>(root, "ActionName");
        m_eventName = GuiParts.Add<TextMeshProUGUI>(root, "EventName");
        m_mountNameText = GuiParts.Add<TextMeshProUGUI>(m_shipHudRoot.transform, "MountName");
        m_mountHealthText = GuiParts.Add<TextMeshProUGUI>(m_shipHudRoot.transform, "MountHealth");
        m_mountStaminaText = GuiParts.Add<TextMeshProUGUI>(m_shipHudRoot.transform, "MountStamina");
        RectTransform bars = GuiParts.Add<RectTransform>(root, "Bars");
        m_healthBarRoot = GuiParts.Add<RectTransform>(bars, "Health");
        m_staminaBar2Root = GuiParts.Add<RectTransform>(bars, "Stamina");
        m_eitrBarRoot = GuiParts.Add<RectTransform>(bars, "Eitr");
        m_adrenalineBarRoot = GuiParts.Add<RectTransform>(bars, "Adrenaline");
        m_gpRoot = GuiParts.Add<RectTransform>(root, "GuardianPower");
        GuiParts.Add<HotkeyBar>(root, "HotKeyBar");
        m_pieceHealthRoot = GuiParts.Add<RectTransform>(root, "PieceHealth");
        m_statusEffectListRoot = GuiParts.Add<RectTransform>(root, "StatusEffects");
        m_statusEffectTemplate = GuiParts.Add<RectTransform>(m_statusEffectListRoot, "Template");
        GuiParts.Add<Image>(m_statusEffectTemplate, "Icon");
        GuiParts.Add<Image>(m_statusEffectTemplate, "Cooldown");
        GuiParts.Add<TextMeshProUGUI>(m_statusEffectTemplate, "Name");
        GuiParts.Add<TextMeshProUGUI>(m_statusEffectTemplate, "TimeText");
        m_statusEffectTemplate.gameObject.SetActive(false);
        m_buildUi = GuiParts.Add<BuildUi>(m_buildHud.transform, "BuildUi");
        m_buildHud.SetActive(false);
        m_loadingScreen.gameObject.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only the black screen, the status-effect rows and the build panel are refreshed here, unlike
    /// the game's Hud, which also drives the health, stamina and other bars every frame.
    /// </summary>
    public void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, Time.deltaTime);
        if (player == null) return;
        UpdateCrosshair(player, 0f);
        UpdateStatusEffects(new List<StatusEffect>(player.GetSEMan().GetStatusEffects()));
        m_buildHud.SetActive(player.InPlaceMode());
        if (player.InPlaceMode()) SetupPieceInfo(player.m_buildPieces.GetSelectedPiece());
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialOpen;

    public void UpdateBlackScreen(Player player, float dt)
    {
        bool black = player == null || player.IsDead();
        if (black && !m_haveSetupLoadScreen) { m_haveSetupLoadScreen = true; UpdateShownTip(false); }
        if (!black) m_haveSetupLoadScreen = false;
        m_loadingScreen.gameObject.SetActive(black);
    }

    public void UpdateShownTip(bool next)
    {
        if (m_loadingTips.Count == 0) { m_loadingTip.text = ""; return; }
        if (next) m_currentLoadingTipIndex++;
        if (m_currentLoadingTipIndex >= m_loadingTips.Count) m_currentLoadingTipIndex = 0;
        m_loadingTip.text = Localization.instance != null ? Localization.instance.Localize(m_loadingTips[m_currentLoadingTipIndex]) : m_loadingTips[m_currentLoadingTipIndex];
    }

    /// <summary>
    /// Always blanks the hover name and hides the piece-health and author windows, and ignores
    /// bowDrawPercentage, unlike the game, which fills these from whatever the player is looking
    /// at.
    /// </summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_hoverName.text = "";
        m_pieceHealthRoot.gameObject.SetActive(false);
        m_hoveredPieceAuthorWindow.SetActive(false);
    }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count < statusEffects.Count)
        {
            RectTransform row = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            row.gameObject.SetActive(true);
            m_statusEffects.Add(row);
        }
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            RectTransform row = m_statusEffects[i];
            StatusEffect effect = statusEffects[i];
            row.name = effect.name;
            row.Find("Icon").GetComponent<Image>().sprite = effect.m_icon;
            row.Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(effect.m_name);
            row.Find("TimeText").GetComponent<TMP_Text>().text = StatusEffect.GetTimeString(effect.GetRemaningTime());
            row.anchoredPosition = new Vector2(i % m_effectsPerRow * m_statusEffectSpacing, -(i / m_effectsPerRow) * m_statusEffectSpacing);
        }
    }

    public void SetupPieceInfo(Piece piece)
    {
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
        m_buildIcon.sprite = piece != null ? piece.m_icon : null;
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            Piece.Requirement need = piece != null && i < piece.m_resources.Length ? piece.m_resources[i] : null;
            Transform slot = m_requirementItems[i].transform;
            m_requirementItems[i].SetActive(need != null);
            if (need == null) continue;
            ItemDrop.ItemData.SharedData item = need.m_resItem.m_itemData.m_shared;
            slot.Find("res_icon").GetComponent<Image>().sprite = item.m_icons[0];
            slot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(item.m_name);
            TMP_Text amount = slot.Find("res_amount").GetComponent<TMP_Text>();
            amount.text = need.m_amount.ToString();
            Player player = Player.m_localPlayer;
            amount.color = player != null && player.GetInventory().CountItems(item.m_name) < need.m_amount ? new Color(1f, 0f, 0f) : Color.white;
        }
    }

    public void AdrenalineBarFlash() { m_adrenalineFlash = 1f; }
    public void EitrBarEmptyFlash() { m_eitrFlash = 1f; }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public GameObject m_equiped;
        public Image m_icon;
        public TMP_Text m_amount;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void Awake()
    {
        // The element prefab is an asset, not a child of the bar.
        m_elementPrefab = GuiParts.Add<Button>(null, "ElementPrefab").gameObject;
        m_elementPrefab.SetActive(false);
        Transform element = m_elementPrefab.transform;
        GuiParts.Add<Image>(element, "bkg");
        Transform selected = GuiParts.Panel(element, "selected").transform;
        GuiParts.Add<Image>(selected, "shadow");
        GuiParts.Add<Image>(selected, "selected inner");
        GuiParts.Add<Image>(element, "icon");
        GuiParts.Add<TextMeshProUGUI>(element, "amount");
        GuiParts.Add<Image>(element, "equiped");
        GuiParts.Add<Image>(element, "queued");
        GuiParts.Add<TextMeshProUGUI>(element, "binding");
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateIcons(player);
    }

    public void UpdateIcons(Player player)
    {
        if (player == null || player.IsDead()) return;
        m_items.Clear();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) if (item.m_gridPos.y == 0) m_items.Add(item);
        while (m_elements.Count < 8)
        {
            GameObject go = Instantiate(m_elementPrefab, transform);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            var data = new ElementData { m_go = go };
            data.m_icon = go.transform.Find("icon").GetComponent<Image>();
            data.m_amount = go.transform.Find("amount").GetComponent<TMP_Text>();
            data.m_equiped = go.transform.Find("equiped").gameObject;
            m_elements.Add(data);
        }
        foreach (ElementData e in m_elements) { e.m_used = false; e.m_icon.sprite = null; e.m_amount.text = ""; e.m_equiped.SetActive(false); }
        foreach (ItemDrop.ItemData item in m_items)
        {
            if (item.m_gridPos.y != 0 || item.m_gridPos.x < 0 || item.m_gridPos.x >= m_elements.Count) continue;
            ElementData e = m_elements[item.m_gridPos.x];
            e.m_used = true;
            e.m_icon.sprite = item.GetIcon();
            e.m_amount.text = item.m_stack > 1 ? item.m_stack.ToString() : "";
            e.m_equiped.SetActive(item.m_equipped);
        }
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
    }

    public static EnemyHud instance;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void LateUpdate() { UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    /// <summary>
    /// Only removes entries whose character has been destroyed, and never moves the huds or updates
    /// their health, unlike the game's enemy huds.
    /// </summary>
    public void UpdateHuds(Player player, float dt)
    {
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
            if (pair.Key == null) { if (pair.Value.m_gui != null) Destroy(pair.Value.m_gui); gone.Add(pair.Key); }
        foreach (Character c in gone) m_huds.Remove(c);
    }

    public void ShowHud(Character c)
    {
        if (c == null || m_huds.ContainsKey(c)) return;
        var data = new HudData { m_character = c, m_gui = GuiParts.Panel(transform, c.IsBoss() ? "BossHud" : "EnemyHud") };
        data.m_name = GuiParts.Add<TextMeshProUGUI>(data.m_gui.transform, "Name");
        data.m_name.text = c.m_name;
        m_huds[c] = data;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public Image m_messageIcon;
    public GameObject m_biomeMsgInstance;
    public List<GameObject> m_unlockMessages = new List<GameObject>();
    public Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    public int m_unlockMsgCount;
    public Queue<string> m_msgQeue = new Queue<string>();
    public List<string> m_messageLog = new List<string>();
    public string m_biomeFoundName;

    public void Awake()
    {
        instance = this;
        m_messageText = GuiParts.Add<TextMeshProUGUI>(transform, "TopLeftMessage");
        m_messageCenterText = GuiParts.Add<TextMeshProUGUI>(transform, "CenterMessage");
        m_messageCenterText.raycastTarget = false;
        m_messageIcon = GuiParts.Add<Image>(transform, "MessageIcon");
        for (int i = 0; i < 4; i++) { GameObject card = GuiParts.Panel(transform, "UnlockMessage" + i); card.SetActive(false); m_unlockMessages.Add(card); }
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        UpdateUnlockMsg(Time.deltaTime);
        UpdateBiomeFound(Time.deltaTime);
        if (m_msgQeue.Count > 0) m_messageText.text = m_msgQeue.Dequeue();
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool log = true)
    {
        if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        if (type == MessageType.TopLeft) { m_msgQeue.Enqueue(shown); if (icon != null) m_messageIcon.sprite = icon; }
        else m_messageCenterText.text = shown;
        if (log) AddLog(shown);
    }

    public void AddLog(string logText) { m_messageLog.Add(logText); }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
        m_unlockMsgCount++;
        AddLog(topic + ": " + description);
    }

    /// <summary>
    /// A free card is switched on, but nothing from the dequeued message is put on it and no card
    /// is switched off again. After four unlock messages the queue therefore only grows, unlike the
    /// game, whose cards show the icon and text and then fade out.
    /// </summary>
    public void UpdateUnlockMsg(float dt)
    {
        foreach (GameObject card in m_unlockMessages)
        {
            if (card.activeSelf || m_unlockMsgQueue.Count == 0) continue;
            UnlockMsg msg = m_unlockMsgQueue.Dequeue();
            card.SetActive(true);
            m_unlockMsgCount = m_unlockMsgQueue.Count;
        }
    }

    /// <summary>
    /// Removes the biome message on the first frame in which both it and the name are set, with no
    /// timed display.
    /// </summary>
    public void UpdateBiomeFound(float dt)
    {
        if (m_biomeMsgInstance == null || m_biomeFoundName == null) return;
        m_biomeFoundName = null;
        Destroy(m_biomeMsgInstance);
        m_biomeMsgInstance = null;
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_fishingHints;
    public GameObject m_barberHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_radialHints;

    public void Awake()
    {
        instance = this;
        m_buildHints = GuiParts.Panel(transform, "BuildHints");
        m_combatHints = GuiParts.Panel(transform, "CombatHints");
        m_fishingHints = GuiParts.Panel(transform, "FishingHints");
        m_barberHints = GuiParts.Panel(transform, "BarberHints");
        m_inventoryHints = GuiParts.Panel(transform, "InventoryHints");
        m_inventoryWithContainerHints = GuiParts.Panel(transform, "InventoryWithContainerHints");
        m_radialHints = GuiParts.Panel(transform, "RadialHints");
        ApplySettings();
    }

    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The body is empty here, so no setting changes which hints are shown.
    /// </summary>
    public void ApplySettings() { }
    public void Update() { UpdateHints(); }

    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool inventory = InventoryGui.IsVisible();
        bool container = inventory && InventoryGui.instance.IsContainerOpen();
        m_inventoryHints.SetActive(inventory && !container);
        m_inventoryWithContainerHints.SetActive(container);
        m_buildHints.SetActive(!inventory && player != null && player.InPlaceMode());
        m_combatHints.SetActive(!inventory && player != null && !player.InPlaceMode());
        // Fishing hints are always off in this stub.
        m_fishingHints.SetActive(false);
        m_barberHints.SetActive(PlayerCustomizaton.IsBarberGuiVisible());
        m_radialHints.SetActive(Hud.InRadial());
    }
}
