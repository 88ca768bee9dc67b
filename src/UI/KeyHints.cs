/*
 * Draws a key hint bar of Kit chips at the bottom centre of the screen and keeps the game's own
 * hint rows out of its way. Owners push hint models onto a stack. When no owner has pushed one,
 * Pump reads which window context is open at most every quarter second. Reconcile turns either
 * source into rows and redraws only when the row signature changes. A Harmony postfix on the
 * native hint update decides whether the build hint replacement is drawn, centres the native rows
 * on the HUD root, pumps the context and veils the native rows while our bar is visible. A ledger
 * entry added by Init undoes the veils, the row shifts, the event hooks and the drawn bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using CyriBex.Core;
using TMPro;

namespace CyriBex.UI
{
    // A key hint bar whose rows are Kit chips. One model per owner or open context, re-read
    // from the live binds on every refresh; the game's own hint rows are veiled while ours
    // is shown and re-centred on the HUD root.
    public static class KeyHints
    {
        const string RootName = "CyriBex.KeyHints";
        // Distance of the bar from the bottom of the screen.
        const float BottomMargin = KeyHintMath.BarBottom;

        /// <summary>
        /// Which window hints apply when no owner has pushed a model; apart from the ledger reset,
        /// only Pump changes it.
        /// </summary>
        static WindowHintContext _context = WindowHintContext.None;
        static Setting<bool> _on;
        /// <summary>
        /// Native rows moved by CentreRows, each mapped to its anchoredPosition before its first
        /// shift, so RestoreRows can put it back however many times it was moved.
        /// </summary>
        static readonly Dictionary<RectTransform, Vector2> Shifted =
            new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// The six native rows CentreRows considers; the radial hints are not among them.
        /// </summary>
        static readonly GameObject[] HintRows = new GameObject[6];
        /// <summary>
        /// Every native row that gets veiled, in a fixed order so each Veils slot tracks the same
        /// kind of row on every frame.
        /// </summary>
        static readonly GameObject[] VeilRows = new GameObject[7];
        static readonly RowVeil<GameObject>[] Veils = new RowVeil<GameObject>[7];
        /// <summary>
        /// Scratch buffer for GetWorldCorners, used by CentreRows for the HUD root and then for
        /// each graphic.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        static readonly KeyHintStack Stack = new KeyHintStack();
        static GameObject _root;
        /// <summary>
        /// What the bar last drew: BuildSignature for the build replacement, the top owner plus a
        /// row signature otherwise, or null after Remove. Normal signatures always contain the \x1d
        /// separator, so they never equal BuildSignature.
        /// </summary>
        static string _drawn;
        /// <summary>
        /// Unscaled time before which Pump skips re-reading the context; zero makes the next Pump
        /// run.
        /// </summary>
        static float _checked;
        static Harmony _harmony;
        static Func<bool> _buildApplies;
        static Func<Func<string, string>, List<string[]>[]> _buildRows;
        /// <summary>
        /// Set by the native hint update postfix; _buildDirty marks a drawn build bar whose key
        /// texts went stale after a binding or language change.
        /// </summary>
        static bool _showBuild;
        static bool _buildDirty;
        const string BuildSignature = "build";

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("key_hints", "Key hints", true,
                SettingPolicy.Personal, false);
            // Turning the setting on or off redraws or removes the bar at once.
            _on.Changed += Reconcile;
            Keys.BindingsChanged += RefreshBuildBindings;
            Localization.OnLanguageChange += RefreshBuildBindings;
            _harmony = new Harmony("miteren.cyribex.core.keyhints");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "key hint bar");
            // Native rows get their positions and alpha back before the hooks are dropped and the
            // bar is destroyed.
            Ledger.Add("key hint bar", () =>
            {
                RestoreRows();
                for (int i = 0; i < Veils.Length; i++)
                    Veil(ref Veils[i], Veils[i].Row, false);
                HintGraphics.Clear();
                if (_on != null) _on.Changed -= Reconcile;
                _on = null;
                Keys.BindingsChanged -= RefreshBuildBindings;
                Localization.OnLanguageChange -= RefreshBuildBindings;
                _buildApplies = null;
                _buildRows = null;
                _showBuild = false;
                Stack.Clear();
                Panels.Clear();
                _context = WindowHintContext.None;
                Remove();
            });
        }

        // Push an owner's hint model; the newest live owner is drawn.
        public static void Show(string owner, IEnumerable<KeyHint> entries)
        {
            Stack.Show(owner, entries);
            Reconcile();
        }

        public static void Hide(string owner)
        {
            // Reconcile runs only when the stack reports that it actually held the owner.
            if (Stack.Hide(owner)) Reconcile();
        }

        // A replacement supplies the rows drawn while the native build hints are up and
        // the replacement says it applies.
        public static void ReplaceBuildHints(Func<bool> applies,
            Func<Func<string, string>, List<string[]>[]> rows)
        {
            // A later call replaces the earlier pair, and each call adds its own ledger entry.
            _buildApplies = applies;
            _buildRows = rows;
            Ledger.Add("build hint replacement", () =>
            {
                _buildApplies = null;
                _buildRows = null;
                _showBuild = false;
                // With _showBuild cleared, Reconcile falls through to the normal path and replaces
                // the build bar.
                if (_drawn == BuildSignature) Reconcile();
            });
        }

        public static bool Shows(string owner) { return Stack.Has(owner); }
        public static bool Visible => _root != null && _root.activeSelf;
        public static bool Enabled => _on != null && _on.Value;

        public static List<string[]> Rows()
        {
            // The build lines are flattened into one list here, while Reconcile draws each line as
            // its own row.
            if (ShowBuild)
            {
                var combined = new List<string[]>();
                foreach (List<string[]> line in _buildRows(KeyText)) combined.AddRange(line);
                return combined;
            }
            // An owner's model wins over the context; the context entries depend on whether a
            // gamepad is active and whether one of our text fields has typing focus.
            return KeyHintMath.Format(
                Stack.Any ? Stack.Top : WindowHintRules.Entries(_context, ZInput.IsGamepadActive(), KitTextField.Typing),
                KeyText);
        }

        // "native:" ids read the game's own binding; everything else reads our configured key.
        static string KeyText(string id)
        {
            // For example, "native:X" drops the seven-character prefix and asks ZInput for the
            // binding named X. The text is localised when localisation exists, and a null result
            // stays null.
            if (id.StartsWith("native:", StringComparison.Ordinal))
            {
                string text = ZInput.instance?.GetBoundKeyString(id.Substring(7), true);
                return text != null && Localization.instance != null
                    ? Localization.instance.Localize(text) : text;
            }
            return Keys.BindingText(id);
        }

        static bool ShowBuild
        {
            // Owner models and window contexts take precedence over the build replacement, even
            // while the native build hints are up.
            get => _showBuild && !Stack.Any && _context == WindowHintContext.None;
        }

        static void RefreshBuildBindings()
        {
            // Only a drawn build bar needs a redraw; the next Reconcile clears the flag.
            if (_drawn == BuildSignature) _buildDirty = true;
        }

        static void Reconcile()
        {
            if (Enabled && ShowBuild)
            {
                // The build bar is redrawn only when it is first shown or after the bindings or
                // the language changed.
                if (_drawn == BuildSignature && !_buildDirty) return;
                Remove();
                // Set after Remove, which clears it, and before the empty check, so an all-empty
                // build set is remembered and not rebuilt on every call.
                _drawn = BuildSignature;
                _buildDirty = false;
                List<string[]>[] lines = _buildRows(KeyText);
                // When all lines are empty nothing is drawn: _root stays null and Visible is
                // false, so the native rows stay unveiled.
                if (Array.TrueForAll(lines, line => line.Count == 0)) return;

                RectTransform stack = TipParts.Stack(Root.Transform, "BuildHints", false, 6, null);
                VerticalLayoutGroup stackLayout = stack.GetComponent<VerticalLayoutGroup>();
                stackLayout.childForceExpandWidth = false;
                // Centre each line so a paired two-line hint isn't pinned to the left edge.
                stackLayout.childAlignment = TextAnchor.LowerCenter;
                foreach (List<string[]> line in lines)
                    if (line.Count > 0) Row(stack, line, true);
                Build(stack);
                return;
            }
            // No owner model and no context leaves nothing to show.
            if (_on == null || !_on.Value || (!Stack.Any && _context == WindowHintContext.None))
            { Remove(); return; }
            List<string[]> rows = Rows();
            // The top owner is part of the key, so two owners with identical rows still cause a
            // redraw when the top owner changes.
            string signature = Stack.TopOwner + "\x1d" + KeyHintMath.Signature(rows);
            // The _root check means a missing bar is rebuilt even when the signature matches.
            if (_root != null && signature == _drawn) return;
            Remove();
            // Remove has left _drawn null, so an empty row set is evaluated again on the next
            // call.
            if (rows.Count == 0) return;
            Build(Row(Root.Transform, rows, true));
            _drawn = signature;
        }

        internal static GameObject HintRoot => _root;

        static void Remove()
        {
            HintGraphics.Forget(_root);
            // Destroy takes effect only at the end of the frame, so the bar is deactivated first
            // to disappear at once.
            if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            _root = null;
            _drawn = null;
            _buildDirty = false;
        }

        static void Build(RectTransform bar)
        {
            bar.gameObject.name = RootName;
            _root = bar.gameObject;
            // Scaled to the HUD, and never interactable or hit by the pointer.
            _root.AddComponent<HudHintScale>();
            CanvasGroup rows = _root.AddComponent<CanvasGroup>();
            rows.interactable = false;
            rows.blocksRaycasts = false;
            // Anchored and pivoted at the bottom centre, so anchoredPosition.y is the gap above
            // the screen bottom and the bar grows up and sideways from there.
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0);
            bar.pivot = new Vector2(0.5f, 0);
            bar.anchoredPosition = new Vector2(0, BottomMargin);
            // The fitter sizes the bar to its rows, and the immediate rebuild applies that size in
            // this frame instead of at the next layout pass.
            ContentSizeFitter fitter = bar.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            LayoutRebuilder.ForceRebuildLayoutImmediate(bar);
        }

        static readonly List<KitPanel> Panels = new List<KitPanel>();

        internal static void Register(KitPanel panel)
        {
            if (!Panels.Contains(panel)) Panels.Add(panel);
            // Resetting _checked makes the next Pump re-read the context without waiting out its
            // throttle.
            _checked = 0;
        }

        internal static void Unregister(KitPanel panel)
        {
            Panels.Remove(panel);
            _checked = 0;
        }

        internal static void Pump()
        {
            // Unscaled time keeps the check running while the game's time scale is zero.
            if (_on == null || Time.unscaledTime < _checked) return;
            _checked = Time.unscaledTime + 0.25f;
            _context = Context();
            Reconcile();
        }

        // Whether the local player's current weapon counts as the hammer for hint purposes.
        static bool HammerHints => WindowHintRules.Hammer(Player.m_localPlayer?.GetCurrentWeapon()?.m_shared?.m_name);

        public static void RefreshNativeGraphics()
        {
            HintGraphics.Clear();
        }

        static WindowHintContext Context()
        {
            // The first matching check wins. Place mode without the hammer gives None even over
            // our windows, an open backdrop beats every later check, and the inventory outranks
            // piece selection.
            if (Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode() && !HammerHints)
                return WindowHintContext.None;
            // An open backdrop means one of our modal windows is up.
            if (KitBackdrop.AnyOpen) return WindowHintContext.Window;
            // Only an active, non-HUD panel with something selectable in it counts as open.
            bool owned = false;
            foreach (KitPanel owner in Panels)
            {
                if (owner != null && owner.gameObject.activeInHierarchy && !owner.Hud
                    && owner.GetComponentInChildren<Selectable>() != null)
                { owned = true; break; }
            }
            if (!owned) return WindowHintContext.None;
            if (MapHide.MapOpen) return WindowHintContext.None;
            if (InventoryGui.IsVisible())
            {
                InventoryGui inv = InventoryGui.instance;
                // Any of the inventory's inner panels counts as a window; otherwise the plain
                // inventory hints apply.
                bool inWindow = inv.IsSkillsPanelOpen || inv.IsTrophisPanelOpen
                    || inv.IsAchievementsPanelOpen || inv.IsTextPanelOpen;
                return inWindow ? WindowHintContext.Window : WindowHintContext.Inventory;
            }
            if (Hud.IsPieceSelectionVisible()) return WindowHintContext.Build;
            // A set FejdStartup.instance selects the character hints; otherwise the generic window
            // hints apply.
            return FejdStartup.instance != null ? WindowHintContext.Characters : WindowHintContext.Window;
        }

        // One hint per entry: its description label followed by its cap. Public so panels
        // that restate the same controls can use the same model.
        public static RectTransform Row(Transform parent, IList<string[]> rows, bool strip = false)
        {
            // The strip gets 16px lateral padding and a fixed 44px height; other rows have none.
            RectOffset pad = strip ? new RectOffset(16, 16, 0, 0) : new RectOffset();
            // The strip gets lateral padding and a fixed height; other rows size to their content.
            RectTransform bar = TipParts.Stack(parent, "CyriBex.Hints", true, KeyHintMath.Gap, pad);
            bar.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            if (strip) TipParts.Size(bar, 0, 0, KeyHintMath.StripHeight);
            if (rows == null) return bar;
            foreach (string[] item in rows)
            {
                // Each item is a key id followed by a label; null items and items with fewer than
                // two entries are skipped.
                if (item == null || item.Length < 2) continue;
                RectTransform cell = TipParts.Stack(bar, "Hint", true, KeyHintMath.PairGap, null);
                cell.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
                if (!string.IsNullOrEmpty(item[1]))
                {
                    // The label is localised under a key built from its slug and falls back to its
                    // own text; an empty label leaves only the cap.
                    TipParts.Label(cell, "Text", Lang.Derived("hint." + LangRules.Slug(item[1]), item[1]), KeyHintMath.LabelSize,
                        Theme.Text, false, false, false, TextAlignmentOptions.Left);
                }
                Cap(cell, KeyHintMath.ChipCap(item[0]));
            }
            HudText.StyleChildren(bar);
            return bar;
        }

        // A chip carrying the cap text, so the hint follows the theme like the buttons it names.
        // It is not navigable and does not catch the pointer.
        public static RectTransform Cap(Transform parent, string text)
        {
            KitChip chip = Kit.Chip(parent, KeyHintMath.ChipCap(text), null);
            chip.Readout = true;
            chip.navigation = new Navigation { mode = Navigation.Mode.None };
            chip.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            RectTransform ct = (RectTransform)chip.transform;
            // A minimum width equal to the height keeps short caps at least square.
            TipParts.Size(ct, 0, 0, KeyHintMath.CapHeight).minWidth = KeyHintMath.CapHeight; // cap height
            return ct;
        }

        // One cap per key of a combo.
        public static RectTransform Caps(Transform parent, string combo)
        {
            RectTransform strip = TipParts.Stack(parent, "Caps", true, KeyHintMath.CapGap, null);
            strip.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            foreach (string cap in KeyHintMath.Caps(combo)) Cap(strip, cap);
            return strip;
        }

        static void RestoreRows()
        {
            // Rows destroyed since they were shifted compare equal to null and are skipped.
            foreach (KeyValuePair<RectTransform, Vector2> row in Shifted)
                if (row.Key != null) row.Key.anchoredPosition = row.Value;
            Shifted.Clear();
        }

        static bool Veiled(GameObject row)
        {
            // Compares by reference against the row each veil slot last recorded.
            for (int i = 0; i < Veils.Length; i++) if (ReferenceEquals(row, Veils[i].Row)) return true;
            return false;
        }

        static void Veil(ref RowVeil<GameObject> veil, GameObject row, bool hidden)
        {
            // The veil state reports whether the row or the hidden flag changed since the last
            // call, so unchanged frames touch no components.
            if (!veil.Changed(row, hidden) || row == null) return;
            CanvasGroup group = row.GetComponent<CanvasGroup>();
            if (group == null)
            {
                // A row with no CanvasGroup is already fully shown, so unveiling it needs no
                // group.
                if (!hidden) return;
                group = row.AddComponent<CanvasGroup>();
            }
            group.alpha = hidden ? 0 : 1;
            // Blocking raycasts only while shown means a veiled row cannot catch clicks.
            group.blocksRaycasts = !hidden;
        }

        // A native row counts as shown when it is active and not veiled to zero alpha.
        internal static bool Shown(GameObject row)
        {
            if (row == null || !row.activeInHierarchy) return false;
            CanvasGroup group = row.GetComponent<CanvasGroup>();
            return group == null || group.alpha > 0;
        }

        // Keeps the bar at the HUD root's scale and at its bottom margin.
        [DefaultExecutionOrder(-100)]
        sealed class HudHintScale : MonoBehaviour
        {
            void LateUpdate()
            {
                // k is the parent's world scale; rel is the HUD root's scale relative to it, or 1
                // while the HUD shell is inactive.
                RectTransform r = (RectTransform)transform; float k = r.parent.lossyScale.y;
                Transform host = HudShell.Active && Hud.instance != null ? Hud.instance.m_rootObject.transform : null;
                float rel = host != null ? HudMatchRules.RelativeScale(host.lossyScale.y, k) : 1f;
                Vector3 want = Vector3.one * rel;
                // The bar is written only past small tolerances, so a steady bar is not dirtied on
                // every frame.
                if ((r.localScale - want).sqrMagnitude > 1e-6f) r.localScale = want;
                // The margin scales with the bar; for example, rel 1.5 puts the bar 1.5 times
                // BottomMargin above the bottom.
                float targetY = BottomMargin * rel;
                if (Mathf.Abs(r.anchoredPosition.y - targetY) > 0.01f)
                    r.anchoredPosition = new Vector2(0f, targetY);
            }
        }

        static void CentreRows(global::KeyHints hints)
        {
            if (!HudShell.Active || Hud.instance == null)
            {
                // Without the HUD shell, any shifted rows go back to their recorded positions.
                if (Shifted.Count > 0) RestoreRows();
                return;
            }
            // Centre the visible content of each native hint row on the HUD root.
            ((RectTransform)Hud.instance.m_rootObject.transform).GetWorldCorners(Corners);
            // Corners 0 and 2 are bottom-left and top-right, so target is the HUD root's
            // horizontal centre in world space. It is read before Corners is reused for each
            // graphic below.
            float target = (Corners[0].x + Corners[2].x) * 0.5f;
            HintRows[0] = hints.m_buildHints; HintRows[1] = hints.m_combatHints;
            HintRows[2] = hints.m_fishingHints; HintRows[3] = hints.m_barberHints;
            HintRows[4] = hints.m_inventoryHints; HintRows[5] = hints.m_inventoryWithContainerHints;
            for (int i = 0; i < HintRows.Length; i++)
            {
                GameObject row = HintRows[i];
                RectTransform rt = row != null ? row.transform as RectTransform : null;
                if (rt == null) continue;
                // Build hints are centred only while the hammer counts; otherwise a shifted build
                // row is put back and forgotten.
                if (i == 0 && !HammerHints)
                { // build hints outside hammer use go back to where they were
                    if (Shifted.TryGetValue(rt, out Vector2 original)) { rt.anchoredPosition = original; Shifted.Remove(rt); }
                    continue;
                }
                // Inactive rows, and rows veiled under our visible bar, are left where they are.
                if (!row.activeInHierarchy || (Visible && Veiled(row))) continue;
                float left = float.MaxValue, right = float.MinValue;
                foreach (Graphic g in HintGraphics.Of(row))
                {
                    // Disabled graphics and graphics with alpha under 0.05 do not widen the row's
                    // extent.
                    if (g == null || !g.isActiveAndEnabled || g.color.a < .05f) continue;
                    float a, b;
                    TMP_Text text = g as TMP_Text;
                    // Text rects are wider than the glyphs inside them, so text uses its rendered
                    // bounds; blank labels are skipped.
                    if (text != null)
                    {
                        if (string.IsNullOrEmpty(text.text) || text.textBounds.size.x <= 0) continue;
                        Vector3 min = text.rectTransform.TransformPoint(text.textBounds.min);
                        Vector3 max = text.rectTransform.TransformPoint(text.textBounds.max);
                        a = min.x; b = max.x;
                    }
                    else { g.rectTransform.GetWorldCorners(Corners); a = Corners[0].x; b = Corners[2].x; }
                    left = Mathf.Min(left, Mathf.Min(a, b)); right = Mathf.Max(right, Mathf.Max(a, b));
                }
                if (left > right) continue; // nothing visible in this row
                // For example, a HUD centre at x 960 and content from 100 to 700 gives a centre of
                // 400 and a delta of 560. Shifts under one unit are skipped.
                float delta = target - (left + right) * 0.5f;
                if (Mathf.Abs(delta) < 1f) continue;
                // Only the first shift records the original position, so later shifts still
                // restore to the place before any shift.
                if (!Shifted.ContainsKey(rt)) Shifted[rt] = rt.anchoredPosition;
                // The shift is applied in world space to match the world-space extents measured
                // above.
                rt.position += new Vector3(delta, 0f, 0f);
            }
        }

        static class Patches
        {
            [HarmonyPatch(typeof(global::KeyHints), "Awake"), HarmonyPostfix]
            static void Rebuilt() { RestoreRows(); HintGraphics.Clear(); }

            [HarmonyPatch(typeof(global::KeyHints), "ApplySettings"), HarmonyPostfix]
            static void Bindings() { HintGraphics.Clear(); RefreshBuildBindings(); }

            [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetBoundKeyString)), HarmonyPostfix]
            static void BoundKey(ZInput __instance, string name, ref string __result)
            {
                // A missing-binding result becomes the display text of the first plain binding
                // of that button, or an empty cap when there is none.
                if (__result == null || !__result.StartsWith(KeyHintMath.MissingBinding, StringComparison.Ordinal)) return;
                // Cleared first, so every early return below yields an empty cap instead of the
                // missing-binding text.
                __result = "";
                ZInput.ButtonDef button;
                if (__instance == null || name == null || !__instance.m_buttons.TryGetValue(name, out button)
                    || button.ButtonAction == null) return;
                // Composite bindings and their parts are skipped. The first plain binding with a
                // path supplies the text, without its interaction names.
                foreach (UnityEngine.InputSystem.InputBinding binding in button.ButtonAction.bindings)
                    if (!binding.isComposite && !binding.isPartOfComposite
                        && !string.IsNullOrEmpty(binding.effectivePath))
                    { __result = binding.ToDisplayString(UnityEngine.InputSystem.InputBinding.DisplayStringOptions.DontIncludeInteractions); break; }
            }

            [HarmonyPatch(typeof(global::KeyHints), "OnDestroy"), HarmonyPostfix]
            static void Destroyed()
            { RestoreRows(); HintGraphics.Clear(); _showBuild = false;
                if (_drawn == BuildSignature) Reconcile(); }

            [HarmonyPatch(typeof(global::KeyHints), "UpdateHints"), HarmonyPostfix]
            static void Update(global::KeyHints __instance)
            {
                // The replacement applies only when the setting is on, the native build row is
                // active and the replacement says it applies.
                bool show = Enabled && __instance.m_buildHints.activeSelf
                    && (_buildApplies?.Invoke() ?? false);
                // Reconcile runs on a change or on stale keys before Visible is read, so the veils
                // set below match the bar drawn in this frame.
                if (show != _showBuild || _buildDirty) { _showBuild = show; Reconcile(); }
                CentreRows(__instance);
                Pump();
                // The native rows are veiled while our bar is visible.
                bool hidden = Visible;
                VeilRows[0] = __instance.m_buildHints;
                VeilRows[1] = __instance.m_combatHints;
                VeilRows[2] = __instance.m_fishingHints;
                VeilRows[3] = __instance.m_barberHints;
                VeilRows[4] = __instance.m_radialHints;
                VeilRows[5] = __instance.m_inventoryHints;
                VeilRows[6] = __instance.m_inventoryWithContainerHints;
                for (int i = 0; i < VeilRows.Length; i++)
                    Veil(ref Veils[i], VeilRows[i], hidden);
            }
        }
    }
}
