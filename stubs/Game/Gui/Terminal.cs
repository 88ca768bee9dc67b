// Stand-in for the game: the text terminals (Terminal, Chat, Console).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using GUIFramework;

/// <summary>
/// Terminal trims its buffer from the front to m_maxBufferLength and rewrites the whole output on
/// each AddString. Submitting non-empty text clears the input and only echoes it. Chat runs the
/// static key binds unless its input has focus, and Console starts hidden and toggles on F5.
/// </summary>
public class Terminal : MonoBehaviour
{
    public static Dictionary<KeyCode, List<string>> m_binds = new Dictionary<KeyCode, List<string>>();

    public RectTransform m_chatWindow;
    public TMP_Text m_output;
    public GuiInputField m_input;
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;
    public bool m_cheat;

    public virtual void Awake()
    {
        m_chatWindow = GuiParts.Add<RectTransform>(transform, "Chat_box");
        GuiParts.Panel(m_chatWindow, "root");
        m_output = GuiParts.Add<TextMeshProUGUI>(m_chatWindow, "Output");
        m_input = GuiParts.Add<GuiInputField>(m_chatWindow, "Input");
        m_input.onSubmit.AddListener(OnSubmit);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }

    public void UpdateChat()
    {
        m_output.text = string.Join("\n", m_chatBuffer);
    }

    public bool IsCheatsEnabled() => m_cheat;

    public void OnSubmit(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        m_input.text = "";
        TryRunCommand(text);
    }

    public virtual void TryRunCommand(string text)
    {
        AddString(text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public float m_worldTextTTL = 5f;
    public List<string> m_worldTexts = new List<string>();

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        if (HasFocus()) return;
        if (ZInput.GetKeyDown(KeyCode.Return, true)) m_input.ActivateInputField();
        foreach (KeyValuePair<KeyCode, List<string>> bind in m_binds)
            if (ZInput.GetKeyDown(bind.Key, true))
                foreach (string command in bind.Value) TryRunCommand(command);
    }

    public bool HasFocus() => m_input != null && m_input.isFocused;

    public void AddInworldText(GameObject talker, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        m_worldTexts.Add(text);
        AddString(user.GetDisplayName() + ": " + text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        base.Awake();
        instance = this;
        m_chatWindow.gameObject.SetActive(false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeSelf;

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5, true)) m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
    }
}
