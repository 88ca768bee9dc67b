// Stand-in for the game: the title screen (FejdStartup) and the scene loader.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public static string ServerPassword;

    public GameObject m_mainCamera;
    public Transform m_cameraMarkerCharacter;
    public Transform m_characterPreviewPoint;
    public GameObject m_playerPrefab;
    public GameObject m_playerInstance;
    public Vector3 camSpeed;
    public Vector3 camRotSpeed;

    public GameObject m_characterSelectScreen;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GameObject m_newCharacterError;
    public GameObject m_createWorldPanel;
    public GameObject m_startGamePanel;
    public GameObject m_creditsPanel;
    public GameObject m_changeLog;
    public GameObject m_changeLogNotice;
    public GameObject m_connectionFailedPanel;
    public GameObject m_removeCharacterDialog;
    public GameObject m_ndaPanel;
    public GameObject m_newGameVersionPanel;
    public GameObject m_playerVersionPanel;
    public GameObject m_worldVersionPanel;
    public GameObject m_cloudStorageWarningNextSave;
    public GameObject m_menuList;
    public GameObject m_cinematicsMenuList;
    public GameObject m_manageSavesMenu;
    public ScrollRect m_patchLogScroll;
    public Button[] m_menuButtons;
    public Button m_csStartButton;
    public Button m_csLeftButton;
    public Button m_csRightButton;
    public TMP_Text m_csSourceInfo;
    public TMP_Text m_passwordError;
    public TMP_Text m_connectionFailedError;
    public TMP_Text m_removeCharacterName;
    public GuiInputField m_csNewCharacterName;
    public GuiInputField m_newWorldName;
    public GuiInputField m_newWorldSeed;
    public GuiInputField m_serverPassword;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    public Toggle m_crossplayServerToggle;
    public Toggle m_samePlatformOnlyToggleJoinPanel;
    public Toggle m_samePlatformOnlyToggleWorldPanel;
    public ServerOptionsGUI m_serverOptions;
    public EulaWindow m_eulaWindow;
    public ServerListGui m_serverListGui;

    public List<PlayerProfile> m_profiles;
    public int m_profileIndex;
    public World m_world;
    public ServerJoinData m_joinServer;
    public ServerJoinData m_queuedJoinServer;
    public string m_tempRemoveCharacterName = "";
    public FileHelpers.FileSource m_tempRemoveCharacterSource;
    public int m_tempRemoveCharacterIndex = -1;

    private T Part<T>(string name, GameObject panel = null) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(panel != null ? panel.transform : transform, false);
        return go.AddComponent<T>();
    }

    private GameObject Panel(string name, GameObject parent = null) => Part<RectTransform>(name, parent).gameObject;

    /// <summary>
    /// Creates every panel and control as empty GameObjects in code and starts them hidden; the
    /// game's title screen takes these references from its scene instead.
    /// </summary>
    public void Awake()
    {
        instance = this;
        Camera camera = Camera.main;
        m_mainCamera = camera != null ? camera.gameObject : null;
        m_cameraMarkerCharacter = Part<Transform>("CameraMarkerCharacter");
        m_characterPreviewPoint = Part<Transform>("CharacterPreviewPoint");
        m_characterSelectScreen = Panel("CharacterSelectScreen");
        var screen = (RectTransform)m_characterSelectScreen.transform; screen.anchorMin = Vector2.zero; screen.anchorMax = Vector2.one; screen.sizeDelta = Vector2.zero;
        m_selectCharacterPanel = Panel("SelectCharacter");
        m_newCharacterPanel = Panel("NewCharacter");
        m_newCharacterError = Panel("NewCharacterError", m_newCharacterPanel);
        m_createWorldPanel = Panel("CreateWorld");
        m_startGamePanel = Panel("StartGame");
        m_creditsPanel = Panel("Credits");
        m_changeLog = Panel("ChangeLog");
        m_changeLog.AddComponent<ChangeLog>();
        m_changeLogNotice = Panel("ChangeLogNotice");
        m_connectionFailedPanel = Panel("ConnectionFailed");
        m_removeCharacterDialog = Panel("RemoveCharacterDialog");
        m_ndaPanel = Panel("NDA");
        m_newGameVersionPanel = Panel("NewGameVersion");
        m_playerVersionPanel = Panel("PlayerVersion");
        m_worldVersionPanel = Panel("WorldVersion");
        m_cloudStorageWarningNextSave = Panel("CloudStorageWarning");
        m_menuList = Panel("MenuList");
        m_cinematicsMenuList = Panel("CinematicsMenuList");
        m_manageSavesMenu = Panel("ManageSaves");
        m_patchLogScroll = Part<ScrollRect>("PatchLogScroll", m_changeLog);
        m_csStartButton = Part<Button>("Start", m_selectCharacterPanel);
        m_csLeftButton = Part<Button>("Left", m_selectCharacterPanel);
        m_csRightButton = Part<Button>("Right", m_selectCharacterPanel);
        m_csSourceInfo = Part<TextMeshProUGUI>("SourceInfo", m_selectCharacterPanel);
        m_passwordError = Part<TextMeshProUGUI>("PasswordError", m_startGamePanel);
        m_connectionFailedError = Part<TextMeshProUGUI>("ConnectionFailedError", m_connectionFailedPanel);
        m_removeCharacterName = Part<TextMeshProUGUI>("RemoveCharacterName", m_removeCharacterDialog);
        m_csNewCharacterName = Part<GuiInputField>("NewCharacterName", m_newCharacterPanel);
        Part<PlayerCustomizaton>("Customization", m_newCharacterPanel);
        m_newWorldName = Part<GuiInputField>("NewWorldName", m_createWorldPanel);
        m_newWorldSeed = Part<GuiInputField>("NewWorldSeed", m_createWorldPanel);
        m_serverPassword = Part<GuiInputField>("ServerPassword", m_startGamePanel);
        m_openServerToggle = Part<Toggle>("OpenServer", m_startGamePanel);
        m_publicServerToggle = Part<Toggle>("PublicServer", m_startGamePanel);
        m_crossplayServerToggle = Part<Toggle>("CrossplayServer", m_startGamePanel);
        m_samePlatformOnlyToggleJoinPanel = Part<Toggle>("SamePlatformOnlyJoin", m_startGamePanel);
        m_samePlatformOnlyToggleWorldPanel = Part<Toggle>("SamePlatformOnlyWorld", m_startGamePanel);
        m_serverOptions = Part<ServerOptionsGUI>("ServerOptions");
        m_eulaWindow = Part<EulaWindow>("Eula");
        m_serverListGui = Part<ServerListGui>("ServerList", m_startGamePanel);
        m_menuList.AddComponent<VerticalLayoutGroup>();
        GuiParts.LabelButton(m_menuList.transform, "StartGame", "$menu_start", ShowCharacterSelection);
        GuiParts.LabelButton(m_menuList.transform, "Settings", "$menu_settings", OnSettings);
        GuiParts.LabelButton(m_menuList.transform, "Credits", "$menu_credits", OnCredits);
        GuiParts.LabelButton(m_menuList.transform, "Exit", "$menu_exit", Application.Quit);
        m_menuButtons = m_menuList.GetComponentsInChildren<Button>();
        foreach (GameObject p in new[] { m_characterSelectScreen, m_selectCharacterPanel, m_newCharacterPanel, m_newCharacterError, m_createWorldPanel, m_startGamePanel, m_creditsPanel, m_changeLog, m_changeLogNotice, m_connectionFailedPanel, m_removeCharacterDialog, m_ndaPanel, m_newGameVersionPanel, m_playerVersionPanel, m_worldVersionPanel, m_cloudStorageWarningNextSave, m_cinematicsMenuList, m_manageSavesMenu })
            p.SetActive(false);
        m_serverOptions.gameObject.SetActive(false);
        m_serverListGui.gameObject.SetActive(false);
    }

    public void Start()
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_menuList.SetActive(true);
        CheckShowChangelogNotice();
        if (ZNet.GetConnectionStatus() >= ZNet.ConnectionStatus.ErrorVersion) ShowConnectError();
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.None;
    }

    public void Update()
    {
        UpdateKeyboard();
        UpdateGamepad();
        UpdateCamera(Time.deltaTime);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateKeyboard()
    {
        if (!m_selectCharacterPanel.activeInHierarchy) return;
        if (ZInput.GetKeyDown(KeyCode.LeftArrow, true)) OnCharacterLeft();
        if (ZInput.GetKeyDown(KeyCode.RightArrow, true)) OnCharacterRight();
    }

    public void UpdateGamepad()
    {
        if (!m_selectCharacterPanel.activeInHierarchy) return;
        if (ZInput.GetButtonDown("JoyDPadLeft") && m_csLeftButton.interactable) OnCharacterLeft();
        if (ZInput.GetButtonDown("JoyDPadRight") && m_csRightButton.interactable) OnCharacterRight();
    }

    public void UpdateCamera(float dt)
    {
        // Snaps the camera to the character marker only while character selection is open, and
        // ignores dt; the game moves the camera smoothly between per-menu markers.
        if (m_mainCamera == null) return;
        Transform marker = m_selectCharacterPanel.activeInHierarchy ? m_cameraMarkerCharacter : null;
        if (marker != null) m_mainCamera.transform.position = marker.position;
    }

    // Main menu
    public void OnCharacterStart() { if (SelectedProfile() == null) return; m_selectCharacterPanel.SetActive(false); ShowStartGame(); }
    public void OnCredits() { m_creditsPanel.SetActive(true); m_menuList.SetActive(false); }
    public void OnCreditsEnd() { m_creditsPanel.SetActive(false); m_menuList.SetActive(true); }
    public void OnSettings() { GuiParts.Add<Settings>(transform, "Settings"); }
    public void OnCinematics() { m_cinematicsMenuList.SetActive(true); }
    public void OnButtonShowChangelog() { m_changeLog.SetActive(true); m_changeLogNotice.SetActive(false); }
    public void CheckShowChangelogNotice() { m_changeLogNotice.SetActive(PlatformPrefs.GetInt("ChangeLogHash", 0) != GetChangelogHash()); }
    public int GetChangelogHash() => (m_changeLog.GetComponent<ChangeLog>()?.GetPlatformText() ?? "").GetStableHashCode();
    public void ShowConnectError()
    {
        // The message key comes from the status name, so ErrorVersion becomes "$error_version";
        // the game instead picks a fixed message for each status.
        string status = ZNet.GetConnectionStatus().ToString();
        m_connectionFailedError.text = Localization.instance.Localize("$error_" + status.Substring(status.StartsWith("Error") ? 5 : 0).ToLowerInvariant());
        m_connectionFailedPanel.SetActive(true);
    }

    // Characters
    private PlayerProfile SelectedProfile() => m_profiles != null && m_profileIndex >= 0 && m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null;

    public void ShowCharacterSelection() { m_menuList.SetActive(false); m_characterSelectScreen.SetActive(true); m_selectCharacterPanel.SetActive(true); UpdateCharacterList(); }

    public void UpdateCharacterList()
    {
        if (m_profiles == null) m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Math.Max(0, m_profiles.Count - 1));
        m_csLeftButton.interactable = m_profileIndex > 0;
        m_csRightButton.interactable = m_profileIndex < m_profiles.Count - 1;
        m_csStartButton.interactable = SelectedProfile() != null;
        PlayerProfile profile = SelectedProfile();
        m_csSourceInfo.text = profile != null ? profile.m_fileSource.ToString() : "";
        if (profile != null) SetupCharacterPreview(profile); else ClearCharacterPreview();
    }

    /// <summary>
    /// Only instantiates m_playerPrefab at the preview point and ignores the profile; the game also
    /// applies the profile's appearance and gear to the preview player.
    /// </summary>
    public void SetupCharacterPreview(PlayerProfile profile)
    {
        ClearCharacterPreview();
        if (m_playerPrefab == null) return;
        m_playerInstance = Instantiate(m_playerPrefab, m_characterPreviewPoint.position, m_characterPreviewPoint.rotation);
    }

    public void ClearCharacterPreview()
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
    }

    public void OnCharacterLeft() { if (m_profileIndex > 0) m_profileIndex--; UpdateCharacterList(); }
    public void OnCharacterRight() { if (m_profiles != null && m_profileIndex < m_profiles.Count - 1) m_profileIndex++; UpdateCharacterList(); }

    public void SelectCharacter(string filename, FileHelpers.FileSource fileSource)
    {
        if (m_profiles == null) return;
        int i = m_profiles.FindIndex(p => p.GetFilename() == filename && p.m_fileSource == fileSource);
        if (i >= 0) m_profileIndex = i;
        UpdateCharacterList();
    }

    public void OnCharacterNew() { m_newCharacterPanel.SetActive(true); m_selectCharacterPanel.SetActive(false); m_csNewCharacterName.text = ""; m_newCharacterError.SetActive(false); }
    public void OnNewCharacterCancel() { m_newCharacterPanel.SetActive(false); m_selectCharacterPanel.SetActive(true); UpdateCharacterList(); }

    public void OnNewCharacterDone(bool isCustomCharacter)
    {
        string name = m_csNewCharacterName.text;
        bool exists = m_profiles != null && m_profiles.Exists(p => p.GetName() == name);
        m_newCharacterError.SetActive(exists || name.Length < 3);
        if (exists || name.Length < 3) return;
        var profile = new PlayerProfile(name.ToLowerInvariant(), FileHelpers.FileSource.Local);
        profile.m_playerName = name;
        profile.Save();
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        m_profileIndex = Math.Max(0, m_profiles.FindIndex(p => p.GetName() == name));
        m_newCharacterPanel.SetActive(false);
        m_selectCharacterPanel.SetActive(true);
        UpdateCharacterList();
    }

    public void OnCharacterRemove()
    {
        PlayerProfile profile = SelectedProfile();
        if (profile == null) return;
        m_tempRemoveCharacterName = profile.GetFilename();
        m_tempRemoveCharacterSource = profile.m_fileSource;
        m_tempRemoveCharacterIndex = m_profileIndex;
        m_removeCharacterName.text = profile.GetName();
        m_removeCharacterDialog.SetActive(true);
    }

    public void OnButtonRemoveCharacterYes()
    {
        m_removeCharacterDialog.SetActive(false);
        PlayerProfile profile = m_profiles.Find(p => p.GetFilename() == m_tempRemoveCharacterName && p.m_fileSource == m_tempRemoveCharacterSource);
        if (profile != null) FileHelpers.Delete(profile.GetPath(), profile.m_fileSource);
        m_profiles = SaveSystem.GetAllPlayerProfiles();
        UpdateCharacterList();
    }

    public void OnSelelectCharacterBack() { m_characterSelectScreen.SetActive(false); m_selectCharacterPanel.SetActive(false); m_menuList.SetActive(true); }
    public void OnManageSaves(int index) { m_manageSavesMenu.SetActive(true); }
    public void OnSavesModified() { m_profiles = SaveSystem.GetAllPlayerProfiles(); UpdateCharacterList(); UpdateWorldList(true); }

    // Worlds and servers
    public void ShowStartGame() { m_startGamePanel.SetActive(true); m_createWorldPanel.SetActive(false); UpdateWorldList(true); }
    /// <summary>
    /// Only selects the first saved world when none is selected, and ignores centerSelection; the
    /// game also rebuilds the visible world list.
    /// </summary>
    public void UpdateWorldList(bool centerSelection) { List<World> worlds = SaveSystem.GetWorldList(); if (m_world == null && worlds.Count > 0) m_world = worlds[0]; }
    public void OnWorldNew() { m_createWorldPanel.SetActive(true); m_newWorldName.text = ""; m_newWorldSeed.text = World.GenerateSeed(); }

    public void OnNewWorldDone(bool forceLocal)
    {
        string name = m_newWorldName.text;
        if (string.IsNullOrEmpty(name)) return;
        m_world = new World(name, m_newWorldSeed.text);
        m_world.SaveWorldMetaData();
        m_createWorldPanel.SetActive(false);
        UpdateWorldList(true);
    }

    public void OnButtonRemoveWorldYes() { m_world = null; UpdateWorldList(true); }
    public void OnServerOptionsDone() { if (m_world != null) m_serverOptions.SetKeys(m_world); m_serverOptions.gameObject.SetActive(false); }
    public void OnServerListTab()
    {
        if (!PlatformPrefs.GetBool("EulaAccepted", false)) { m_eulaWindow.Open(); return; }
        m_serverListGui.gameObject.SetActive(true);
        if (!m_serverListGui.m_initialized) m_serverListGui.Initialize();
    }
    public void OnToggleSamePlatformOnly(Toggle toggle) { PlatformPrefs.SetInt("SameOnlinePlatformOnly", toggle.isOn ? 1 : 0); }
    public bool CanStartServer() => m_world != null;
    public bool HasServerToJoin() => m_joinServer.IsValid || m_queuedJoinServer.IsValid;
    public ServerJoinData GetServerToJoin() => m_joinServer.IsValid ? m_joinServer : m_queuedJoinServer;
    public void UpdatePasswordError() { m_passwordError.text = ""; }

    public void OnWorldStart()
    {
        if (m_world == null || SelectedProfile() == null) return;
        m_joinServer = default(ServerJoinData);
        Game.SetProfile(SelectedProfile());
        ZNet.m_world = m_world;
        ZNet.m_isServer = true;
        ZNet.m_openServer = m_openServerToggle.isOn;
        ZNet.m_serverPassword = m_serverPassword.text;
        TransitionToMainScene();
    }

    public void JoinServer()
    {
        if (!m_joinServer.IsValid || SelectedProfile() == null) return;
        m_world = null;
        Game.SetProfile(SelectedProfile());
        ZNet.m_world = null;
        ZNet.m_isServer = false;
        ZNet.SetServerHost(m_joinServer.m_host, m_joinServer.m_port);
        TransitionToMainScene();
    }

    public void TransitionToMainScene()
    {
        m_menuList.SetActive(false);
        Invoke("LoadMainSceneIfBackendSelected", 0f);
    }

    public void LoadMainSceneIfBackendSelected()
    {
        new GameObject("SceneLoader").AddComponent<SceneLoader>().sceneName = "main";
    }
}

public class SceneLoader : MonoBehaviour
{
    public class SceneLoadOperation
    {
        public float Progress { get; set; }
        public bool IsDone => Progress >= 1f;
    }

    public string sceneName = "";
    public GameObject loadingIndicator;
    public SceneLoadOperation _sceneLoadOperation;

    public void Awake()
    {
        loadingIndicator = new GameObject("LoadingIndicator");
        loadingIndicator.transform.SetParent(transform, false);
    }

    public void Start() { _sceneLoadOperation = new SceneLoadOperation(); }

    public void Update()
    {
        if (_sceneLoadOperation == null) return;
        // Progress is faked at half per frame, so the scene loads synchronously on the second
        // Update; the game's loader loads the scene asynchronously behind a loading screen.
        _sceneLoadOperation.Progress = Mathf.Min(1f, _sceneLoadOperation.Progress + 0.5f);
        if (!_sceneLoadOperation.IsDone) return;
        _sceneLoadOperation = null;
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
        if (this != null) Destroy(gameObject);
    }

    public void OnDestroy() { }
}
