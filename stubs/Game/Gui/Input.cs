// Stand-in for the game: input (ZInput), text (Localization), input fields and text prompts.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Handles input, text lookup and text prompts. ZInput answers button and key queries by matching a
/// fixed set of Input System bindings against the current keyboard, mouse and gamepad. Localization
/// replaces $key tokens from a built-in English table. TextInput and TextViewer are plain panels
/// built in Awake.
/// </summary>
public class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public InputAction ButtonAction;
    }

    public static ZInput instance;
    public static Dictionary<KeyCode, Key> s_keyCodeToKeyMap = KeyMap();
    public static float s_joyRightStickY;
    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static Vector3 pointerPosition => Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;

    /// <summary>
    /// The bindings are fixed here and never loaded from saved settings. The JoyLStick names are
    /// bound to D-pad paths, not to the left stick.
    /// </summary>
    public ZInput()
    {
        foreach (string[] b in new[] {
            new[] { "Use", "<Keyboard>/e" }, new[] { "Inventory", "<Keyboard>/tab" }, new[] { "Map", "<Keyboard>/m" },
            new[] { "JoyUse", "<Gamepad>/buttonWest" }, new[] { "JoyButtonA", "<Gamepad>/buttonSouth" }, new[] { "JoyButtonB", "<Gamepad>/buttonEast" },
            new[] { "JoyButtonY", "<Gamepad>/buttonNorth" }, new[] { "JoyMenu", "<Gamepad>/start" },
            new[] { "JoyTabLeft", "<Gamepad>/leftShoulder" }, new[] { "JoyTabRight", "<Gamepad>/rightShoulder" },
            new[] { "JoyDPadUp", "<Gamepad>/dpad/up" }, new[] { "JoyDPadDown", "<Gamepad>/dpad/down" },
            new[] { "JoyDPadLeft", "<Gamepad>/dpad/left" }, new[] { "JoyDPadRight", "<Gamepad>/dpad/right" },
            new[] { "JoyLStickUp", "<Gamepad>/dpad/up" }, new[] { "JoyLStickDown", "<Gamepad>/dpad/down" },
            new[] { "JoyLStickLeft", "<Gamepad>/dpad/left" }, new[] { "JoyLStickRight", "<Gamepad>/dpad/right" } })
            m_buttons[b[0]] = new ButtonDef { Name = b[0], ButtonAction = new InputAction(b[0], b[1]) };
    }

    public static void Initialize() { if (instance == null) instance = new ZInput(); }

    private static Dictionary<KeyCode, Key> KeyMap()
    {
        var map = new Dictionary<KeyCode, Key>();
        var renamed = new Dictionary<string, string> { { "Return", "Enter" }, { "BackQuote", "Backquote" }, { "LeftControl", "LeftCtrl" }, { "RightControl", "RightCtrl" },
            { "LeftCommand", "LeftMeta" }, { "RightCommand", "RightMeta" }, { "Numlock", "NumLock" }, { "Print", "PrintScreen" }, { "Menu", "ContextMenu" } };
        foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
        {
            string name = code.ToString();
            if (renamed.TryGetValue(name, out string other)) name = other;
            else if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
            if (Enum.TryParse(name, out Key key) && key != Key.None) map[code] = key;
        }
        return map;
    }

    private static IEnumerable<ButtonControl> Controls()
    {
        if (Keyboard.current != null) foreach (KeyControl key in Keyboard.current.allKeys) yield return key;
        Mouse mouse = Mouse.current;
        if (mouse != null) { yield return mouse.leftButton; yield return mouse.middleButton; yield return mouse.backButton; yield return mouse.forwardButton; }
        Gamepad pad = Gamepad.current;
        if (pad == null) yield break;
        foreach (ButtonControl b in new[] { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.leftShoulder, pad.rightShoulder, pad.selectButton, pad.startButton, pad.leftStickButton, pad.rightStickButton, pad.dpad.up, pad.dpad.down, pad.dpad.left, pad.dpad.right })
            yield return b;
    }

    private static ButtonControl Control(KeyCode code)
    {
        Mouse mouse = Mouse.current;
        Gamepad pad = Gamepad.current;
        switch (code)
        {
            case KeyCode.Mouse0: return mouse?.leftButton;
            case KeyCode.Mouse2: return mouse?.middleButton;
            case KeyCode.Mouse3: return mouse?.backButton;
            case KeyCode.Mouse4: return mouse?.forwardButton;
        }
        if (code >= KeyCode.JoystickButton0 && code <= KeyCode.JoystickButton9)
        {
            if (pad == null) return null;
            return new[] { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.leftShoulder, pad.rightShoulder, pad.selectButton, pad.startButton, pad.leftStickButton, pad.rightStickButton }[code - KeyCode.JoystickButton0];
        }
        return Keyboard.current != null && TryKeyCodeToKey(code, out Key key) ? Keyboard.current[key] : null;
    }

    private static bool Any(string name, Func<ButtonControl, bool> state)
    {
        if (instance == null || name == null || !instance.m_buttons.TryGetValue(name, out ButtonDef def) || def.ButtonAction == null) return false;
        foreach (InputBinding binding in def.ButtonAction.bindings)
            foreach (ButtonControl control in Controls())
                if (InputControlPath.Matches(binding.effectivePath, control) && state(control)) return true;
        return false;
    }

    public static bool GetButton(string name) => Any(name, c => c.isPressed);
    public static bool GetButtonDown(string name) => Any(name, c => c.wasPressedThisFrame);
    public static bool GetButtonUp(string name) => Any(name, c => c.wasReleasedThisFrame);

    /// <summary>
    /// logWarning is ignored in these three methods. A key with no matching control simply reads
    /// false.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) { ButtonControl c = Control(key); return c != null && c.isPressed; }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { ButtonControl c = Control(key); return c != null && c.wasPressedThisFrame; }
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) { ButtonControl c = Control(key); return c != null && c.wasReleasedThisFrame; }

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button, false);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button, false);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button, false);
    public static float GetMouseScrollWheel() => Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
    /// <summary>
    /// Returns only the static field, which nothing here reads from a gamepad.
    /// </summary>
    public static float GetJoyRightStickY() => s_joyRightStickY;
    public static bool IsGamepadActive() => Gamepad.current != null;
    public static bool IsExclusiveGamepadActive() => Gamepad.current != null;

    public static bool TryKeyCodeToKey(KeyCode keyCode, out Key key) => s_keyCodeToKeyMap.TryGetValue(keyCode, out key);

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (m_buttons.TryGetValue(name, out ButtonDef def) && def.ButtonAction != null)
            foreach (InputBinding binding in def.ButtonAction.bindings)
                if (!string.IsNullOrEmpty(binding.effectivePath)) return binding.ToDisplayString(InputBinding.DisplayStringOptions.DontIncludeInteractions);
        return emptyStringOnMissing ? "" : "MISSING KEY BINDING \"" + name + "\"";
    }
}

public class Localization
{
    public class TranslationCache : Dictionary<string, string>
    {
        public void EvictAll() => Clear();
    }

    private static Localization s_instance;
    public static event Action OnLanguageChange;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public TranslationCache m_cache = new TranslationCache();
    public string m_language = "English";

    public static Localization instance
    {
        get { if (s_instance == null) { s_instance = new Localization(); s_instance.SetupLanguage(PlatformPrefs.GetString("language", "English")); } return s_instance; }
    }

    // The game's English words for the keys its own screens (these stand-ins) and the plug-in's native lookups show.
    private static readonly string[] s_english = {
        "menu_start", "Start game", "menu_settings", "Settings", "menu_credits", "Credits", "menu_exit", "Exit", "menu_continue", "Continue",
        "menu_logout", "Logout", "menu_accept", "Accept", "menu_decline", "Decline", "menu_default", "Default", "menu_favorites", "Favorites",
        "menu_recent", "Recent", "menu_cancel", "Cancel", "menu_connect", "Connect", "menu_worlds", "Worlds", "menu_joingame", "Join game",
        "menu_filter", "Filter", "menu_serveroptions", "Server options", "menu_addserver", "Add server", "menu_refresh", "Refresh",
        "menu_favorite", "Favorite", "menu_removeserver", "Remove server", "menu_join", "Join", "menu_password", "Password", "menu_players", "Players",
        "menu_pleasewait", "Please wait...", "file_source_local", "Local", "file_source_cloud", "Cloud", "file_source_legacy", "Legacy", "file_source_unknown", "Unknown",
        "error_version", "Incompatible version", "error_disconnected", "Disconnected", "error_connectfailed", "Failed to connect", "error_password", "Wrong password",
        "error_alreadyconnected", "Already connected", "error_banned", "You are banned", "error_full", "Server is full",
        "item_sword_iron", "Iron sword", "item_hammer", "Hammer", "item_wood", "Wood", "item_resin", "Resin", "item_feathers", "Feathers", "item_coins", "Coins",
        "item_arrow_fire", "Fire arrow", "item_cape_deerhide", "Deer hide cape", "item_beltstrength", "Megingjord", "item_cookedmeat", "Cooked meat", "item_raspberry", "Raspberries", "item_mead_hp_minor", "Minor healing mead",
        "msg_inuse", "In use", "msg_newpiece", "New piece", "msg_newrecipe", "New recipe", "msg_added", "Added", "msg_noroom", "No room", "piece_tombstone", "Tombstone", "hud_mapday", "Day", "piece_chestwood", "Wood chest", "biome_meadows", "Meadows" };

    /// <summary>
    /// Only English gets any words, taken from the fixed table. With any other language every $key
    /// stays untranslated, unlike the game, which loads translation text for each language.
    /// </summary>
    public bool SetupLanguage(string language)
    {
        m_language = language;
        PlatformPrefs.SetString("language", language);
        PlatformPrefs.Save();
        m_translations.Clear();
        if (language == "English") for (int i = 0; i < s_english.Length; i += 2) m_translations[s_english[i]] = s_english[i + 1];
        m_cache.EvictAll();
        OnLanguageChange?.Invoke();
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
        m_cache.EvictAll();
    }

    public string Localize(string text, params string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (!m_cache.TryGetValue(text, out string done))
        {
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] != '$') { sb.Append(text[i++]); continue; }
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                string key = text.Substring(i + 1, end - i - 1);
                sb.Append(key.Length > 0 && m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
                i = end;
            }
            done = sb.ToString();
            m_cache[text] = done;
        }
        for (int w = 0; w < words.Length; w++) done = done.Replace("$" + (w + 1), Localize(words[w]));
        return done;
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput m_instance;
    public static TextInput instance => m_instance;
    public GameObject m_panel;
    public TMP_Text m_topic;
    public GUIFramework.GuiInputField m_inputField;
    public bool m_visibleFrame;
    public TextReceiver m_queuedSign;

    public void Awake()
    {
        m_instance = this;
        m_panel = GuiParts.Panel(transform, "panel");
        m_topic = GuiParts.Add<TextMeshProUGUI>(m_panel.transform, "Topic");
        m_inputField = GuiParts.Add<GUIFramework.GuiInputField>(m_panel.transform, "InputField");
        m_inputField.onSubmit.AddListener(text => OnEnter());
        m_panel.SetActive(false);
    }

    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_visibleFrame;

    public void Update() { m_visibleFrame = m_panel.activeSelf; }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
        m_visibleFrame = true;
        m_inputField.ActivateInputField();
    }

    public void OnInput() => OnEnter();
    public void OnCancel() { Hide(); }

    public void OnEnter()
    {
        TextReceiver sign = m_queuedSign;
        string text = m_inputField.text;
        Hide();
        sign?.SetText(text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        m_panel.SetActive(false);
        m_visibleFrame = false;
    }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public GameObject m_root;
    public TMP_Text m_topic;
    public TMP_Text m_text;

    public void Awake()
    {
        instance = this;
        m_root = GuiParts.Panel(transform, "root");
        m_topic = GuiParts.Add<TextMeshProUGUI>(m_root.transform, "Topic");
        m_text = GuiParts.Add<TextMeshProUGUI>(m_root.transform, "Text");
        m_root.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_root.activeSelf;
    public void Hide() { m_root.SetActive(false); }
}

namespace GUIFramework
{
    public class OnInputSubmitEvent : UnityEvent<string> { }

    public class GuiInputField : TMP_InputField
    {
        public static bool VirtualKeyboardOpen;
        public string VirtualKeyboardTitle = "";
        public bool VirtualKeyboardOnActivate;
        public bool CaretOnGamepadUsage = true;
        public OnInputSubmitEvent OnInputSubmit = new OnInputSubmitEvent();

        public void Awake() { onSubmit.AddListener(text => OnInputSubmit.Invoke(text)); }

        public new void ActivateInputField()
        {
            base.ActivateInputField();
            VirtualKeyboardOpen = VirtualKeyboardOnActivate && ZInput.IsGamepadActive();
        }
    }
}
