using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyriBex.UI;

namespace CyriBex.Core
{
    // Starts the chosen character on a left click or a submit on this button.
    internal sealed class EnterWorldPress : MonoBehaviour, IPointerClickHandler, ISubmitHandler
    {
        internal FejdStartup Menu;
        internal KitButton Button;

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) Enter();
        }

        public void OnSubmit(BaseEventData e)
        {
            // The decision rests with SubmitStarts, which receives whether this object holds the
            // current selection and whether it is active in the hierarchy.
            if (StartFlowNavigationRules.SubmitStarts((EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null) == gameObject, gameObject.activeInHierarchy)) Enter();
        }

        void Enter()
        {
            // A hidden or non-interactable button blocks both the click and the submit path.
            // CanSelect is asked only after that.
            if (Menu == null || Button == null || !Button.IsActive() || !Button.IsInteractable()) return;
            if (CharacterSelect.CanSelect(Menu)) Menu.OnCharacterStart();
        }
    }

    // One clickable character of the list. OnSelect is the cursor reaching a row: the figure
    // and the buttons follow, and the row is scrolled into view. Keyboard and gamepad drive the
    // list by selection, so selecting here also covers the character the controller walked onto,
    // not only the mouse.
    internal sealed class CharacterSelectRow : MonoBehaviour, IPointerClickHandler, ISelectHandler
    {
        internal FejdStartup Menu;
        internal PlayerProfile Profile;
        internal KitList List;
        internal KitButton Button;
        internal int Index;

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) CharacterSelect.Select(Menu, Profile, true, 0);
        }

        public void OnSelect(BaseEventData e)
        {
            CharacterSelect.Select(Menu, Profile, false, 0);
            CharacterSelect.Show(Menu, true);
            if (List == null) return;
            // Forces a layout pass so the row bounds below reflect the current content position
            // and not last frame's.
            Canvas.ForceUpdateCanvases();
            ScrollRect scroll = List.GetComponent<ScrollRect>();
            Bounds row = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, transform);
            Rect view = scroll.viewport.rect;
            Vector2 position = scroll.content.anchoredPosition;
            // The row's bounds are in viewport space. Example: view yMin -300 and row min -360
            // move the content up by 60, so the row's bottom meets the viewport's bottom.
            if (row.min.y < view.yMin) position.y += view.yMin - row.min.y;
            else if (row.max.y > view.yMax) position.y -= row.max.y - view.yMax;
            scroll.content.anchoredPosition = position;
        }
    }

    // Hides the native character panel's visuals and buttons behind the kit panel. Every change is
    // recorded from the objects' current state, so Restore brings each original value back.
    internal sealed class CharacterSelectPresentation
    {
        readonly List<Action> _undo = new List<Action>();
        readonly HashSet<Transform> _nativeActions = new HashSet<Transform>();
        UIGroupHandler _group;
        bool _defaultSaved;

        // Whether the target is one of the native buttons hidden by Apply.
        internal bool NativeAction(Transform target) { return target != null && _nativeActions.Contains(target); }

        // Everything outside the panel, the chosen object and the native remove/new character dialogs is
        // hidden. The dialogs' branches are moved to the end of their siblings so they draw above the panel.
        internal void Apply(FejdStartup menu, KitPanel panel, Transform chosen)
        {
            Transform root = menu.m_selectCharacterPanel.transform;
            GameObject focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The undo returns focus to what held it before Apply, but only while focus is still
            // inside the panel. If that object is no longer active, focus is cleared instead.
            _undo.Add(delegate
            {
                if (EventSystem.current == null || panel == null) return;
                GameObject current = EventSystem.current.currentSelectedGameObject;
                if (current == null || !current.transform.IsChildOf(panel.transform)) return;
                EventSystem.current.SetSelectedGameObject(focused != null && focused.activeInHierarchy ? focused : null);
            });
            List<Transform> dialogs = new List<Transform>();
            if (menu.m_removeCharacterDialog != null) dialogs.Add(menu.m_removeCharacterDialog.transform);
            if (menu.m_newCharacterPanel != null) dialogs.Add(menu.m_newCharacterPanel.transform);
            // The panel, the dialogs and the chosen object all count as kept branches. Inside
            // tests each object and its ancestors against them.
            List<Transform> scanned = new List<Transform>(dialogs) { panel.transform };
            if (chosen != null) scanned.Add(chosen);
            Func<Transform, bool> inDialog = delegate(Transform t) { return CharacterSelectRules.Inside(t, delegate(Transform x) { return x.parent; }, scanned); };
            foreach (Transform dialog in dialogs)
            {
                Transform top = CharacterSelectRules.DialogBranch(dialog, panel.transform, delegate(Transform t) { return t.parent; });
                if (top == null) continue;
                // The sibling index is recorded before the move, so the undo puts the branch back
                // in its old slot.
                int index = top.GetSiblingIndex();
                _undo.Add(delegate { if (top != null) top.SetSiblingIndex(index); });
                top.SetAsLastSibling();
            }

            // Buttons inside a kept branch stay untouched. Only the remaining ones are treated as
            // native actions.
            Button[] actions = root.GetComponentsInChildren<Button>(true).Where(delegate(Button b) { return !inDialog(b.transform); }).ToArray();
            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                // Graphics under a native button are skipped here because the button loop records
                // and hides them.
                if (inDialog(graphic.transform) || graphic.transform.IsChildOf(panel.transform) || actions.Any(delegate(Button b){ return graphic.transform.IsChildOf(b.transform); })) continue;
                bool enabled = graphic.enabled;
                _undo.Add(delegate { if (graphic != null) graphic.enabled = enabled; });
                graphic.enabled = false;
            }
            foreach (Button button in actions)
            {
                _nativeActions.Add(button.transform);
                Navigation navigation = button.navigation;
                _undo.Add(delegate { if (button != null) button.navigation = navigation; });
                graphics = button.GetComponentsInChildren<Graphic>(true);
                for (int j = 0; j < graphics.Length; j++)
                {
                    Graphic graphic = graphics[j];
                    bool enabled = graphic.enabled;
                    _undo.Add(delegate { if (graphic != null) graphic.enabled = enabled; });
                    graphic.enabled = false;
                }
                // Mode None takes the hidden button out of keyboard and gamepad navigation. The
                // original navigation is restored by the undo.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
            }
        }

        // Gamepad confirmation follows its owning UIGroupHandler. Redirecting that exact handler's
        // default keeps a hidden native button from remaining the remembered submit action.
        internal void Default(FejdStartup menu, GameObject first)
        {
            if (first == null) return;
            // The handler's original default is saved only once per Apply/Restore cycle, so later
            // calls cannot record the kit's own element as the original.
            if (!_defaultSaved)
            {
                UIGroupHandler group = menu.m_selectCharacterPanel.GetComponentInParent<UIGroupHandler>();
                // With no handler nothing changes and _defaultSaved stays false, so a later call
                // tries again.
                if (group == null) return;
                GameObject previous = group.m_defaultElement;
                _defaultSaved = true;
                _group = group;
                _undo.Add(delegate { if (group != null) group.m_defaultElement = previous; });
            }
            if (_group != null) _group.m_defaultElement = first;
        }

        /// <summary>
        /// Clearing the flags lets the next Default save the handler's original value afresh.
        /// </summary>
        internal void Restore() { SkinJournal.Restore(_undo); _group = null; _defaultSaved = false; _nativeActions.Clear(); }
    }

    // The rules behind the character window: ordering, clicks, layout, scrolling and searching.
    public static class CharacterSelectRules
    {
        public const float PanelWidth = 380f;
        public const float PanelMargin = 40f;
        public const float TitleSize = 40f;
        public const float TitleFromBottom = 0.17f;
        public const int RowWindow = 12;
        public const float RowHeight = 60f;

        public static int[] Sort(IReadOnlyList<DateTime> lastPlayed)
        {
            // Returns indices, newest first, with equal times kept in their original order.
            // Example: [Jan 1, Mar 1, Jan 1] gives [1, 0, 2].
            return Enumerable.Range(0, lastPlayed.Count).OrderByDescending(delegate(int i){ return lastPlayed[i]; }).ThenBy(delegate(int i){ return i; }).ToArray();
        }

        public static int IndexAfterSort(int selected, IReadOnlyList<int> newestFirst)
        {
            // Maps an original index to its position in the sorted order. Example: 0 with [1, 0,
            // 2] gives 1. A negative or unfound index comes back unchanged.
            if (newestFirst == null || selected < 0) return selected;
            for (int i = 0; i < newestFirst.Count; i++) if (newestFirst[i] == selected) return i;
            return selected;
        }

        // Whether the node or one of its ancestors is among the roots.
        public static bool Inside<T>(T node, Func<T, T> parent, IEnumerable<T> roots) where T : class
        {
            if (node == null || parent == null || roots == null) return false;
            HashSet<T> set = new HashSet<T>(roots.Where(delegate(T r){ return r != null; }));
            if (set.Count == 0) return false;
            // The node itself counts, so a root is inside itself. Null roots are dropped, and an
            // empty set is never matched.
            for (T t = node; t != null; t = parent(t)) if (set.Contains(t)) return true;
            return false;
        }

        // The ancestor of the dialog whose parent lies on the content's own parent chain while it does
        // not; null when there is none.
        public static T DialogBranch<T>(T dialog, T content, Func<T, T> parent) where T : class
        {
            HashSet<T> panel = new HashSet<T>();
            for (T t = content; t != null; t = parent(t)) panel.Add(t);
            // Example: with content at canvas/root/panel and the dialog at
            // canvas/root/dialogs/remove, this returns dialogs. A dialog that is an ancestor of
            // the content gives null.
            for (T t = dialog; t != null; t = parent(t)) if (parent(t) != null && panel.Contains(parent(t)) && !panel.Contains(t)) return t;
            return null;
        }

        // The words whose key is not known yet.
        public static List<KeyValuePair<string, string>> MissingWords(Func<string, bool> has, IEnumerable<KeyValuePair<string, string>> words)
        {
            List<KeyValuePair<string, string>> missing = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> word in words) if (!has(word.Key)) missing.Add(word);
            return missing;
        }

        // Whether a character can be started right now: setup must be finished and the setting on.
        public static bool Available(bool setupFinished, bool settingOn) { return setupFinished && settingOn; }

        // The native key when it is set and known, the own key otherwise.
        public static string LabelKey(Func<string, bool> has, string native, string own)
        {
            return string.IsNullOrEmpty(native) || !has(native) ? own : native;
        }

        // LastPlayed is DateTime.MinValue when the character has no save yet; the pane admits it is
        // unknown rather than showing a year in the distant past.
        public static string FormatPlayed(DateTime time, string unknown)
        {
            // A null unknown text yields "". The date and time follow the current culture's short
            // formats.
            return time == DateTime.MinValue ? unknown ?? "" : time.ToShortDateString() + " " + time.ToShortTimeString();
        }

        // A second press on the same key within 0.35 seconds of the first.
        public static bool DoubleClick(string previous, double previousTime, string current, double now)
        {
            // Rejects a non-finite clock and one running backwards. The bound is inclusive:
            // presses at 10.00 and 10.35 count.
            return !string.IsNullOrEmpty(current) && current == previous &&
                !double.IsNaN(now) && !double.IsInfinity(now) && now >= previousTime && now - previousTime <= 0.35;
        }

        public struct ClickMemory { public string Key; public double Time; public int Target; public int Press; }
        public enum ClickResult { Ignored, Chosen, Start }
        public const int RowClick = 0;
        public const int NameClick = 1;
        public const int FigureClick = 2;

        public static ClickResult Click(ref ClickMemory memory, int press, string key, int target, double now)
        {
            // A press number must be positive and new, so the same press reported twice is
            // ignored.
            if (press <= 0 || press == memory.Press) return ClickResult.Ignored;
            // Only two row clicks start. Name or figure clicks only choose.
            bool start = target == RowClick && target == memory.Target && DoubleClick(memory.Key, memory.Time, key, now);
            memory.Press = press;
            // Clearing the key after a start keeps a third quick click from starting again.
            // Example: rows clicked at 1.0, 1.2 and 1.3 give Chosen, Start, Chosen.
            memory.Key = start ? null : key;
            memory.Time = now;
            memory.Target = target;
            return start ? ClickResult.Start : ClickResult.Chosen;
        }

        // The right edge of the panel: the margin is 40px at the reference width of 1920.
        public static float PanelRight(float screenWidth) { return screenWidth - PanelMargin * screenWidth / 1920f; }

        // The first name matching the query, searched from the selected one onward and wrapping
        // around; -1 when none matches.
        public static int Find(IReadOnlyList<string> names, string query, int selected)
        {
            if (names == null || names.Count == 0 || !SearchRules.Active(query)) return -1;
            // The selected name is tested first. Example: with five names and 3 selected, the
            // order is 3, 4, 0, 1, 2.
            int start = selected >= 0 && selected < names.Count ? selected : 0;
            for (int step = 0; step < names.Count; step++)
            {
                int i = (start + step) % names.Count;
                if (SearchRules.Matches(names[i], query)) return i;
            }
            return -1;
        }

        // The number the pane reports. Zero when there is nothing to search over.
        public static int Hits(IReadOnlyList<string> names, string query)
        {
            return names == null ? 0 : SearchRules.Count(names, query);
        }

        // A row takes focus only when the focus is on a row and not on the search field.
        public static bool RowTakesFocus(bool focusIsRow, bool focusIsSearch) { return focusIsRow && !focusIsSearch; }

        // The summary row's one convention: source and played time joined, either one alone when the other is empty.
        public static string Chosen(string source, string played)
        {
            if (string.IsNullOrEmpty(source)) return played ?? "";
            if (!string.IsNullOrEmpty(played)) return source + " · " + played;
            return source;
        }

        // The first row shown for a normalized scroll position, rounding down and never past the last row.
        public static int FirstVisible(int count, float normalized, float viewport, float row)
        {
            if (count <= 0 || !(row > 0f)) return 0;
            // Normalized 1 is the top of the list. A non-finite position is treated as the top.
            if (float.IsNaN(normalized) || float.IsInfinity(normalized)) normalized = 1f;
            if (normalized < 0f) normalized = 0f; else if (normalized > 1f) normalized = 1f;
            // A viewport smaller than one row, or NaN, counts as one row.
            if (float.IsNaN(viewport) || viewport < row) viewport = row;
            float extent = count * row - viewport;
            if (extent <= 0f) return 0;
            // Example: 20 rows of 60 in a 300 viewport give an extent of 900. Normalized 0.5 gives
            // 450 / 60 = 7.5, which rounds down to 7.
            int first = (int)((1f - normalized) * extent / row);
            if (first < 0) return 0;
            return first < count ? first : count - 1;
        }

        // The first row of the built window. The window follows the scroll position, and when pinned
        // also keeps the selected row inside it.
        public static int WindowStart(int count, int window, int selected, int scrolled, bool pinSelection)
        {
            if (count <= 0) return 0;
            if (window < 1) window = 1;
            if (count <= window) return 0;
            // Without pinning the result is just the scroll position clamped to 0..last.
            int last = count - window;
            if (scrolled < 0) scrolled = 0; else if (scrolled > last) scrolled = last;
            int start = scrolled;
            if (pinSelection && selected >= 0 && selected < count)
            {
                // Only a pinned selection pulls the window along.
                if (selected < start) start = selected;
                else if (selected >= start + window) start = selected - window + 1;
            }
            if (start < 0) start = 0; else if (start > last) start = last;
            // Example: 30 rows, a window of 12, scrolled 5 and selected 16. The selection is
            // inside 5..16 but on its last row, so the start becomes 6. The checks after the step
            // keep the selection inside and the start within 0..last.
            if (pinSelection && selected >= 0 && selected < count)
            {
                // A selection on the window's edge steps the window by one, so the next row stays visible.
                if (selected == start + window - 1 && start < last) start++;
                else if (selected == start && start > 0) start--;
                if (selected < start) start = selected;
                if (selected >= start + window) start = selected - window + 1;
                if (start < 0) start = 0; else if (start > last) start = last;
            }
            return start;
        }

        // The selection's index within the window from..to, or -1 when the window does not hold it.
        public static int FocusRow(int selected, int from, int to)
        {
            // To is exclusive. A negative from never matches.
            return selected < 0 || from < 0 || selected < from || selected >= to ? -1 : selected - from;
        }

        // The next row in the given direction, clamped at both ends; the first or last row when
        // nothing is selected.
        public static int Neighbor(int count, int index, int direction)
        {
            if (count <= 0) return -1;
            // Only the sign of direction counts. Zero or positive picks the first row when nothing
            // valid is selected.
            if (index < 0 || index >= count) return direction >= 0 ? 0 : count - 1;
            return Math.Max(0, Math.Min(count - 1, index + Math.Sign(direction)));
        }
    }

    public static class CheatTravel
    {
        public static Func<bool> Allowed;
        public static Func<Vector3, bool> Teleport;

        /// <summary>
        /// Allowed is invoked only once the cheats module is loaded and both hooks are set.
        /// </summary>
        public static bool Available { get { return ModuleLife.Loaded("cheats") && Teleport != null && Allowed != null && Allowed.Invoke(); } }

        /// <summary>
        /// Teleport is never called while unavailable. Then the result is false.
        /// </summary>
        public static bool GoHere(Vector3 position) { return Available && Teleport(position); }
    }
}
