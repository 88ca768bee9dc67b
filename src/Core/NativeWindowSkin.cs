/*
 * Restyles one native game window in place and keeps the means to put every change back. A sweep
 * runs from Start, from OnEnable after start, and from LateUpdate when the global selectable count
 * moves and SweepNeeded agrees. Each sweep walks the window's selectables first, then its images,
 * then its texts, and treats each component once. Window-specific handlers (build menu, split
 * dialog, session player list, settings, quit dialog) get first claim, and the generic rules in
 * NativeSkinRules decide the rest. Every edit files an undo step through Note, which goes either
 * to the primary journal or to the journal of the control being built; Restore and OnDestroy
 * replay them. Restyled controls are repainted every frame from their on, focus, interactable and
 * tab state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.UI;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;
using Slider = UnityEngine.UI.Slider;

namespace CyriBex.Core
{
    // Restyles one native game window as it exists, row by row.
    internal sealed class NativeWindowSkin : MonoBehaviour
    {
        /// <summary>
        /// Scratch buffers shared by every instance. GetComponentsInChildren refills them on each
        /// use, and Sweep empties them at its end. Inner is refilled by several builders in turn,
        /// so its contents are only valid until the next builder call.
        /// </summary>
        static readonly List<Selectable> Selectables = new List<Selectable>();
        static readonly List<Selectable> Own = new List<Selectable>();
        static readonly List<TabHandler> Handlers = new List<TabHandler>();
        static readonly List<Image> Images = new List<Image>();
        static readonly List<TMP_Text> Texts = new List<TMP_Text>();
        static readonly List<Image> Inner = new List<Image>();
        static readonly List<TMP_Text> InnerTexts = new List<TMP_Text>();
        /// <summary>
        /// Corner radius for build-menu scrollbar tracks and handles; the plain Scrollbar styling
        /// uses 6 instead.
        /// </summary>
        const float ScrollRadius = 3f;
        /// <summary>
        /// Set from outside. In Buttons scope only plain buttons are restyled, and the image and
        /// text passes also consult the scope through NativeSkinRules.
        /// </summary>
        internal NativeSkinScope Scope;
        /// <summary>
        /// _build caches GetComponent&lt;BuildUi&gt;, and _buildLooked records that the lookup has
        /// run, so a window without a build UI is not searched again on every call.
        /// </summary>
        BuildUi _build;
        bool _buildLooked;
        /// <summary>
        /// Plank found by BuildPlank. It stays null until a lookup succeeds, so failed lookups are
        /// tried again later.
        /// </summary>
        Transform _buildWindow;
        // Every edit's undo, in the order made.
        readonly List<Action> _undo = new List<Action>();
        // Tagged in lockstep with _undo: the engine Object each undo touches, for the
        // lifetime prune. Only the primary journal logs owners; a control's own journal
        // stays owner-less.
        readonly List<Object> _owners = new List<Object>();
        /// <summary>
        /// Components already handled; HashSet.Add returning false is how every pass skips
        /// something it has seen. Restore clears it, and Prune drops destroyed entries.
        /// </summary>
        readonly HashSet<Component> _seen = new HashSet<Component>();
        /// <summary>
        /// Images whose native look Keep has journaled. These belong to a restyle, so the image
        /// pass, Plate and the slider track pass leave them alone.
        /// </summary>
        readonly HashSet<Component> _kept = new HashSet<Component>();
        /// <summary>
        /// Texts claimed as control labels. Their colour belongs to Paint or BuildRow, so text
        /// styling keeps whatever colour they have.
        /// </summary>
        readonly HashSet<Component> _labels = new HashSet<Component>();
        /// <summary>
        /// Live restyled controls that PaintControls repaints; each one carries its own undo
        /// journal.
        /// </summary>
        readonly List<Control> _controls = new List<Control>();
        /// <summary>
        /// Unity's overloaded == makes destroyed objects compare equal to null, so these predicates
        /// match destroyed components as well as real nulls.
        /// </summary>
        static readonly Predicate<Component> Gone = c => c == null;
        static readonly Predicate<Object> GoneObject = o => o == null;
        /// <summary>
        /// Harmony field accessors for private SplitDialog fields, looked up by name and read at
        /// each call below.
        /// </summary>
        static readonly AccessTools.FieldRef<SplitDialog, RectTransform> SplitPanelField =
            AccessTools.FieldRefAccess<SplitDialog, RectTransform>("m_panel");
        static readonly AccessTools.FieldRef<SplitDialog, RectTransform> SplitNormalField =
            AccessTools.FieldRefAccess<SplitDialog, RectTransform>("m_panelNormalPosition");
        static readonly AccessTools.FieldRef<SplitDialog, TMP_Text> SplitAmountField =
            AccessTools.FieldRefAccess<SplitDialog, TMP_Text>("m_splitAmount");
        static readonly AccessTools.FieldRef<SplitDialog, Image> SplitIconField =
            AccessTools.FieldRefAccess<SplitDialog, Image>("m_splitIcon");
        static readonly AccessTools.FieldRef<SplitDialog, TMP_Text> SplitNameField =
            AccessTools.FieldRefAccess<SplitDialog, TMP_Text>("m_splitIconName");
        /// <summary>
        /// Shared four-slot buffer for GetWorldCorners in PlaceSwitch; Unity fills it bottom-left,
        /// top-left, top-right, bottom-right.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Returns the BuildUi on this window, looking it up only once. A missing component is
        /// cached as null as well.
        /// </summary>
        BuildUi BuildHost()
        {
            if (!_buildLooked)
            {
                _buildLooked = true;
                _build = GetComponent<BuildUi>();
            }
            return _build;
        }

        // The build window's own plank: the direct child of the build UI that holds the piece view.
        Transform BuildPlank(BuildUi ui)
        {
            if (_buildWindow != null)
            {
                return _buildWindow;
            }
            RectTransform view = ui.m_pieceView;
            if (view == null)
            {
                return null;
            }
            // Walks up from the piece view to the node whose parent is the build UI. If the view
            // is not under the build UI, the walk ends at a root instead.
            Transform node = view.transform;
            while (node.parent != null && node.parent != ui.transform)
            {
                node = node.parent;
            }
            // Only a node that really sits directly under the build UI is cached. Otherwise null
            // is returned and the next call searches again.
            if (node.parent == ui.transform)
            {
                _buildWindow = node;
            }
            return _buildWindow;
        }

        /// <summary>
        /// Marks parts inside a UIGamePad. BuildImage leaves them as they are, BuildText passes the
        /// fact to BuildKeepsHint, and BuildControl declines them.
        /// </summary>
        static bool HintPart(Component part)
        {
            return part.GetComponentInParent<UIGamePad>() != null;
        }

        /// <summary>
        /// Returns true when the build window has dealt with the image, so the generic image pass
        /// skips it. It returns false outside a build UI and for images the build rules don't
        /// claim.
        /// </summary>
        bool BuildImage(Image image)
        {
            BuildUi build = BuildHost();
            if (build == null)
            {
                return false;
            }
            // Gamepad hints, and images inside piece or category buttons, return true untouched.
            // BuildCell and BuildRow restyle those buttons during the selectable pass.
            if (HintPart(image))
            {
                return true;
            }
            if (image.GetComponentInParent<BuildUiPieceButton>() != null
                || image.GetComponentInParent<BuildUiTagButton>() != null)
            {
                return true;
            }
            // Only the plank itself, judged together with whether it carries a Mask, may become a
            // panel. A missing plank or a refusal lets the image fall through to the generic
            // roles.
            Transform plank = BuildPlank(build);
            if (plank == null || !NativeSkinRules.BuildWindowPanel(
                image.transform == plank,
                image.GetComponent<Mask>() != null))
            {
                return false;
            }
            Panel(image);
            return true;
        }

        bool BuildText(TMP_Text text)
        {
            BuildUi build = BuildHost();
            if (build == null)
            {
                return false;
            }
            // Handles every text under a build UI except text inside piece buttons, which falls
            // through to generic styling. Category-row texts keep their colour because BuildRow
            // owns it, and fitNative keeps the native size and autosizing.
            bool inTabs = build.m_tabContainer != null
                && text.transform.IsChildOf(build.m_tabContainer);
            if (NativeSkinRules.BuildKeepsHint(HintPart(text), inTabs))
            {
                return true;
            }
            if (text.GetComponentInParent<BuildUiPieceButton>() != null)
            {
                return false;
            }
            bool tag = text.GetComponentInParent<BuildUiTagButton>() != null;
            // The flags for tabs, a tag row, and whether the text is named Placeholder together
            // pick the role.
            TextRole role = NativeSkinRules.BuildTextRole(inTabs, tag, text.name == "Placeholder");
            SetTextRole(text, role, _labels.Contains(text) || tag, true);
            return true;
        }

        bool BuildScrollbar(Scrollbar bar)
        {
            // Returns false outside a build UI, so Sweep falls back to the plain Scrollbar
            // styling.
            if (BuildHost() == null)
            {
                return false;
            }
            Image track = bar.GetComponent<Image>();
            Image handle = bar.handleRect != null ? bar.handleRect.GetComponent<Image>() : null;
            // Sweep calls this outside Style, so this step goes into the primary journal with the
            // bar as its owner.
            RememberTint(bar);
            if (track != null)
            {
                Shape(track, Theme.ScrollTrack, ScrollRadius);
            }
            if (handle == null)
            {
                return true;
            }
            // The handle is painted white because ColorTint multiplies the graphic's colour by the
            // palette colour, so white lets the palette show exactly.
            Shape(handle, Color.white, ScrollRadius);
            var colors = ColorBlock.defaultColorBlock;
            colors.fadeDuration = 0.08f;
            colors.normalColor = Theme.TextDim;
            colors.highlightedColor = Theme.Text;
            colors.selectedColor = Theme.Text;
            colors.pressedColor = Theme.Text;
            colors.disabledColor = Theme.Faint;
            // Only a bar with a handle image gets its transition retargeted; without one it keeps
            // its native transition and only its track changes.
            Retarget(bar, handle, colors);
            return true;
        }

        bool BuildControl(Control control)
        {
            // Claims build-menu piece cells and category rows for Style. It returns false for
            // everything else, gamepad hints included, so Style falls back to Build and Paint.
            if (BuildHost() == null || HintPart(control.Native))
            {
                return false;
            }
            var cell = control.Native.GetComponent<BuildUiPieceButton>();
            if (cell != null)
            {
                BuildCell(control, cell);
                return true;
            }
            var row = control.Native.GetComponent<BuildUiTagButton>();
            if (row == null)
            {
                return false;
            }
            BuildRow(control, row);
            return true;
        }

        // A build grid cell: a slot fill whose border carries the state tint.
        void BuildCell(Control control, BuildUiPieceButton cell)
        {
            var native = control.Native;
            var graphic = native.targetGraphic;
            // Runs while Style points _into at this control's journal, so every step below,
            // including hiding the inner images, is undone along with the control.
            RememberTint(native);
            var layer = Layer(native.transform, "ControlSkin");
            // As the first sibling, the box draws behind the cell's icon and its other children.
            layer.transform.SetAsFirstSibling();
            var box = RoundedBox.Attach(layer, false);
            box.RadiusOverride = 6f;
            box.BorderOverride = 1f;
            box.Fill.color = Theme.Slot;
            box.Fill.raycastTarget = false;
            // The border is white and takes its colour from the colour block below, because
            // ColorTint multiplies the two.
            box.Border.color = Color.white;
            box.Refresh();
            Pixels(box.Fill);
            Pixels(box.Border);
            control.Box = box;
            // A passive control is skipped by PaintControls, so its look comes only from the
            // selectable's own colour tint.
            control.Passive = true;
            // Every inner image, inactive ones included, is hidden unless CellKeeps spares it as
            // the icon, upgrade arrow or favourite star.
            native.GetComponentsInChildren(true, Inner);
            for (int i = 0; i < Inner.Count; i++)
            {
                var image = Inner[i];
                if (!Skip(image.transform) && !NativeSkinRules.CellKeeps(
                    image == cell.m_icon,
                    image == cell.m_upgradeArrow,
                    image == cell.m_favoriteStar))
                {
                    Hide(image);
                }
            }
            var colors = ColorBlock.defaultColorBlock;
            colors.fadeDuration = 0.08f;
            colors.normalColor = Theme.Line;
            colors.highlightedColor = Theme.TextDim;
            colors.selectedColor = Theme.Accent;
            colors.pressedColor = Theme.Accent;
            colors.disabledColor = Theme.DisabledLine;
            Tint(native, box.Border, colors);
            // The old target graphic is no longer tinted by the selectable, so it is snapped to
            // white at once to drop any tint it still carries.
            if (graphic != null && graphic != box.Border)
            {
                graphic.CrossFadeColor(Color.white, 0f, true, true);
            }
        }

        // A build category row: a clear fill, and an accent mark and bar while toggled on.
        void BuildRow(Control control, BuildUiTagButton row)
        {
            var native = control.Native;
            RememberTint(native);
            var layer = Layer(native.transform, "ControlSkin");
            layer.transform.SetAsFirstSibling();
            var box = RoundedBox.Attach(layer, false);
            box.RadiusOverride = 6f;
            box.BorderOverride = 1f;
            box.Fill.color = Color.white;
            box.Fill.raycastTarget = false;
            box.Border.color = Color.clear;
            box.Refresh();
            Pixels(box.Fill);
            Pixels(box.Border);
            control.Box = box;
            control.Passive = true;
            // toggledOn may be null. In that case no mark or bar is added and every inner image is
            // hidden.
            Transform on = row.m_toggledOnObject != null ? row.m_toggledOnObject.transform : null;
            bool marked = false;
            native.GetComponentsInChildren(true, Inner);
            for (int i = 0; i < Inner.Count; i++)
            {
                var image = Inner[i];
                if (Skip(image.transform))
                {
                    continue;
                }
                // The first image under the toggled-on object becomes the accent mark. Later
                // images under it, and all images outside it, are hidden.
                if (on != null && image.transform.IsChildOf(on) && !marked)
                {
                    Shape(image, Theme.AccentSoft, 6f);
                    marked = true;
                }
                else
                {
                    Hide(image);
                }
            }
            if (on != null)
            {
                // With no image to reuse, a stretched RowMark layer is added under the toggled-on
                // object, so it is active only while that object is.
                if (!marked)
                {
                    var mark = Layer(on, "RowMark").AddComponent<Image>();
                    mark.raycastTarget = false;
                    Shape(mark, Theme.AccentSoft, 6f);
                }
                // A 3-unit accent bar pinned to the left edge and stretched over the full height,
                // also placed under the toggled-on object.
                var bar = Layer(on, "RowBar").AddComponent<Image>();
                bar.raycastTarget = false;
                var rect = bar.rectTransform;
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.sizeDelta = new Vector2(3f, 0f);
                Shape(bar, Theme.Accent, 1.5f);
            }
            Quiet(native);
            var labels = new List<TMP_Text>();
            var hidden = new List<TMP_Text>();
            // Texts under the toggled-on object serve as labels only if the row has no others.
            // Otherwise they are disabled, journaled and marked seen so the text pass skips them.
            foreach (TMP_Text mesh in row.m_textMeshes)
            {
                if (mesh == null || Skip(mesh.transform))
                {
                    continue;
                }
                if (on != null && mesh.transform.IsChildOf(on))
                {
                    hidden.Add(mesh);
                }
                else
                {
                    labels.Add(mesh);
                }
            }
            if (labels.Count == 0)
            {
                labels.AddRange(hidden);
            }
            else
            {
                foreach (var text in hidden)
                {
                    bool shown = text.enabled;
                    Note(text, () =>
                    {
                        if (text != null)
                        {
                            text.enabled = shown;
                        }
                    });
                    text.enabled = false;
                    _seen.Add(text);
                }
            }
            // Labels get the plain text colour once and are claimed in _labels. The row is
            // passive, so Paint never recolours them afterwards.
            foreach (var text in labels)
            {
                var colour = text.color;
                Note(text, () =>
                {
                    if (text != null)
                    {
                        text.color = colour;
                    }
                });
                text.color = Theme.Text;
                _labels.Add(text);
            }
            control.Labels = labels.ToArray();
            // The fill is white and the palette does the colouring: clear at rest, raised on hover
            // or selection, and track while pressed.
            var colors = ColorBlock.defaultColorBlock;
            colors.fadeDuration = 0.08f;
            colors.normalColor = Color.clear;
            colors.highlightedColor = Theme.Raised;
            colors.selectedColor = Theme.Raised;
            colors.pressedColor = Theme.Track;
            colors.disabledColor = Color.clear;
            Tint(native, box.Fill, colors);
        }

        // Files the selectable's transition, target and colours for undo.
        void RememberTint(Selectable native)
        {
            // The restore step sets the transition to None before putting the target and colours
            // back, so none of those assignments runs a tint. Only then does it restore the native
            // transition.
            var target = native.targetGraphic;
            var colors = native.colors;
            var transition = native.transition;
            Note(native, () =>
            {
                if (native == null)
                {
                    return;
                }
                native.transition = Selectable.Transition.None;
                native.targetGraphic = target;
                native.colors = colors;
                native.transition = transition;
            });
        }

        /// <summary>
        /// Same as Retarget; the build builders use this name.
        /// </summary>
        static void Tint(Selectable native, Graphic target, ColorBlock palette)
        {
            Retarget(native, target, palette);
        }

        bool SplitImage(Image image)
        {
            // Handles images in a SplitDialog window. The icon is left as it is and the panel
            // image becomes a panel. Everything else, including images inside selectables, returns
            // false to the generic roles.
            SplitDialog dialog = GetComponent<SplitDialog>();
            if (dialog == null)
            {
                return false;
            }
            if (ReferenceEquals(image, SplitIconField(dialog)))
            {
                return true;
            }
            if (image.GetComponentInParent<Selectable>() != null)
            {
                return false;
            }
            RectTransform panel = SplitPanelField(dialog);
            if (panel == null || image.transform != panel)
            {
                return false;
            }
            Panel(image);
            return true;
        }

        bool SplitText(TMP_Text text)
        {
            // Every text in a split dialog is styled here, by whether it is the amount, the item
            // name or inside a button. Claimed labels keep their colour.
            SplitDialog dialog = GetComponent<SplitDialog>();
            if (dialog == null)
            {
                return false;
            }
            bool button = text.GetComponentInParent<Button>() != null;
            TextRole role = NativeSkinRules.SplitRole(
                ReferenceEquals(text, SplitAmountField(dialog)),
                ReferenceEquals(text, SplitNameField(dialog)),
                button);
            SetTextRole(text, role, _labels.Contains(text));
            return true;
        }

        // Seats the split dialog over the player's inventory, keeping its offset from
        // the native position.
        internal static void SeatSplitDialog(SplitDialog split)
        {
            InventoryGui menu = InventoryGui.instance;
            // Acts only while the inventory menu exists, owns this dialog as its split dialog, and
            // has a player grid.
            if (menu == null || menu.m_splitDialog != split || menu.m_player == null)
            {
                return;
            }
            var panel = SplitPanelField(split);
            var normal = SplitNormalField(split);
            if (panel == null || normal == null)
            {
                return;
            }
            // offset is how far the panel sits from its native normal position. It is added back
            // after centring, converted to world units through the parent's TransformVector.
            Vector2 offset = panel.anchoredPosition - normal.anchoredPosition;
            Vector3 slot = menu.m_player.TransformPoint(menu.m_player.rect.center);
            Vector3 actual = panel.TransformPoint(panel.rect.center);
            // The panel's centre moves onto the grid's centre, then the offset is added. Example:
            // centres 40 apart and an offset of 20 to the right leave the panel centre 20 to the
            // right of the grid centre.
            panel.position += slot - actual + panel.parent.TransformVector(offset);
        }

        // Puts back every edit and forgets everything seen.
        internal void Restore()
        {
            // Control journals are replayed newest first, and the primary journal is replayed
            // after them.
            for (int i = _controls.Count - 1; i >= 0; i--)
            {
                SkinJournal.Restore(_controls[i].Undo);
            }
            _controls.Clear();
            SkinJournal.Restore(_undo);
            _owners.Clear();
            _seen.Clear();
            _kept.Clear();
            _labels.Clear();
            // Counters at -1 match no real count, so LateUpdate's next comparison sees a
            // difference, and any pending follow-up pass is cancelled.
            _selectables = -1;
            _again = -1;
            _own = -1;
        }

        void OnDestroy()
        {
            // _leaving is set before Restore so that Layer's undo steps destroy their objects
            // without reparenting them during teardown.
            _leaving = true;
            Restore();
        }

        void Start()
        {
            // Unity calls OnEnable before Start on the first activation, so _started keeps
            // OnEnable from scanning until Start has done the first scan.
            _started = true;
            Scan();
        }

        // A window hidden and shown again is rescanned.
        void OnEnable()
        {
            if (_started)
            {
                Scan();
            }
        }

        internal void Scan()
        {
            // Entry point for callers: a full sweep that also schedules one follow-up pass on the
            // next frame.
            Run(true);
        }

        // again: schedule one later pass.
        bool _started;
        /// <summary>
        /// Set by OnDestroy and read by Layer's undo step.
        /// </summary>
        bool _leaving;
        // Where Note files undo steps: the primary journal unless a control is being built.
        List<Action> _into;
        /// <summary>
        /// Global selectable count and this window's active selectable count at the last sweep.
        /// LateUpdate compares against them to notice new controls.
        /// </summary>
        int _selectables = -1;
        /// <summary>
        /// Frame on or after which LateUpdate runs one follow-up sweep; -1 means none is pending.
        /// </summary>
        int _again = -1;
        int _own = -1;
        /// <summary>
        /// Does nothing before Start, while disabled, or while VanillaSkin.On is off. A follow-up
        /// runs with again set to false, so it never schedules another pass.
        /// </summary>
        void Run(bool again)
        {
            if (!_started || !enabled || !VanillaSkin.On)
            {
                return;
            }
            try
            {
                Sweep();
            }
            catch (Exception e)
            {
                Warn(e);
            }
            finally
            {
                // Whatever Sweep left in _into, later Note calls from outside Style go to the
                // primary journal.
                _into = _undo;
            }
            // Last: our own controls are selectables too, so taking the count earlier
            // leaves every later scan believing the game built something new.
            _selectables = Selectable.allSelectableCount;
            _own = OwnCount();
            _again = again ? Time.frameCount + 1 : -1;
        }

        int OwnCount()
        {
            // Only active GameObjects are collected, and among those only selectables that are
            // active and enabled are counted.
            GetComponentsInChildren(false, Own);
            int n = 0;
            for (int i = 0; i < Own.Count; i++)
            {
                if (Own[i].isActiveAndEnabled)
                {
                    n++;
                }
            }
            Own.Clear();
            return n;
        }

        static void Warn(Exception e)
        {
            // Every failure uses this same warning key. The element concerned keeps whatever was
            // put back for it.
            MwLog.WarnOnce(
                "settings-skin-control",
                "A game control keeps the game's own look: " + e.Message);
        }

        // Files an undo step in the current journal; only the primary journal logs owners.
        void Note(Object owner, Action step)
        {
            // _owners gets an entry only for primary steps, which keeps it aligned with _undo for
            // Prune. A control's journal is dropped whole with its control.
            _into.Add(step);
            if (ReferenceEquals(_into, _undo))
            {
                _owners.Add(owner);
            }
        }

        // A step threw after editing: put back what it had done, skip the rest.
        void Back(int mark, Exception e)
        {
            // mark is _undo.Count taken before the step started. Steps filed after it are put
            // back, and _owners is cut to the same length. A control's own journal is handled by
            // Style instead.
            SkinJournal.RestoreSince(_undo, mark);
            if (_owners.Count > mark)
            {
                _owners.RemoveRange(mark, _owners.Count - mark);
            }
            Warn(e);
        }

        // True for nodes the settings skin owns, our own layers and dropdown templates.
        bool Skip(Transform node)
        {
            // Walks from the node up to and including this window's root. The root is exempt from
            // SettingsSkin.Owns, so that check applies only to nodes below it.
            for (Transform t = node; t != null && t != transform.parent; t = t.parent)
            {
                if (t != transform && SettingsSkin.Owns(t))
                {
                    return true;
                }
                // The CyriBex. prefix is the one Layer gives its objects, so later sweeps never
                // restyle those layers.
                if (t.name.StartsWith("CyriBex.", StringComparison.Ordinal))
                {
                    return true;
                }
                var dropdown = t.parent != null ? t.parent.GetComponent<TMP_Dropdown>() : null;
                // A TMP_Dropdown's template, and everything under it, is skipped.
                if (dropdown != null && dropdown.template == t)
                {
                    return true;
                }
            }
            return false;
        }

        void Prune()
        {
            // Controls whose native selectable is destroyed put back what is left of their edits
            // and are dropped. Going in reverse keeps RemoveAt from shifting entries that have not
            // been visited yet.
            for (int i = _controls.Count - 1; i >= 0; i--)
            {
                if (_controls[i].Native == null)
                {
                    SkinJournal.Restore(_controls[i].Undo);
                    _controls.RemoveAt(i);
                }
            }
            _seen.RemoveWhere(Gone);
            _kept.RemoveWhere(Gone);
            _labels.RemoveWhere(Gone);
            // Drops primary undo steps whose owner is destroyed, using the _owners list kept
            // beside _undo.
            SkinJournal.Prune(_undo, _owners, GoneObject);
        }

        void Sweep()
        {
            // Pruning comes first, so destroyed components leave _seen and the journals before
            // anything new is filed.
            Prune();
            _into = _undo;
            // Focus is read once per sweep and handed to the first Paint of each new control.
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            // In Buttons scope only plain buttons are styled, and each one also plates its parent.
            // Sliders, scrollbars, toggles, dropdowns and input fields are skipped.
            bool surface = Scope != NativeSkinScope.Buttons;
            GetComponentsInChildren(false, Handlers);
            GetComponentsInChildren(false, Selectables);
            // Selectables go first because building a control hides its images and claims its
            // label texts. The image and text passes then find those components in _seen, _kept
            // and _labels.
            for (int i = 0; i < Selectables.Count; i++)
            {
                var native = Selectables[i];
                // Add runs before Skip, so a rejected selectable is also marked seen and is not
                // tested again.
                if (!_seen.Add(native) || Skip(native.transform))
                {
                    continue;
                }
                if (native is UnityEngine.UI.Slider || native is UnityEngine.UI.Scrollbar)
                {
                    if (surface)
                    {
                        // mark lets Back roll back just this slider or scrollbar if it throws
                        // partway through.
                        int mark = _undo.Count;
                        try
                        {
                            var slider = native as Slider;
                            if (slider != null)
                            {
                                Slider(slider);
                            }
                            else if (!BuildScrollbar((Scrollbar)native))
                            {
                                Scrollbar((Scrollbar)native);
                            }
                        }
                        catch (Exception e)
                        {
                            Back(mark, e);
                        }
                    }
                    continue;
                }
                var button = native as Button;
                // In full scope, toggles, dropdowns and input fields are styled as controls as
                // well. Any other non-button selectable is skipped.
                if (button == null
                    && (!surface || (!(native is Toggle) && !(native is TMP_Dropdown)
                        && !(native is TMP_InputField))))
                {
                    continue;
                }
                TabHandler tabs = null;
                int index = -1;
                // For buttons only, finds the first TabHandler whose tab list holds this button
                // and records its position, which Paint compares with the active tab. Example: a
                // button at m_tabs[2] gets index 2.
                for (int h = 0; button != null && tabs == null && h < Handlers.Count; h++)
                {
                    for (int t = 0; t < Handlers[h].m_tabs.Count; t++)
                    {
                        if (Handlers[h].m_tabs[t].m_button == button)
                        {
                            tabs = Handlers[h];
                            index = t;
                            break;
                        }
                    }
                }
                Style(native, tabs, index, selected);
                if (!surface)
                {
                    Plate(native.transform.parent);
                }
            }
            // The image pass runs only where NativeSkinRules.StylesImages allows it for the scope.
            if (NativeSkinRules.StylesImages(Scope))
            {
            // Grouped containers are not selectable, so they need their own pass.
            GetComponentsInChildren(false, Images);
            for (int i = 0; i < Images.Count; i++)
            {
                var image = Images[i];
                // Images already taken over through Keep are skipped even the first time they are
                // seen here.
                if (!_seen.Add(image) || _kept.Contains(image) || Skip(image.transform))
                {
                    continue;
                }
                int mark = _undo.Count;
                try
                {
                    var role = NativeSkinRules.ImageRole(
                        image.name,
                        image.sprite != null ? image.sprite.name : null,
                        image.GetComponentInParent<Selectable>() != null);
                    // Window-specific handlers get first claim. A true result means the image is
                    // finished, whether it was styled or deliberately left as it is.
                    if (PlayerListImage(image))
                    {
                        continue;
                    }
                    if (SplitImage(image))
                    {
                        continue;
                    }
                    if (BuildImage(image))
                    {
                        continue;
                    }
                    // Settings row backgrounds become clear shapes no matter what role they would
                    // get.
                    if (SettingsRowBackground(image))
                    {
                        Shape(image, Color.clear);
                    }
                    else if (role == NativeImageRole.Panel)
                    {
                        Panel(image);
                    }
                    else if (role == NativeImageRole.Decoration)
                    {
                        Hide(image);
                    }
                    else if (role == NativeImageRole.Inset)
                    {
                        Shape(image, Theme.AccentSoft);
                    }
                    else if (role == NativeImageRole.Field)
                    {
                        Shape(image, Theme.Slot);
                    }
                }
                catch (Exception e)
                {
                    Back(mark, e);
                }
            }
            }
            // Texts come last, so _labels already holds every control label by this point.
            GetComponentsInChildren(false, Texts);
            for (int i = 0; i < Texts.Count; i++)
            {
                var text = Texts[i];
                if (!_seen.Add(text) || Skip(text.transform))
                {
                    continue;
                }
                int mark = _undo.Count;
                try
                {
                    Text(text);
                }
                catch (Exception e)
                {
                    Back(mark, e);
                }
            }
            // Emptied at the end of each sweep so no component references stay in the shared
            // buffers.
            Handlers.Clear();
            Selectables.Clear();
            Images.Clear();
            Texts.Clear();
            Inner.Clear();
            InnerTexts.Clear();
        }

        void Plate(Transform parent)
        {
            // In Buttons scope, a button's parent image gets the window-panel look, but only if
            // its name and sprite give the Panel role. Seen, kept or skipped parents are left
            // alone.
            var image = parent != null ? parent.GetComponent<Image>() : null;
            if (image == null || !_seen.Add(image) || _kept.Contains(image) || Skip(parent))
            {
                return;
            }
            int mark = _undo.Count;
            try
            {
                if (NativeSkinRules.ImageRole(
                    image.name,
                    image.sprite != null ? image.sprite.name : null,
                    false) == NativeImageRole.Panel)
                {
                    Panel(image);
                }
            }
            catch (Exception e)
            {
                Back(mark, e);
            }
        }

        void Text(TMP_Text text)
        {
            // Each window-specific handler is tried in turn, and the first one that claims the
            // text ends the call. The quit dialog is recognised as Menu.instance's quit dialog
            // transform.
            if (SettingsText(text))
            {
                return;
            }
            if (PlayerListText(text))
            {
                return;
            }
            if (SplitText(text))
            {
                return;
            }
            if (Menu.instance != null && Menu.instance.m_quitDialog == transform)
            {
                SetTextRole(
                    text,
                    NativeSkinRules.ConfirmationRole(
                        text.GetComponentInParent<Button>() != null),
                    _labels.Contains(text));
                return;
            }
            if (BuildText(text))
            {
                return;
            }
            // Generic path. Claimed labels never change colour here, and StylesText decides from
            // the scope, the heading name and the claim whether the text is touched at all.
            bool kept = _labels.Contains(text);
            bool heading = NativeSkinRules.Heading(text.name);
            if (!NativeSkinRules.StylesText(Scope, heading, kept))
            {
                return;
            }
            // The originals are captured before the trial font swap, so the undo step restores the
            // native font even though the text briefly held the theme font.
            var font = text.font;
            var material = text.fontSharedMaterial;
            var color = text.color;
            var themeFont = heading ? Theme.HeadingFont : Theme.BodyFont;
            bool refont = false;
            if (themeFont != null && themeFont != font)
            {
                bool wraps = text.textWrappingMode != TextWrappingModes.NoWrap;
                float width = text.rectTransform.rect.width;
                // Refont is first asked with zero widths, which lets the rule allow the swap
                // without measuring anything.
                refont = NativeSkinRules.Refont(
                    wraps,
                    text.enableAutoSizing,
                    0, 0);
                // Otherwise the theme font is tried for real, and the text's preferred width under
                // it is compared with the rect width. A zero or negative width skips the trial.
                if (!refont && width > 0)
                {
                    try
                    {
                        text.font = themeFont;
                        text.fontSharedMaterial = themeFont.material;
                        refont = NativeSkinRules.Refont(
                            wraps,
                            text.enableAutoSizing,
                            text.preferredWidth, width);
                    }
                    finally
                    {
                        // Measure, then fit or go back.
                        if (!refont)
                        {
                            text.font = font;
                            text.fontSharedMaterial = material;
                        }
                    }
                }
            }
            // Headings are always recoloured unless claimed. Body texts keep any colour that
            // KeepsColour picks out by name and RGB.
            bool recolour = !kept
                && (heading || !NativeSkinRules.KeepsColour(
                    text.name, color.r, color.g, color.b));
            // If nothing changes, nothing is journaled.
            if (!refont && !recolour)
            {
                return;
            }
            // The undo step puts back only what this call changed, using the refont and recolour
            // flags it captured.
            Note(text, () =>
            {
                if (text == null)
                {
                    return;
                }
                if (refont)
                {
                    text.font = font;
                    text.fontSharedMaterial = material;
                }
                if (recolour)
                {
                    text.color = color;
                }
            });
            if (refont)
            {
                text.font = themeFont;
                text.fontSharedMaterial = themeFont.material;
            }
            if (recolour)
            {
                text.color = heading ? Theme.Heading : Theme.Text;
            }
        }

        bool PlayerListText(TMP_Text text)
        {
            // Applies only in a window with a SessionPlayerList, and there every text is claimed.
            if (GetComponent<SessionPlayerList>() == null)
            {
                return false;
            }
            var entry = text.GetComponentInParent<SessionPlayerListEntry>();
            // The three name lines of an entry get the height and y position NativeSkinRules gives
            // for each name. Their original size and position are journaled first.
            if (entry != null && (text.name == "Gamertag"
                || text.name == "CharacterName" || text.name == "PlatformUserID"))
            {
                var strip = text.rectTransform;
                var size = strip.sizeDelta;
                var position = strip.anchoredPosition;
                Note(strip, () =>
                {
                    if (strip != null)
                    {
                        strip.sizeDelta = size;
                        strip.anchoredPosition = position;
                    }
                });
                strip.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical,
                    NativeSkinRules.PlayerLineHeight(text.name));
                strip.anchoredPosition = new Vector2(
                    position.x, NativeSkinRules.PlayerLineY(text.name));
            }
            // Entry texts take a role by name; texts outside entries become heading or body by
            // name.
            SetTextRole(
                text,
                entry != null
                    ? NativeSkinRules.PlayerTextRole(text.name)
                    : (NativeSkinRules.Heading(text.name)
                        ? TextRole.Heading
                        : TextRole.Body),
                _labels.Contains(text));
            return true;
        }

        bool PlayerListImage(Image image)
        {
            // Styles an entry's Background, Selection and Outline images by name. Any other entry
            // image, and every image outside an entry, returns false to the generic roles.
            var entry = image.GetComponentInParent<SessionPlayerListEntry>();
            if (entry == null)
            {
                return false;
            }
            if (image.name == "Background")
            {
                Shape(image, Theme.Raised, Theme.Radius);
            }
            else if (image.name == "Selection")
            {
                Shape(image, Theme.AccentSoft, Theme.Radius);
            }
            else if (image.name == "Outline")
            {
                // The outline gets a 1-unit ring sprite instead of a fill, and Keep journals the
                // original first.
                Keep(image);
                image.sprite = Shapes.Ring(Theme.Radius, 1f);
                image.type = Image.Type.Sliced;
                image.material = null;
                image.color = Theme.Border;
                Pixels(image);
            }
            else
            {
                return false;
            }
            return true;
        }

        // Row backgrounds inside the settings list that belong to no control.
        bool SettingsRowBackground(Image image)
        {
            // Matches only images named Background in a Settings window that sit under this fixed
            // path to the list content and inside no selectable.
            if (GetComponent<global::Settings>() == null || image.name != "Background")
            {
                return false;
            }
            var content = transform.Find("Panel/TabContent/Graphics/SettingsList/Viewport/Content");
            return content != null
                && image.transform.IsChildOf(content)
                && image.GetComponentInParent<Selectable>() == null;
        }

        bool SettingsText(TMP_Text text)
        {
            if (GetComponent<global::Settings>() == null)
            {
                return false;
            }
            // Texts under Panel/TabContent use the card-row role, and others become heading or
            // caption by name. Colour is kept for claimed labels and for colours KeepsColour picks
            // out, and fitNative keeps native sizing.
            var scroll = transform.Find("Panel/TabContent");
            bool inCard = scroll != null && text.transform.IsChildOf(scroll);
            bool heading = NativeSkinRules.Heading(text.name);
            SetTextRole(
                text,
                inCard ? TextRole.CardRow : (heading ? TextRole.Heading : TextRole.Caption),
                _labels.Contains(text) || NativeSkinRules.KeepsColour(
                    text.name, text.color.r, text.color.g, text.color.b), true);
            return true;
        }

        void SetTextRole(TMP_Text text, TextRole role, bool keepColour = false,
            bool fitNative = false)
        {
            // Font, material, colour, sizes, autosizing, style, weight, spacing and preprocessor
            // are all captured before Theme.StyleText runs and go into one undo step.
            var font = text.font;
            var material = text.fontSharedMaterial;
            var color = text.color;
            float size = text.fontSize;
            bool auto = text.enableAutoSizing;
            FontStyles style = text.fontStyle;
            float min = text.fontSizeMin, max = text.fontSizeMax;
            FontWeight weight = text.fontWeight;
            float spacing = text.characterSpacing;
            var processor = text.textPreprocessor;
            Note(text, () =>
            {
                if (text == null)
                {
                    return;
                }
                text.font = font;
                text.fontSharedMaterial = material;
                // With keepColour this call leaves the colour as it found it, so undo does not
                // restore it.
                if (!keepColour)
                {
                    text.color = color;
                }
                text.fontSize = size;
                text.fontSizeMin = min;
                text.fontSizeMax = max;
                text.enableAutoSizing = auto;
                text.fontStyle = style;
                text.fontWeight = weight;
                text.characterSpacing = spacing;
                text.textPreprocessor = processor;
            });
            Theme.StyleText(text, role);
            // Whatever colour StyleText sets is replaced straight away by the captured one when
            // keepColour is set.
            if (keepColour)
            {
                text.color = color;
            }
            // fitNative keeps the native size and autosizing; otherwise autosizing is off.
            if (fitNative)
            {
                text.fontSize = size;
                text.fontSizeMin = min;
                text.fontSizeMax = max;
                text.enableAutoSizing = auto;
            }
            else
            {
                text.enableAutoSizing = false;
            }
        }

        void Shape(Image image, Color color, float radius = 6f)
        {
            // Null images are ignored. Keep runs before any edit, so the native look is journaled
            // first, and the image then becomes a sliced rounded fill in the given colour.
            if (image == null)
            {
                return;
            }
            Keep(image);
            image.material = null;
            image.sprite = Shapes.Fill(radius);
            image.type = Image.Type.Sliced;
            image.color = color;
            Pixels(image);
        }

        void Keep(Image image)
        {
            // Journals an image's native sprite, type, colour, material and multiplier only once.
            // A repeat call returns early, so the first snapshot stays the native one.
            if (image == null || !_kept.Add(image))
            {
                return;
            }
            // The image is also marked seen, so the image pass skips it.
            _seen.Add(image);
            var sprite = image.sprite;
            var type = image.type;
            var color = image.color;
            var material = image.material;
            float ppu = image.pixelsPerUnitMultiplier;
            Note(image, () =>
            {
                if (image == null)
                {
                    return;
                }
                image.sprite = sprite;
                image.type = type;
                image.color = color;
                image.material = material;
                image.pixelsPerUnitMultiplier = ppu;
            });
        }

        // One canvas pixel per design pixel, on every display scale.
        static void Pixels(Image image)
        {
            // The multiplier is reference ppu over sprite ppu, which brings Unity's effective
            // pixels-per-unit to 1. Example: a 200 ppu sprite on a canvas with reference 100 gets
            // 0.5, and 2 × 0.5 = 1.
            if (image.canvas != null && image.sprite != null)
            {
                image.pixelsPerUnitMultiplier =
                    image.canvas.referencePixelsPerUnit / image.sprite.pixelsPerUnit;
            }
        }

        void Hide(Image image)
        {
            // Only the colour is cleared. The image keeps its GameObject, sprite and raycast
            // target.
            if (image == null)
            {
                return;
            }
            Keep(image);
            image.color = Color.clear;
        }

        // A stretched child layer that ignores layout; undo destroys it.
        GameObject Layer(Transform parent, string name)
        {
            // The CyriBex. prefix is what Skip checks to keep later sweeps off these layers.
            var go = new GameObject("CyriBex." + name, typeof(RectTransform), typeof(LayoutElement));
            // Filed before parenting, so the object is in the journal from the moment it is
            // created.
            Note(go, () =>
            {
                if (go == null)
                {
                    return;
                }
                go.SetActive(false);
                // During OnDestroy teardown the layer is destroyed where it sits, without being
                // reparented.
                if (!_leaving)
                {
                    go.transform.SetParent(null, false);
                }
                Object.Destroy(go);
            });
            go.transform.SetParent(parent, false);
            // ignoreLayout keeps parent layout groups from sizing or placing it, and the
            // full-stretch anchors with zero offsets make it fill its parent.
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }

        void Panel(Image image)
        {
            // Hides the native image and puts a rounded box in a first-sibling layer, so it draws
            // behind the image's children.
            Hide(image);
            var layer = Layer(image.transform, "PanelSkin");
            layer.transform.SetAsFirstSibling();
            var box = RoundedBox.Attach(layer, false);
            box.RadiusOverride = Theme.RadiusWindow;
            box.BorderOverride = 1f;
            box.Panel = true;
            // Only an image named Dropdown List gets the solid non-panel style with the control
            // radius. Every other image keeps Panel and the window radius.
            if (image.name == "Dropdown List")
            {
                // A drawn-down list opens over its siblings and nothing may show through.
                box.Panel = false;
            }
            if (!box.Panel)
            {
                // A drawn-down list takes the same corner radius as the control it opens from.
                box.RadiusOverride = Theme.Radius;
            }
            // The box fill never catches raycasts; the hidden native image underneath keeps its
            // own raycast setting.
            box.Fill.raycastTarget = false;
            box.Refresh();
            if (!box.Panel)
            {
                box.Fill.color = Theme.PanelSolid;
                box.Border.color = Theme.Border;
            }
            Pixels(box.Fill);
            Pixels(box.Border);
        }

        // Replaces the native selectable's backing with our own box.
        void Style(Selectable native, TabHandler tabs, int index, GameObject selected)
        {
            // Builds a Control and points Note at its journal for the duration. The control joins
            // _controls only if building succeeded.
            var control = new Control
            {
                Native = native,
                Toggle = native as Toggle,
                Tabs = tabs,
                TabIndex = index
            };
            _into = control.Undo;
            try
            {
                // Build cells and rows are passive and get no first Paint.
                if (!BuildControl(control))
                {
                    Build(control);
                    Paint(control, selected);
                }
                _controls.Add(control);
            }
            catch (Exception e)
            {
                // Never adopted: whatever it edited goes back.
                SkinJournal.Restore(control.Undo);
                Warn(e);
            }
            finally
            {
                _into = _undo;
            }
        }

        void Build(Control control)
        {
            var native = control.Native;
            var toggle = control.Toggle;
            // graphic is the native target graphic, captured before Retarget replaces it.
            var graphic = native.targetGraphic;
            RememberTint(native);
            // For toggles with a check graphic, an undo step resyncs the check's renderer alpha to
            // the toggle's current isOn through CheckAlpha.
            if (toggle != null && toggle.graphic != null)
            {
                var mark = toggle.graphic;
                Note(mark, () =>
                {
                    if (mark != null && toggle != null)
                    {
                        mark.canvasRenderer.SetAlpha(NativeSkinRules.CheckAlpha(toggle.isOn));
                    }
                });
            }
            // The Switch rule is given whether the toggle sits inside a TMP_Dropdown.
            control.Switch = toggle != null
                && NativeSkinRules.Switch(toggle.GetComponentInParent<TMP_Dropdown>() != null);
            // A switch's box goes under the native target graphic when there is one; other
            // controls get it under the selectable itself.
            var surface = control.Switch && graphic != null ? graphic.transform : native.transform;
            var layer = Layer(surface, "ControlSkin");
            layer.transform.SetAsFirstSibling();
            var box = RoundedBox.Attach(layer, false);
            box.RadiusOverride = control.Switch ? 5f : 6f;
            box.BorderOverride = 1f;
            box.Fill.color = Color.white;
            // Only a switch's fill catches raycasts. Transparent-mesh culling is turned off for it
            // because its off colour is clear.
            box.Fill.raycastTarget = control.Switch;
            if (control.Switch)
            {
                box.Fill.canvasRenderer.cullTransparentMesh = false;
            }
            box.Refresh();
            Pixels(box.Fill);
            Pixels(box.Border);
            control.Box = box;
            // The native plate and the check graphic are hidden, not removed.
            if (graphic is Image plate)
            {
                Hide(plate);
            }
            if (toggle != null && toggle.graphic is Image check)
            {
                Hide(check);
            }
            // Inner images other than the target graphic are hidden when their lowercased name is
            // selected or background, contains border, or gets the Decoration role. Images whose
            // name contains arrow take the icon colour instead.
            native.GetComponentsInChildren(true, Inner);
            for (int i = 0; i < Inner.Count; i++)
            {
                var image = Inner[i];
                if (Skip(image.transform))
                {
                    continue;
                }
                var lowerName = image.name.ToLowerInvariant();
                if (image != graphic
                    && (lowerName == "selected" || lowerName == "background" || lowerName.Contains("border")
                        || NativeSkinRules.ImageRole(
                            lowerName,
                            image.sprite != null ? image.sprite.name : null,
                            false) == NativeImageRole.Decoration))
                {
                    Hide(image);
                    continue;
                }
                if (lowerName.Contains("arrow"))
                {
                    Keep(image);
                    image.color = Theme.Icon;
                }
            }
            Quiet(native);
            Labels(control);
            if (control.Switch)
            {
                // A switch pad is 36 by 18 and centred on its surface; PlaceSwitch later shifts it
                // sideways toward its labels.
                var pad = (RectTransform)layer.transform;
                pad.anchorMax = pad.anchorMin = new Vector2(
                    0.5f, 0.5f);
                pad.sizeDelta = new Vector2(36f, 18f);
                pad.anchoredPosition = Vector2.zero;
                // The knob is 12 by 10 and pinned to the pad's left middle. Paint slides it with
                // ToggleMath.KnobX using 36, 12 and 3.
                var knob = Layer(layer.transform, "Knob").AddComponent<Image>();
                knob.raycastTarget = false;
                knob.sprite = Shapes.Fill(3f);
                knob.type = Image.Type.Sliced;
                Pixels(knob);
                var thumb = knob.rectTransform;
                thumb.anchorMax = thumb.anchorMin = new Vector2(0f, 0.5f);
                thumb.pivot = new Vector2(0f, 0.5f);
                thumb.sizeDelta = new Vector2(12f, 10f);
                control.Knob = knob;
            }
            else if (control.Tabs != null)
            {
                RoundedBox.Inset((RectTransform)layer.transform, 1f);
            }
            // The palette reflects isOn at build time, and Paint rebuilds it when the on state
            // changes.
            var palette = Palette(control,
                toggle != null && toggle.isOn);
            Retarget(native, box.Fill, palette);
        }

        static void Retarget(Selectable native, Graphic target, ColorBlock palette)
        {
            // The transition is set to None while the target and colours change, and the override
            // sprite is cleared. The new target is then snapped at once to the normal or disabled
            // colour instead of fading in.
            native.transition = Selectable.Transition.None;
            native.targetGraphic = target;
            if (target is Image image)
            {
                image.overrideSprite = null;
            }
            native.colors = palette;
            native.transition = Selectable.Transition.ColorTint;
            target.CrossFadeColor(
                native.IsInteractable()
                    ? palette.normalColor
                    : palette.disabledColor,
                0f,
                true,
                true);
        }

        // Turns off the game's own text and image colour scripts on a restyled control.
        void Quiet(Selectable native)
        {
            // ButtonTextColor is disabled whenever it is on. ButtonImageColor is disabled only
            // when the image it drives has already been taken over by Keep. Each disable files a
            // step that turns it back on.
            var textColor = native.GetComponent<ButtonTextColor>();
            if (textColor != null && textColor.enabled)
            {
                Note(textColor, () =>
                {
                    if (textColor != null)
                    {
                        textColor.enabled = true;
                    }
                });
                textColor.enabled = false;
            }
            var imageColor = native.GetComponent<ButtonImageColor>();
            if (imageColor != null && imageColor.enabled && imageColor.m_image != null
                && _kept.Contains(imageColor.m_image))
            {
                Note(imageColor, () =>
                {
                    if (imageColor != null)
                    {
                        imageColor.enabled = true;
                    }
                });
                imageColor.enabled = false;
            }
        }

        void Labels(Control control)
        {
            var native = control.Native;
            // For tab buttons, a child named Selected marks a separate graphic. Only in that case
            // are inactive children collected too, so texts under a hidden Selected are found.
            var tabGraphic = control.Tabs != null
                ? native.transform.Find("Selected")
                : null;
            native.GetComponentsInChildren(tabGraphic != null, InnerTexts);
            var candidates = new List<TMP_Text>();
            for (int i = 0; i < InnerTexts.Count; i++)
            {
                var text = InnerTexts[i];
                if (Skip(text.transform))
                {
                    continue;
                }
                if (tabGraphic == null || !text.transform.IsChildOf(tabGraphic))
                {
                    candidates.Add(text);
                }
            }
            // Texts under Selected become labels only if the tab has none elsewhere. Otherwise
            // they are disabled, journaled and marked seen.
            if (tabGraphic != null)
            {
                bool hasText = candidates.Count > 0;
                for (int t = 0; t < InnerTexts.Count; t++)
                {
                    var text = InnerTexts[t];
                    if (!text.transform.IsChildOf(tabGraphic) || Skip(text.transform))
                    {
                        continue;
                    }
                    if (!hasText)
                    {
                        candidates.Add(text);
                        continue;
                    }
                    bool shown = text.enabled;
                    Note(text, () =>
                    {
                        if (text != null)
                        {
                            text.enabled = shown;
                        }
                    });
                    text.enabled = false;
                    _seen.Add(text);
                }
            }
            // Each label's colour is journaled here because Paint recolours labels whenever the
            // state changes.
            foreach (var text in candidates)
            {
                var colour = text.color;
                Note(text, () =>
                {
                    if (text != null)
                    {
                        text.color = colour;
                    }
                });
                _labels.Add(text);
            }
            control.Labels = candidates.ToArray();
        }

        static ColorBlock Palette(Control control, bool on)
        {
            var colors = ColorBlock.defaultColorBlock;
            colors.fadeDuration = 0.08f;
            // Tabs are clear at rest and when selected, with Theme.Soft of the plate at 0.5 on
            // hover and press. Paint's border and label colours show which tab is selected.
            if (control.Tabs != null)
            {
                colors.normalColor = Color.clear;
                colors.highlightedColor = Theme.Soft(Theme.Plate, 0.5f);
                colors.selectedColor = Color.clear;
                colors.pressedColor = Theme.Soft(Theme.Plate, 0.5f);
                colors.disabledColor = Theme.Plate;
                return colors;
            }
            colors.normalColor = on ? Theme.AccentSoft : Theme.Raised;
            colors.highlightedColor = Theme.Track;
            colors.selectedColor = Theme.Track;
            colors.pressedColor = Theme.AccentSoft;
            colors.disabledColor = Theme.DisabledFill;
            // Switches have an accent fill when on and a clear one when off, with Soft accents on
            // hover and press.
            if (control.Switch)
            {
                colors.normalColor = on ? Theme.Accent : Color.clear;
                colors.highlightedColor = on
                    ? Theme.Soft(Theme.Accent, 0.8f)
                    : Theme.Track;
                colors.selectedColor = colors.highlightedColor;
                colors.pressedColor = on
                    ? Theme.Soft(Theme.Accent, 0.6f)
                    : Theme.AccentSoft;
            }
            return colors;
        }

        void Slider(Slider slider)
        {
            // A Filled fill keeps its sprite and type and only changes colour, because Shape would
            // set the type to Sliced. Any other fill, or none at all, goes through Shape, which
            // ignores null.
            var fill = slider.fillRect != null ? slider.fillRect.GetComponent<Image>() : null;
            if (fill != null && fill.type == Image.Type.Filled)
            {
                Keep(fill);
                fill.color = Theme.Accent;
            }
            else
            {
                Shape(fill, Theme.Accent, 2f);
            }
            if (slider.handleRect != null)
            {
                // The native handle is blanked and a thin cursor inside it takes the tint.
                var thumb = slider.targetGraphic;
                var colors = slider.colors;
                var transition = slider.transition;
                // Sweep calls this outside Style, so this step goes into the primary journal with
                // the slider as its owner.
                Note(slider, () =>
                {
                    if (slider == null)
                    {
                        return;
                    }
                    slider.transition = Selectable.Transition.None;
                    slider.targetGraphic = thumb;
                    slider.colors = colors;
                    slider.transition = transition;
                });
                Hide(slider.handleRect.GetComponent<Image>());
                var cursor = Layer(slider.handleRect, "SliderCursor").AddComponent<Image>();
                cursor.raycastTarget = false;
                // The cursor is 3 by 14 on a horizontal slider and 14 by 3 on a vertical one,
                // centred in the handle.
                bool column = slider.direction == UnityEngine.UI.Slider.Direction.BottomToTop
                    || slider.direction == UnityEngine.UI.Slider.Direction.TopToBottom;
                cursor.rectTransform.anchorMin = cursor.rectTransform.anchorMax = new Vector2(
                    0.5f, 0.5f);
                cursor.rectTransform.sizeDelta = column
                    ? new Vector2(14f, 3f) : new Vector2(3f, 14f);
                Shape(cursor, Color.white, 0f);
                // The white cursor becomes the tint target, so the palette colour shows unchanged.
                slider.targetGraphic = cursor;
                var tint = ColorBlock.defaultColorBlock;
                tint.normalColor = Theme.Text;
                tint.selectedColor = tint.pressedColor = tint.highlightedColor = Theme.Accent;
                tint.disabledColor = Theme.Faint;
                tint.fadeDuration = 0.08f;
                slider.colors = tint;
                slider.transition = Selectable.Transition.ColorTint;
            }
            // Last, the slider's own image and any child named Background or Track become track
            // shapes. The fill and handle were kept above, so they are skipped.
            slider.GetComponentsInChildren(true, Inner);
            for (int i = 0; i < Inner.Count; i++)
            {
                var image = Inner[i];
                if (!_kept.Contains(image) && !Skip(image.transform)
                    && (image.transform == slider.transform
                        || image.name == "Background" || image.name == "Track"))
                {
                    Shape(image, Theme.Track, 2f);
                }
            }
        }

        void Scrollbar(Scrollbar bar)
        {
            // Plain scrollbar: track and handle are reshaped with fixed colours, and the
            // transition is left as it was.
            Shape(bar.GetComponent<Image>(), Theme.ScrollTrack, 6f);
            if (bar.handleRect != null)
            {
                Shape(bar.handleRect.GetComponent<Image>(), Theme.Border, 6f);
            }
        }

        // Repaint every frame what the game assigns continuously: ownership and hover state
        // change without a new native selectable.
        void LateUpdate()
        {
            try
            {
                // A changed global count triggers a sweep only when SweepNeeded judges this
                // window's own count to have changed. Otherwise the new count is just recorded, so
                // growth elsewhere in the scene costs one OwnCount.
                int count = Selectable.allSelectableCount;
                if (count != _selectables)
                {
                    if (_started && VanillaSkin.On)
                    {
                        if (NativeSkinRules.SweepNeeded(_own, OwnCount()))
                        {
                            Run(true);
                        }
                        else
                        {
                            _selectables = count;
                        }
                    }
                }
                else if (_again >= 0 && Time.frameCount >= _again)
                {
                    // With no count change, a pending follow-up runs once its frame is reached.
                    Run(false);
                }
                // Controls are repainted every frame. An error is logged and the next frame tries
                // again.
                PaintControls();
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        void PaintControls()
        {
            if (_controls.Count == 0)
            {
                return;
            }
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            // Runs in reverse so RemoveAt leaves unvisited entries in place. A control whose
            // native is gone, or whose painting threw, has its journal put back and is dropped.
            // Passive controls are skipped.
            for (int i = _controls.Count - 1; i >= 0; i--)
            {
                var control = _controls[i];
                try
                {
                    if (control.Native != null)
                    {
                        if (!control.Passive)
                        {
                            PlaceSwitch(control);
                            Paint(control, selected);
                        }
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Warn(e);
                }
                SkinJournal.Restore(control.Undo);
                _controls.RemoveAt(i);
            }
        }

        // Parks the switch at the right edge of its labels; without labels it stays centred.
        static void PlaceSwitch(Control control)
        {
            RectTransform pad;
            if (!control.Switch || control.Box == null)
            {
                return;
            }
            // The pad is anchored at the centre, so its x offset is measured from the parent
            // rect's centre.
            pad = (RectTransform)control.Box.transform;
            var parent = (RectTransform)pad.parent;
            float centre = parent.rect.center.x;
            float? reach = null;
            for (int i = 0; i < control.Labels.Length; i++)
            {
                var label = control.Labels[i];
                if (label == null)
                {
                    continue;
                }
                // Corner 3 is the label's bottom-right, so its x in parent space is the label's
                // right edge. SwitchX turns that into a position for a 36-wide pad, and the
                // largest value across labels wins.
                label.rectTransform.GetWorldCorners(Corners);
                float local = NativeSkinRules.SwitchX(
                    parent.InverseTransformPoint(Corners[3]).x, 36f);
                reach = reach.HasValue ? Mathf.Max(reach.Value, local) : local;
            }
            // Example: a parent centre of x 50 and a reach of 170 give an anchoredPosition of
            // (120, 0). With no live labels the offset stays 0.
            var want = new Vector2(reach.GetValueOrDefault(centre) - centre, 0f);
            // Written only when it differs, so an unchanged pad is not reassigned every frame.
            if (pad.anchoredPosition != want)
            {
                pad.anchoredPosition = want;
            }
        }

        static void Paint(Control control, GameObject selected)
        {
            var native = control.Native;
            bool tab = control.Tabs != null;
            // A tab counts as selected when TabSelected matches the handler's active tab with this
            // index.
            bool tabSelected = tab && NativeSkinRules.TabSelected(
                control.Tabs.GetActiveTab(), control.TabIndex);
            bool focused = selected == native.gameObject;
            bool interactable = native.IsInteractable();
            bool on = control.Toggle != null && control.Toggle.isOn;
            // State folds on, focus, interactable and tab selection into one int. An unchanged
            // state returns at once, so per-frame calls cost little.
            int state = NativeSkinRules.State(on, focused, interactable, tabSelected);
            if (state == control.State)
            {
                return;
            }
            // Bit 0 of the stored state is compared with on, and the palette is rebuilt only when
            // they differ. Example: a state with bit 0 set followed by the toggle turning off
            // gives tint true. On the first paint State is -1, so nothing is rebuilt, since Build
            // set the palette already.
            bool tint = control.State >= 0 && ((control.State & 1) != 0) != on;
            control.State = state;
            if (tint)
            {
                native.colors = Palette(control, on);
            }
            if (tab)
            {
                // Tab border: text colour when focused, plate border when selected, otherwise
                // clear. Labels go heading, text, dim or faint in that order of precedence.
                control.Box.Border.color = focused
                    ? Theme.Text
                    : tabSelected
                        ? Theme.PlateBorder : Color.clear;
                var content = tabSelected
                    ? Theme.Heading
                    : focused ? Theme.Text
                    : interactable ? Theme.TextDim : Theme.Faint;
                foreach (var label in control.Labels)
                {
                    if (label != null)
                    {
                        label.color = content;
                    }
                }
                return;
            }
            var stroke = focused ? Theme.Accent : Theme.Border;
            if (control.Switch)
            {
                // Switches use an accent stroke when on or focused, and the knob moves to the on
                // or off end.
                stroke = (on || focused) ? Theme.Accent : Theme.TextDim;
                control.Knob.color = !interactable
                    ? Theme.Faint : on
                        ? Theme.OnAccent : Theme.TextDim;
                control.Knob.rectTransform.anchoredPosition = new Vector2(
                    ToggleMath.KnobX(on ? 1f : 0f, 36f, 12f, 3f), 0f);
            }
            control.Box.Border.color = interactable ? stroke : Theme.DisabledLine;
            var idle = focused
                ? Theme.Heading
                : interactable ? Theme.Text : Theme.Faint;
            foreach (var label in control.Labels)
            {
                if (label != null)
                {
                    // A PlatformUserID label inside a session player entry stays dim while
                    // interactable.
                    label.color = interactable && label.name == "PlatformUserID"
                        && label.GetComponentInParent<SessionPlayerListEntry>() != null
                            ? Theme.TextDim
                            : idle;
                }
            }
        }

        // One restyled native control and the undo of its own edits.
        sealed class Control
        {
            /// <summary>
            /// Becomes null once destroyed, which makes PaintControls and Prune drop the control.
            /// </summary>
            internal Selectable Native;
            internal Toggle Toggle;
            /// <summary>
            /// The box layer added by the builder; Paint colours its Border.
            /// </summary>
            internal RoundedBox Box;
            /// <summary>
            /// Set only for switches.
            /// </summary>
            internal Image Knob;
            /// <summary>
            /// Texts that Paint recolours and PlaceSwitch measures.
            /// </summary>
            internal TMP_Text[] Labels;
            internal TabHandler Tabs;
            /// <summary>
            /// Position of the button in Tabs.m_tabs, or -1.
            /// </summary>
            internal int TabIndex;
            internal bool Switch;
            /// <summary>
            /// Set by the build builders; PaintControls never paints passive controls.
            /// </summary>
            internal bool Passive;
            /// <summary>
            /// This control's own edits, filed while Style has _into pointing here.
            /// </summary>
            internal readonly List<Action> Undo = new List<Action>();
            /// <summary>
            /// Last painted state; -1 until the first Paint, which therefore always runs in full.
            /// </summary>
            internal int State = -1;
        }
    }
}
