/*
 * Small rules for host tabs: whether activation rebuilds, an ordered hide sequence, and a one-shot
 * activation request tied to frames.
 */
using System;

namespace CyriBex.UI
{
    internal static class HostTabRules
    {
        /// <summary>
        /// Rebuilds when there is no resume callback, or when visible and resume returns false;
        /// resume is not called while hidden.
        /// </summary>
        internal static bool RebuildOnActivation(bool visible, Func<bool> resume) => resume == null || (visible && !resume());

        internal static void Hide(ref string active, Action deactivate, Action<string> hide, Action clear)
        {
            if (active == null)
            {
                return;
            }
            string id = active;
            deactivate();
            active = null;
            // active is already null while hide runs, and clear runs even if hide throws.
            try { hide(id); } finally { clear(); }
        }
    }

    internal sealed class HostTabActivation
    {
        private int? _frame;
        internal void Request(int frame) => _frame = frame;
        /// <summary>
        /// Reports true once per request, and never in the same frame it was requested.
        /// </summary>
        internal bool Take(int frame)
        {
            if (!_frame.HasValue || _frame.Value == frame)
            {
                return false;
            }
            _frame = null;
            return true;
        }
    }
}
