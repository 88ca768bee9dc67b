namespace CyriBex.UI
{
    // If a hotkey movement binding swallows every letter typed into a
    // field, input goes silent on the very first keystroke.
    public static class TypingRules
    {
        public static bool DispatchBindings(bool typing)
        {
            // Bindings dispatch only while no field is being typed in.
            return !typing;
        }
        // While a window is open and a field is focused, gameplay controls are
        // blocked but typing must still reach the field.
        public static bool NativeUiInput(bool native, bool typing)
        {
            return native && !typing;
        }
        // A CyriBex field stamps the frame it is clicked. Valheim clears focus when
        // the pointer is released, but clicking the other field assigns focus
        // first and then releases, leaving this true with neither field still
        // holding it. Held open through the next frame, by which time the newly
        // focused field has stamped its own claim.
        public static bool Typing(int lastFocusFrame, int frame)
        {
            // -1 means no click has been stamped yet. A frame count behind the stamp also counts
            // as not typing. With a stamp at frame 100, frames 100 and 101 are typing and frame
            // 102 is not.
            if (lastFocusFrame < 0 || frame < lastFocusFrame) return false;
            return frame - lastFocusFrame <= 1;
        }

        // While CyriBex draws its own field it does not select the controls'
        // inputField - selecting it is what pulled the on-screen keyboard on
        // Deck - so that state must count too or the game stops routing typed
        // characters to it.
        public static bool Typing(int lastFocusFrame, int frame,
            bool selected, bool acceptsText)
        {
            return (selected && acceptsText) ||
                Typing(lastFocusFrame, frame);
        }

        // Game-side files read Chat.HasFocus and friends to decide whether a
        // field is free to type. UI files call the GameObject field directly
        // and must check localTyping explicitly.
        public static bool GameSeesTyping(bool native, bool typing)
        {
            return native || typing;
        }

        // Escape closes a field back to its natural state, so it and the
        // window behind must not both act on it.
        public static bool EscapeClosesWindow(bool typing, bool takenThisFrame,
            bool capturingKey)
        {
            // Escape closes the window only when no field is typed in, Escape or Back was not
            // already taken this frame, and no key is being captured.
            return !typing && !takenThisFrame && !capturingKey;
        }
    }
}
