/*
 * Replaces the game's text prompt with a kit dialog while leaving the game's TextInput in charge
 * of the result: submit, OK and Cancel copy the dialog text back into the native field and call
 * the native enter, input or cancel handler. A single Driver is kept in a static field; Show
 * reuses it for the same prompt, and otherwise closes it and builds a new one. While open, the
 * driver blocks the native panel and closes itself when that panel deactivates or the skin is
 * turned off.
 */
using System;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core;

// Present Sign and Console text prompts with vanilla ownership.
internal static class TextPromptSkin
{
    private static Driver _driver;

    internal static void Show(TextInput native, TMP_InputField field)
    {
        if (native == null || field == null || Application.isBatchMode
            || !VanillaSkin.On) return;
        // For the same prompt, only the text and focus are resynced instead of rebuilding.
        if (_driver != null && _driver.Native == native)
        {
            _driver.Refresh();
            return;
        }
        Close();
        var panel = Kit.Dialog(native.m_topic.text, 480);
        _driver = panel.gameObject.AddComponent<Driver>();
        _driver.Native = native;
        _driver.Field = field;
        _driver.Dialog = panel;
        try
        {
            _driver.Build();
        }
        catch
        {
            Close();
            throw;
        }
    }

    internal static void Close()
    {
        if (_driver == null) return;
        // Preserve copies the typed text back into the still-open native field rather than
        // cancelling it.
        _driver.Close(false, true);
        _driver = null;
    }

    private sealed class Driver : MonoBehaviour
    {
        internal TextInput Native;
        internal TMP_InputField Field;
        internal KitDialog Dialog;
        private readonly OverlayParts _hidden = new OverlayParts();
        private bool _closed;
        private string _topic;
        private int _limit;

        internal void Build()
        {
            _topic = Native.m_topic.text;
            _limit = Field.characterLimit;
            var input = Dialog.AddInput(Field.text, _limit, null, false, true);
            input.NativeInput.lineType = Field.lineType;
            input.NativeInput.characterValidation = Field.characterValidation;
            input.OnSubmitted = () =>
            {
                // Enter is ignored while the value fails the length check.
                if (!DialogMath.Accepts(input.Value, _limit, false)) return;
                Field.text = input.Value;
                Native.OnEnter();
                Close(false);
            };
            Dialog.AddButton("Cancel", () =>
            {
                Native.OnCancel();
                Close(false);
            }, false, true);
            Dialog.AddButton("OK", () =>
            {
                Field.text = input.Value;
                Native.OnInput();
                Close(false);
            }, true, true);
            // Both handlers are removed again in Close, so each build subscribes once.
            Theme.Changed += RefreshLook;
            PanelLook.Changed += RefreshLook;
            RefreshLook();
            _hidden.Block(Native.m_panel.transform);
            input.Focus();
        }

        private void RefreshLook()
        {
            var panel = Dialog.Panel;
            panel.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(20, 20, 18, 18);
            panel.Content.GetComponent<VerticalLayoutGroup>().padding = new RectOffset();
            panel.Content.GetComponent<VerticalLayoutGroup>().spacing = 0;
            var head = panel.Head.GetComponent<HorizontalLayoutGroup>();
            head.padding = new RectOffset(0, 0, 0, 12);
            head.childAlignment = TextAnchor.UpperLeft;
            Parts.Size(panel.Head.gameObject, 0, 36);
            panel.Foot.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(0, 0, 16, 0);
            Parts.Size(panel.Foot.gameObject, 0, 50);
            Theme.StyleText(panel.Title, TextRole.Subheading);
            foreach (var name in new[] { "HeadLine", "FootLine" })
            {
                var line = panel.transform.Find(name);
                if (line != null) line.gameObject.SetActive(false);
            }
        }

        internal void Refresh()
        {
            if (Dialog == null || Native == null) return;
            // A changed topic or limit needs a rebuilt dialog; the references are copied to locals
            // first because Close clears the static driver and destroys this object.
            if (_topic != Native.m_topic.text || _limit != Field.characterLimit)
            {
                var native = Native;
                var source = Field;
                Close(false);
                Show(native, source);
                return;
            }
            Dialog.RefreshInput(Field.text);
            Dialog.Input.Focus();
        }

        private void LateUpdate()
        {
            // Closes without cancelling, because either the native prompt has already closed
            // itself or the skin was switched off.
            if (Native == null || !Native.m_panel.activeSelf || !VanillaSkin.On)
            {
                Close(false);
            }
        }

        internal void Close(bool cancel, bool preserve = false)
        {
            // This guard lets Close run only once, since both explicit calls and OnDestroy reach
            // it.
            if (_closed) return;
            _closed = true;
            _hidden.Restore();
            Theme.Changed -= RefreshLook;
            PanelLook.Changed -= RefreshLook;
            if (preserve && Native != null && Native.m_panel.activeSelf
                && Field != null && Dialog != null && Dialog.Input != null)
            {
                Field.text = Dialog.Input.Value;
                Field.ActivateInputField();
            }
            if (cancel && Native != null) Native.OnCancel();
            if (Dialog != null)
            {
                // Deactivated first so it disappears this frame, because Destroy only takes effect
                // at the end of the frame.
                Dialog.gameObject.SetActive(false);
                Object.Destroy(Dialog.gameObject);
            }
            // Clears the static slot only if it still points to this driver, so a replacement made
            // by Show is not lost.
            if (ReferenceEquals(_driver, this)) _driver = null;
        }

        private void OnDestroy()
        {
            // If the driver is destroyed without an earlier Close, the native prompt is cancelled
            // so it does not stay open unseen.
            Close(true);
        }
    }
}
