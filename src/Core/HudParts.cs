/*
 * Gives HUD bodies one surface for building widgets and reading shared HUD state. Most members
 * hand straight through to HudShell, Compass or MapHide, so callers don't touch those directly.
 * The rest build Unity UI objects under a given parent and return the piece a caller keeps
 * changing, such as a text, a button or a bar fill. Stretch hooks layout reflow into the HUD root,
 * and CompassLayoutChanged relays compass layout changes to subscribers. Bar and SetBar work as a
 * pair: Bar builds the track and an empty fill, and SetBar resizes that fill.
 */
namespace CyriBex.Core;

using System;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Construction -- HudShell is geometry; a widget is a style of what goes
// inside those rects.
//
// Every widget a body builds comes from here, so a body reads as its
// content rather than as building code.
public static class HudParts
{
    /// <summary>
    /// Raised only through CompassLayoutChanged; with no subscribers, that call does nothing.
    /// </summary>
    public static event Action CompassChanged;

    internal static void CompassLayoutChanged()
    {
        // The delegate is copied to a local first, so a handler unsubscribing between the null
        // check and the call can't leave a null to invoke.
        Action changed = CompassChanged;
        if (changed != null) { changed(); }
    }

    public static float? CompassBottom
    {
        get { return Compass.Bottom; }
    }

    public static RectTransform CompassSlot
    {
        get { return Compass.Slot; }
    }

    public static float CompassContentHeight
    {
        get { return Compass.ContentHeight; }
        set { Compass.ContentHeight = value; }
    }

    public static bool CompassEnabled
    {
        get { return Compass.Enabled; }
    }

    public static Color32 OakFill
    {
        get { return HudShell.OakFill; }
    }

    public static Color32 OakBorder
    {
        get { return HudShell.OakBorder; }
    }

    public static Color32 OakDark
    {
        get { return HudShell.OakDark; }
    }

    public static void UnderCompass(Transform t)
    {
        HudShell.UnderCompass(t);
    }

    public static void HideOnMap(GameObject go)
    {
        MapHide.Register(go);
    }

    public static void AboveWindows(GameObject go)
    {
        // The object gets its own canvas with overrideSorting, so it draws by sortingOrder 1800
        // instead of its parent canvas's order, above any canvas with a lower order.
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 1800;
        CanvasGroup group = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        // With raycasts and interaction off on its CanvasGroup, the object doesn't catch clicks,
        // so they reach whatever lies under it.
        group.blocksRaycasts = group.interactable = false;
    }

    public static RectTransform Stretch(string name, Transform parent)
    {
        RectTransform rt = HudShell.Stretch(name, parent);
        // Only a rect made directly under the HUD root gets the LayoutCanvas component, whose
        // size-change callback runs HudMapSide.Reflow; under any other parent the rect is returned
        // as HudShell built it.
        if (Hud.instance != null && parent == Hud.instance.m_rootObject.transform)
        {
            HudLayout.Canvas(rt);
        }
        return rt;
    }

    public static Image PanelBox(Transform t)
    {
        return HudShell.PanelBox(t);
    }

    public static Image PanelBox(Transform t, float radius)
    {
        return HudShell.PanelBox(t, radius);
    }

    public static Image Box(Transform t, Color fill, Color border, float radius, float width)
    {
        return HudShell.Box(t, fill, border, radius, width);
    }

    public static bool MinimapText
    {
        get { return HudShell.MinimapText; }
    }

    public static bool Enabled
    {
        get { return HudShell.Enabled; }
    }

    // A small inset box holding one value: the fixed sections' data blocks.
    public static TextMeshProUGUI Chip(Transform parent, string name, string value)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        HudShell.Box(go.transform, Theme.PanelHud, Theme.Border, Theme.RadiusSmall, 1f);
        HorizontalLayoutGroup group = go.AddComponent<HorizontalLayoutGroup>();
        // The layout group pads the text 8 px left and right and 3 px top and bottom, and the
        // ContentSizeFitter then sizes the box to that preferred size, so the chip grows and
        // shrinks with its value.
        group.padding = new RectOffset(8, 8, 3, 3);
        group.childAlignment = TextAnchor.MiddleCenter;
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = group.childForceExpandHeight = false;
        ContentSizeFitter fit = go.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // A null value is shown as an empty string rather than passed on.
        TextMeshProUGUI text = HudText.Create(go.transform, "Text", value ?? "", false);
        text.fontSize = Theme.TextSize(TextRole.Section);
        text.color = Theme.Text;
        text.alignment = TextAlignmentOptions.Center;
        return text;
    }

    // `size` is the face's own em size; letter spacing is always cleared.
    public static TextMeshProUGUI Label(Transform parent, string name, string value, float size, float spacing)
    {
        TextMeshProUGUI text = HudText.Create(parent, name, value, false);
        Theme.NormalizeText(text);
        // Size, spacing, colour and alignment are set after NormalizeText, so these values replace
        // whatever it applied to the same properties.
        text.fontSize = size;
        text.characterSpacing = 0f;
        text.color = Theme.Heading;
        HudText.Shadow(text);
        text.alignment = TextAlignmentOptions.Center;
        return text;
    }

    public static TextMeshProUGUI Header(Transform parent, string name, string value, Color color)
    {
        TextMeshProUGUI text = HudText.Create(parent, name, TypographyRules.SectionLabel(value), false);
        text.fontSize = Theme.TextSize(TextRole.Section);
        Theme.StyleHudText(text, false);
        text.characterSpacing = 0f;
        text.alignment = TextAlignmentOptions.Bottom;
        text.color = color;
        HudText.Shadow(text);
        // No wrapping plus ellipsis overflow keeps the header on one line, cutting a long label
        // short instead of growing the row.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    public static bool EffectRows
    {
        get { return HudShell.EffectRows; }
    }

    /// <summary>
    /// One buffer is shared by every HotbarCorner read, so reading the property doesn't allocate a
    /// new array each time.
    /// </summary>
    private static readonly Vector3[] HotbarCorners = new Vector3[4];

    // The first hotbar slot's bottom-left world corner, or null while the
    // hotbar isn't shown.
    public static Vector3? HotbarCorner
    {
        get
        {
            RectTransform slot = HudShell.FirstSlot;
            if (slot == null || !slot.gameObject.activeInHierarchy) { return null; }
            slot.GetWorldCorners(HotbarCorners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order,
            // so index 0 is the bottom-left corner.
            return HotbarCorners[0];
        }
    }

    public static TextMeshProUGUI Title(Transform parent, string name, string value, float size, float spacing)
    {
        TextMeshProUGUI text = HudText.Create(parent, name, value, true);
        text.fontSize = size;
        text.characterSpacing = 0f;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Theme.Heading;
        // Like Header, a title stays on one line and ends in an ellipsis when its text is wider
        // than its rect.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    // A section label followed by a rule running to the right edge.
    public static RectTransform Section(Transform parent, string name, string value)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = HudText.Create(go.transform, "Text", TypographyRules.SectionLabel(value), false);
        text.fontSize = Theme.TextSize(TextRole.Section);
        Theme.StyleHudText(text, false);
        text.characterSpacing = 0f;
        text.color = Theme.HudDim;
        HudText.Shadow(text);
        text.alignment = TextAlignmentOptions.Left;
        // The label width is measured once, from the text as built. The label rect is that width
        // plus 2 px, and the rule starts 12 px past the width, so a 60 px label puts the rule's
        // start at 72 px. Setting different text later doesn't move the rule.
        float width = text.GetPreferredValues(text.text).x;
        RectTransform label = text.rectTransform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = new Vector2(0f, 1f);
        label.pivot = new Vector2(0f, 0.5f);
        label.offsetMin = Vector2.zero;
        label.offsetMax = new Vector2(width + 2f, 0f);
        GameObject lineGo = new GameObject("Line", typeof(RectTransform));
        lineGo.transform.SetParent(go.transform, false);
        Image line = lineGo.AddComponent<Image>();
        line.color = Theme.Border;
        line.raycastTarget = false;
        RectTransform rule = (RectTransform)lineGo.transform;
        rule.anchorMin = new Vector2(0f, 0.5f);
        rule.anchorMax = new Vector2(1f, 0.5f);
        // Offsets of -0.5 and 0.5 around the vertical centre make the rule 1 px tall, and
        // offsetMax.x of 0 runs it to the parent's right edge.
        rule.offsetMin = new Vector2(width + 12f, -0.5f);
        rule.offsetMax = new Vector2(0f, 0.5f);
        return (RectTransform)go.transform;
    }

    public static Button ToolButton(Transform parent, string name, string label, string glyph, Action onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image back = Box(go.transform, Theme.Raised, Theme.Line, Theme.Radius, 1f);
        RectTransform backRect = (RectTransform)back.transform;
        backRect.anchorMin = Vector2.zero;
        backRect.anchorMax = Vector2.one;
        backRect.offsetMin = backRect.offsetMax = Vector2.zero;
        // The background stretches over the whole button and is marked ignoreLayout, so the
        // horizontal layout group places only the icon and label and leaves the background behind
        // them.
        back.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        HorizontalLayoutGroup group = go.AddComponent<HorizontalLayoutGroup>();
        // 7 px of padding on each side and 5 px between the 13 px icon and the label set the
        // button's content spacing.
        group.padding = new RectOffset(7, 7, 0, 0);
        group.spacing = 5f;
        group.childAlignment = TextAnchor.MiddleCenter;
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = group.childForceExpandHeight = false;
        GameObject iconGo = new GameObject("Icon", typeof(RectTransform));
        iconGo.transform.SetParent(go.transform, false);
        Image icon = iconGo.AddComponent<Image>();
        icon.sprite = Glyphs.Get(glyph);
        icon.color = Theme.Text;
        icon.raycastTarget = false;
        LayoutElement iconSize = iconGo.AddComponent<LayoutElement>();
        iconSize.preferredWidth = iconSize.preferredHeight = 13f;
        TextMeshProUGUI text = HudText.Create(go.transform, "Label", label, false);
        text.fontSize = Theme.TextSize(TextRole.Section);
        Theme.NormalizeText(text);
        text.color = Theme.Text;
        text.alignment = TextAlignmentOptions.Left;
        Button button = go.AddComponent<Button>();
        button.targetGraphic = back;
        // Transition None means the button shows no tint or sprite change on hover or press.
        button.transition = Selectable.Transition.None;
        // A null onClick still builds the button, just without a listener. Otherwise the Action is
        // wrapped in a lambda because UnityEvent takes its own delegate type.
        if (onClick != null)
        {
            button.onClick.AddListener(() => onClick());
        }
        return button;
    }

    // A track with a fill image; SetBar sizes the returned fill.
    public static Image Bar(Transform parent, string name, float radius)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        // The track is a box in the slot colour with a clear border, and the fill is added inside
        // it as a sliced sprite with the same corner radius.
        Image track = Box(go.transform, Theme.Slot, Color.clear, radius, 1f);
        GameObject fillGo = new GameObject("Fill", typeof(RectTransform));
        fillGo.transform.SetParent(track.transform, false);
        Image fill = fillGo.AddComponent<Image>();
        fill.sprite = Shapes.Fill(radius);
        fill.type = Image.Type.Sliced;
        fill.color = Theme.Text;
        fill.raycastTarget = false;
        HudShell.Px(fill);
        RectTransform rt = (RectTransform)fillGo.transform;
        // Anchors running from x 0 to x 0 with zero offsets give the fill no width until SetBar
        // moves anchorMax.x.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(0f, 1f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return fill;
    }

    public static void SetBar(Image fill, float value)
    {
        if (fill != null)
        {
            // The value is clamped to 0..1 and used as the fill's right anchor: 0.25 fills the
            // left quarter of the track, 1.7 fills all of it and -0.2 leaves it empty. A null fill
            // is ignored.
            fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(value), 1f);
        }
    }
}
