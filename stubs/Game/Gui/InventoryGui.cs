// Stand-in for the game: the inventory window, its grids, tooltips, split dialog and gamepad groups.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Builds the inventory window in code at Awake, with player, container and crafting panels as
/// three gamepad groups; Update toggles the window on the Inventory button and, while it is shown,
/// refreshes both grids and the selected recipe each frame. InventoryGrid recreates its cells when
/// the inventory size changes and fills in their icons, counts and tooltips. UITooltip keeps one
/// shared tooltip object open while the pointer is over its cell or the tooltip. SplitDialog hands
/// the chosen amount to a callback.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public GameObject InterfaceElement;
        public bool CanCraft;
    }

    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_infoPanel;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public TMP_Text m_recipeName;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_craftButton;
    public Button m_repairButton;
    public Button m_stackAllButton;
    public Button m_takeAllButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public SplitDialog m_splitDialog;
    public UIGroupHandler m_inventoryGroup;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public bool m_animatorOpen;
    public int m_activeGroup = 1;

    public bool IsSkillsPanelOpen { get; set; }
    public bool IsTrophisPanelOpen { get; set; }
    public bool IsAchievementsPanelOpen { get; set; }
    public bool IsTextPanelOpen { get; set; }
    public int ActiveGroup => m_activeGroup;

    public void Awake()
    {
        instance = this;
        m_inventoryGroup = gameObject.AddComponent<UIGroupHandler>();
        m_player = GuiParts.Add<RectTransform>(transform, "Player");
        m_container = GuiParts.Add<RectTransform>(transform, "Container");
        m_crafting = GuiParts.Add<RectTransform>(transform, "Crafting");
        m_infoPanel = GuiParts.Add<RectTransform>(transform, "Info");
        m_playerGrid = GuiParts.Add<InventoryGrid>(m_player, "PlayerGrid");
        m_containerGrid = GuiParts.Add<InventoryGrid>(m_container, "ContainerGrid");
        m_takeAllButton = GuiParts.Add<Button>(m_container, "TakeAll");
        m_stackAllButton = GuiParts.Add<Button>(m_container, "StackAll");
        m_recipeListRoot = GuiParts.Add<RectTransform>(m_crafting, "RecipeList");
        m_recipeListScroll = GuiParts.Add<Scrollbar>(m_crafting, "RecipeScroll");
        m_recipeElementPrefab = GuiParts.Panel(transform, "RecipeElement");
        m_recipeElementPrefab.SetActive(false);
        m_recipeName = GuiParts.Add<TextMeshProUGUI>(m_crafting, "RecipeName");
        m_craftButton = GuiParts.Add<Button>(m_crafting, "Craft");
        m_repairButton = GuiParts.Add<Button>(m_crafting, "Repair");
        m_tabCraft = GuiParts.Add<Button>(m_crafting, "TabCraft");
        m_tabUpgrade = GuiParts.Add<Button>(m_crafting, "TabUpgrade");
        m_splitDialog = GuiParts.Add<SplitDialog>(transform, "SplitDialog");
        m_splitDialog.gameObject.SetActive(false);
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_uiGroups = new[] { m_container.gameObject.AddComponent<UIGroupHandler>(), m_player.gameObject.AddComponent<UIGroupHandler>(), m_crafting.gameObject.AddComponent<UIGroupHandler>() };
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
        m_crafting.gameObject.SetActive(false);
        m_infoPanel.gameObject.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_animatorOpen;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        m_animatorOpen = true;
        m_player.gameObject.SetActive(true);
        m_crafting.gameObject.SetActive(true);
        m_infoPanel.gameObject.SetActive(true);
        // The chest shown is marked in use; one shown before is let go.
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_container.gameObject.SetActive(container != null);
        m_inventoryGroup.SetActive(true);
        SetActiveGroup(activeGroup, false);
        UpdateRecipeList();
    }

    public void Hide()
    {
        if (!m_animatorOpen) return;
        m_animatorOpen = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
        m_crafting.gameObject.SetActive(false);
        m_infoPanel.gameObject.SetActive(false);
        m_splitDialog.gameObject.SetActive(false);
        m_inventoryGroup.SetActive(false);
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!TextInput.IsVisible() && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")))
        {
            if (IsVisible()) Hide(); else Show(null);
            return;
        }
        if (!IsVisible()) return;
        UpdateGamepad();
        UpdateRecipeGamepadInput();
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) { m_container.gameObject.SetActive(false); return; }
        if (UseButtonHeld()) return;
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, null);
    }

    public bool UseButtonHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

    public void UpdateGamepad()
    {
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveGroup(Math.Max(0, m_activeGroup - 1), true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveGroup(Math.Min(m_uiGroups.Length - 1, m_activeGroup + 1), true);
    }

    public void UpdateRecipeGamepadInput()
    {
        if (m_availableRecipes.Count == 0 || !m_uiGroups[2].IsActive) return;
        int index = m_availableRecipes.FindIndex(r => r.Recipe == m_selectedRecipe.Recipe);
        if (ZInput.GetButtonDown("JoyLStickDown")) index = Math.Min(m_availableRecipes.Count - 1, index + 1);
        if (ZInput.GetButtonDown("JoyLStickUp")) index = Math.Max(0, index - 1);
        if (index >= 0) m_selectedRecipe = m_availableRecipes[index];
    }

    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    public void UpdateRecipeList()
    {
        foreach (RecipeDataPair pair in m_availableRecipes) if (pair.InterfaceElement != null) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null) continue;
            GameObject row = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            row.SetActive(true);
            row.name = recipe.m_item.m_itemData.m_shared.m_name;
            // Every recipe in the object database is listed and marked craftable here, while the
            // game lists only the recipes the player knows and can make at the current station.
            m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = null, InterfaceElement = row, CanCraft = true });
        }
        if (m_availableRecipes.Count > 0 && m_selectedRecipe.Recipe == null) m_selectedRecipe = m_availableRecipes[0];
    }

    /// <summary>
    /// The frame time dt is ignored in this stub, while the game uses it to advance a crafting
    /// timer before the item is made.
    /// </summary>
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        m_recipeName.text = recipe != null && recipe.m_item != null ? recipe.m_item.m_itemData.m_shared.m_name : "";
        m_craftButton.interactable = recipe != null && m_selectedRecipe.CanCraft;
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null || recipe.m_item == null) return;
        ItemDrop.ItemData made = recipe.m_item.m_itemData;
        // The item is added at once, with no check of requirements and nothing taken from the
        // inventory, unlike the game, which needs and consumes the recipe's resources.
        player.GetInventory().AddItem(recipe.m_item.name, recipe.m_amount, made.m_quality, made.m_variant, 0L, "", new Vector2i(-1, -1), false, false, false);
    }

    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromIventory)
    {
        m_splitItem = item;
        m_splitInventory = fromIventory;
        m_splitDialog.Setup(item.GetIcon(), item.m_shared.m_name, 1, item.m_stack, OnSplitOk, OnSplitCancel);
    }

    /// <summary>
    /// Both outcomes only clear the pending split in this stub, while in the game confirming splits
    /// the stack by the chosen amount.
    /// </summary>
    private void OnSplitOk(int amount) { m_splitItem = null; m_splitInventory = null; }
    private void OnSplitCancel() { m_splitItem = null; m_splitInventory = null; }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public GameObject m_go;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public bool m_used;
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public int m_width = 4;
    public int m_height = 4;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    public void Awake()
    {
        m_gridRoot = GuiParts.Add<RectTransform>(transform, "Root");
        m_tooltipAnchor = GuiParts.Add<RectTransform>(transform, "TooltipAnchor");
        m_elementPrefab = GuiParts.Panel(transform, "ElementPrefab");
        var element = m_elementPrefab.AddComponent<InventoryElement>();
        element.m_icon = GuiParts.Add<Image>(m_elementPrefab.transform, "icon");
        element.m_amount = GuiParts.Add<TextMeshProUGUI>(m_elementPrefab.transform, "amount");
        element.m_quality = GuiParts.Add<TextMeshProUGUI>(m_elementPrefab.transform, "quality");
        element.m_durability = GuiParts.Add<GuiBar>(m_elementPrefab.transform, "durability");
        element.m_tooltip = m_elementPrefab.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = UITooltip.PlainPrefab(transform);
        m_elementPrefab.SetActive(false);
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// The player and dragItem arguments are ignored and the durability bar is never set, while the
    /// game marks equipped and dragged items and shows wear on the bar.
    /// </summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height || m_width != width)
        {
            foreach (InventoryElement e in m_elements) if (e != null) Destroy(e.gameObject);
            m_elements.Clear();
            m_width = width;
            m_height = height;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement e = go.GetComponent<InventoryElement>();
                    e.m_go = go;
                    e.m_pos = new Vector2i(x, y);
                    e.m_icon = go.transform.Find("icon").GetComponent<Image>();
                    e.m_amount = go.transform.Find("amount").GetComponent<TMP_Text>();
                    e.m_quality = go.transform.Find("quality").GetComponent<TMP_Text>();
                    e.m_durability = go.transform.Find("durability").GetComponent<GuiBar>();
                    e.m_tooltip = go.GetComponent<UITooltip>();
                    m_elements.Add(e);
                }
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null;
            e.m_icon.sprite = item != null ? item.GetIcon() : null;
            e.m_amount.text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
            e.m_quality.text = item != null && item.m_quality > 1 ? item.m_quality.ToString() : "";
            if (item != null) CreateItemTooltip(item, e.m_tooltip);
            else e.m_tooltip.Set("", "");
        }
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }

    /// <summary>
    /// Empty in this stub, so gamepad input never moves a selection inside a grid, while the game
    /// steers a selected cell with the stick.
    /// </summary>
    public void UpdateGamepad() { }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width = -1f;
    public float m_value = 1f;

    public void Awake() { if (m_bar == null) m_bar = GuiParts.Add<RectTransform>(transform, "bar"); }

    public void SetValue(float value)
    {
        if (m_width < 0f) m_width = m_bar.sizeDelta.x;
        m_value = Mathf.Clamp01(value);
        m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }

    public void SetWidth(float width)
    {
        m_width = width;
        SetValue(m_value);
    }
}

public class UITooltip : MonoBehaviour, IPointerEnterHandler
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public string m_topic = "";
    public string m_text = "";

    public static GameObject PlainPrefab(Transform parent)
    {
        GameObject prefab = GuiParts.Panel(parent, "InventoryTooltip");
        GameObject bkg = GuiParts.Panel(prefab.transform, "Bkg");
        GuiParts.Add<TextMeshProUGUI>(bkg.transform, "Topic");
        GuiParts.Add<TextMeshProUGUI>(bkg.transform, "Text");
        prefab.SetActive(false);
        return prefab;
    }

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
        if (anchor != null) m_anchor = anchor;
        if (m_current == this) UpdateTextElements();
    }

    public void OnHoverStart(GameObject go)
    {
        if (m_current != null && m_current != this) HideTooltip();
        if (m_tooltipPrefab == null || (string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text))) return;
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = Instantiate(m_tooltipPrefab, transform.root);
        m_tooltip.SetActive(true);
        m_current = this;
        UpdateTextElements();
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);

    // Open while the pointer is over its element or over the tooltip itself; over neither, it closes.
    public void LateUpdate()
    {
        if (m_current != this) return;
        bool Over(RectTransform rect) => rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition, null);
        if (!Over(transform as RectTransform) && (m_tooltip == null || !Array.Exists(m_tooltip.GetComponentsInChildren<RectTransform>(), Over))) HideTooltip();
    }

    public void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        Transform topic = Utils.FindChild(m_tooltip.transform, "Topic"), text = Utils.FindChild(m_tooltip.transform, "Text");
        string Say(string s) => Localization.instance != null ? Localization.instance.Localize(s) : s;
        if (topic != null) topic.GetComponent<TMP_Text>().text = Say(m_topic);
        if (text != null) text.GetComponent<TMP_Text>().text = Say(m_text);
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    public void OnDisable() { if (m_current == this) HideTooltip(); }
}

public class SplitDialog : MonoBehaviour
{
    public RectTransform m_panel;
    public RectTransform m_panelNormalPosition;
    public TMP_Text m_splitAmount;
    public Image m_splitIcon;
    public TMP_Text m_splitIconName;
    public Slider m_splitSlider;
    public Button m_okButton;
    public Button m_cancelButton;
    private Action<int> m_onOk;
    private Action m_onCancel;

    public bool IsActive => gameObject.activeInHierarchy;

    public void Awake()
    {
        m_panel = GuiParts.Add<RectTransform>(transform, "Panel");
        m_panelNormalPosition = GuiParts.Add<RectTransform>(transform, "NormalPosition");
        m_splitAmount = GuiParts.Add<TextMeshProUGUI>(m_panel, "Amount");
        m_splitIcon = GuiParts.Add<Image>(m_panel, "Icon");
        m_splitIconName = GuiParts.Add<TextMeshProUGUI>(m_panel, "IconName");
        m_splitSlider = GuiParts.Add<Slider>(m_panel, "Slider");
        m_okButton = GuiParts.Add<Button>(m_panel, "OK");
        m_cancelButton = GuiParts.Add<Button>(m_panel, "Cancel");
        m_splitSlider.onValueChanged.AddListener(v => m_splitAmount.text = ((int)v).ToString());
        m_okButton.onClick.AddListener(OnOk);
        m_cancelButton.onClick.AddListener(OnCancel);
    }

    public void OnEnable() { m_panel.anchoredPosition = m_panelNormalPosition.anchoredPosition; }

    public void Setup(Sprite icon, string name, int min, int max, Action<int> onOk, Action onCancel)
    {
        m_splitIcon.sprite = icon;
        m_splitIconName.text = name;
        m_splitSlider.minValue = min;
        m_splitSlider.maxValue = max;
        m_splitSlider.value = Mathf.Max(min, max / 2);
        m_splitAmount.text = ((int)m_splitSlider.value).ToString();
        m_onOk = onOk;
        m_onCancel = onCancel;
        gameObject.SetActive(true);
    }

    public void OnOk() { gameObject.SetActive(false); m_onOk?.Invoke((int)m_splitSlider.value); }
    public void OnCancel() { gameObject.SetActive(false); m_onCancel?.Invoke(); }
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public int m_groupPriority;
    public bool m_active;
    public event Action OnActiveStateChanged;

    public bool IsActive => m_active && isActiveAndEnabled;

    public void SetActive(bool active)
    {
        if (m_active == active) return;
        m_active = active;
        OnActiveStateChanged?.Invoke();
    }
}

public class UIGamePad : MonoBehaviour
{
    public KeyCode m_keyCode;
    public string m_zinputKey = "";

    public bool ButtonPressed()
    {
        if (!string.IsNullOrEmpty(m_zinputKey) && ZInput.GetButtonDown(m_zinputKey)) return true;
        return m_keyCode != KeyCode.None && ZInput.GetKeyDown(m_keyCode, true);
    }

    public void Update()
    {
        if (!ButtonPressed()) return;
        Button button = GetComponent<Button>();
        if (button != null && button.interactable) button.onClick.Invoke();
    }
}
