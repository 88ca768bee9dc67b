/*
 * Keeps a static registry of open kit windows, each with its dim ask and the session that opened
 * it. Beside that registry sits one full-screen Image under Root, seated just behind the window
 * BackdropMath picks and colored from the theme. Register adds a window and creates the backdrop
 * on first use. A WindowMark on each window calls Unregister when that window is destroyed, and
 * the backdrop is destroyed with the last window. Queries prune destroyed windows first. CloseTop,
 * CloseOutside and CloseSession only destroy windows and leave cleanup to that OnDestroy path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
    // Shared backdrop behind the open kit windows: dims and blocks behind
    // them, and closes the top window on an outside click or on request.
    public class KitBackdrop : MonoBehaviour
    {
        /// <summary>
        /// Incremented on each add to or removal from Windows, including removals that Prune finds.
        /// A stored copy that differs means the window set has changed since.
        /// </summary>
        internal static int Version { get; private set; }

        private static KitBackdrop _instance;
        private UnityEngine.UI.Image _image;

        // Open windows, in the order they registered.
        private static readonly List<GameObject> Windows = new List<GameObject>();

        // Each window's ask for the dim.
        private static readonly Dictionary<GameObject, float> Dim = new Dictionary<GameObject, float>();
        // Each window's session at registration: CloseSession destroys only the
        // windows the ending session opened.
        private static readonly Dictionary<GameObject, int> Born = new Dictionary<GameObject, int>();

        /// <summary>
        /// This counts windows whether or not they are active.
        /// </summary>
        internal static bool AnyOpen { get { Prune(); return Windows.Count > 0; } }

        internal static bool AnyModal
        {
            get
            {
                Prune();
                // Each ask is read from Dim after pruning, so only windows that still exist take
                // part.
                foreach (float ask in Dim.Values)
                {
                    if (BackdropMath.Modal(ask))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // The topmost window that asked for a modal backdrop.
        internal static UnityEngine.GameObject TopModal()
        {
            // Unlike Top, this also counts inactive windows. Among the windows with a modal ask,
            // the one with the highest sibling index wins.
            Prune();
            GameObject top = null;
            for (int i = 0; i < Windows.Count; i++)
            {
                GameObject w = Windows[i];
                float ask;
                if (Dim.TryGetValue(w, out ask) && BackdropMath.Modal(ask)
                    && (top == null || w.transform.GetSiblingIndex() > top.transform.GetSiblingIndex()))
                {
                    top = w;
                }
            }
            return top;
        }

        internal static UnityEngine.GameObject WindowOf(UnityEngine.Transform t)
        {
            Prune();
            for (int i = 0; i < Windows.Count; i++)
            {
                GameObject w = Windows[i];
                // IsChildOf is true for the window's own transform, so t may be the window itself.
                // A null t yields null.
                if (t != null && t.IsChildOf(w.transform))
                {
                    return w;
                }
            }
            return null;
        }

        private static void Prune()
        {
            // A destroyed window compares equal to null under Unity's object equality, so this
            // drops windows destroyed without passing through Unregister.
            if (Windows.RemoveAll(w => w == null) > 0)
            {
                Version++;
            }
            // Dim and Born are filled and cleared together with Windows, so equal counts skip the
            // scan. A mismatch means keys remain for destroyed or removed windows.
            if (Dim.Count == Windows.Count)
            {
                return;
            }
            // Stale keys are collected first because removing from Dim while enumerating its keys
            // would throw.
            List<GameObject> stale = new List<GameObject>();
            foreach (GameObject w in Dim.Keys)
            {
                if (w == null || !Windows.Contains(w))
                {
                    stale.Add(w);
                }
            }
            foreach (GameObject w in stale)
            {
                Dim.Remove(w);
                Born.Remove(w);
            }
        }

        /// <summary>
        /// Close only the windows the ending session opened.
        /// </summary>
        /// <param name="endedIdentity">
        /// The identity of the session being closed; windows born under this identity are destroyed.
        /// </param>
        internal static void CloseSession(int endedIdentity)
        {
            Prune();
            for (int i = 0; i < Windows.Count; i++)
            {
                GameObject w = Windows[i];
                int identity;
                // Unity defers Destroy until after the current update, so Windows doesn't change
                // during this loop. Each window's WindowMark unregisters it later, and
                // SessionRules.ClosesWith decides which birth identities match the ended one.
                if (w != null && Born.TryGetValue(w, out identity)
                    && SessionRules.ClosesWith(identity, endedIdentity))
                {
                    Destroy(w);
                }
            }
        }

        /// <summary>
        /// Close the topmost dismissible window, if it owns one.
        /// </summary>
        internal static void CloseTop()
        {
            GameObject top = Top();
            // A null top, or a dialog flagged NativeDismissal, is left open.
            if (CanDismiss(top))
            {
                Destroy(top);
            }
        }

        private static bool CanDismiss(GameObject window)
        {
            if (window == null)
            {
                return false;
            }
            KitDialog dialog = window.GetComponent<KitDialog>();
            // A window without a KitDialog can always be dismissed.
            return dialog == null || !dialog.NativeDismissal;
        }

        internal static GameObject Top()
        {
            Prune();
            GameObject top = null;
            for (int i = 0; i < Windows.Count; i++)
            {
                GameObject candidate = Windows[i];
                // Inactive windows are skipped, so a hidden window is never closed by CloseTop or
                // CloseOutside. Among active windows, the highest sibling index is the one drawn
                // last.
                if (!candidate.activeInHierarchy)
                {
                    continue;
                }
                if (top == null || candidate.transform.GetSiblingIndex() > top.transform.GetSiblingIndex())
                {
                    top = candidate;
                }
            }
            return top;
        }

        internal static void Register(GameObject window, float dim = 1f)
        {
            Prune();
            // The backdrop is created on first use and lives until the last window unregisters.
            if (_instance == null)
            {
                _instance = Create();
            }
            Windows.Add(window);
            Version++;
            Dim[window] = dim;
            // The current session is stamped here so that CloseSession later destroys only the
            // windows this session opened.
            Born[window] = SessionWatch.Live;
            window.AddComponent<WindowMark>();
            Place();
            ScreenWindows.Add((RectTransform)window.transform);
        }

        internal static void Unregister(GameObject window)
        {
            // This runs from WindowMark.OnDestroy and can also be called directly. Removing
            // entries that are already gone is harmless because each removal is checked.
            ScreenWindows.Remove((RectTransform)window.transform);
            if (Windows.Remove(window))
            {
                Version++;
            }
            Dim.Remove(window);
            Born.Remove(window);
            Prune();
            // When the last window leaves, the backdrop is destroyed. Otherwise it is moved behind
            // whichever window now qualifies.
            if (Windows.Count == 0 && _instance != null)
            {
                Destroy(_instance.gameObject);
                _instance = null;
            }
            else
            {
                Place();
            }
        }

        // Seats the backdrop behind the window BackdropMath picks, then restyles it.
        private static void Place()
        {
            if (_instance == null)
            {
                return;
            }
            List<int> slots = new List<int>();
            List<float> asks = new List<float>();
            for (int i = 0; i < Windows.Count; i++)
            {
                slots.Add(Windows[i].transform.GetSiblingIndex());
                float dim;
                // The slots and asks lists run parallel to Windows. A window missing from Dim
                // counts as asking BackdropMath.Full.
                asks.Add(Dim.TryGetValue(Windows[i], out dim) ? dim : BackdropMath.Full);
            }
            int behind = BackdropMath.Behind(slots, asks);
            // A negative result leaves the backdrop where it is, but it is still restyled.
            if (behind >= 0)
            {
                int at = slots[behind];
                if (_instance.transform.GetSiblingIndex() < at)
                {
                    // Moving a lower sibling shifts every later index down by one. Example:
                    // backdrop at 2, window at 5. SetSiblingIndex(5) would land the backdrop after
                    // the window, which is now at 4, while 4 places it directly before the window.
                    at--;
                }
                _instance.transform.SetSiblingIndex(at);
            }
            // The asks are kept on the instance so that Restyle can recompute the alpha when the
            // theme changes.
            _instance._asks = asks;
            _instance.Restyle();
        }

        private static KitBackdrop Create()
        {
            GameObject go = new GameObject("CyriBex.Backdrop", typeof(RectTransform));
            go.transform.SetParent(Root.Transform, false);
            LedgerTrack.Object(go, "kit backdrop");
            KitBackdrop backdrop = go.AddComponent<KitBackdrop>();
            backdrop._image = go.AddComponent<UnityEngine.UI.Image>();
            RectTransform r = (RectTransform)go.transform;
            // Zero-to-one anchors with zero offsets stretch the backdrop over all of Root.
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            return backdrop;
        }

        // Called on any left click: dismiss the topmost window when the click
        // missed it. Nothing closes while a dropdown layer is open.
        /// <summary>
        /// Close the topmost window when the click lands outside it.
        /// </summary>
        internal static void CloseOutside(Vector2 position)
        {
            // While a dropdown layer exists under Root, clicks belong to it and no window closes.
            if (Root.Transform != null && Root.Transform.Find("CyriBex.DropdownLayer") != null)
            {
                return;
            }
            // Only a modal window dismisses on an outside click.
            GameObject top = Top();
            float ask;
            // A top window with no Dim entry passes this check and is treated like a modal one.
            if (top != null && Dim.TryGetValue(top, out ask) && !BackdropMath.Modal(ask))
            {
                return;
            }
            if (CanDismiss(top)
                && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)top.transform, position, null))
            {
                Destroy(top);
            }
        }

        private void OnEnable()
        {
            // The theme subscription follows the enable state, so a disabled or destroyed backdrop
            // stops restyling.
            Theme.Changed += Restyle;
        }

        private void OnDisable()
        {
            Theme.Changed -= Restyle;
        }

        private void Restyle()
        {
            if (_image == null)
            {
                return;
            }
            Color c = Theme.Backdrop;
            // The alpha combines the theme's alpha with every window's ask. The backdrop stops
            // input behind it only while BackdropMath.Blocks accepts that final alpha.
            c.a = BackdropMath.Alpha(c.a, _asks);
            _image.color = c;
            _image.raycastTarget = BackdropMath.Blocks(c.a);
        }

        // Each window's ask for the dim, parallel to Windows.
        private List<float> _asks = new List<float>();

        // Destroying a window unregisters it.
        private class WindowMark : MonoBehaviour
        {
            private void OnDestroy()
            {
                // This is the only automatic path from a window's destruction to Unregister, which
                // also removes its Dim and Born entries.
                KitBackdrop.Unregister(gameObject);
            }
        }
    }
}
