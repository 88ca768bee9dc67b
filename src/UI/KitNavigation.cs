/*
 * Keeps keyboard and gamepad focus inside the topmost kit modal by patching Unity UI selection and
 * navigation, plus the game's inventory gamepad handling. Init applies the patches and registers a
 * reset. Pump is then called repeatedly: it detects pointer or pad activity, feeds a shared
 * NavigationSession, sends move and submit events itself, and repairs the selection when it falls
 * outside the top modal. The patches keep the same shared state in step: the session, a focus
 * history, per-target scope and host caches, and the frames of the last move and submit. PadEvents
 * reads those frames before sending an event of its own.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI;

/// <summary>Gives every modal kit control one shared, authoritative grid.
/// Containment—direct children plus the presenter's declared external grids,
/// expanded nested windows and dropdown overlays—is not adjacency. Pads,
/// keyboards and native transitions cannot leave the modal, while mouse and
/// touch remain direct on both UI and world controls.</summary>
internal static class KitNavigation
{
    /// <summary>
    /// Pointer position seen by the previous Pump; any change counts as pointer input on the next
    /// call.
    /// </summary>
    private static Vector3 _pointer;
    /// <summary>
    /// Frame on which a move or submit was last sent or handled by a control, with -1 for none yet.
    /// PadEvents passes the comparison with the current frame to Dispatch.
    /// </summary>
    private static int _moveFrame = -1, _submitFrame = -1;
    /// <summary>
    /// Set by the UpdateGamepad prefix and cleared by its finalizer, so SetActiveGroup can tell a
    /// native pad cycle from other group changes.
    /// </summary>
    private static bool _nativeCycle;
    /// <summary>
    /// ActiveGroup at the start of that cycle, compared with the group afterwards in
    /// NativeGroupChanged.
    /// </summary>
    private static int _cycleFrom;
    /// <summary>
    /// Selections remembered when focus crosses from one scope into another; Restore takes from it.
    /// </summary>
    private static readonly FocusHistory<GameObject> History = new();
    /// <summary>
    /// The session gets Scope and Navigable as delegates and decides whether pad navigation is
    /// active and which controls own input.
    /// </summary>
    private static readonly NavigationSession<Transform> Session =
        new(Scope, Navigable);

    internal static bool PadActive =>
        ZInput.IsExclusiveGamepadActive();

    /// <summary>
    /// With no exclusive gamepad, a click on the control that is currently selected drops the
    /// EventSystem selection, so the clicked control does not keep keyboard focus afterwards.
    /// </summary>
    internal static void PointerClicked(
        Selectable control)
    {
        EventSystem events = EventSystem.current;
        if (!PadActive && events != null
            && events.currentSelectedGameObject
               == control.gameObject)
        {
            events.SetSelectedGameObject(null);
        }
    }
    // Resolved scopes are cached per target, keyed by its parent and the
    // current composition stamp.
    private static readonly ScopeCache<Transform, Transform> Scopes = new();
    // Created once so the caches receive the same delegate on every call.
    private static readonly System.Func<Transform, Transform> FindScope
        = ComputeScope;
    // Input ownership is asked several times per frame; cache it per frame
    // and modal version.
    private static readonly FrameCache<Transform, bool> Owners = new();
    // The host UIGroupHandler is cached the same way as Scopes.
    private static readonly ScopeCache<
        Transform,
        UIGroupHandler> Hosts = new();
    /// <summary>
    /// GetComponentInParent also checks the target itself, so a control that carries its own
    /// UIGroupHandler is its own host.
    /// </summary>
    private static readonly System.Func<Transform,
        UIGroupHandler> FindHost
        = t => t.GetComponentInParent<UIGroupHandler>();
    /// <summary>
    /// Wraps Session.OwnsInput so the per-frame Owners cache can call it.
    /// </summary>
    private static readonly System.Func<Transform, bool> FindOwner
        = t => Session.OwnsInput(t);

    /// <summary>The composition stamp: the backdrop version, whether the
    /// start scene is present, and the current frame.</summary>
    private static long Stamp => NavigationRules.ScopeStamp(
        KitBackdrop.Version, FejdStartup.instance != null, Time.frameCount);

    /// <summary>Like Scope, but recomputes the cached entry for the
    /// target instead of reading it.</summary>
    private static Transform FreshScope(Transform target) =>
        target == null ? null
            : Scopes.Refresh(target, target.parent, Stamp, FindScope);

    /// <summary>
    /// Needs a non-null target because the cache key reads target.parent.
    /// </summary>
    private static UIGroupHandler Host(Transform target) =>
        Hosts.Get(target, target.parent, Stamp, FindHost);

    /// <summary>
    /// Passes the hierarchy rules to the generic resolver as delegates: walk by parent, jump to a
    /// backdrop window, stop at KitPanel or UIGroupHandler. The last argument says whether the
    /// target itself is a kit control. Callers read a null result as "not kit-scoped".
    /// </summary>
    private static Transform ComputeScope(Transform target) =>
        NavigationSession<Transform>.Scope(
            target,
            t => t.parent,
            t => KitBackdrop.WindowOf(t)?.transform,
            t => t.GetComponent<KitPanel>() != null,
            t => t.GetComponent<UIGroupHandler>() != null,
            target != null && IsKit(target));

    /// <summary>
    /// A control counts as kit only when its Selectable's runtime type shares KitRow's namespace. A
    /// stock Unity Button or TMP_InputField therefore does not count.
    /// </summary>
    private static bool IsKit(Transform target) =>
        target.GetComponent<Selectable>() is { } selectable
        && selectable.GetType().Namespace
           == typeof(KitRow).Namespace;

    /// <summary>
    /// Requires eligibility, a kit control, active and interactable, and a navigation mode other
    /// than None. IsInteractable is patched below, so for kit-scoped controls it also reflects
    /// Eligible.
    /// </summary>
    private static bool Navigable(Transform target)
    {
        if (target == null || !Eligible(target)) return false;

        Selectable selectable = target.GetComponent<Selectable>();
        return IsKit(target)
               && selectable != null
               && selectable.IsActive()
               && selectable.IsInteractable()
               && selectable.navigation.mode != Navigation.Mode.None;
    }

    /// <summary>
    /// NavigationRules makes the decision from three facts: the target is active in the hierarchy,
    /// a top backdrop exists, and the target lies under that top.
    /// </summary>
    internal static bool Eligible(Transform target)
    {
        GameObject top = KitBackdrop.Top();
        return NavigationRules.Eligible(
            target != null && target.gameObject.activeInHierarchy,
            top != null,
            top != null && target.IsChildOf(top.transform));
    }

    /// <summary>
    /// The ledger reset runs Restore before clearing History, so the last remembered kit selection
    /// can still be put back before the history and every cache are dropped.
    /// </summary>
    internal static void Init(Harmony harmony)
    {
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(ControlEvents));
        Ledger.Add("kit selection", () =>
        {
            Restore();
            History.Clear();
            Session.Release();
            Scopes.Clear();
            Owners.Clear();
            Hosts.Clear();
            _nativeCycle = false;
        });
    }

    /// <summary>
    /// The cache key includes the parent, so a reparented target misses the cache and is resolved
    /// again. A stamp from a new frame or backdrop version does the same.
    /// </summary>
    internal static Transform Scope(Transform target) =>
        target == null
            ? null
            : Scopes.Get(target, target.parent, Stamp, FindScope);

    /// <summary>
    /// False whenever the session is not navigating or the application lacks focus. Otherwise the
    /// answer is whether the session owns the current selection, cached per frame and backdrop
    /// version.
    /// </summary>
    internal static bool OwnsInput
    {
        get
        {
            if (!Session.Navigating || !Application.isFocused)
                return false;

            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            return selected != null
                   && Owners.Get(selected.transform,
                       Time.frameCount,
                       KitBackdrop.Version,
                       FindOwner);
        }
    }

    /// <summary>
    /// Asks the session whether the press for the current frame has already been used.
    /// </summary>
    internal static bool PressSpent =>
        Session.Spent(Time.frameCount);

    /// <summary>
    /// A true OwnsInput means a selection exists, so reading currentSelectedGameObject below cannot
    /// hit null. The three tests are tried in order: the target is under the focused scope, a
    /// native grid of the inventory group, or under the same UIGroupHandler host.
    /// </summary>
    internal static bool OwnsScope(Transform target)
    {
        if (!OwnsInput || target == null) return false;
        Transform focused = Scope(
            EventSystem.current.currentSelectedGameObject.transform);
        if (focused == null) return false;
        if (target.IsChildOf(focused)) return true;

        KitInventoryGroup group = focused
            .GetComponentInParent<KitInventoryGroup>();
        if (group != null && group.ContainsNative(target))
            return true;

        // Compare cached hosts instead of climbing both hierarchies.
        UIGroupHandler host = Host(focused);
        return host != null && Host(target) == host;
    }

    /// <summary>
    /// The order matters. The inventory group pumps first, and if it reports true, both frame
    /// markers are set so PadEvents sees this frame as already handled. Input detection and the
    /// session pump come next, and repairing the selection comes last.
    /// </summary>
    internal static void Pump()
    {
        if (KitInventoryGroup.Pump())
            _moveFrame = _submitFrame = Time.frameCount;

        EventSystem events = EventSystem.current;
        GameObject selected = events != null
            ? events.currentSelectedGameObject
            : null;

        // Pointer activity means the player is using the mouse, not moving
        // with a pad.
        Vector3 pointer = ZInput.pointerPosition;
        // Position is compared with the value from the previous call, then stored for the next
        // one.
        bool pointerInput = pointer != _pointer
            || ZInput.GetMouseButtonDown(0)
            || ZInput.GetMouseButtonDown(1)
            || ZInput.GetMouseButtonDown(2);
        _pointer = pointer;

        // Directional pad input, plus Tab and the arrow keys, counts as navigation activity for
        // the session.
        bool padInput = ZInput.GetButtonDown("JoyDPadUp")
            || ZInput.GetButtonDown("JoyDPadDown")
            || ZInput.GetButtonDown("JoyDPadLeft")
            || ZInput.GetButtonDown("JoyDPadRight")
            || ZInput.GetButtonDown("JoyLStickUp")
            || ZInput.GetButtonDown("JoyLStickDown")
            || ZInput.GetButtonDown("JoyLStickLeft")
            || ZInput.GetButtonDown("JoyLStickRight")
            || ZInput.GetKeyDown(KeyCode.Tab, true)
            || ZInput.GetKeyDown(KeyCode.UpArrow, true)
            || ZInput.GetKeyDown(KeyCode.DownArrow, true)
            || ZInput.GetKeyDown(KeyCode.LeftArrow, true)
            || ZInput.GetKeyDown(KeyCode.RightArrow, true);
        // The A button counts as pad activity for the session, though it is not a direction.
        Session.Pump(
            selected != null ? selected.transform : null,
            pointerInput,
            padInput || ZInput.GetButtonDown("JoyButtonA"),
            Application.isFocused);
        if (events == null || !Session.Navigating)
            return;

        PadEvents(events);

        // Read again because PadEvents may have moved the selection.
        selected = events.currentSelectedGameObject;
        // A kit-scoped, eligible selection needs no repair.
        if (selected != null
            && Scope(selected.transform) != null
            && Eligible(selected.transform))
        {
            return;
        }

        // A selection outside the top modal is pulled into it when a modal is open and it has a
        // usable control.
        GameObject top = KitBackdrop.Top();
        if (top != null
            && KitBackdrop.AnyModal
            && selected != null
            && !Eligible(selected.transform)
            && FocusTop(top))
        {
            return;
        }

        // Otherwise fall back to history, which restores a remembered control or clears an
        // ineligible selection.
        Restore();
        // Navigation can begin mid-modal with no selection; seed the top
        // modal's focus directly.
        if (events.currentSelectedGameObject == null
            && top != null
            && KitBackdrop.AnyModal)
        {
            FocusTop(top);
        }
    }

    /// <summary>
    /// Sends UI move and submit events directly, and only under an exclusive gamepad with
    /// application focus.
    /// </summary>
    private static void PadEvents(EventSystem events)
    {
        if (!ZInput.IsExclusiveGamepadActive()
            || !Application.isFocused) return;
        // Needs an open kit backdrop or a visible inventory.
        if (!KitBackdrop.AnyOpen && !InventoryGui.IsVisible()) return;

        MoveDirection direction = PadDirection();
        bool submit = ZInput.GetButtonDown("JoyButtonA");
        if (direction == MoveDirection.None && !submit) return;

        // TopModal, not Top, is used here. Focus is pulled into it when nothing is selected or the
        // selection is not eligible.
        GameObject top = KitBackdrop.TopModal();
        GameObject selected = events.currentSelectedGameObject;
        if (top != null
            && (selected == null
                || !Eligible(selected.transform)))
        {
            FocusTop(top);
        }

        selected = events.currentSelectedGameObject;
        // Only navigable kit controls receive the events sent here.
        if (selected == null || !Navigable(selected.transform)) return;

        // Dispatch gets whether a direction was pressed and whether a move was already recorded
        // this frame.
        if (PadNavigationRules.Dispatch(
            direction != MoveDirection.None,
            _moveFrame == Time.frameCount,
            true,
            true))
        {
            // The frame is marked before Execute; the OnMove prefix on the control records the
            // same frame.
            _moveFrame = Time.frameCount;
            ExecuteEvents.Execute(selected,
                new AxisEventData(events) { moveDir = direction },
                ExecuteEvents.moveHandler);
        }

        // The third argument is whether the move left the selection unchanged. The submit still
        // goes to the control selected before the move.
        if (PadNavigationRules.Dispatch(
            submit,
            _submitFrame == Time.frameCount,
            events.currentSelectedGameObject == selected,
            true))
        {
            _submitFrame = Time.frameCount;
            ExecuteEvents.Execute(selected,
                new BaseEventData(events),
                ExecuteEvents.submitHandler);
        }
    }

    /// <summary>
    /// The first press found wins, checked in the order up, down, left, right. The d-pad and the
    /// left stick map to the same direction.
    /// </summary>
    private static MoveDirection PadDirection()
    {
        if (ZInput.GetButtonDown("JoyDPadUp")
            || ZInput.GetButtonDown("JoyLStickUp"))
        {
            return MoveDirection.Up;
        }
        if (ZInput.GetButtonDown("JoyDPadDown")
            || ZInput.GetButtonDown("JoyLStickDown"))
        {
            return MoveDirection.Down;
        }
        if (ZInput.GetButtonDown("JoyDPadLeft")
            || ZInput.GetButtonDown("JoyLStickLeft"))
        {
            return MoveDirection.Left;
        }
        if (ZInput.GetButtonDown("JoyDPadRight")
            || ZInput.GetButtonDown("JoyLStickRight"))
        {
            return MoveDirection.Right;
        }
        return MoveDirection.None;
    }

    /// <summary>
    /// A KitPanel's DefaultFocus is preferred when it is active, interactable and eligible.
    /// Otherwise the first child in hierarchy order that is active, interactable and navigable is
    /// taken. Returns false when nothing qualifies, and the selection is left as it was.
    /// </summary>
    private static bool FocusTop(GameObject top)
    {
        Selectable focus = top.GetComponent<KitPanel>()?.DefaultFocus;
        if (focus != null
            && focus.IsActive()
            && focus.IsInteractable()
            && Eligible(focus.transform))
        {
            EventSystem.current
                .SetSelectedGameObject(focus.gameObject);
            return true;
        }

        foreach (Selectable candidate
            in top.GetComponentsInChildren<Selectable>())
        {
            if (candidate.IsActive()
                && candidate.IsInteractable()
                && candidate.navigation.mode != Navigation.Mode.None)
            {
                EventSystem.current
                    .SetSelectedGameObject(candidate.gameObject);
                return true;
            }
        }
        return false;
    }

    /// <summary>Restores the last remembered kit selection, or clears an
    /// ineligible one.</summary>
    private static void Restore()
    {
        EventSystem events = EventSystem.current;
        // Calling SetSelectedGameObject while the EventSystem is already selecting makes Unity log
        // an error and ignore the call, so Restore does nothing in that state.
        if (events == null || events.alreadySelecting) return;

        GameObject selected = events.currentSelectedGameObject;
        // A selection outside any kit scope belongs to the native UI and is left alone.
        if (selected != null && Scope(selected.transform) == null)
            return;

        // No selection, or one left behind where it is no longer eligible:
        // restore the selection the player was last on.
        GameObject remembered = History.Take(go =>
            go != null
            && go.activeInHierarchy
            && Eligible(go.transform)
            && go.GetComponent<Selectable>() is { } c
            && c.IsActive() && c.IsInteractable());

        // An ineligible selection is cleared only when nothing in history is usable.
        if (remembered != null)
            events.SetSelectedGameObject(remembered);
        else if (selected != null && !Eligible(selected.transform))
            events.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Explicit navigation returns only its configured neighbour, and only if that neighbour is
    /// usable and in the same scope; it never falls back to geometry. A KitSlot under a pad may
    /// supply its own vertical target. Everything else goes to the geometric search below.
    /// </summary>
    internal static Selectable Find(Selectable source, Vector3 direction)
    {
        Transform scope = Scope(source.transform);
        if (scope == null || !Eligible(source.transform)) return null;

        Navigation navigation = source.navigation;
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            Selectable next = direction == Vector3.left
                ? navigation.selectOnLeft
                : direction == Vector3.right
                    ? navigation.selectOnRight
                    : direction == Vector3.up
                        ? navigation.selectOnUp
                        : navigation.selectOnDown;
            return next != null
                   && next.IsActive()
                   && next.IsInteractable()
                   && Scope(next.transform) == scope
                ? next
                : null;
        }

        if (PadActive
            && source is KitSlot slot
            && (direction == Vector3.up || direction == Vector3.down))
        {
            KitSlot vertical = slot.GamepadVerticalFocus?
                .Invoke(direction == Vector3.down);
            if (vertical != null
                && Navigable(vertical.transform)
                && Scope(vertical.transform) == scope)
            {
                return vertical;
            }
        }

        // The direction is turned into world space so rotated or scaled layouts still compare
        // correctly. Both source and candidates are cast to RectTransform.
        direction = source.transform.TransformDirection(direction).normalized;
        Vector3 origin = source.transform.TransformPoint(
            ((RectTransform)source.transform).rect.center);
        // best starts at 0, so only a candidate with a positive score can be chosen. When none has
        // one, the result is null.
        float best = 0f;
        Selectable found = null;
        // Every Selectable under the scope is scored, including those in nested scopes.
        // CandidateScore is told whether each one shares the source's scope.
        foreach (Selectable candidate
            in scope.GetComponentsInChildren<Selectable>())
        {
            if (candidate == source) continue;

            Vector3 offset = candidate.transform.TransformPoint(
                ((RectTransform)candidate.transform).rect.center) - origin;
            bool usable = candidate.IsActive()
                && candidate.IsInteractable()
                && candidate.navigation.mode != Navigation.Mode.None;
            float score = NavigationRules.CandidateScore(
                Scope(candidate.transform) == scope,
                usable,
                Vector3.Dot(direction, offset),
                offset.sqrMagnitude);
            if (score > best)
            {
                best = score;
                found = candidate;
            }
        }
        return found;
    }

    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable), nameof(Selectable.IsInteractable))]
        private static void Interactable(Selectable __instance,
            ref bool __result)
        {
            // Can only turn true into false. While any backdrop is open, a kit-scoped control is
            // interactable only when it is eligible.
            if (__result && KitBackdrop.AnyOpen
                && Scope(__instance.transform) != null)
            {
                __result = Eligible(__instance.transform);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Selectable),
            nameof(Selectable.OnPointerDown))]
        private static void Pointer()
        {
            // Any pointer press on a Selectable ends the pad session.
            Session.Release();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable), nameof(Selectable.OnSelect))]
        private static void Selected(Selectable __instance)
        {
            KitInventoryGroup.Selected(__instance.transform);

            if (IsKit(__instance.transform)
                && ZInput.IsExclusiveGamepadActive())
            {
                // Selecting a kit control under an exclusive gamepad is fed to the session as pad
                // input, so navigation begins from it.
                Session.Pump(__instance.transform,
                    false,
                    true,
                    Application.isFocused);
            }

            // Reveal the newly-focused control if it is inside a kit scope.
            if (FreshScope(__instance.transform) != null)
                KitScroll.Reveal(__instance.transform as RectTransform);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Selectable),
            nameof(Selectable.OnMove))]
        private static void Moved(Selectable __instance)
        {
            // Marks the move frame and feeds the session before the control moves, so PadEvents
            // can see that a move already happened this frame.
            _moveFrame = Time.frameCount;
            Session.Pump(__instance.transform,
                false,
                true,
                Application.isFocused);
        }

        /// <summary>
        /// The dropdown's and the slider control's OnMove are marked as well, so moves they handle
        /// register for the frame too.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(KitDropdown),
            nameof(KitDropdown.OnMove))]
        private static void ChoiceMoved() =>
            _moveFrame = Time.frameCount;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(KitSlider.Control),
            nameof(KitSlider.Control.OnMove))]
        private static void SliderMoved() =>
            _moveFrame = Time.frameCount;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable),
            "OnDisable")]
        private static void Disabled(Selectable __instance)
        {
            // Releases the session for this frame when the disabled kit control was the selection,
            // or when nothing is selected. The cache entries for the target are dropped in every
            // case.
            Transform target = __instance.transform;
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            if (selected == null
                || selected == __instance.gameObject)
            {
                if (Scope(target) != null)
                    Session.Release(Time.frameCount);
            }

            Scopes.Drop(target);
            Hosts.Drop(target);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable),
            nameof(Selectable.FindSelectableOnLeft))]
        private static void Left(Selectable __instance, ref Selectable __result) =>
            Direction(__instance, Vector3.left, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable),
            nameof(Selectable.FindSelectableOnRight))]
        private static void Right(Selectable __instance, ref Selectable __result) =>
            Direction(__instance, Vector3.right, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable),
            nameof(Selectable.FindSelectableOnUp))]
        private static void Up(Selectable __instance, ref Selectable __result) =>
            Direction(__instance, Vector3.up, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Selectable),
            nameof(Selectable.FindSelectableOnDown))]
        private static void Down(Selectable __instance, ref Selectable __result) =>
            Direction(__instance, Vector3.down, ref __result);

        /// <summary>
        /// Only kit-scoped sources are redirected. A null from Find replaces Unity's neighbour, so
        /// a kit control cannot navigate out of its scope.
        /// </summary>
        private static void Direction(Selectable source, Vector3 direction,
            ref Selectable result)
        {
            if (Scope(source.transform) != null)
                result = Find(source, direction);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EventSystem),
            nameof(EventSystem.SetSelectedGameObject), typeof(GameObject),
            typeof(BaseEventData))]
        private static bool Selecting(EventSystem __instance,
            GameObject selected, BaseEventData pointer,
            bool __runOriginal = true)
        {
            // Honours another prefix that has already skipped the original.
            if (!__runOriginal)
                return false;
            if (__instance.alreadySelecting || selected == null)
                return true;
            // Selecting anything outside kit scopes ends the pad session and forgets history.
            if (FreshScope(selected.transform) == null)
            {
                Session.Release();
                History.Clear();
                return true;
            }
            // Returning false skips the original, so a selection of an ineligible kit control is
            // refused and the current selection stays.
            if (!Eligible(selected.transform)) return false;

            GameObject current = __instance.currentSelectedGameObject;
            // The old selection is remembered only when focus crosses into a different scope.
            if (current != null && Scope(current.transform)
                != Scope(selected.transform))
                History.Remember(current);

            // A selection that comes from a pointer event hands control back from the pad.
            if (pointer is PointerEventData)
                Session.Release();
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui),
            nameof(InventoryGui.UpdateGamepad))]
        private static void NativeCycleBegins(InventoryGui __instance)
        {
            // Records that the native cycle is running and which group it started from.
            _nativeCycle = true;
            _cycleFrom = __instance.ActiveGroup;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(InventoryGui),
            nameof(InventoryGui.UpdateGamepad))]
        private static void NativeCycleEnds(InventoryGui __instance)
        {
            // A finalizer runs even when UpdateGamepad throws, so the flag cannot stay set.
            _nativeCycle = false;

            // After any direction, A, Y or tab press, the inventory kit group gets a chance to
            // take focus.
            if (PadDirection() != MoveDirection.None
                || ZInput.GetButtonDown("JoyButtonA")
                || ZInput.GetButtonDown("JoyButtonY")
                || ZInput.GetButtonDown("JoyTabLeft")
                || ZInput.GetButtonDown("JoyTabRight"))
            {
                KitInventoryGroup.Enter(__instance);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "SetActiveGroup",
            typeof(int), typeof(bool))]
        private static void NativeGroupChanged(
            InventoryGui __instance, int index)
        {
            if (EventSystem.current == null) return;
            // Acts only when NavigationRules reports that a native cycle changed the group.
            if (!NavigationRules.CycleMovedGroup(
                _nativeCycle, _cycleFrom, __instance.ActiveGroup))
                return;

            // Kit focus is dropped when the kit owns input, no modal is open and the new group is
            // not a kit group, or when NavigationRules says the cycle leaves kit focus.
            if (!(OwnsInput
                  && !KitBackdrop.AnyModal
                  && !KitInventoryGroup.IsKitGroup(__instance, index))
                && !NavigationRules.CycleLeavesKitFocus(
                    _nativeCycle, OwnsInput, KitBackdrop.AnyModal))
            {
                return;
            }

            Session.Release();
            History.Clear();
            EventSystem.current.SetSelectedGameObject(null);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static void InventoryHidden(InventoryGui __instance)
        {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null
                ? events.currentSelectedGameObject
                : null;
            // Only a selection inside the inventory being hidden is cleared.
            if (selected == null
                || !selected.transform.IsChildOf(__instance.transform))
                return;

            // Closing is an explicit exit. Drop the pad session, its history
            // and the stale selection with it.
            Session.Release();
            History.Clear();
            events.SetSelectedGameObject(null);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGrid),
            nameof(InventoryGrid.UpdateGamepad))]
        private static bool NativeGrid(InventoryGrid __instance,
            bool __runOriginal = true)
        {
            if (!__runOriginal)
                return false;
            // Skips the native grid's gamepad update when this frame's press is spent or the kit
            // owns the grid's scope.
            return !PressSpent && !OwnsScope(__instance.transform);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui),
            nameof(InventoryGui.UpdateRecipeGamepadInput))]
        private static bool NativeRecipe(InventoryGui __instance,
            bool __runOriginal = true)
        {
            if (!__runOriginal)
                return false;
            // NavigationRules decides from three facts: whether the press is spent, whether the
            // kit owns this scope, and whether the inventory group owns the pad.
            return NavigationRules.NativeRecipeInput(
                PressSpent,
                OwnsScope(__instance.transform),
                KitInventoryGroup.OwnsPad(__instance));
        }
    }

    // Record the frame of each submit so a pad press is handled once.
    [HarmonyPatch]
    private static class ControlEvents
    {
        /// <summary>
        /// Yields the OnSubmit method of each listed control type, so a single prefix covers all of
        /// them.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (System.Type type in new[]
            {
                typeof(Button),
                typeof(KitButton),
                typeof(KitTab),
                typeof(KitRow),
                typeof(KitSlot),
                typeof(KitDropdown),
                typeof(KitToggle),
                typeof(KitChip),
                typeof(KitKeyBinder),
                typeof(KitLockButton),
                typeof(TMP_InputField)
            })
            {
                yield return AccessTools.Method(type, "OnSubmit");
            }
        }

        private static void Prefix(Selectable __instance)
        {
            // Marks the submit frame so PadEvents sees that a submit was already handled this
            // frame.
            _submitFrame = Time.frameCount;
        }
    }
}
