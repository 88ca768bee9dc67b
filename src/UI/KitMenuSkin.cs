/*
 * Reskins an existing menu object in place and returns one Action that reverses the changes. Apply
 * and List walk the menu's buttons, images and TMP texts, recording each original value as an undo
 * closure before overwriting it. TextStyle and Style each do the same for a single button and
 * attach a state component that recolours it every frame. Restore runs the closures newest-first
 * and empties the list. If any step throws, the changes made so far are rolled back and the
 * exception is rethrown. KitMenuButtonState and KitMenuTextState track hover, left-button press
 * and selection to choose label and border colours in LateUpdate.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI;

internal static class KitMenuSkin
{
    /// <summary>
    /// When pause is true the menu is pinned top-left at (140, -334) with left-aligned text;
    /// otherwise it is pinned top-centre at (0, -650) with centred text. Both layouts use a 400x460
    /// size. The caller owns the returned Action and invokes it to revert; calling it again does
    /// nothing because Restore clears the list.
    /// </summary>
    internal static Action Apply(GameObject menu, bool pause = false)
    {
        var undo = new List<Action>();
        try
        {
            // Button labels are visited again by the text loop below, which records and changes
            // only their alignment.
            foreach (var button in menu.GetComponentsInChildren<Button>(true)) TextStyle(button, undo);
            var rect = (RectTransform)menu.transform;
            var min = rect.anchorMin;
            var max = rect.anchorMax;
            var pivot = rect.pivot;
            var position = rect.anchoredPosition;
            var size = rect.sizeDelta;
            undo.Add(() =>
            {
                // Unity's overloaded == treats a destroyed object as null, so an undo that runs
                // after the menu is torn down skips it instead of throwing.
                if (rect != null)
                {
                    rect.anchorMin = min;
                    rect.anchorMax = max;
                    rect.pivot = pivot;
                    rect.anchoredPosition = position;
                    rect.sizeDelta = size;
                }
            });
            // The chained assignment gives pivot and anchorMax the same point, and anchorMin then
            // copies it. This collapses the anchors to one point, so sizeDelta becomes the actual
            // size.
            rect.anchorMax = rect.pivot = new Vector2(pause ? 0f : 0.5f, 1f);
            rect.anchorMin = rect.anchorMax;
            rect.anchoredPosition = pause ? new Vector2(140f, -334f) : new Vector2(0f, -650f);
            rect.sizeDelta = new Vector2(400f, 460f);
            var layout = menu.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                var spacing = layout.spacing;
                var padding = layout.padding;
                undo.Add(() => { if (layout != null) { layout.spacing = spacing; layout.padding = padding; } });
                layout.spacing = 10f;
                // A new RectOffset is zero on every side, which removes all padding.
                layout.padding = new RectOffset();
            }
            foreach (var image in menu.GetComponentsInChildren<Image>(true))
            {
                // GetComponentInParent also checks the image's own object, so button backgrounds
                // and any image under a button stay visible. Only the other panel images are
                // hidden.
                if (image.GetComponentInParent<Button>() != null) continue;
                var enabled = image.enabled;
                undo.Add(() => { if (image != null) image.enabled = enabled; });
                image.enabled = false;
            }
            foreach (var text in menu.GetComponentsInChildren<TMP_Text>(true))
            {
                var align = text.alignment;
                undo.Add(() => { if (text != null) text.alignment = align; });
                text.alignment = pause
                    ? TextAlignmentOptions.MidlineLeft
                    : TextAlignmentOptions.Center;
            }
        }
        catch
        {
            // Undoes only what was recorded before the failure. The bare throw keeps the original
            // stack trace.
            Restore(undo);
            throw;
        }
        return () => Restore(undo);
    }

    /// <summary>
    /// Does the same as Apply except for the repositioning and layout edits, and always centres the
    /// text.
    /// </summary>
    internal static Action List(GameObject menu)
    {
        var undo = new List<Action>();
        try
        {
            foreach (var button in menu.GetComponentsInChildren<Button>(true)) TextStyle(button, undo);
            foreach (var image in menu.GetComponentsInChildren<Image>(true))
            {
                if (image.GetComponentInParent<Button>() != null) continue;
                var enabled = image.enabled;
                undo.Add(() => { if (image != null) image.enabled = enabled; });
                image.enabled = false;
            }
            foreach (var text in menu.GetComponentsInChildren<TMP_Text>(true))
            {
                var align = text.alignment;
                undo.Add(() => { if (text != null) text.alignment = align; });
                text.alignment = TextAlignmentOptions.Center;
            }
        }
        catch
        {
            Restore(undo);
            throw;
        }
        return () => Restore(undo);
    }

    /// <summary>
    /// Makes a button read as plain text: it turns off the transition, makes the button's own
    /// background transparent, and gives its labels the window-title style at a fixed size. The
    /// image is cleared only when its nearest Selectable is this button, so images that belong to a
    /// nested control keep their colour.
    /// </summary>
    internal static void TextStyle(Button button, List<Action> undo)
    {
        var transition = button.transition;
        undo.Add(() => { if (button != null) button.transition = transition; });
        button.transition = Selectable.Transition.None;
        if (button.targetGraphic is Image image && image.GetComponentInParent<Selectable>() == button)
        {
            var color = image.color;
            undo.Add(() => { if (image != null) image.color = color; });
            image.color = new Color(0f, 0f, 0f, 0f);
        }

        var labels = button.GetComponentsInChildren<TMP_Text>(true);
        foreach (var text in labels)
        {
            var font = text.font;
            var style = text.fontStyle;
            var weight = text.fontWeight;
            var spacing = text.characterSpacing;
            var preprocessor = text.textPreprocessor;
            var color = text.color;
            var size = text.fontSize;
            var auto = text.enableAutoSizing;
            undo.Add(() =>
            {
                if (text != null)
                {
                    text.font = font;
                    text.fontStyle = style;
                    text.fontWeight = weight;
                    text.characterSpacing = spacing;
                    text.textPreprocessor = preprocessor;
                    text.color = color;
                    text.fontSize = size;
                    text.enableAutoSizing = auto;
                }
            });
            Theme.StyleText(text, TextRole.WindowTitle);
            // Auto-sizing is turned off first; while it is on, TMP computes the size itself and
            // ignores fontSize.
            text.enableAutoSizing = false;
            text.fontSize = MenuTextMath.Size;
            text.color = Theme.Text;
        }
        // DestroyImmediate removes any earlier state component at once, so only the new one drives
        // the label colours. Destroy would leave the old one running until the end of the frame.
        foreach (var old in button.GetComponents<KitMenuTextState>()) UnityEngine.Object.DestroyImmediate(old);
        var state = button.gameObject.AddComponent<KitMenuTextState>();
        state.Button = button;
        state.Labels = labels;
        // The state is disabled before its deferred Destroy so its LateUpdate stops recolouring
        // straight away.
        undo.Add(() => { if (state != null) { state.enabled = false; UnityEngine.Object.Destroy(state); } });
    }

    /// <summary>
    /// Draws a rounded, bordered box behind the button's content and makes its fill the tint
    /// target. The original target image is hidden, and all edits are recorded, so undo restores
    /// the old look.
    /// </summary>
    internal static void Style(Button button, List<Action> undo)
    {
        var target = button.targetGraphic;
        var transition = button.transition;
        var colors = button.colors;
        undo.Add(() =>
        {
            if (button != null)
            {
                button.targetGraphic = target;
                button.transition = transition;
                button.colors = colors;
            }
        });

        if (target is Image image && image.GetComponentInParent<Selectable>() == button)
        {
            var enabled = image.enabled;
            undo.Add(() => { if (image != null) image.enabled = enabled; });
            image.enabled = false;
        }

        // SetAsFirstSibling draws the box behind the other children. With ignoreLayout set, layout
        // groups leave it alone, and the 0–1 anchors with zero offsets stretch it over the whole
        // button.
        var chrome = new GameObject("CyriBex.ButtonSkin", typeof(RectTransform), typeof(LayoutElement));
        // The removal is recorded before any further setup, so a throw later in this method still
        // deletes the new object.
        undo.Add(() => Remove(chrome));
        chrome.transform.SetParent(button.transform, false);
        chrome.transform.SetAsFirstSibling();
        chrome.GetComponent<LayoutElement>().ignoreLayout = true;
        var rect = (RectTransform)chrome.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        var box = RoundedBox.Attach(chrome, false);
        box.RadiusOverride = 6f;
        box.BorderOverride = 1f;
        box.Border.color = Theme.Border;
        box.Refresh();

        button.targetGraphic = box.Fill;
        // Hover and selection share the Track tint and a press uses Accent. The disabled colour is
        // fully transparent, so the fill vanishes on a disabled button.
        button.colors = new ColorBlock
        {
            normalColor = Theme.Raised,
            highlightedColor = Theme.Track,
            selectedColor = Theme.Track,
            pressedColor = Theme.Accent,
            disabledColor = new Color(0f, 0f, 0f, 0f),
            colorMultiplier = 1f,
            fadeDuration = 0.08f
        };
        button.transition = Selectable.Transition.ColorTint;
        foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
        {
            var font = text.font;
            var style = text.fontStyle;
            var weight = text.fontWeight;
            var spacing = text.characterSpacing;
            var preprocessor = text.textPreprocessor;
            var color = text.color;
            undo.Add(() =>
            {
                if (text != null)
                {
                    text.font = font;
                    text.fontStyle = style;
                    text.fontWeight = weight;
                    text.characterSpacing = spacing;
                    text.textPreprocessor = preprocessor;
                    text.color = color;
                }
            });
            Theme.NormalizeText(text);
            text.font = Theme.BodyFont;
            text.color = Theme.Text;
        }
        foreach (var old in button.GetComponents<KitMenuButtonState>()) UnityEngine.Object.DestroyImmediate(old);
        var state = button.gameObject.AddComponent<KitMenuButtonState>();
        state.Button = button;
        state.Box = box;
        // Labels are captured now; labels added to the button later are not recoloured.
        state.Labels = button.GetComponentsInChildren<TMP_Text>(true);
        undo.Add(() => { if (state != null) { state.enabled = false; UnityEngine.Object.Destroy(state); } });
    }

    private static void Restore(List<Action> undo)
    {
        // Runs newest-first, so if one property was recorded twice, the oldest saved value is
        // written last and wins.
        for (var i = undo.Count - 1; i >= 0; i--) undo[i]();
        undo.Clear();
    }

    /// <summary>
    /// Deactivating and unparenting stop the object rendering and take it out of the button's
    /// hierarchy at once, since Destroy takes effect only at the end of the frame.
    /// </summary>
    private static void Remove(GameObject go)
    {
        if (go == null) return;
        go.SetActive(false);
        go.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>
/// Keeps the rounded-box button's colours in sync with its state. Labels turn Faint when the button
/// is not interactable, OnAccent while pressed, and Text otherwise. The border is Line when
/// disabled, Accent when pressed, hovered or selected, and Border otherwise.
/// </summary>
internal sealed class KitMenuButtonState : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.ISubmitHandler
{
    internal Button Button;
    internal RoundedBox Box;
    internal TMP_Text[] Labels;
    private bool _hover;
    private bool _pressed;
    private float _submitUntil;

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { _hover = true; }
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { _hover = false; }
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) _pressed = true; }
    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e) { if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) _pressed = false; }
    /// <summary>
    /// A keyboard or gamepad submit shows the pressed look for one fadeDuration. Unscaled time
    /// keeps this working when timeScale is zero.
    /// </summary>
    public void OnSubmit(UnityEngine.EventSystems.BaseEventData e) { _submitUntil = Time.unscaledTime + Button.colors.fadeDuration; }
    /// <summary>
    /// Pointer exit and up events can be missed while disabled, so the flags are cleared here to
    /// avoid a stuck hover or press on re-enable.
    /// </summary>
    private void OnDisable() { _hover = _pressed = false; _submitUntil = 0f; }

    private void LateUpdate()
    {
        if (Button == null || Box == null) return;
        var disabled = !Button.IsInteractable();
        var pressed = MenuButtonRules.IsPressed(_pressed, _hover, Time.unscaledTime < _submitUntil);
        var selected = UnityEngine.EventSystems.EventSystem.current != null
            && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == Button.gameObject;
        var text = disabled ? Theme.Faint : pressed ? Theme.OnAccent : Theme.Text;
        var border = disabled ? Theme.Line : pressed || _hover || selected ? Theme.Accent : Theme.Border;

        // Only write colours that actually changed.
        if (Box.Border.color != border) Box.Border.color = border;
        foreach (var label in Labels) if (label != null && label.color != text) label.color = text;
    }
}

/// <summary>
/// Text-only counterpart of KitMenuButtonState that recolours just the labels. A press counts only
/// while the pointer is still over the button. A non-interactable button always shows Faint, even
/// when selected.
/// </summary>
internal sealed class KitMenuTextState : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler
{
    internal Button Button;
    internal TMP_Text[] Labels;
    private bool _hover;
    private bool _pressed;

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { _hover = true; }
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { _hover = false; }
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) _pressed = true; }
    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e) { if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) _pressed = false; }
    private void OnDisable() { _hover = _pressed = false; }

    private void LateUpdate()
    {
        if (Button == null || Labels == null) return;
        var selected = UnityEngine.EventSystems.EventSystem.current != null
            && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == Button.gameObject;
        var chosen = Button.IsInteractable()
            ? MenuTextMath.Chosen(_hover, selected, _pressed && _hover) : false;
        var color = !Button.IsInteractable() ? Theme.Faint : chosen ? Theme.Accent : Theme.Text;
        foreach (var label in Labels) if (label != null && label.color != color) label.color = color;
    }
}
