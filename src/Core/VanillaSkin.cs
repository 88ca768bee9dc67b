/*
 * Restyles the game's inventory, crafting, character-info and tooltip windows, and its HUD message
 * popups, with rounded theme sprites, and records almost every change as an undo delegate so the
 * game's look can be put back. Init registers the Harmony patches and the toggle. Refresh always
 * restores before it applies to the live InventoryGui, so edits never pile up on top of earlier
 * ones. Edits to long-lived objects go to the shared Undo list. Grid cells and transient recipe
 * rows, which the game rebuilds, each keep their own undo delegate in Live, keyed by their
 * transform. While _applied is true, postfixes on the grid, recipe list, tooltip and message
 * updates skin newly built content, and nested MonoBehaviours keep panels, tabs and messages in
 * step each frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Core
{
    // Restyles the vanilla inventory, crafting and tooltip windows from Theme:
    // rounded boxes, flat fills, thin bars. Every edit is recorded so that
    // Restore puts the game's own look back.
    public static class VanillaSkin
    {
        /// <summary>
        /// Undo delegates for edits to long-lived objects such as window backgrounds, buttons, the
        /// recipe-row prefab and labels; each Restore hands the whole list to SkinJournal.Restore.
        /// </summary>
        private static readonly List<Action> Undo = new List<Action>();
        /// <summary>
        /// One undo delegate per skinned grid cell or transient recipe row. A destroyed key
        /// compares equal to null under Unity's overloaded equality, and PruneLive and Restore rely
        /// on that to skip or drop it.
        /// </summary>
        private static readonly Dictionary<Transform, Action> Live = new Dictionary<Transform, Action>();
        /// <summary>
        /// For each grid, remembers the child count and last child seen, so Slots can skip grids
        /// whose cells have not changed since the last pass.
        /// </summary>
        private static readonly SkinnedSlots<InventoryGrid, Transform> Skinned =
            new SkinnedSlots<InventoryGrid, Transform>();
        /// <summary>
        /// The player's restyle toggle; it stays null until Init runs, which is why On, Refresh and
        /// the Awake patch all check it.
        /// </summary>
        private static Setting<bool> _on;
        /// <summary>
        /// Set only at the end of a full Apply and cleared by Restore. The grid, row, tooltip,
        /// unlock and popup hooks do nothing themed while it is false.
        /// </summary>
        private static bool _applied;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("restyle", "Restyle game windows", true, SettingPolicy.Personal, false);
            // Flipping the toggle restores and reapplies at once, with no restart.
            _on.Changed += Refresh;
            var harmony = new Harmony("miteren.cyribex.core.skin");
            // Registers every attributed method in the nested Patches class.
            harmony.PatchAll(typeof(Patches));
            // The tooltip hook is looked up by name and by its single GameObject parameter. If no
            // such method exists, tooltips are not restyled and Init carries on.
            var tip = AccessTools.Method(typeof(UITooltip), "OnHoverStart", new[] { typeof(GameObject) });
            if (tip != null)
                harmony.Patch(tip,
                              postfix: new HarmonyMethod(typeof(VanillaSkin), nameof(TipShown)));
            LedgerTrack.Patch(harmony, "vanilla skin");
            // Both restore callbacks are registered by name with the ledger before the
            // settings-window skin starts.
            Ledger.Add("item slot geometry", CyriBex.UI.ItemSlotSizing.Restore);
            Ledger.Add("vanilla skin", Restore);
            // The mark records the ledger's position. If SettingsSkin.Init throws, UndoSince
            // undoes only what was registered after the mark, which leaves the slot geometry and
            // vanilla skin entries in place, and the failure is logged once.
            int mark = Ledger.Mark();
            try { SettingsSkin.Init(); }
            catch (Exception e)
            {
                Ledger.UndoSince(mark, m => MwLog.Warn(m));
                MwLog.WarnOnce("settings-skin-init", "Settings window restyle unavailable: " + e.Message);
            }
            // Applies the skin immediately when the toggle is on and an inventory window already
            // exists.
            Refresh();
        }

        // true while the vanilla window carries the Theme
        public static bool Applied { get { return _applied; } }
        /// <summary>
        /// False both before Init and while the toggle is off.
        /// </summary>
        internal static bool On { get { return _on != null && _on.Value; } }

        // raised after every apply or restore
        internal static event Action Switched;

        // Sizes a slot created outside the grid's own update and skins it
        // while the skin is on.
        public static void SkinSlot(Transform slot)
        {
            // Cell sizing happens whether or not the skin is on, so cells made outside the grid
            // update still get the item-slot geometry.
            if (slot != null) CyriBex.UI.ItemSlotSizing.Cell(slot);
            // Slot skips a cell that already carries a border ring, so calling this twice is
            // harmless.
            if (_applied && slot != null) Slot(slot);
        }

        private static void Refresh()
        {
            // Restoring first means Apply always captures the game's values, not themed ones.
            // Applying twice without this would record the skin as the original.
            Restore();
            if (_on != null && _on.Value && InventoryGui.instance != null)
                Apply(InventoryGui.instance);
            // Subscribers hear about every refresh, including one that only restored because the
            // toggle is off or no inventory exists.
            Action on = Switched;
            if (on != null) on();
        }

        private static void Restore()
        {
            // Long-lived edits are undone by SkinJournal from the shared list.
            SkinJournal.Restore(Undo);
            // Walks a snapshot of Live. Entries whose cell or row has been destroyed are skipped,
            // because their objects, and so their edits, are already gone. A delegate that throws
            // costs only its own entry.
            foreach (KeyValuePair<Transform, Action> slot in new List<KeyValuePair<Transform, Action>>(Live))
                if (slot.Key != null)
                    try { slot.Value(); }
                    catch (Exception) { }   // a stale entry only costs its own edits
            // After the per-instance undos have run, Live, the applied flag and the grid memory
            // are reset. The next Apply then re-skins every grid, even one whose child count is
            // unchanged.
            Live.Clear();
            _applied = false;
            Skinned.Clear();
        }

        private static void DestroyDetached(GameObject go)
        {
            if (go == null) return;
            // Detach before Destroy, because Destroy only takes effect at the end of the frame.
            // Once detached, the object leaves the hierarchy at once. A Restore followed by an
            // Apply in the same frame would otherwise still find the old "CyriBex.Border" or bar
            // child and treat the slot or row as already skinned.
            go.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(go);
        }

        // drops the entries whose slot or row has been destroyed
        private static void PruneLive()
        {
            // Destroyed keys are collected first and removed afterwards, because removing them
            // while enumerating Keys would invalidate the enumerator.
            var dead = new List<Transform>();
            foreach (Transform k in Live.Keys)
                if (k == null) dead.Add(k);
            foreach (Transform k in dead) Live.Remove(k);
        }

        /// <summary>
        /// Skins the player and container panels, the info panel, both grids, the take-all and
        /// stack-all buttons, and then the crafting panel. Every helper records its undo before it
        /// changes anything. If the crafting panel is missing, the method returns before setting
        /// _applied, so the per-frame hooks stay idle.
        /// </summary>
        private static void Apply(InventoryGui gui)
        {
            foreach (RectTransform root in new[] { gui.m_player, gui.m_container })
            {
                if (root == null) continue;
                // Each side panel's background becomes a theme panel whose corners follow its size
                // through PanelState.
                Panel(Find(root, "Bkg"));
                foreach (string p in new[] { "Armor/bkg", "Weight/bkg" })
                    Box(Find(root, p), Theme.Raised, Theme.Line, Theme.Radius, 1f);
                // The weight block's own image goes transparent, so only the rounded box on its
                // bkg child shows.
                Clear(Find(root, "Weight"));
                // Includes inactive labels. Text already in the heading font keeps it, and the
                // rest take the body font.
                foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
                    if (t.font != Theme.HeadingFont) Font(t, Theme.BodyFont);
            }
            Info(gui.m_infoPanel);
            // Cells present now are skinned here. Cells built later reach Slots through the grid's
            // UpdateGui postfix.
            foreach (InventoryGrid grid in new[]
                { gui.m_playerGrid, gui.m_containerGrid })
                Slots(grid);
            Secondary(gui.m_takeAllButton);
            Secondary(gui.m_stackAllButton);
            RectTransform c = gui.m_crafting;
            if (c == null) return;
            Panel(Find(c, "Bkg"));
            Heading(Find(c, "topic"));
            foreach (Button t in new[] { gui.m_tabCraft, gui.m_tabUpgrade })
                Tab(t);
            Solid(Find(c, "TabsButtons/TabBorder"), Theme.Line);   // a divider instead
            // A clear fill with a thin line border frames the recipe list.
            Box(Find(c, "RecipeList/Recipes"), Color.clear, Theme.Line, Theme.RadiusWindow, 1f);
            // Pads the list's mask so the rows clip inside the frame's rounded corners.
            InsetViewport(Find(c, "RecipeList/Recipes"));
            Scroll(gui.m_recipeListScroll);
            // The prefab's edits go to Undo. Rows later instantiated from it already carry the
            // bar, so Row's marker check skips them.
            Row(gui.m_recipeElementPrefab != null ? gui.m_recipeElementPrefab.transform : null);
            foreach (Transform row in gui.m_recipeListRoot)            // instances built before us
                Row(row, true);
            Box(Find(c, "Decription"), Color.clear, Theme.Line, Theme.RadiusWindow, 1f);
            Readable(Find(c, "Decription/Name"));
            Clear(Find(c, "Decription/requirements"));
            // The requirement icons are shrunk to three quarters and laid out again in a centred
            // row.
            var reqs = Find(c, "Decription/requirements") as RectTransform;
            if (reqs != null)
            {
                Vector3 requirementScale = reqs.localScale;
                // The original scale is recorded before the change, so Restore puts it back.
                Undo.Add(() =>
                {
                    if (reqs != null)
                        reqs.localScale = requirementScale;
                });
                reqs.localScale = Vector3.one * 0.75f;
                // lay the scaled requirements out side by side, centred
                float full = 0f;
                foreach (RectTransform child in reqs)
                    full += child.rect.width * child.localScale.x;
                full += Mathf.Max(0, reqs.childCount - 1) * 5.3333335f;
                // The first left edge sits half the row's width left of centre. With the numbers
                // above, that is the centre minus about 95.33.
                float x = reqs.rect.center.x - full * 0.5f;
                foreach (RectTransform child in reqs)
                {
                    // Each child's old position is recorded before it moves. Only x changes; y and
                    // z keep their values.
                    Vector3 old = child.localPosition;
                    Undo.Add(() =>
                    {
                        if (child != null)
                            child.localPosition = old;
                    });
                    float width = child.rect.width * child.localScale.x;
                    child.localPosition = new Vector3(
                        x + width * child.pivot.x, old.y, old.z);
                    // Advances past this child and one gap. In the example the next left edge is
                    // about 65.33 further right.
                    x += width + 5.3333335f;
                }
                // The boxes are drawn after the layout, with the slot colours and small radius.
                foreach (Transform child in reqs)
                    Box(child, Theme.Slot, Theme.Line, Theme.RadiusSmall, 1f);
            }
            // The craft button panel's own image goes transparent, leaving only the restyled
            // buttons.
            Clear(Find(c, "Decription/craft_button_panel"));
            Primary(gui.m_craftButton);
            Secondary(gui.m_repairButton);
            // the detail labels and the recipe rows are children too
            foreach (TMP_Text t in c.GetComponentsInChildren<TMP_Text>(true))
                if (t.font != Theme.HeadingFont) Font(t, Theme.BodyFont);
            // Marks the skin as live only once the crafting section is done.
            _applied = true;
            // The canvas is looked up only for the debug line that follows.
            Canvas canvas = c.GetComponentInParent<Canvas>();
            MwLog.Debug("vanilla skin applied (canvas reference ppu "
                + (canvas != null ? canvas.rootCanvas.referencePixelsPerUnit.ToString() : "?") + ")");
        }

        /// <summary>
        /// A null root gives null, so chains such as Panel(Find(...)) pass over missing parts of
        /// the hierarchy.
        /// </summary>
        private static Transform Find(Transform root, string path)
        {
            return root == null ? null : root.Find(path);
        }

        // the window background: the Theme's panel fill and border line, kept
        // in step with its size by PanelState
        private static void Panel(Transform t)
        {
            // Box records the image and adds the border ring. The component added next keeps the
            // fill sprite matched to the panel's size from then on.
            if (t == null) return;
            Box(t, Theme.Panel, Theme.Border, Theme.RadiusWindow, 1f);
            var img = t.GetComponent<Image>();
            if (img == null) return;
            // AddComponent runs OnEnable at once, before Fill is set, so that first Refresh
            // returns without doing anything. The explicit Refresh below is what first sizes the
            // sprite.
            var look = t.gameObject.AddComponent<PanelState>();
            look.Fill = img;
            look.Refresh();
            // The undo disables the component first, so OnDisable unsubscribes from the theme
            // events. It then removes the decoration children and destroys the component.
            Undo.Add(delegate
            {
                if (look == null)
                    return;
                look.enabled = false;
                look.Clear();
                UnityEngine.Object.Destroy(look);
            });
        }

        private static void Info(Transform info)
        {
            if (info == null) return;
            Panel(Find(info, "Bkg"));
            Heading(Find(info, "TitlePanel/charactername"));
            // the braid ornaments
            foreach (string p in new[] { "TitlePanel/BraidLineHorisontalMedium (1)",
                             "TitlePanel/BraidLineHorisontalMedium (2)",
                             "BraidLineHorisontalMedium" })
                Clear(Find(info, p));
            // For each info tab, the background is set to 72 by 72 around its current anchors,
            // drawn as a white rounded box, and becomes the tab button's tint target.
            foreach (string p in new[] { "Texts", "Skills", "Trophies", "Achievements", "PVP" })
            {
                var bkg = Find(info, p + "/Background") as RectTransform;
                if (bkg == null) continue;
                // SetSizeWithCurrentAnchors rewrites both offsets, so they are saved as the undo
                // state.
                Vector2 min = bkg.offsetMin, max = bkg.offsetMax;
                Undo.Add(delegate
                {
                    if (bkg != null)
                    {
                        bkg.offsetMin = min;
                        bkg.offsetMax = max;
                    }
                });
                bkg.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 72f);
                bkg.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 72f);
                Box(bkg, Color.white, Color.clear, Theme.Radius, 1f);
                // GetComponentInParent also checks the background itself, so a Selectable on the
                // background counts.
                var button = bkg.GetComponentInParent<Selectable>();
                if (button != null)
                {
                    Graphic target = button.targetGraphic;
                    Undo.Add(delegate
                    {
                        if (button != null)
                            button.targetGraphic = target;
                    });
                    var glyph = target as Image;
                    // The old target, if it is a separate image, keeps a fixed icon colour.
                    // CrossFadeColor to white with zero duration clears any tint the button left
                    // on its renderer, so Theme.Icon shows exactly.
                    if (glyph != null && glyph.transform != bkg)
                    {
                        Keep(glyph);
                        glyph.color = Theme.Icon;
                        glyph.CrossFadeColor(Color.white, 0f, true, true);
                    }
                    button.targetGraphic = bkg.GetComponent<Image>();
                    // With clear normal and disabled colours, the rounded plate stays invisible
                    // except while hovered or pressed.
                    Tints(button, Color.clear, Theme.AccentSoft, Color.clear);
                }
            }
        }

        // The grid updates every frame; reskin only when its child count or
        // last child changes.
        private static void Slots(InventoryGrid grid)
        {
            // Grids with no grid root are left alone.
            if (grid == null || grid.m_gridRoot == null) return;
            RectTransform root = grid.m_gridRoot;
            int count = root.childCount;
            // Reskins only when the count or the last child differs from the last pass. A grid
            // rebuilt with the same count but new cells still counts as changed, because its last
            // child is a new object.
            if (!Skinned.Changed(grid, count,
                                 count > 0 ? root.GetChild(count - 1) : null)) return;
            // Slot skips cells that already have a border, so only the new cells are edited.
            foreach (Transform t in root) Slot(t);
        }

        private static void Slot(Transform slot)
        {
            var img = slot.GetComponent<Image>();
            // A "CyriBex.Border" child marks a cell as skinned; without a base image there is
            // nothing to restyle.
            if (img == null || slot.Find("CyriBex.Border") != null) return;   // skinned already
            // Drops entries for cells the game destroyed, so Live does not grow across grid
            // rebuilds.
            PruneLive();
            // Every edit to this cell goes to this list instead of Undo, because the cell may be
            // destroyed and rebuilt independently of the window.
            var local = new List<Action>();   // undone through this slot's Live entry
            // radius clamps to the slot's own span
            Vector2 span = ((RectTransform)slot).rect.size;
            // One clamped radius is shared by the fill, the overlays and the equip mark, so their
            // shapes match.
            float radius = CyriBex.UI.ShapeMath.ClampRadius(Theme.RadiusSmall, span.x, span.y);
            Keep(img, local);
            img.sprite = CyriBex.UI.Shapes.Fill(radius);
            img.type = Image.Type.Sliced;
            img.color = Theme.Slot;
            Px(img);
            Ring(slot, Theme.Line, radius, 1f, local).transform.SetSiblingIndex(0);   // beneath the icon
            var button = slot.GetComponent<Button>();
            // The tint colours are applied through the button's colour block, with their undo in
            // this cell's list.
            if (button != null) Tints(button, Color.white, Theme.Heading, UnityEngine.Color.white, local);
            // The drop-focus and queued overlays keep the colour the game gave them and take only
            // the rounded shape.
            foreach (string part in new[] { "dropFocus", "queued" })
            {
                Transform t = slot.Find(part);
                var fill = t == null ? null : t.GetComponent<Image>();
                if (fill == null) continue;
                // The colour is read before Keep so the overlay keeps the game's colour.
                Color colour = fill.color;
                Keep(fill, local);
                fill.sprite = CyriBex.UI.Shapes.Fill(radius);
                fill.type = Image.Type.Sliced;
                fill.color = colour;
                Px(fill);
            }
            Transform equipped = slot.Find("equiped");
            var frame = equipped == null ? null : equipped.GetComponent<Image>();
            if (frame != null)
            {
                Keep(frame, local);
                Transform bound = slot.Find("binding");
                // EquipMark.Apply returns its own undo action, which joins the cell's list.
                local.Add(CyriBex.UI.EquipMark.Apply(frame, radius,
                    bound == null ? null : bound.GetComponent<TMP_Text>()));
            }
            Transform selected = slot.Find("selected");
            var ring = selected == null ? null : selected.GetComponent<Image>();
            if (ring != null)
            {
                Keep(ring, local);
                // selection rides outside the slot's own rim
                ring.sprite = CyriBex.UI.Shapes.Ring(radius + 4f, 2f);
                ring.type = Image.Type.Sliced;
                ring.color = Theme.Accent;
                Px(ring);
            }
            // The amount label is looked up by name, if the cell has one.
            var amount = slot.Find("amount")?.GetComponent<TMP_Text>();
            // restyle the amount only when its font or style drifted from the body face
            if (amount != null &&
                (amount.font != Theme.BodyFont ||
                 amount.fontStyle != FontStyles.Normal ||
                 amount.fontWeight != FontWeight.Regular ||
                 amount.characterSpacing != 0f))
                Font(amount, Theme.BodyFont, local);
            // Assigning by key replaces any earlier entry for the same transform, so one cell
            // never holds two undo entries.
            Live[slot] = delegate
            {
                // reverse order so later edits are undone first
                for (int i = local.Count - 1; i >= 0; i--) local[i]();
            };
        }

        // quiet buttons: panel fill, brass rim
        private static void Secondary(Button button)
        {
            // Buttons without an Image are left untouched.
            if (button == null || button.GetComponent<Image>() == null) return;
            // A white fill lets the colour block below decide the visible colour.
            Box(button.transform, Color.white, Theme.Border, Theme.Radius, 1f);
            // A disabled secondary button shows no plate at all.
            Tints(button, Theme.Raised, Theme.Track, Color.clear);
            TextColors(button, Theme.Text, Theme.Faint);
        }

        /// <summary>
        /// Gives the recipe's name label the body font and the item-name colour.
        /// </summary>
        private static void Readable(Transform t)
        {
            var text = t == null ? null : t.GetComponent<TMP_Text>();
            // Returns before recording anything when the label is missing or no body font is
            // loaded.
            if (text == null || Theme.BodyFont == null) return;
            // Records size and colour on top of the font state that Font records, because this
            // helper also sets the colour.
            TMP_FontAsset font = text.font;
            FontStyles style = text.fontStyle;
            FontWeight weight = text.fontWeight;
            float spacing = text.characterSpacing;
            ITextPreprocessor preprocessor = text.textPreprocessor;
            float size = text.fontSize;
            Color color = text.color;
            Undo.Add(delegate
            {
                if (text != null)
                {
                    text.font = font;
                    text.fontStyle = style;
                    text.fontWeight = weight;
                    text.characterSpacing = spacing;
                    text.textPreprocessor = preprocessor;
                    text.fontSize = size;
                    text.color = color;
                }
            });
            text.font = Theme.BodyFont;
            Theme.NormalizeText(text);
            text.color = Theme.ItemName;   // a name, not a sentence
        }

        private static Image Box(Transform t, Color fill, Color border,
                                 float radius, float width)
        {
            // Returns null without any edit when there is no Image; otherwise it returns the
            // border ring.
            var img = t == null ? null : t.GetComponent<Image>();
            if (img == null) return null;
            Keep(img);
            // The radius is clamped to the image's own rect, so a small box does not get corners
            // larger than it can hold.
            float clamped = CyriBex.UI.ShapeMath.ClampRadius(radius, img.rectTransform.rect.width, img.rectTransform.rect.height);
            img.sprite = CyriBex.UI.Shapes.Fill(clamped);
            img.type = Image.Type.Sliced;
            img.color = fill;
            Px(img);
            // The ring's removal is recorded in Undo, because no list is passed on.
            return Ring(t, border, clamped, width);
        }

        // Our own outline, so the radius and the width are ours.
        private static Image Ring(Transform t, Color color, float radius, float width,
                                  List<Action> list = null)
        {
            // The ring lives on a child named "CyriBex.Border", the name that Slot, TipShown and
            // Unlock check to see whether something is already skinned.
            Image r = CyriBex.UI.RoundedBox.Ring(t, "CyriBex.Border");
            r.sprite = CyriBex.UI.Shapes.Ring(radius, width);
            r.color = color;
            Px(r);
            GameObject rim = r.gameObject;
            (list ?? Undo).Add(delegate { DestroyDetached(rim); });
            return r;
        }

        // A divider: bare colour, for slivers too thin to hold a rounded corner
        private static void Solid(Transform t, Color color)
        {
            var img = t == null ? null : t.GetComponent<Image>();
            if (img == null) return;
            Keep(img);
            // Without a sprite, the image draws as a plain coloured rectangle.
            img.sprite = null;
            img.color = color;
        }

        private static void Clear(Transform t)
        {
            var img = t == null ? null : t.GetComponent<Image>();
            if (img == null) return;
            Keep(img);
            // The image stays in place; only its colour becomes fully transparent.
            img.color = Color.clear;
        }

        private static void Heading(Transform t)
        {
            var text = t == null ? null : t.GetComponent<TMP_Text>();
            if (text == null) return;
            // The font change records its own undo; the colour gets a separate entry below.
            Font(text, Theme.HeadingFont);
            Color color = text.color;
            text.color = Theme.Heading;
            Undo.Add(delegate { if (text != null) text.color = color; });
        }

        private static void Font(TMP_Text t, TMP_FontAsset font,
                                 List<Action> undo = null)
        {
            // A missing font leaves the text untouched and records nothing.
            if (font == null) return;
            // Captures font, style, weight, spacing and preprocessor before NormalizeText, since
            // those are what the undo restores.
            TMP_FontAsset old = t.font;
            FontStyles style = t.fontStyle;
            FontWeight weight = t.fontWeight;
            float spacing = t.characterSpacing;
            ITextPreprocessor preprocessor = t.textPreprocessor;
            t.font = font;
            Theme.NormalizeText(t);
            (undo ?? Undo).Add(delegate
            {
                if (t != null)
                {
                    t.font = old;
                    t.fontStyle = style;
                    t.fontWeight = weight;
                    t.characterSpacing = spacing;
                    t.textPreprocessor = preprocessor;
                }
            });
        }

        // tabs sit on a plate of their own that TabState lights by state
        private static void Tab(Button tab)
        {
            if (tab == null) return;
            // The tab's own image goes transparent; the plate added below draws its state instead.
            Clear(tab.transform);
            Selectable.Transition want = tab.transition;
            Undo.Add(delegate { if (tab != null) tab.transition = want; });
            // Without a transition, the Selectable no longer tints anything, and TabState alone
            // decides what the tab looks like.
            tab.transition = Selectable.Transition.None;
            TextColors(tab, Theme.TextDim, Theme.Heading);
            var state = tab.gameObject.AddComponent<TabState>();
            // Placed as first sibling, the plate draws beneath the tab's label.
            var plate = new GameObject("CyriBex.Plate", typeof(RectTransform));
            plate.transform.SetParent(tab.transform, false);
            plate.transform.SetAsFirstSibling();
            var img = plate.AddComponent<Image>();
            // The plate catches no raycasts, so pointer events still go to the tab.
            img.raycastTarget = false;
            img.sprite = CyriBex.UI.Shapes.Fill(Theme.Radius);
            img.type = Image.Type.Sliced;
            img.color = Theme.Plate;
            // The plate is inset one unit inside the tab, and its edge ring sits on the plate.
            CyriBex.UI.RoundedBox.Inset((RectTransform)plate.transform, 1f);
            Image edge = CyriBex.UI.RoundedBox.Ring(plate.transform, "PlateEdge");
            edge.sprite = CyriBex.UI.Shapes.Ring(Theme.Radius, 1f);
            edge.color = Theme.PlateBorder;
            // Two undos: the plate is detached and destroyed, and then the TabState component is
            // destroyed.
            Undo.Add(delegate { DestroyDetached(plate); });
            state.Init(tab, img, edge);
            Undo.Add(delegate { UnityEngine.Object.Destroy(state); });
        }

        // the button's own state machine colours its graphic every selection
        // change, so the colours ride the block; CrossFadeColor settles the
        // current fade at once.
        private static void Tints(Selectable button, Color normal, Color hover,
                                  Color disabled, List<Action> list = null)
        {
            // The whole colour block and the transition are recorded before anything changes.
            ColorBlock block = button.colors;
            Selectable.Transition transition = button.transition;
            Selectable selectable = button;
            (list ?? Undo).Add(delegate
            {
                if (selectable != null)
                {
                    selectable.colors = block;
                    selectable.transition = transition;
                }
            });
            ColorBlock b = block;
            b.normalColor = normal;
            // Selected matches normal, so a button stays in its resting colour after a click
            // leaves it selected, and pressed matches hover.
            b.selectedColor = normal;
            b.highlightedColor = hover;
            b.pressedColor = hover;
            b.disabledColor = disabled;
            b.colorMultiplier = 1f;
            // ColorTint is forced so the block is used even where the game set another transition.
            button.transition = Selectable.Transition.ColorTint;
            button.colors = b;
            // Settle's undo goes into the same list as this block's undo.
            Settle(button, list);
        }

        // colors are applied only on the next Selectable pass, and the fade
        // performed then is transient by design.
        private static void Settle(Selectable s, List<Action> list = null)
        {
            Graphic g = s.targetGraphic;
            if (g == null) return;
            // Chooses the colour the Selectable would use at rest: disabled when not interactable,
            // normal otherwise.
            Color want = s.IsInteractable() ? s.colors.normalColor : s.colors.disabledColor;
            // Fades the target graphic to that colour with zero duration, so it shows at once.
            g.CrossFadeColor(want * s.colors.colorMultiplier, 0f, true, true);
            (list ?? Undo).Add(delegate
            {
                // back to vanilla, or the next machine pass fades toward a
                // stale colour rather than the game's own
                if (g != null) g.CrossFadeColor(Color.white, 0f, true, true);
            });
        }

        // the game's ButtonTextColor recolours the label by button state, so
        // its colours follow the new tints
        private static void TextColors(Component button, Color normal, Color disabled)
        {
            // The component type is found by name at run time; if it is missing, labels keep the
            // colours the game gives them.
            Type type = AccessTools.TypeByName("ButtonTextColor");
            Component btc = type == null ? null : button.GetComponent(type);
            if (btc == null) return;
            var traverse = Traverse.Create(btc);
            // All three colours are read before any is written, so the undo holds the game's
            // values.
            Color defaultColor = traverse.Field("m_defaultColor").GetValue<Color>();
            Color defaultMeshColor = traverse.Field("m_defaultMeshColor").GetValue<Color>();
            Color disabledColor = traverse.Field("m_disabledColor").GetValue<Color>();
            Undo.Add(delegate
            {
                if (btc == null) return;
                Traverse back = Traverse.Create(btc);
                back.Field("m_defaultColor").SetValue(defaultColor);
                back.Field("m_defaultMeshColor").SetValue(defaultMeshColor);
                back.Field("m_disabledColor").SetValue(disabledColor);
            });
            traverse.Field("m_defaultColor").SetValue(normal);
            // The mesh colour follows the normal colour, so both label paths show the same colour.
            traverse.Field("m_defaultMeshColor").SetValue(normal);
            traverse.Field("m_disabledColor").SetValue(disabled);
        }

        // Recipe rows: each instance gets the skin once, marked by its accent
        // bar. Transient rows are undone through their Live entry, the prefab
        // through Undo.
        private static void Row(Transform row, bool transient = false)
        {
            // An existing "selected/CyriBex.Bar" means the row, or the prefab it came from, is
            // already skinned.
            if (row == null || row.Find("selected/CyriBex.Bar") != null) return;
            // Transient rows collect their undos in their own list, which becomes their Live
            // entry. The prefab writes straight into Undo.
            List<Action> list = transient ? new List<Action>() : Undo;
            Transform bkg = row.Find("bkg");
            Button button = row.GetComponent<Button>();
            var glass = bkg == null ? null : bkg.GetComponent<Image>();
            // The row's bkg image is restyled only when it is the button's tint target.
            if (glass != null && button != null && button.targetGraphic == glass)
            {
                Keep(glass, list);
                glass.sprite = CyriBex.UI.Shapes.Fill(Theme.Radius);
                glass.type = Image.Type.Sliced;
                glass.color = Color.white;   // the tints colour it from here
                Px(glass);
                ColorBlock block = button.colors;
                Button b = button;
                list.Add(delegate { if (b != null) b.colors = block; });
                // The new block leaves the pane clear at rest, lifts it to the raised colour on
                // hover, and uses the track colour while pressed.
                ColorBlock wake = block;
                wake.normalColor = Color.clear;
                wake.selectedColor = Color.clear;
                wake.disabledColor = Color.clear;
                wake.highlightedColor = Theme.Raised;   // hover lifts the pane
                wake.pressedColor = Theme.Track;
                wake.colorMultiplier = 1f;
                button.colors = wake;
            }
            Transform slot = row.Find("selected");
            var fill = slot == null ? null : slot.GetComponent<Image>();
            // A row without a "selected" image gets no bar and no Live entry.
            if (fill == null) return;
            Keep(fill, list);
            fill.sprite = CyriBex.UI.Shapes.Fill(Theme.Radius);
            fill.type = Image.Type.Sliced;
            fill.color = Theme.AccentSoft;
            Px(fill);
            // The bar is a child of the selected highlight, so it shows and hides with the
            // selection.
            var bar = new GameObject("CyriBex.Bar", typeof(RectTransform));
            bar.transform.SetParent(slot, false);
            var img = bar.AddComponent<Image>();
            CyriBex.UI.PanelLook.Mark(img);
            img.raycastTarget = false;
            var rt = (RectTransform)bar.transform;
            // The anchors span the full height at the left edge, and a pivot on the left edge with
            // width 3 makes a thin strip along the highlight's left side.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(3f, 0f);
            list.Add(delegate { DestroyDetached(bar); });
            // Transient rows undo in reverse order, so the bar is removed before the images are
            // restored.
            if (transient) Live[row] = delegate
            {
                for (int i = list.Count - 1; i >= 0; i--) list[i]();
            };
        }

        // Pads the recipe list's mask so the rows stay inside the rounded
        // corners of its frame.
        private static void InsetViewport(Transform panel)
        {
            if (panel == null) return;
            var mask = panel.GetComponent<RectMask2D>();
            // Remembers whether the mask was added here, so the undo removes only a mask this code
            // created.
            bool added = mask == null;
            if (added) mask = panel.gameObject.AddComponent<RectMask2D>();
            Vector4 old = mask.padding;
            float inset = CyriBex.UI.PanelMath.CornerInset(Theme.RadiusWindow, 1f);
            // Each side keeps the larger of the old padding and the corner inset. For example,
            // with an inset of 6, old padding (0, 10, 0, 0) becomes (6, 10, 6, 6).
            mask.padding = new Vector4(Mathf.Max(old.x, inset), Mathf.Max(old.y, inset),
                                            Mathf.Max(old.z, inset), Mathf.Max(old.w, inset));
            // a mask we added goes again on undo
            Undo.Add(delegate
            {
                if (mask != null)
                {
                    mask.padding = old;
                    // DestroyImmediate removes the mask at once. A same-frame Apply would
                    // otherwise find it, set added to false, and never remove it.
                    if (added) UnityEngine.Object.DestroyImmediate(mask);
                }
            });
        }

        private static void Scroll(Scrollbar bar)
        {
            if (bar == null) return;
            var track = bar.GetComponent<Image>();
            var grip = bar.handleRect == null ? null : bar.handleRect.GetComponent<Image>();
            var box = (RectTransform)bar.transform;
            // Only the width changes; the height in sizeDelta is kept.
            Vector2 size = box.sizeDelta;
            Undo.Add(delegate { if (box != null) box.sizeDelta = size; });
            box.sizeDelta = new Vector2(4f, size.y);   // thinner than the vanilla one
            if (track != null)
            {
                Keep(track);
                // A radius of 2, half the new width of 4, gives the track and grip round ends.
                track.sprite = CyriBex.UI.Shapes.Fill(2f);
                track.type = Image.Type.Sliced;
                track.color = Theme.ScrollTrack;
                Px(track);
            }
            if (grip != null)
            {
                Keep(grip);
                grip.sprite = CyriBex.UI.Shapes.Fill(2f);
                grip.type = Image.Type.Sliced;
                grip.color = Theme.Border;
                Px(grip);
            }
        }

        // accent plate: a white rounded sprite tinted by the button's colour block
        private static void Primary(Button button)
        {
            if (button == null) return;
            var img = button.GetComponent<Image>();
            if (img == null) return;
            Keep(img);
            // The transition and colour block are recorded before the sprite and tints change.
            Selectable.Transition wantTransition = button.transition;
            ColorBlock wantBlock = button.colors;
            Button b = button;
            Undo.Add(delegate
            {
                if (b != null)
                {
                    b.transition = wantTransition;
                    b.colors = wantBlock;
                }
            });
            img.sprite = CyriBex.UI.Shapes.Fill(Theme.Radius);
            img.type = Image.Type.Sliced;
            img.color = Color.white;
            Px(img);
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock c = wantBlock;
            c.normalColor = Theme.Accent;
            c.selectedColor = Theme.Accent;
            // Hover mixes a quarter of the heading colour into the accent, and pressed mixes a
            // fifth of the on-accent colour.
            c.highlightedColor = Color.Lerp(Theme.Accent, Theme.Heading, 0.25f);
            c.pressedColor = Color.Lerp(Theme.Accent, Theme.OnAccent, 0.2f);
            c.disabledColor = Theme.Raised;
            c.colorMultiplier = 1f;
            button.colors = c;
            // Settle's undo goes to Undo, because no list is passed.
            Settle(button);
            TextColors(button, Theme.OnAccent, Theme.Faint);
            // Takes the first label below the button, including inactive ones; buttons without a
            // label or font skip the text step.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null && label.font != null)
            {
                Material mat = label.fontSharedMaterial;
                FontStyles style = label.fontStyle;
                FontWeight weight = label.fontWeight;
                float spacing = label.characterSpacing;
                ITextPreprocessor preprocessor = label.textPreprocessor;
                Undo.Add(delegate
                {
                    if (label != null)
                    {
                        label.fontSharedMaterial = mat;
                        label.fontStyle = style;
                        label.fontWeight = weight;
                        label.characterSpacing = spacing;
                        label.textPreprocessor = preprocessor;
                    }
                });
                label.fontSharedMaterial = label.font.material;   // the font's plain material
                Theme.NormalizeText(label);
            }
        }

        // Records the image's sprite, type, colour, pixel density and material
        // for undo, then clears the material.
        private static void Keep(Image img, List<Action> list = null)
        {
            // Records the image's sprite, type, colour, pixel density and material before any
            // change. Callers therefore call Keep first, and the undo puts back the game's values.
            Sprite sprite = img.sprite;
            Image.Type type = img.type;
            Color color = img.color;
            float ppu = img.pixelsPerUnitMultiplier;
            Material material = img.material;
            (list ?? Undo).Add(delegate
            {
                if (img != null)
                {
                    img.sprite = sprite;
                    img.type = type;
                    img.color = color;
                    img.pixelsPerUnitMultiplier = ppu;
                    img.material = material;
                }
            });
            // With the material cleared, the rounded sprite draws with the default UI material,
            // not the game's.
            img.material = null;
        }

        // Scales the sprite's pixel density to the canvas's reference, so the
        // rounded sprites keep their intended size.
        private static void Px(Image img)
        {
            // Does nothing without a canvas or a sprite, so images outside a canvas keep their
            // multiplier.
            Canvas root = img.canvas;
            if (root == null || img.sprite == null) return;
            // For example, a canvas reference of 100 and a sprite density of 50 give a multiplier
            // of 2, which keeps the sliced corners at their intended size in canvas units.
            img.pixelsPerUnitMultiplier = root.referencePixelsPerUnit
                                        / img.sprite.pixelsPerUnit;
        }

        // The tooltip panel is re-skinned each time it is shown.
        private static void TipShown()
        {
            // The tooltip hook fires on every hover, but tooltips are themed only while the skin
            // is applied.
            if (!_applied) return;
            var rootGo = UITooltip.m_tooltip;
            // The first child of the tooltip object is taken as the panel that gets the themed
            // background.
            if (rootGo == null || rootGo.transform.childCount == 0) return;
            Transform t = rootGo.transform.GetChild(0);
            var img = t.GetComponent<Image>();
            if (img == null || t.Find("CyriBex.Border") != null) return;   // skinned already
            // These edits are not written to Undo; the border child added below is what stops a
            // second pass on the same panel.
            img.material = null;
            img.sprite = CyriBex.UI.Shapes.Fill(Theme.RadiusTip);
            img.type = Image.Type.Sliced;
            img.color = Theme.Tip;
            Px(img);
            Image border = CyriBex.UI.RoundedBox.Ring(t, "CyriBex.Border");
            border.sprite = CyriBex.UI.Shapes.Ring(Theme.RadiusTip, 1f);
            border.color = Theme.Border;
            Px(border);
            // widen for the larger padding
            var layout = t.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                var rt = (RectTransform)t;
                RectOffset pad = layout.padding;
                // For example, padding of 8 on the left and 8 on the right totals 16, so the panel
                // grows by 16 and each side becomes 16. If the sides already total 32 or more, the
                // width does not change.
                rt.sizeDelta += new Vector2(Mathf.Max(0, 32 - pad.horizontal), 0f);
                layout.padding = new RectOffset(Mathf.Max(pad.left, 16),
                                                Mathf.Max(pad.right, 16),
                                                Mathf.Max(pad.top, 14),
                                                Mathf.Max(pad.bottom, 14));
            }
            TMP_Text[] texts = rootGo.GetComponentsInChildren<TMP_Text>(true);
            // The label named "Topic" serves as the title; body sizes are derived from its size.
            TMP_Text topic = Array.Find(texts, x => x.name == "Topic");
            foreach (TMP_Text text in texts)
            {
                Theme.NormalizeText(text);
                text.font = Theme.BodyFont;
                if (text == topic) continue;   // the title keeps its size and colour
                if (topic != null)
                    text.fontSize = TypographyRules.TooltipBodySize(topic.fontSize, text.fontSize);
                text.color = Theme.Text;
            }
        }

        // Unlock messages: a themed frame and icon plate, the title in the
        // heading colour, and placement by UnlockPlace.
        private static void Unlock(Transform msg)
        {
            // Unlock messages are skipped when they have no frame, or when the frame already
            // carries the border marker, so each message is set up once.
            Transform frame = msg.Find("UnlockMessage/bkg");
            if (frame == null || frame.Find("CyriBex.Border") != null) return;
            // Fresh records nothing, so these frames keep the theme after Restore.
            Fresh(frame, Theme.PanelHud, Theme.Border, Theme.RadiusTip, 1f);
            // Added only on the first pass for a message, because the border marker blocks later
            // passes.
            msg.gameObject.AddComponent<UnlockPlace>();
            Fresh(msg.Find("UnlockMessage/icon_bkg"), Theme.Slot, Theme.Line, Theme.RadiusSmall, 1f);
            Transform head = msg.Find("UnlockMessage/UnlockTitle");
            if (head != null)
                head.GetComponent<TMP_Text>().color = Theme.Heading;
        }

        // Like Box, but records nothing for Restore.
        private static void Fresh(Transform t, Color fill, Color border,
                                  float radius, float width)
        {
            // Same shape as Box, but with no Keep and no undo entry.
            var img = t == null ? null : t.GetComponent<Image>();
            if (img == null) return;
            img.material = null;
            img.sprite = CyriBex.UI.Shapes.Fill(radius);
            img.type = Image.Type.Sliced;
            img.color = fill;
            Px(img);
            var r = CyriBex.UI.RoundedBox.Ring(t, "CyriBex.Border");
            r.sprite = CyriBex.UI.Shapes.Ring(radius, width);
            r.color = border;
            Px(r);
        }

        // Lowest bottom edge, in screen space, of the open inventory panels
        // that overlap the span from left to right.
        private static float? PanelsBottom(float left, float right)
        {
            // Returns null while the inventory is closed, which places no limit on the caller.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return null;
            float? lowest = null;
            Action<RectTransform> Consider = delegate(RectTransform rect)
            {
                if (rect == null) return;
                // Only the bottom-left and top-right corners are needed: the first gives the
                // bottom edge, and together they give the horizontal span.
                Vector2 c = ToScreen(rect, 0);             // bottom-left
                // Rects that do not overlap the span are ignored. With a span from 100 to 300, a
                // rect from 250 to 500 counts, and one from 300 to 400 does not.
                if (ToScreen(rect, 2).x <= left || c.x >= right) return;
                if (!lowest.HasValue || c.y < lowest.Value) lowest = c.y;
            };
            // Each panel is checked both by its own rect and by its Bkg child, because either one
            // may reach lower.
            Action<Transform> considerPanel = delegate(Transform t)
            {
                if (t == null || !t.gameObject.activeInHierarchy) return;
                var rt = t as RectTransform;
                var bkg = t.Find("Bkg") as RectTransform;
                Consider(rt);
                if (bkg != null && bkg != rt) Consider(bkg);
            };
            considerPanel(gui.m_player);
            considerPanel(gui.m_container);
            considerPanel(gui.m_infoPanel);
            considerPanel(gui.m_crafting);
            if (gui.m_playerGrid != null)
                considerPanel(gui.m_playerGrid.transform);
            // Only active objects named "CyriBex.Equipment" are counted.
            foreach (Transform equip in gui.GetComponentsInChildren<Transform>(false))
                if (equip.name == "CyriBex.Equipment")
                    considerPanel(equip);
            // Windows listed as shown by ScreenWindows also push the lower edge down.
            for (int i = 0; i < CyriBex.UI.ScreenWindows.Count; i++)
                considerPanel(CyriBex.UI.ScreenWindows.Shown(i));
            return lowest;
        }

        // one world corner of the rect in screen space (0 bottom-left,
        // 1 top-left, 2 top-right, 3 bottom-right)
        private static Vector2 ToScreen(RectTransform rt, int corner)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            // Overlay canvases pass no camera, which is how RectTransformUtility expects
            // screen-space overlay points to be converted.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            return RectTransformUtility.WorldToScreenPoint(cam, corners[corner]);
        }

        // a screen-space offset turned into a world-space move for the rect
        private static Vector3 ScreenShift(RectTransform rt, Vector2 screenDelta)
        {
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            // On an overlay canvas, world units are screen pixels, so the offset passes through
            // unchanged.
            if (cam == null) return new Vector3(screenDelta.x, screenDelta.y, 0f);
            // With a camera, the origin and the offset point are both converted at the rect's own
            // depth, and the difference is the world-space move.
            float depth = cam.WorldToScreenPoint(rt.position).z;
            Vector3 origin = cam.ScreenToWorldPoint(new Vector3(0f, 0f, depth));
            return cam.ScreenToWorldPoint(new Vector3(screenDelta.x, screenDelta.y, depth)) - origin;
        }

        // Keeps a window background's rounded look in step with its size and
        // with theme changes.
        private sealed class PanelState : MonoBehaviour
        {
            /// <summary>
            /// The panel's background image; Refresh gives it a fresh rounded sprite for its
            /// current size.
            /// </summary>
            internal Image Fill;
            /// <summary>
            /// Set when the size changes or when Refresh is called during a canvas rebuild. Update
            /// then does the work outside the rebuild.
            /// </summary>
            private bool _refresh;

            private void OnEnable()
            {
                Theme.Changed += Refresh;
                CyriBex.UI.PanelLook.Changed += Refresh;
                Refresh();
            }

            private void OnDisable()
            {
                Theme.Changed -= Refresh;
                CyriBex.UI.PanelLook.Changed -= Refresh;
            }

            private void OnRectTransformDimensionsChange()
            {
                // This can fire during a layout pass, so it only sets the flag and leaves the work
                // to Update.
                _refresh = true;
            }

            private void Update()
            {
                // The pending refresh waits until no layout or graphic rebuild is running.
                if (!_refresh || CanvasUpdateRegistry.IsRebuildingLayout() ||
                    CanvasUpdateRegistry.IsRebuildingGraphics())
                    return;
                _refresh = false;
                Refresh();
            }

            internal void Refresh()
            {
                // Sprites are never changed while the canvas is rebuilding; the refresh is flagged
                // for the next Update.
                if (CanvasUpdateRegistry.IsRebuildingLayout() ||
                    CanvasUpdateRegistry.IsRebuildingGraphics())
                {
                    _refresh = true;
                    return;
                }
                if (Fill == null) return;
                Rect rect = Fill.rectTransform.rect;
                // The corner radius is clamped to the panel's current rect, so it shrinks with a
                // small panel.
                float radius = CyriBex.UI.ShapeMath.ClampRadius(
                    Theme.RadiusWindow, rect.width, rect.height);
                Fill.sprite = CyriBex.UI.Shapes.Fill(radius);
                CyriBex.UI.PanelLook.Apply(Fill, radius, 1f, false, false);
            }

            internal void Clear()
            {
                // Removes each of the four named decoration children of the fill, if present.
                if (Fill == null) return;
                foreach (string name in new[]
                {
                    "CyriBex.Surface", "CyriBex.Lip",
                    "CyriBex.Corner", "CyriBex.CornerFar"
                })
                {
                    Transform decoration = Fill.transform.Find(name);
                    if (decoration != null)
                    {
                        // Deactivating hides the child at once, and DestroyDetached then takes it
                        // out of the hierarchy before it is destroyed.
                        decoration.gameObject.SetActive(false);
                        DestroyDetached(decoration.gameObject);
                    }
                }
            }
        }

        // Lights a tab's plate and edge for the active, selected and hovered states.
        private sealed class TabState : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private Selectable _tab;
            private Image _plate;
            private Image _edge;
            private bool _hover;

            public void Init(Selectable tab, Image plate, Image edge)
            {
                _tab = tab;
                _plate = plate;
                _edge = edge;
            }

            public void OnPointerEnter(PointerEventData e)
            {
                _hover = true;
            }

            public void OnPointerExit(PointerEventData e)
            {
                _hover = false;
            }

            private void LateUpdate()
            {
                if (_tab == null || _plate == null) return;
                // A tab that is not interactable is treated as the active tab.
                bool active = !_tab.IsInteractable();
                bool current = EventSystem.current != null &&
                    EventSystem.current.currentSelectedGameObject == _tab.gameObject;
                // Hover is ignored on the active tab, which is already fully lit.
                bool hover = _hover && !active;
                // The plate is full strength on the active tab and half strength on a hovered one.
                _plate.enabled = active || hover;
                _plate.color = active ? Theme.Plate : Theme.Soft(Theme.Plate, 0.5f);
                // The edge shows for the active, focused or hovered tab. A focused tab gets the
                // text colour, so focus is visible separately from activeness.
                _edge.enabled = active || current || hover;
                _edge.color = current ? Theme.Text :
                    active ? Theme.PlateBorder : Theme.Soft(Theme.PlateBorder, 0.5f);
            }
        }

        // Stacks each unlock message by its place in the HUD list, beneath the
        // hotbar column and above any open panel or pickup stack.
        private sealed class UnlockPlace : MonoBehaviour
        {
            private RectTransform _bkg;

            private void LateUpdate()
            {
                MessageHud hud = MessageHud.instance;
                // The frame is looked up lazily, so it is found even if it appears after this
                // component is added.
                if (_bkg == null)
                    _bkg = base.transform.Find("UnlockMessage/bkg") as RectTransform;
                HotkeyBar bar = Hud.instance != null
                    ? Hud.instance.m_rootObject.GetComponentInChildren<HotkeyBar>() : null;
                if (_bkg == null || hud == null || bar == null) return;
                // Aligns to the bottom-left corner of the hotbar frame if there is one, otherwise
                // of the hotbar itself.
                Vector2 column = ToScreen(
                    bar.transform.Find("CyriBex.HotbarFrame") as RectTransform ?? (RectTransform)bar.transform, 0);
                Vector2 bottomLeft = ToScreen(_bkg, 0);
                Vector2 topLeft = ToScreen(_bkg, 1);
                Vector2 topRight = ToScreen(_bkg, 2);
                float height = topLeft.y - bottomLeft.y;
                float width = topRight.x - bottomLeft.x;
                // A frame not laid out yet, smaller than a pixel either way, is left alone.
                if (height < 1f || width < 1f) return;
                float right = column.x;
                float bottom = column.y;
                // Only panels that overlap the span the message will occupy push its column down.
                float? above = PanelsBottom(right, right + width);
                if (above.HasValue) bottom = Mathf.Min(bottom, above.Value);
                float? stack = HudPickup.StackBottomScreen;
                if (stack.HasValue) bottom = Mathf.Min(bottom, stack.Value);
                // A message missing from the list gives -1 and is placed like the first.
                int index = hud.m_unlockMessages.IndexOf(base.gameObject);
                // Screen pixels per local unit, so the 4-unit gap scales with the UI. For example,
                // a 60-pixel height over a rect height of 40 gives a scale of 1.5, so the gap is 6
                // pixels, and the message at index 2 gets its top at the bottom minus 6 minus 2
                // times 66, which is 138 pixels lower.
                float scale = height / Mathf.Max(1f, _bkg.rect.height);
                float targetTop = bottom - 4f * scale
                                - Mathf.Max(index, 0) * (height + 4f * scale);
                Vector2 delta = new Vector2(right - bottomLeft.x, targetTop - topLeft.y);
                // Moves smaller than half a pixel are skipped, so the message does not jitter
                // every frame.
                if (delta.sqrMagnitude > 0.25f)
                    base.transform.position += ScreenShift(_bkg, delta);
            }
        }

        // Hides the top-left message, its icon and the unlock messages while
        // the inventory is open; the centre message always shows.
        private sealed class MessageGate : MonoBehaviour
        {
            private void LateUpdate()
            {
                MessageHud hud = MessageHud.instance;
                if (hud == null) return;
                bool open = InventoryGui.IsVisible();
                // The centre message is set visible every frame, which undoes any hiding left on
                // it.
                if (hud.m_messageCenterText != null)
                    Show(hud.m_messageCenterText.gameObject, true);
                if (hud.m_messageText != null)
                    Show(hud.m_messageText.gameObject, !open);
                if (hud.m_messageIcon != null)
                    Show(hud.m_messageIcon.gameObject, !open);
                if (hud.m_unlockMessages == null) return;
                foreach (GameObject go in hud.m_unlockMessages)
                    if (go != null)
                        Show(go, !open);
            }

            // a CanvasGroup, not SetActive: the objects keep running while hidden
            private static void Show(GameObject go, bool on)
            {
                // The first call on an object adds a CanvasGroup, which stays for later frames.
                var group = go.GetComponent<CanvasGroup>();
                if (group == null) group = go.AddComponent<CanvasGroup>();
                float want = on ? 1f : 0f;
                // Alpha is written only when it differs.
                if (group.alpha != want) group.alpha = want;
                // Hidden messages also stop blocking raycasts and taking input.
                group.blocksRaycasts = on;
                group.interactable = on;
            }
        }

        // Scales an achievement popup and moves it below the compass, then
        // removes itself.
        private sealed class PopupPlace : MonoBehaviour
        {
            /// <summary>
            /// A reused buffer for the popup root's four world corners.
            /// </summary>
            private readonly Vector3[] _c = new Vector3[4];

            private void LateUpdate()
            {
                var popup = GetComponent<AchievementUnlockPopup>();
                var root = (popup != null ? popup.m_root : null) as RectTransform;
                if (root != null)
                {
                    // Scaled first, so the corners read below already reflect the smaller size.
                    root.localScale = Vector3.one * 0.7f;
                    if (Compass.Bottom.HasValue)
                    {
                        root.GetWorldCorners(_c);
                        // The gap is how far the popup's top-left corner sits above the compass's
                        // bottom edge less a 12-unit margin, with the margin scaled by the root's
                        // world scale without the 0.7 set above. The popup moves down only when
                        // that gap is positive.
                        float gap = _c[1].y - (Compass.Bottom.Value - 12f * root.lossyScale.y / 0.7f);
                        if (gap > 0f)
                            root.position -= new Vector3(0f, gap, 0f);
                    }
                }
                // Runs for one frame and then removes itself; the SetInfo postfix adds a new one
                // for the next popup.
                Destroy(this);
            }
        }

        /// <summary>
        /// Harmony patch methods, all registered by PatchAll in Init.
        /// </summary>
        private static class Patches
        {
            // high priority so the cells are sized before other prefixes run
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui"),
             HarmonyPrefix, HarmonyPriority(802)]
            private static void GridSize(InventoryGrid __instance)
            {
                // Sizes the grid before the game lays out its cells.
                CyriBex.UI.ItemSlotSizing.Grid(__instance);
            }

            // themed text, and placement while the skin is on
            [HarmonyPatch(typeof(AchievementUnlockPopup), "SetInfo"),
             HarmonyPostfix]
            private static void Popup(AchievementUnlockPopup __instance)
            {
                // The achievement's title label is passed by name to the text styler; null when
                // there is no title label.
                HudText.StyleChildren(__instance.transform, true,
                                      __instance.m_achName != null
                                          ? __instance.m_achName.name : null);
                // A placement component is added only while the skin is applied and only when none
                // is already waiting.
                if (_applied && __instance.GetComponent<PopupPlace>() == null)
                    __instance.gameObject.AddComponent<PopupPlace>();
            }

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui"),
             HarmonyPostfix]
            private static void Grid(InventoryGrid __instance)
            {
                // After the game's update, the cell sizing runs first, then the skin for new cells
                // while applied, and then the socket slots.
                CyriBex.UI.ItemSlotSizing.CellsIn(__instance);
                if (_applied) Slots(__instance);
                NativeSocketSlots.Grid(__instance);
            }

            // themed text always; the themed frame while the skin is on
            [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg"),
             HarmonyPostfix]
            private static void Unlocks(MessageHud __instance)
            {
                // Message text is styled whether or not the skin is on; the frames only while it
                // is applied.
                if (__instance.m_unlockMessages == null) return;
                foreach (GameObject msg in __instance.m_unlockMessages)
                    if (msg != null)
                    {
                        HudText.StyleChildren(msg.transform, true, "UnlockTitle");
                        if (_applied) Unlock(msg.transform);
                    }
            }

            // themed message text, and the gate that hides messages behind
            // an open inventory
            [HarmonyPatch(typeof(MessageHud), "Awake"),
             HarmonyPostfix]
            private static void Messages(MessageHud __instance)
            {
                HudText.Style(__instance.m_messageText);
                HudText.Style(__instance.m_messageCenterText, true);
                // The gate is added once per MessageHud instance.
                if (__instance.GetComponent<MessageGate>() == null)
                    __instance.gameObject.AddComponent<MessageGate>();
            }

            // remembers the biome message instance from before the update
            [HarmonyPatch(typeof(MessageHud), "UpdateBiomeFound"),
             HarmonyPrefix]
            private static void BeforeBiomeMessage(MessageHud __instance, out GameObject __state)
            {
                // Harmony hands this value to the postfix, which compares it to tell a newly built
                // biome message from an old one.
                __state = __instance.m_biomeMsgInstance;
            }

            [HarmonyPatch(typeof(MessageHud), "UpdateBiomeFound"),
             HarmonyPostfix]
            private static void BiomeMessage(MessageHud __instance, GameObject __state)
            {
                // only an instance built during this update
                if (__instance.m_biomeMsgInstance != null && __instance.m_biomeMsgInstance != __state)
                    HudText.StyleChildren(__instance.m_biomeMsgInstance.transform, true, null);
            }

            // a new inventory window gets the skin at once
            [HarmonyPatch(typeof(InventoryGui), "Awake"),
             HarmonyPostfix]
            private static void Awake(InventoryGui __instance)
            {
                // A new window replaces the old one, so everything recorded for the old window is
                // undone first and the new window gets a fresh apply.
                if (_on != null && _on.Value)
                {
                    Restore();
                    Apply(__instance);
                }
            }

            // the game recolours the recipe name on every UpdateRecipe, so the
            // theme's name colour is set again afterwards
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"),
             HarmonyPostfix]
            private static void RecipeName(InventoryGui __instance)
            {
                // Runs after the game's own colouring, so this colour wins until the next
                // UpdateRecipe.
                if (!_applied || __instance.m_recipeName == null) return;
                InventoryGui.RecipeDataPair selected = __instance.m_selectedRecipe;
                // Uses the selected entry's item data, or, failing that, the item data of the
                // recipe's item.
                ItemDrop.ItemData data = selected.ItemData ?? selected.Recipe?.m_item?.m_itemData;
                __instance.m_recipeName.color = ItemTips.NameColor(data);
            }

            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"),
             HarmonyPostfix]
            private static void Rows(InventoryGui __instance)
            {
                // Does nothing while the skin is off or the recipe list is missing or hidden.
                if (!_applied || __instance.m_recipeListRoot == null ||
                    !__instance.m_recipeListRoot.gameObject.activeSelf)
                    return;
                // Clears entries for rows the game has destroyed before new rows are added.
                PruneLive();
                List<InventoryGui.RecipeDataPair> rows = __instance.m_availableRecipes;
                // Each listed row with an interface element goes through Row, which skips rows
                // that already carry the bar.
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].InterfaceElement != null)
                        Row(rows[i].InterfaceElement.transform, true);
            }
        }
    }
}
