// Stand-in for the game: input (ZInput), text (Localization), input fields and text prompts.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public InputAction ButtonAction;
        public bool Held;
        public int PressedFrame = -1;
        public int ReleasedFrame = -1;
    }

    public static ZInput instance;
    public static Dictionary<KeyCode, Key> s_keyCodeToKeyMap = new Dictionary<KeyCode, Key>();
    public static Vector2 pointerPosition;
    public static float s_mouseScroll;
    public static float s_joyRightStickY;
    public static bool s_gamepadActive;
    public static readonly HashSet<KeyCode> s_keysHeld = new HashSet<KeyCode>();
    public static readonly Dictionary<KeyCode, int> s_keysDownFrame = new Dictionary<KeyCode, int>();
    public static readonly Dictionary<KeyCode, int> s_keysUpFrame = new Dictionary<KeyCode, int>();
    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static void Initialize() { if (instance == null) instance = new ZInput(); }

    public ButtonDef AddButton(string name, InputAction action = null)
    {
        var def = new ButtonDef { Name = name, ButtonAction = action };
        m_buttons[name] = def;
        return def;
    }

    // Host and tests drive input through these.
    public static void SetButton(string name, bool held)
    {
        Initialize();
        if (!instance.m_buttons.TryGetValue(name, out ButtonDef def)) def = instance.AddButton(name);
        if (held && !def.Held) def.PressedFrame = Time.frameCount;
        if (!held && def.Held) def.ReleasedFrame = Time.frameCount;
        def.Held = held;
    }

    public static void SetKey(KeyCode key, bool held)
    {
        if (held && s_keysHeld.Add(key)) s_keysDownFrame[key] = Time.frameCount;
        if (!held && s_keysHeld.Remove(key)) s_keysUpFrame[key] = Time.frameCount;
    }

    private static ButtonDef Def(string name) => instance != null && name != null && instance.m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public static bool GetButton(string name) { ButtonDef d = Def(name); return d != null && d.Held; }
    public static bool GetButtonDown(string name) { ButtonDef d = Def(name); return d != null && d.PressedFrame == Time.frameCount; }
    public static bool GetButtonUp(string name) { ButtonDef d = Def(name); return d != null && d.ReleasedFrame == Time.frameCount; }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keysHeld.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDownFrame.TryGetValue(key, out int f) && f == Time.frameCount;
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => s_keysUpFrame.TryGetValue(key, out int f) && f == Time.frameCount;

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button, false);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button, false);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button, false);
    public static float GetMouseScrollWheel() => s_mouseScroll;
    public static float GetJoyRightStickY() => s_joyRightStickY;
    public static bool IsGamepadActive() => s_gamepadActive;
    public static bool IsExclusiveGamepadActive() => s_gamepadActive;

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
        get { if (s_instance == null) { s_instance = new Localization(); s_instance.SetupLanguage("English"); } return s_instance; }
    }

    public bool SetupLanguage(string language)
    {
        m_language = language;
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

    public void OnInput() { }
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
    public void ShowText(string topic, string text) { m_topic.text = topic; m_text.text = text; m_root.SetActive(true); }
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
