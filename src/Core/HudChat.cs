using UnityEngine;

namespace CyriBex.Core;

/// Chat presentation: Valheim's own chat window, painted like the console. With "hud_chat"
/// off, messages show only once the player opens the input.
internal static class HudChat
{
    private static readonly TerminalSkin Skin = new TerminalSkin("Chat");
    private static readonly ChatVisibility Visibility = new ChatVisibility();
    private static Setting<bool> _enabled;
    private static Chat _bound;
    private static CanvasGroup _group;

    internal static bool InputOpen => Chat.instance != null && Chat.instance.HasFocus();

    internal static void Init(SettingsPage page, Setting<bool> hud)
    {
        _enabled = page.Toggle("hud_chat", "Chat messages", true, SettingPolicy.Personal, false);
        page.Depends(_enabled, hud);
        // Any change unbinds; the next pump binds again with the new paint.
        Theme.Changed += Unbind;
        HudShell.EnabledChanged += Unbind;
        Ledger.Add("chat presentation", delegate
        {
            Theme.Changed -= Unbind;
            HudShell.EnabledChanged -= Unbind;
            Unbind();
            _enabled = null;
        });
    }

    internal static void Pump()
    {
        Chat chat = Chat.instance;
        if (_bound != chat || (_bound != null) != (chat != null && HudShell.Enabled)) Unbind();
        if (_bound == null && chat != null && chat.m_chatWindow != null && HudShell.Enabled) Bind(chat);
        if (_bound == null) return;
        bool input = InputOpen;
        Skin.Focus(input);
        Skin.PaintOutput();
        bool shown = Visibility.Show(_enabled.Value, chat.m_chatWindow.gameObject.activeInHierarchy, input);
        _group.alpha = shown ? 1f : 0f;
        _group.blocksRaycasts = ChatRules.BlocksClicks(shown, input);
    }

    private static void Bind(Chat chat)
    {
        _bound = chat;
        string body = Hex(Theme.Text), whisper = Hex(Theme.TextDim), shout = Hex(Theme.Honey);
        Skin.Apply(chat, Theme.PanelHud, text => ChatRules.Colours(text, body, whisper, Theme.AccentHex, shout));
        _group = chat.m_chatWindow.gameObject.AddComponent<CanvasGroup>();
    }

    private static void Unbind()
    {
        if (_group != null) Object.Destroy(_group);
        if (_bound != null) Skin.Restore();
        _group = null;
        _bound = null;
        Visibility.Reset();
    }

    private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGBA(color);
}
