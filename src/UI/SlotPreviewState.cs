using System;

namespace CyriBex.UI
{
    /// <summary>
    /// Whether a slot's hover preview shows, raising the slot's OnHover once per change. The
    /// handler that was told true is the one told false, even if the slot's handler changed since.
    /// </summary>
    public sealed class SlotPreviewState
    {
        Action<bool> _told;

        public bool Showing { get; private set; }

        public void Update(bool active, bool usable, bool pointer, bool focused, Action<bool> onHover)
        {
            bool show = active && onHover != null && FocusRules.Preview(usable, pointer, focused);
            if (Showing && (!show || onHover != _told)) Disable();
            if (!show || Showing) return;
            Showing = true;
            _told = onHover;
            onHover(true);
        }

        public void Disable()
        {
            if (!Showing) return;
            // Cleared first, so a handler that updates the slot again starts from hidden.
            Showing = false;
            Action<bool> told = _told;
            _told = null;
            told(false);
        }
    }
}
