/*
 * Keeps Valheim's chat window painted with the console skin while the chat setting, the HUD and
 * the chat's own visibility allow it. Pump is called repeatedly: it binds to the current chat
 * instance, unbinds when that instance changes or the chat hides, and handles the paging keys.
 * Binding adds a CanvasGroup for click blocking and a Wheel component for scrolling. Unbind
 * removes both, restores the skin and resets the scroll. The scroll offset counts lines hidden
 * from the bottom, and Paint applies it whenever the skin rewrites the text.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyriBex.Core;

/// Chat presentation: Valheim's own chat window, painted like the console. Clicks pass through
/// to the world unless the chat is focused; Page Up and Page Down page through open chat, and
/// the wheel scrolls over it.
internal static class HudChat
{
    private const int Page = 5;
    private static readonly TerminalSkin Skin = new TerminalSkin("Chat");
    private static readonly ChatVisibility Visibility = new ChatVisibility();
    private static Setting<bool> _enabled;
    private static Chat _bound;
    private static CanvasGroup _group;
    private static Wheel _wheel;
    /// <summary>
    /// _scroll is how many of the newest lines are hidden; _lines is the line count from the last
    /// paint, which bounds scrolling.
    /// </summary>
    private static int _scroll, _lines;

    internal static bool InputOpen => Chat.instance != null && Chat.instance.HasFocus();

    internal static void Init(SettingsPage page, Setting<bool> hud)
    {
        _enabled = page.Toggle("hud_chat", "Chat", true, SettingPolicy.Personal, false);
        page.Depends(_enabled, hud);
        // Any change unbinds; the next pump paints again with the new look.
        Theme.Changed += Unbind;
        Ledger.Add("chat presentation", delegate
        {
            Theme.Changed -= Unbind;
            Unbind();
            _enabled = null;
        });
    }

    internal static void Pump()
    {
        Chat chat = Chat.instance;
        bool input = InputOpen;
        bool shown = chat != null && chat.m_chatWindow != null && Visibility.Show(
            _enabled != null && _enabled.Value && HudShell.Enabled, chat.m_chatWindow.gameObject.activeInHierarchy, input);
        // Unbinding first means a replaced or hidden chat never keeps the old components or skin.
        if (_bound != null && (_bound != chat || !shown)) Unbind();
        if (_bound == null && shown) Bind(chat);
        if (_bound == null) return;
        // With the chat closed, a step by the whole line count moves the view back toward the
        // newest lines, so it reopens at the bottom.
        if (!input) Scroll(-_lines);
        else if (ZInput.GetKeyDown(KeyCode.PageUp, false)) Scroll(Page);
        else if (ZInput.GetKeyDown(KeyCode.PageDown, false)) Scroll(-Page);
        Skin.Focus(input);
        Skin.PaintOutput();
        _group.blocksRaycasts = ChatRules.BlocksClicks(shown, input);
    }

    private static void Bind(Chat chat)
    {
        // Set before Paint, which applies the skin to _bound.
        _bound = chat;
        Paint();
        _group = chat.m_chatWindow.gameObject.AddComponent<CanvasGroup>();
        _wheel = chat.m_chatWindow.gameObject.AddComponent<Wheel>();
    }

    // The output shows the native lines less the ones scrolled back past.
    private static void Paint()
    {
        string body = Hex(Theme.Text), whisper = Hex(Theme.TextDim), shout = Hex(Theme.Honey);
        Skin.Apply(_bound, Theme.PanelHud, text =>
        {
            string[] lines = (text ?? "").Split('\n');
            _lines = lines.Length;
            // With 8 lines and _scroll 3, the first 5 are kept; Math.Min stops the count going
            // negative when the text has fewer lines than the scroll.
            return ChatRules.Colours(string.Join("\n", lines.Take(lines.Length - Math.Min(_scroll, lines.Length))),
                body, whisper, Theme.AccentHex, shout);
        });
    }

    // Positive steps scroll back to older lines.
    private static void Scroll(int lines)
    {
        int next = ChatRules.Scroll(_scroll, _lines, Math.Abs(lines), Math.Sign(lines));
        // An unchanged scroll skips the restore and the repaint.
        if (next == _scroll) return;
        _scroll = next;
        Skin.Restore();
        Paint();
    }

    private static void Unbind()
    {
        if (_group != null) UnityEngine.Object.Destroy(_group);
        if (_wheel != null) UnityEngine.Object.Destroy(_wheel);
        if (_bound != null) Skin.Restore();
        _group = null; _wheel = null; _bound = null;
        // A rebound chat starts at the newest lines.
        _scroll = 0;
        Visibility.Reset();
    }

    private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGBA(color);

    private sealed class Wheel : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Each wheel event moves one line; a positive wheel value scrolls back to older lines.
        /// </summary>
        public void OnScroll(PointerEventData eventData) => Scroll(Math.Sign(ZInput.GetMouseScrollWheel()));
    }
}
