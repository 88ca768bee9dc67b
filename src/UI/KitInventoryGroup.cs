/*
 * Ties a KIT panel to one slot of InventoryGui.m_uiGroups so gamepad focus lands inside the panel.
 * Attach either reuses the slot's handler or, with replace, puts a new handler on the panel into
 * that slot; the handler's default element is moved aside and the arbiter is recorded in the
 * static Groups map. Activation of the handler, or Enter, stores the arbiter in _pending, and Pump
 * later consumes it and calls Focus to choose a selectable. Selected tracks the player's selection
 * and switches the gui to this panel's slot. Restore, reached from Detach or OnDestroy, undoes
 * Attach.
 */
using System.Collections.Generic;

namespace CyriBex.UI
{
    // Gives a KIT panel the native inventory controller identity. A temporarily hidden native group and the
    // KIT overlay therefore do not both focus and render the same default at the same time.
    public sealed class KitInventoryGroup : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Maps each handled group to its arbiter, so the static queries can go from a gui slot to
        /// the panel.
        /// </summary>
        private static readonly Dictionary<UIGroupHandler, KitInventoryGroup> Groups = new Dictionary<UIGroupHandler, KitInventoryGroup>();
        /// <summary>
        /// At most one arbiter waiting for Pump; a later activation overwrites an earlier one.
        /// </summary>
        private static KitInventoryGroup _pending;
        private InventoryGui _gui;
        private int _index;
        private UIGroupHandler _group;
        private UIGroupHandler _previous;
        /// <summary>
        /// Default element taken from the handler in Attach and put back by Restore.
        /// </summary>
        private UnityEngine.GameObject _default;
        private UnityEngine.UI.Selectable _lastSelected;
        private bool _replace;

        // A replacement makes the native inventory controller register the KIT group instead.
        public static void Attach(InventoryGui gui, int index, KitPanel panel, bool replace = false)
        {
            // Null arguments or an out-of-range index return without adding any component.
            if (gui == null || panel == null || index < 0 || index >= gui.m_uiGroups.Length) return;
            var arbiter = panel.gameObject.AddComponent<KitInventoryGroup>();
            arbiter._gui = gui; arbiter._index = index; arbiter._replace = replace;
            // When not replacing, _previous and _group are the same handler.
            arbiter._previous = gui.m_uiGroups[index];

            if (replace)
            {
                arbiter._group = panel.gameObject.AddComponent<UIGroupHandler>();
                // Copying the priority keeps the slot's ordering among the inventory groups.
                arbiter._group.m_groupPriority = arbiter._previous.m_groupPriority;
                gui.m_uiGroups[index] = arbiter._group;
                // The new handler starts active only if its slot is the gui's active group.
                arbiter._group.SetActive(gui.ActiveGroup == index);
            }
            else arbiter._group = arbiter._previous;

            arbiter._default = arbiter._group.m_defaultElement;
            arbiter._group.m_defaultElement = null;
            Groups[arbiter._group] = arbiter;
            arbiter._group.OnActiveStateChanged += arbiter.Activated;
            // A slot that is already active gets focus queued now, since no state-change event
            // will follow.
            if (gui.ActiveGroup == index) _pending = arbiter;
        }

        /// <summary>
        /// Only a change to active queues focus; deactivation is ignored.
        /// </summary>
        private void Activated() { if (_group.IsActive) _pending = this; }

        internal static void Enter(InventoryGui gui)
        { if (gui.ActiveGroup >= 0 && gui.ActiveGroup < gui.m_uiGroups.Length && Groups.TryGetValue(gui.m_uiGroups[gui.ActiveGroup], out var group) && group != null) _pending = group; }

        internal static bool Pump()
        { var group = _pending; _pending = null; return group != null && group.Focus(); }

        internal static void Selected(UnityEngine.Transform target)
        {
            // The nearest panel above the target wins; targets outside any panel are ignored.
            var group = target.GetComponentInParent<KitInventoryGroup>();
            if (group == null) return;
            group._lastSelected = target.GetComponent<UnityEngine.UI.Selectable>();
            // Selecting inside the panel makes its slot the gui's active group.
            if (group._gui != null && group._gui.ActiveGroup != group._index) group._gui.SetActiveGroup(group._index, false);
        }

        internal static bool IsKitGroup(InventoryGui gui, int index)
        { return gui != null && index >= 0 && index < gui.m_uiGroups.Length && gui.m_uiGroups[index] != null && Groups.ContainsKey(gui.m_uiGroups[index]); }

        internal static bool OwnsPad(InventoryGui gui)
        {
            if (!UnityEngine.Application.isFocused || !ZInput.IsExclusiveGamepadActive() || UnityEngine.EventSystems.EventSystem.current == null || !InventoryGui.IsVisible() || !IsKitGroup(gui, gui.ActiveGroup)) return false;
            // The lookup cannot miss, because IsKitGroup has just checked the key.
            var arbiter = Groups[gui.m_uiGroups[gui.ActiveGroup]];
            return arbiter != null && arbiter.isActiveAndEnabled && gui.m_inventoryGroup.IsActive && arbiter._group.IsActive;
        }

        internal bool ContainsNative(UnityEngine.Transform target) { return _gui != null && target.IsChildOf(_gui.transform); }

        public static void Detach(KitPanel panel)
        { if (panel != null) { var arbiter = panel.GetComponent<KitInventoryGroup>(); if (arbiter != null) arbiter.Restore(); } }

        private bool Focus()
        {
            // Any failing condition, including an open modal or no exclusive gamepad, returns
            // false without touching the selection.
            if (_gui == null || _group == null || _gui.ActiveGroup != _index || !_gui.m_inventoryGroup.IsActive || !_group.IsActive || !ZInput.IsExclusiveGamepadActive() || KitBackdrop.AnyModal || UnityEngine.EventSystems.EventSystem.current == null) return false;
            var selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            // A live, interactable selection already inside the panel is kept and reported as no
            // change.
            if (selected != null && selected.activeInHierarchy && selected.transform.IsChildOf(transform))
            {
                var current = selected.GetComponent<UnityEngine.UI.Selectable>();
                if (current != null && current.IsInteractable()) return false;
            }
            // The remembered selection is preferred when it is still inside, active, interactable
            // and navigable.
            if (_lastSelected != null && _lastSelected.transform.IsChildOf(transform) && _lastSelected.IsActive() && _lastSelected.IsInteractable() && _lastSelected.navigation.mode != UnityEngine.UI.Navigation.Mode.None)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_lastSelected.gameObject);
                return true;
            }
            // Otherwise the first navigable child in hierarchy order is selected.
            foreach (var selectable in GetComponentsInChildren<UnityEngine.UI.Selectable>())
                if (selectable.IsActive() && selectable.IsInteractable() && selectable.navigation.mode != UnityEngine.UI.Navigation.Mode.None) { UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(selectable.gameObject); return true; }
            return false;
        }

        private void OnDestroy() { Restore(); }
        private void Restore()
        {
            // Clearing _group at the end makes a second Restore, such as OnDestroy after Detach,
            // return here.
            if (_pending==this) _pending=null; if (_group==null) return;
            Groups.Remove(_group); _group.OnActiveStateChanged -= Activated; _group.m_defaultElement = _default;
            // The previous handler goes back only if the slot still holds this group, so a later
            // replacement is not undone.
            if (_replace && _gui != null && _gui.m_uiGroups[_index] == _group) { _gui.m_uiGroups[_index] = _previous; if (_previous != null) _previous.SetActive(_gui.ActiveGroup == _index); }
            _group = null;
        }
    }
}
