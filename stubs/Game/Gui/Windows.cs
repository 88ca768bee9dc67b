// Stand-in for the game: the trader window, build menu, barber, popups and other small windows.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;

/// <summary>
/// StoreGui rebuilds its rows from a hidden template on Show and after each purchase. OnBuyItem
/// needs a selected item with a prefab and enough coins. It adds the stack, then takes the price
/// from coin stacks in inventory order, so a price of 30 with stacks of 20 and 50 removes 20 and
/// then 10. PlayerCustomizaton cycles the hair and beard indexes with wraparound, so going left
/// from 0 of 4 gives 3, and shows "$" plus the lowercased name. The single-instance windows set a
/// static instance in Awake, and OnDestroy clears it only while it still points to that window.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;
    public ItemDrop m_coinPrefab;
    public EffectList m_sellEffects = new EffectList();

    public void Awake()
    {
        instance = this;
        m_rootPanel = GuiParts.Panel(transform, "Store");
        m_listRoot = GuiParts.Add<RectTransform>(m_rootPanel.transform, "ItemList");
        m_listElement = GuiParts.Panel(transform, "ItemElement");
        GuiParts.Add<TextMeshProUGUI>(m_listElement.transform, "name");
        GuiParts.Add<TextMeshProUGUI>(m_listElement.transform, "price");
        m_listElement.AddComponent<UITooltip>();
        m_listElement.SetActive(false);
        m_rootPanel.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    public void Update()
    {
        if (!m_rootPanel.activeSelf) return;
        if (m_trader == null || Player.m_localPlayer == null || ZInput.GetKeyDown(KeyCode.Escape, true)) Hide();
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_coinPrefab == null && ObjectDB.instance != null) m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
        m_rootPanel.SetActive(false);
    }

    public void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        if (m_trader == null) return;
        foreach (Trader.TradeItem item in m_trader.GetAvailableItems())
        {
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            row.transform.Find("name").GetComponent<TMP_Text>().text = item.m_prefab != null ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name;
            row.transform.Find("price").GetComponent<TMP_Text>().text = item.m_price.ToString();
            m_itemList.Add(row);
        }
        if (m_selectedItem != null && !m_trader.GetAvailableItems().Contains(m_selectedItem)) m_selectedItem = null;
    }

    public int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        return player != null && m_coinPrefab != null ? player.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) : 0;
    }

    public void OnBuyItem()
    {
        Trader.TradeItem trade = m_selectedItem;
        Player player = Player.m_localPlayer;
        if (trade == null || trade.m_prefab == null || player == null || GetPlayerCoins() < trade.m_price) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData made = trade.m_prefab.m_itemData;
        inventory.AddItem(trade.m_prefab.name, trade.m_stack, made.m_quality, made.m_variant, 0L, "", new Vector2i(-1, -1), false, false, false);
        int owed = trade.m_price;
        foreach (ItemDrop.ItemData coin in inventory.GetAllItems().ToArray())
        {
            if (owed <= 0) break;
            if (coin.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name) continue;
            int take = Math.Min(owed, coin.m_stack);
            inventory.RemoveItem(coin, take);
            owed -= take;
        }
        FillList();
    }
}

public class BuildUiTagButton : MonoBehaviour
{
    public TMP_Text[] m_textMeshes = new TMP_Text[0];
    public GameObject m_toggledOnObject;
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public Image m_upgradeArrow;
    public Image m_favoriteStar;
}

public class BuildUi : MonoBehaviour
{
    public RectTransform m_pieceView;
    public RectTransform m_tabContainer;
    public GuiInputField m_searchField;
    public bool m_open;

    public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;

    public void Awake()
    {
        m_tabContainer = GuiParts.Add<RectTransform>(transform, "Tabs");
        m_pieceView = GuiParts.Add<RectTransform>(transform, "PieceView");
        m_searchField = GuiParts.Add<GuiInputField>(transform, "Search");
        gameObject.SetActive(false);
    }

    public void OpenBuildMenu()
    {
        m_open = true;
        gameObject.SetActive(true);
        if (Hud.instance != null) Hud.instance.m_pieceSelectionVisible = true;
    }

}

public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton s_barber;
    public Toggle m_maleToggle;
    public Toggle m_femaleToggle;
    public Slider m_skinHue;
    public Slider m_hairLevel;
    public Slider m_hairTone;
    public TMP_Text m_selectedHair;
    public TMP_Text m_selectedBeard;
    public List<string> m_hairs = new List<string> { "HairNone", "Hair1", "Hair2", "Hair3" };
    public List<string> m_beards = new List<string> { "BeardNone", "Beard1", "Beard2", "Beard3" };
    public int m_hair;
    public int m_beard;
    public bool m_barberGui;

    public void Awake()
    {
        m_maleToggle = GuiParts.Add<Toggle>(transform, "Male");
        m_femaleToggle = GuiParts.Add<Toggle>(transform, "Female");
        m_skinHue = GuiParts.Add<Slider>(transform, "SkinHue");
        m_hairLevel = GuiParts.Add<Slider>(transform, "HairLevel");
        m_hairTone = GuiParts.Add<Slider>(transform, "HairTone");
        m_selectedHair = GuiParts.Add<TextMeshProUGUI>(transform, "Hair");
        m_selectedBeard = GuiParts.Add<TextMeshProUGUI>(transform, "Beard");
        m_maleToggle.isOn = true;
        if (m_barberGui) s_barber = this;
        Show();
    }

    public void OnDestroy() { if (s_barber == this) s_barber = null; }

    public static bool IsBarberGuiVisible() => s_barber != null && s_barber.gameObject.activeInHierarchy;

    private void Show()
    {
        m_selectedHair.text = "$" + m_hairs[m_hair].ToLowerInvariant();
        m_selectedBeard.text = "$" + m_beards[m_beard].ToLowerInvariant();
    }

    public void OnHairLeft() { m_hair = (m_hair + m_hairs.Count - 1) % m_hairs.Count; Show(); }
    public void OnHairRight() { m_hair = (m_hair + 1) % m_hairs.Count; Show(); }
    public void OnBeardLeft() { m_beard = (m_beard + m_beards.Count - 1) % m_beards.Count; Show(); }
    public void OnBeardRight() { m_beard = (m_beard + 1) % m_beards.Count; Show(); }
}

public abstract class PopupBase
{
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public GameObject popupUIParent;
    public Stack<PopupBase> popupStack = new Stack<PopupBase>();

    public void Awake()
    {
        instance = this;
        popupUIParent = GuiParts.Panel(transform, "PopupUI");
        popupUIParent.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.popupUIParent.activeSelf;

    public void Show() => popupUIParent.SetActive(true);
}

public class AchievementUnlockPopup : MonoBehaviour
{
    public Transform m_root;
    public TMP_Text m_achName;
    public Image m_icon;

    public void Awake()
    {
        m_root = GuiParts.Add<RectTransform>(transform, "root");
        m_achName = GuiParts.Add<TextMeshProUGUI>(m_root, "Name");
        m_icon = GuiParts.Add<Image>(m_root, "Icon");
    }

    public void SetInfo(string name, Sprite icon)
    {
        m_achName.text = name;
        m_icon.sprite = icon;
    }
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
}

public static class CinematicsManager
{
    public static bool s_playing;
    public static bool IsPlaying() => s_playing;
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_defaultMeshColor = Color.white;
    public Color m_disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
}

public class ButtonImageColor : MonoBehaviour
{
    public Image m_image;
}

namespace Valheim.UI
{
    public class SessionPlayerListEntry : MonoBehaviour
    {
        public TMP_Text m_name;
        public void SetValues(string name, bool isHost) { if (m_name == null) m_name = GuiParts.Add<TextMeshProUGUI>(transform, "Name"); m_name.text = name; }
    }

    public class SessionPlayerList : MonoBehaviour
    {
        public List<SessionPlayerListEntry> m_entries = new List<SessionPlayerListEntry>();

        public void Start()
        {
            if (ZNet.instance == null) return;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                var entry = GuiParts.Add<SessionPlayerListEntry>(transform, "Entry");
                entry.SetValues(info.m_name, false);
                m_entries.Add(entry);
            }
        }
    }
}
