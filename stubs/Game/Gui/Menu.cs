// Stand-in for the game: the pause menu (Menu) and the game's settings window (Settings and its tabs).
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the pause menu in Awake with the root and both confirmation dialogs hidden, and keeps a
/// static instance that OnDestroy clears only while it still points here. Update does nothing while
/// TextInput is visible. Escape or either gamepad button is handled in priority order: an open
/// settings object is destroyed first, otherwise a visible menu is hidden, otherwise the menu is
/// shown unless the inventory or the large map is open. Settings adds one inactive page and button
/// per SettingsTab type, then selects tab 0 with forceSelect so the first page's OnTabOpen runs.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;
    public Transform m_menuDialog;
    public Transform m_quitDialog;
    public Transform m_logoutDialog;
    public Button m_settingsButton;
    public GameObject m_settingsInstance;
    public DateTime m_lastSavedDate = DateTime.MinValue;

    public void Awake()
    {
        instance = this;
        m_root = GuiParts.Add<RectTransform>(transform, "Menu");
        m_menuDialog = GuiParts.Add<RectTransform>(m_root, "MenuDialog");
        m_quitDialog = GuiParts.Add<RectTransform>(m_root, "QuitDialog");
        m_logoutDialog = GuiParts.Add<RectTransform>(m_root, "LogoutDialog");
        m_menuDialog.gameObject.AddComponent<VerticalLayoutGroup>();
        GuiParts.LabelButton(m_menuDialog, "Continue", "$menu_continue", Hide);
        m_settingsButton = GuiParts.LabelButton(m_menuDialog, "Settings", "$menu_settings", OnSettings);
        GuiParts.LabelButton(m_menuDialog, "Logout", "$menu_logout", OnLogout);
        GuiParts.LabelButton(m_menuDialog, "Exit", "$menu_exit", OnQuit);
        m_quitDialog.gameObject.SetActive(false);
        m_logoutDialog.gameObject.SetActive(false);
        m_root.gameObject.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root.gameObject.activeSelf;

    public void Update()
    {
        if (TextInput.IsVisible()) return;
        if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyButtonB"))
        {
            if (m_settingsInstance != null) { Destroy(m_settingsInstance); m_settingsInstance = null; }
            else if (IsVisible()) Hide();
            else if (!InventoryGui.IsVisible() && !Minimap.IsOpen()) Show();
        }
    }

    public void Show()
    {
        m_root.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(true);
        UpdateNavigation();
    }

    public void Hide()
    {
        m_root.gameObject.SetActive(false);
        m_quitDialog.gameObject.SetActive(false);
        m_logoutDialog.gameObject.SetActive(false);
    }

    public void UpdateNavigation() { }

    public void OnSettings()
    {
        m_settingsInstance = GuiParts.Add<Settings>(transform, "Settings").gameObject;
    }

    public void OnQuit() { m_quitDialog.gameObject.SetActive(true); m_menuDialog.gameObject.SetActive(false); }
    public void OnLogout() { m_logoutDialog.gameObject.SetActive(true); m_menuDialog.gameObject.SetActive(false); }
    public void OnLogoutNo() { m_logoutDialog.gameObject.SetActive(false); m_menuDialog.gameObject.SetActive(true); }
    public void OnLogoutYes() { m_logoutDialog.gameObject.SetActive(false); Hide(); Game.instance.Logout(); }
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    public TabHandler m_tabHandler;

    public void Awake()
    {
        instance = this;
        m_tabHandler = GuiParts.Add<TabHandler>(transform, "Tabs");
        m_tabHandler.ActiveTabChanged += ActiveTabChanged;
        foreach (Type tab in new[] { typeof(Valheim.SettingsGui.GameplaySettings), typeof(Valheim.SettingsGui.KeyboardMouseSettings), typeof(Valheim.SettingsGui.GamepadSettings), typeof(Valheim.SettingsGui.GraphicsSettings), typeof(Valheim.SettingsGui.AudioSettings), typeof(Valheim.SettingsGui.AccessibilitySettings), typeof(Valheim.SettingsGui.RadialSettings) })
        {
            var page = new GameObject(tab.Name, typeof(RectTransform), tab);
            page.transform.SetParent(m_tabHandler.transform, false);
            page.SetActive(false);
            var button = GuiParts.Add<Button>(m_tabHandler.transform, tab.Name + "Tab");
            m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = (RectTransform)page.transform });
        }
        m_tabHandler.SetActiveTab(0, true, false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void ActiveTabChanged(int index)
    {
        var page = m_tabHandler.m_tabs[index].m_page.GetComponent<Valheim.SettingsGui.SettingsTab>();
        if (page != null) page.OnTabOpen();
    }
}

namespace Valheim.SettingsGui
{
    public abstract class SettingsTab : MonoBehaviour
    {
        public virtual void OnTabOpen() { }
    }

    public class GameplaySettings : SettingsTab { public override void OnTabOpen() { } }

    public class KeyboardMouseSettings : SettingsTab
    {
        public GameObject m_bindDialog;
        public override void OnTabOpen() { }
        public void OpenBindDialog(string keyName)
        {
            if (m_bindDialog == null) m_bindDialog = GuiParts.Panel(transform, "BindDialog");
            m_bindDialog.SetActive(true);
        }
    }

    public class GamepadSettings : SettingsTab { public override void OnTabOpen() { } }

    public class GraphicsSettings : SettingsTab
    {
        public GameObject m_resolutionDialog;
        public override void OnTabOpen() { }
        public void OnTestResolution()
        {
            if (m_resolutionDialog == null) m_resolutionDialog = GuiParts.Panel(transform, "ResolutionDialog");
            m_resolutionDialog.SetActive(true);
        }
    }

    public class AudioSettings : SettingsTab { public override void OnTabOpen() { } }
    public class AccessibilitySettings : SettingsTab { public override void OnTabOpen() { } }
    public class RadialSettings : SettingsTab { public override void OnTabOpen() { } }
}
