/*
 * Pure helpers for the chat window: they clamp a scroll offset, decide when the chat takes clicks,
 * and swap the chat's fixed colour tags for configured colours.
 */
using System;

namespace CyriBex.Core;

internal static class ChatRules
{
    internal static int Scroll(int current,int count,int lines,int direction)
    {
        return Math.Max(0,Math.Min(Math.Max(0,count-5),
            current+lines*direction));
    }

    internal static bool BlocksClicks(bool shown,bool focused)=>shown&&focused;

    internal static string Colours(string text,string body,string whisper,string accent,
        string shout=null)
    {
        if(string.IsNullOrEmpty(text))return text;
        // Replacements are literal and case-sensitive. When shout is null, the third tag gets the
        // body colour.
        return text.Replace("<color=orange>","<color="+accent+">")
            .Replace("<color=#FFFFFFFF>","<color="+body+">")
            .Replace("<color=#FFFF00FF>","<color="+(shout??body)+">")
            .Replace("<color=#FFFFFFBF>","<color="+whisper+">");
    }
}
