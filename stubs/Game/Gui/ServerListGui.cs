// Stand-in for the game: the server browser, world options and the EULA window of the title screen.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;

/// <summary>
/// Initialize must run before OnAddServer, because it creates the favorite and recent lists and
/// rebuilds one tab per list, clamping the selected index to 0 when there are none. OnAddServer
/// splits off a trailing port only when the colon is not first and the rest parses as a ushort. So
/// "host:2500" gives host and 2500, while "host" or "host:abc" keeps the whole text with 2456.
/// TabHandler ignores out-of-range indexes and raises ActiveTabChanged only on a change or a forced
/// select. KeySlider first removes every key it owns, then adds the selected set. EulaWindow clears
/// m_onClosed before invoking it, so the callback runs once.
/// </summary>
public class ServerListGui : MonoBehaviour
{
    [Serializable]
    public class ConnectIcons
    {
        public Sprite m_trying;
        public Sprite m_success;
        public Sprite m_failed;
        public Sprite m_unknown;
    }

    public ConnectIcons m_connectIcons = new ConnectIcons();
    public List<IServerList> m_serverLists = new List<IServerList>();
    public int m_currentServerList;
    public LocalServerList m_favoriteServersList;
    public LocalServerList m_recentServersList;
    public GuiInputField m_filterInputField;
    public GuiInputField m_addServerTextInput;
    public TabHandler m_serverListTabHandler;
    public bool m_filteredListOutdated;
    public bool m_initialized;
    public bool m_isAwaitingServerAdd;

    public void Awake()
    {
        m_filterInputField = Part<GuiInputField>("Filter");
        m_addServerTextInput = Part<GuiInputField>("AddServer");
        m_serverListTabHandler = Part<TabHandler>("Tabs");
        m_serverListTabHandler.ActiveTabChanged += index => { m_currentServerList = index; m_filteredListOutdated = true; };
    }

    private T Part<T>(string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }

    public void Initialize()
    {
        string folder = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
        m_favoriteServersList = new LocalServerList("$menu_favorites", System.IO.Path.Combine(folder, "favorite_servers.txt"));
        m_recentServersList = new LocalServerList("$menu_recent", System.IO.Path.Combine(folder, "recent_servers.txt"));
        m_serverLists.Clear();
        m_serverLists.Add(m_favoriteServersList);
        m_serverLists.Add(m_recentServersList);
        RecreateTabs();
        m_initialized = true;
    }

    public void RecreateTabs()
    {
        foreach (TabHandler.Tab tab in m_serverListTabHandler.m_tabs) if (tab.m_button != null) Destroy(tab.m_button.gameObject);
        m_serverListTabHandler.m_tabs.Clear();
        for (int i = 0; i < m_serverLists.Count; i++)
        {
            var go = new GameObject("Tab" + i, typeof(RectTransform));
            go.transform.SetParent(m_serverListTabHandler.transform, false);
            m_serverListTabHandler.m_tabs.Add(new TabHandler.Tab { m_button = go.AddComponent<Button>() });
        }
        m_currentServerList = Mathf.Clamp(m_currentServerList, 0, Math.Max(0, m_serverLists.Count - 1));
        m_serverListTabHandler.SetActiveTab(m_currentServerList, true, false);
    }

    public void SetServerFilter(string filter)
    {
        foreach (IServerList list in m_serverLists) list.SetFilter(filter, true);
        m_filteredListOutdated = true;
    }

    public void OnAddServer()
    {
        string address = m_addServerTextInput.text;
        if (string.IsNullOrEmpty(address)) return;
        int colon = address.LastIndexOf(':');
        ushort port = 2456;
        if (colon > 0 && ushort.TryParse(address.Substring(colon + 1), out ushort given)) { port = given; address = address.Substring(0, colon); }
        var server = new ServerJoinData(address, port);
        m_favoriteServersList.Add(server);
        if (FejdStartup.instance != null) FejdStartup.instance.m_joinServer = server;
        m_addServerTextInput.text = "";
        m_isAwaitingServerAdd = false;
        m_filteredListOutdated = true;
    }

    public void SaveLocalServerLists(bool force) { m_filteredListOutdated = true; }
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public int m_selected;
    public event Action<int> ActiveTabChanged;

    public int GetActiveTab() => m_selected;

    public void SetActiveTab(int index, bool forceSelect, bool invokeOnClick)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        bool changed = index != m_selected;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        if (invokeOnClick && m_tabs[index].m_button != null) m_tabs[index].m_button.onClick.Invoke();
        if (changed || forceSelect) ActiveTabChanged?.Invoke(index);
    }

    public void Update()
    {
        if (m_tabs.Count == 0) return;
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveTab(Math.Max(0, m_selected - 1), false, true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveTab(Math.Min(m_tabs.Count - 1, m_selected + 1), false, true);
    }
}

public enum WorldPresets { Default, Casual, Easy, Normal, Hard, Hardcore, Immersive, Hammer }
public enum WorldModifiers { }

public static class WorldModifiersExtensions
{
    public static string GetDisplayString(this WorldModifiers modifier) => "$modifier_" + modifier.ToString().ToLowerInvariant();
}

public class KeyUI : MonoBehaviour
{
    public virtual void SetKeys(World world) { }
    public virtual void ReadKeys(World world) { }
}

public class KeyButton : KeyUI
{
    public WorldPresets m_preset;
}

public class KeySlider : KeyUI
{
    [Serializable]
    public class SliderSetting
    {
        public string m_name = "";
        public List<string> m_keys = new List<string>();
    }

    public WorldModifiers m_modifier;
    public List<SliderSetting> m_settings = new List<SliderSetting>();

    private Slider Control => GetComponentInParent<Slider>(true);

    public override void SetKeys(World world)
    {
        int i = Control != null ? (int)Control.value : 0;
        foreach (SliderSetting s in m_settings) foreach (string k in s.m_keys) world.m_startingGlobalKeys.Remove(k);
        if (i >= 0 && i < m_settings.Count) world.m_startingGlobalKeys.AddRange(m_settings[i].m_keys);
    }

    public override void ReadKeys(World world)
    {
        if (Control == null) return;
        int found = m_settings.FindIndex(s => s.m_keys.Count > 0 && s.m_keys.TrueForAll(world.m_startingGlobalKeys.Contains));
        Control.value = found < 0 ? 0 : found;
    }
}

public class KeyToggle : KeyUI
{
    public string m_enabledKey = "";

    private Toggle Control => GetComponentInParent<Toggle>(true);

    public override void SetKeys(World world)
    {
        world.m_startingGlobalKeys.Remove(m_enabledKey);
        if (Control != null && Control.isOn) world.m_startingGlobalKeys.Add(m_enabledKey);
    }

    public override void ReadKeys(World world)
    {
        if (Control != null) Control.isOn = world.m_startingGlobalKeys.Contains(m_enabledKey);
    }
}

public class ServerOptionsGUI : MonoBehaviour
{
    public static KeyButton[] m_presets = new KeyButton[0];
    public static KeyUI[] m_modifiers = new KeyUI[0];
    public WorldPresets m_preset;

    public void Awake()
    {
        m_presets = GetComponentsInChildren<KeyButton>(true);
        m_modifiers = GetComponentsInChildren<KeyUI>(true);
    }

    public void ReadKeys(World world) { foreach (KeyUI key in m_modifiers) key.ReadKeys(world); }
    public void SetKeys(World world) { foreach (KeyUI key in m_modifiers) key.SetKeys(world); }
    public void OnPresetButton(KeyButton button) { m_preset = button.m_preset; }

    public static string GetWorldModifierSummary(IEnumerable<string> keys, bool alwaysShow, string divider)
    {
        var parts = new List<string>();
        foreach (string key in keys) parts.Add("$" + key.ToLowerInvariant());
        return parts.Count == 0 && alwaysShow ? "$menu_default" : string.Join(divider, parts);
    }
}

public class EulaWindow : MonoBehaviour
{
    public GameObject m_window;
    public Action m_onClosed;

    public void Awake()
    {
        m_window = GuiParts.Panel(transform, "Window");
        ((RectTransform)GuiParts.LabelButton(m_window.transform, "Accept", "$menu_accept", OnAccept).transform).anchoredPosition = new Vector2(-60f, 0f);
        ((RectTransform)GuiParts.LabelButton(m_window.transform, "Decline", "$menu_decline", () => SetOpen(false)).transform).anchoredPosition = new Vector2(60f, 0f);
        m_window.SetActive(false);
    }

    public void Open() { SetOpen(true); }
    public bool IsWindowActive() => m_window != null && m_window.activeSelf;

    public void OnAccept() { PlatformPrefs.SetInt("EulaAccepted", 1); PlatformPrefs.Save(); SetOpen(false); }

    public void SetOpen(bool open)
    {
        m_window.SetActive(open);
        if (!open) { Action closed = m_onClosed; m_onClosed = null; closed?.Invoke(); }
    }
}

public class ChangeLog : MonoBehaviour
{
    public TMP_Text m_textField;
    public string m_changeLog = "";

    public void Awake() { m_textField = GuiParts.Add<TextMeshProUGUI>(transform, "Text"); }

    public string GetPlatformText() => m_changeLog;
}
