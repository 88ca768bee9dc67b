/*
 * Builds the mod's themed UI widgets through thin factory methods that call each widget's Create
 * and, for most of them, register the new object with LedgerTrack under a short label. Window puts
 * a centered panel under the shared Root and hands it to KitBackdrop, which dims behind it and
 * closes it. Confirm and Dialog build modals through KitDialog. Word merges the mod's strings into
 * the game's Localization table and records in Words what it wrote, so it can refresh its own
 * entries without overwriting values changed elsewhere. ItemTooltip attaches the game's inventory
 * tooltip prefab to any component.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
/// <summary>
/// Themed widget factory for the game's UI. Each widget is tracked as it
/// is created.
/// </summary>
public static class Kit
{
    // The value we last entered per key, to tell our own word from one set by someone else.
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Makes a TMP text wrap inside whatever width its layout parent gives it. Overflow mode with
    /// unlimited lines lets it grow downward. The reused or added LayoutElement gets zero min and
    /// preferred width and a flexible width of 1, so the unwrapped text can't push its parent
    /// wider. The element is returned for further tweaks.
    /// </summary>
    public static LayoutElement WrapText(TMP_Text text)
    {
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Overflow;
        text.maxVisibleLines = int.MaxValue;
        LayoutElement element = text.GetComponent<LayoutElement>() ?? text.gameObject.AddComponent<LayoutElement>();
        element.minWidth = element.preferredWidth = 0f;
        element.flexibleWidth = 1f;
        return element;
    }

    // The game's word when it has one, ours otherwise. Our own entry is
    // refreshed when our wording changes while the translation still holds it.
    public static string Word(string key, string fallback)
    {
        string ours = Lang.Derived(key, fallback);
        Localization l = Localization.instance;
        // With no live Localization there is no table to merge into, so the mod's own wording is
        // returned as it is.
        if (l == null)
        {
            return ours;
        }
        string translation; string remembered;
        bool translated = l.m_translations.TryGetValue(key, out translation);
        // recorded is true only when this key was written before and the table still holds exactly
        // that value. If another value has been written since, recorded is false and that value is
        // left alone.
        bool recorded = Words.TryGetValue(key, out remembered) && translated && translation == remembered;
        // The key is written when it is missing, or when it is ours and our wording changed.
        // Example: remembered and table both "Open", ours now "Open chest", so the entry becomes
        // "Open chest". If the table held another value instead, the game's word would win.
        if (!translated || (recorded && remembered != ours))
        {
            if (translated)
            {
                l.m_translations[key] = ours;
            }
            else
            {
                l.AddWord(key, ours);
            }
            // The cache is emptied so that Localize below can't return a result cached for the old
            // value.
            l.m_cache.EvictAll();
            Words[key] = ours;
        }
        // Passing the key as a "$" token through Localize returns the table's current value,
        // whether that is ours or the game's.
        return l.Localize("$" + key);
    }

    /// <summary>
    /// Scrolling is handed to KitScroll, and nothing is tracked here.
    /// </summary>
    public static void Reveal(RectTransform target)
    {
        KitScroll.Reveal(target);
    }

    public static KitPanel Panel(Transform parent, string title = null, float width = 420f)
    {
        // The panel is tracked once here, and Window builds on this call, so it is not tracked
        // twice.
        KitPanel panel = KitPanel.Create(parent, title, width);
        LedgerTrack.Object(panel.gameObject, "kit panel");
        return panel;
    }

    // A centered panel on a themed backdrop, born into the shared Root.
    // dim 0 keeps the backdrop but transparent, for a window that draws
    // its own fill.
    public static KitPanel Window(string title, float width = 420f, float dim = 1f)
    {
        // The panel shares Root.Transform with the backdrop, which lets KitBackdrop seat itself
        // right behind it by sibling index.
        KitPanel panel = Panel(Root.Transform, title, width);
        RectTransform r = (RectTransform)panel.transform;
        // Pivot and both anchors at the center with a zero anchored position put the panel's
        // center on its parent's center at any size.
        r.pivot = r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = Vector2.zero;
        // Registering adds a WindowMark, so destroying the panel later unregisters it from the
        // backdrop by itself.
        KitBackdrop.Register(panel.gameObject, dim);
        return panel;
    }

    public static KitPanel Confirm(string title, string message, string yes, string no, Action onYes)
    {
        // The no button is added before the yes button and gets a null action, so only yes runs
        // onYes.
        KitDialog dialog = Dialog(title, 340f);
        dialog.AddText(message, false);
        dialog.AddButton(no, null, false, true);
        dialog.AddButton(yes, onYes, true, true);
        return dialog.Panel;
    }

    // One composed modal: title, inputs, answers.
    public static KitDialog Dialog(string title, float width = DialogMath.Width)
    {
        // Nothing is registered with LedgerTrack at this level, unlike most factories here.
        return KitDialog.Create(title, width);
    }

    public static KitToast Toast(Transform parent, string text, string glyph = "check")
    {
        KitToast toast = KitToast.Create(parent, text, glyph);
        LedgerTrack.Object(toast.gameObject, "kit toast");
        return toast;
    }

    public static KitVignette Vignette(Transform parent)
    {
        KitVignette vignette = KitVignette.Create(parent);
        LedgerTrack.Object(vignette.gameObject, "kit vignette");
        return vignette;
    }

    // Input hint rows under `parent`. Hands back the hints root.
    public static RectTransform KeyHints(Transform parent, IList<string[]> rows, bool strip = false)
    {
        // The type name is fully qualified because inside Kit the bare name KeyHints resolves to
        // this method, not to the KeyHints class.
        RectTransform root = CyriBex.UI.KeyHints.Row(parent, rows, strip);
        LedgerTrack.Object(root.gameObject, "kit key hints");
        return root;
    }

    public static KitGrid Grid(Transform parent, int columns)
    {
        KitGrid grid = KitGrid.Create(parent, columns);
        LedgerTrack.Object(grid.gameObject, "kit grid");
        return grid;
    }

    public static KitButton Button(Transform parent, string label, Action onClick, bool primary = false)
    {
        KitButton button = KitButton.Create(parent, label, onClick, primary);
        LedgerTrack.Object(button.gameObject, "kit button");
        return button;
    }

    // Game-style cursor label on any hover target.
    public static void HoverName(Component control, string name)
    {
        // A null beside leaves the label's placement to KitHoverName.
        KitHoverName.Set(control, name, null);
    }

    // Overload whose label is placed beside the given rect.
    public static void HoverName(Component control, string name, RectTransform beside)
    {
        KitHoverName.Set(control, name, beside);
    }

    public static KitCountdownBadge CountdownBadge(Transform parent)
    {
        // The badge is not passed to LedgerTrack, unlike the widgets around it.
        return KitCountdownBadge.Create(parent);
    }

    // The game's item tooltip on `target`, built from the inventory grid's own
    // tooltip prefab; a null item clears it.
    public static void ItemTooltip(Component target, ItemDrop.ItemData item, int quality = 0)
    {
        // A null target is ignored.
        if (target == null)
        {
            return;
        }
        UITooltip uiTooltip = target.GetComponent<UITooltip>();
        if (uiTooltip == null)
        {
            // When there is no tooltip yet and the item is null, there is nothing to clear, so no
            // component is added.
            if (item == null)
            {
                return;
            }
            // Borrow the game's own tooltip prefab — the same boxed panel the vanilla inventory
            // grid's slots carry.
            InventoryGrid proto = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            // Passing true to GetComponentInChildren also finds a tooltip on an inactive child of
            // the prefab. If any link is missing (the instance, the grid, the prefab or its
            // tooltip prefab), the method returns before adding anything, and target gets no
            // tooltip.
            UITooltip source = proto != null && proto.m_elementPrefab != null
                ? proto.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            if (source == null || source.m_tooltipPrefab == null)
            {
                return;
            }
            // Only the prefab reference is copied from the game's tooltip. The topic and text are
            // filled below.
            uiTooltip = target.gameObject.AddComponent<UITooltip>();
            uiTooltip.m_tooltipPrefab = source.m_tooltipPrefab;
            LedgerTrack.Object(uiTooltip, "item tooltip");
        }
        // Binding also runs for a null item, so an existing tooltip is rebound to nothing before
        // its topic is blanked.
        ItemTips.Bind(uiTooltip, item, true, quality);
        uiTooltip.m_topic = item != null ? item.m_shared.m_name : "";
        if (item == null)
        {
            uiTooltip.m_text = "";
            // Hiding only when this tooltip is the one on screen leaves another control's open
            // tooltip alone.
            if (UITooltip.m_current == uiTooltip)
            {
                UITooltip.HideTooltip();
            }
        }
        Graphic graphic = target as Graphic;
        if (graphic != null)
        {
            // The graphic takes raycasts only while it shows an item, so an empty target stops
            // catching pointer events.
            graphic.raycastTarget = item != null;
        }
    }

    // A bare value meter. `radius` overrides the default size; null keeps it.
    public static KitProgress Progress(Transform parent, KitProgress.Kind kind = KitProgress.Kind.Bar)
    {
        // This overload passes a null radius, which keeps KitProgress's default size.
        return Progress(parent, kind, null);
    }

    public static KitProgress Progress(Transform parent, KitProgress.Kind kind, float? radius)
    {
        KitProgress progress = KitProgress.Create(parent, kind, radius);
        LedgerTrack.Object(progress.gameObject, "kit progress");
        return progress;
    }

    // A small colored category square. Pure view: the host owns the color.
    public static Image Swatch(Transform parent)
    {
        // The swatch is built straight from Parts and is not tracked. Sliced drawing keeps the
        // Theme.Radius fill's corners from stretching, and raycastTarget is off so the square
        // doesn't catch clicks meant for what lies under it.
        Component part = Parts.Rect("Category swatch", parent);
        TipParts.Size(part, 0f, 8f, 8f);
        Image image = part.gameObject.AddComponent<Image>();
        image.sprite = Shapes.Fill(Theme.Radius);
        image.type = Image.Type.Sliced;
        image.raycastTarget = false;
        return image;
    }

    public static KitSection Section(Transform parent, string label, string meta = null, bool rule = false)
    {
        KitSection section = KitSection.Create(parent, label, meta, rule);
        LedgerTrack.Object(section.gameObject, "kit section");
        return section;
    }

    public static KitStat Stat(Transform parent, string label, string value)
    {
        KitStat stat = KitStat.Create(parent, label, value);
        LedgerTrack.Object(stat.gameObject, "kit stat");
        return stat;
    }

    public static KitMeter Meter(Transform parent, string glyph = null)
    {
        KitMeter meter = KitMeter.Create(parent, glyph);
        LedgerTrack.Object(meter.gameObject, "kit meter");
        return meter;
    }

    public static TextMeshProUGUI Label(Transform parent, string name, string value)
    {
        // This returns a plain TMP text from Text.Create and does not track it.
        return Text.Create(parent, name, value);
    }

    public static KitChip Chip(Transform parent, string label, Action onClick)
    {
        KitChip chip = KitChip.Create(parent, label, onClick);
        LedgerTrack.Object(chip.gameObject, "kit chip");
        return chip;
    }

    // Wrapping chip host.
    public static KitWrap Wrap(Transform parent)
    {
        KitWrap wrap = KitWrap.Create(parent);
        LedgerTrack.Object(wrap.gameObject, "kit wrap");
        return wrap;
    }

    public static KitSegmented Segmented(Transform parent, string[] options, int index, Action<int> onChanged)
    {
        KitSegmented segmented = KitSegmented.Create(parent, options, index, onChanged);
        LedgerTrack.Object(segmented.gameObject, "kit segmented");
        return segmented;
    }

    public static KitStepper Stepper(Transform parent, int value, int min, int max, Action<int> onChanged, string maxLabel = null)
    {
        KitStepper stepper = KitStepper.Create(parent, value, min, max, onChanged, maxLabel);
        LedgerTrack.Object(stepper.gameObject, "kit stepper");
        return stepper;
    }

    public static KitHostStrip HostStrip(KitPanel panel)
    {
        // Passes null as the second argument, and the strip is not tracked.
        return KitHostStrip.Create(panel, null);
    }

    public static KitSearch Search(Transform parent, string placeholder, Action<string> onChanged)
    {
        KitSearch search = KitSearch.Create(parent, placeholder, onChanged);
        LedgerTrack.Object(search.gameObject, "kit search");
        return search;
    }

    public static KitSlot Slot(Transform parent, SlotSize size)
    {
        KitSlot slot = KitSlot.Create(parent, size);
        LedgerTrack.Object(slot.gameObject, "kit slot");
        return slot;
    }

    // One have/need requirement cell.
    public static KitReqCell ReqCell(Transform parent)
    {
        KitReqCell cell = KitReqCell.Create(parent);
        LedgerTrack.Object(cell.gameObject, "kit req cell");
        return cell;
    }

    public static KitTab Tab(Transform parent, string label, Action onClick)
    {
        KitTab tab = KitTab.Create(parent, label, onClick);
        LedgerTrack.Object(tab.gameObject, "kit tab");
        return tab;
    }

    public static KitTabStrip TabStrip(Transform parent)
    {
        // The strip is returned without a LedgerTrack entry.
        return KitTabStrip.Create(parent);
    }

    public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> onChanged)
    {
        KitToggle toggle = KitToggle.Create(parent, label, value, onChanged);
        LedgerTrack.Object(toggle.gameObject, "kit toggle");
        return toggle;
    }

    public static KitSlider Slider(Transform parent, float min, float max, float value, float step, Action<float> onChanged)
    {
        KitSlider slider = KitSlider.Create(parent, min, max, value, step, onChanged);
        LedgerTrack.Object(slider.gameObject, "kit slider");
        return slider;
    }

    public static KitTextField TextField(Transform parent, string value, Action<string> onChanged)
    {
        // Passes null as the fourth argument to Create.
        KitTextField field = KitTextField.Create(parent, value, onChanged, null);
        LedgerTrack.Object(field.gameObject, "kit text field");
        return field;
    }

    public static KitDropdown Dropdown(Transform parent, string[] options, int index, Action<int> onChanged)
    {
        KitDropdown dropdown = KitDropdown.Create(parent, options, index, onChanged);
        LedgerTrack.Object(dropdown.gameObject, "kit dropdown");
        return dropdown;
    }

    // onChosen is the host's say over a chosen combo.
    public static KitKeyBinder KeyBinder(Transform parent, string combo, Func<string, string> onChosen)
    {
        KitKeyBinder binder = KitKeyBinder.Create(parent, combo, onChosen);
        LedgerTrack.Object(binder.gameObject, "kit key binder");
        return binder;
    }

    public static KitLockButton LockButton(Transform parent, bool on, Action onClick)
    {
        KitLockButton button = KitLockButton.Create(parent, on, onClick);
        LedgerTrack.Object(button.gameObject, "kit lock button");
        return button;
    }

    // Scrolling list host of the given height.
    public static KitList List(Transform parent, float height)
    {
        // The list is tracked like the other widgets.
        KitList list = KitList.Create(parent, height);
        LedgerTrack.Object(list.gameObject, "kit list");
        return list;
    }
}
}
