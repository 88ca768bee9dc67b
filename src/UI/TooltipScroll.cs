/*
 * Lets a tooltip taller than the screen be scrolled. The Harmony postfix on UITooltip.OnHoverStart
 * subscribes Apply to Canvas.willRenderCanvases, so Apply runs before each canvas render. Apply
 * measures the tooltip background. When the background overflows the margin-bounded view, Apply
 * folds the wheel or stick input queued in _pending into _offset, moves the background vertically
 * to that reveal, and records the screen rectangle that Read uses to accept the wheel. A Wheel
 * component on the background calls Read each frame and swallows scroll events, and Arm and Disarm
 * switch and remember the background's raycast setting. The static fields serve one tooltip at a
 * time and reset when its instance id changes.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CyriBex.UI
{
    internal static class TooltipScroll
    {
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it as bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        static int _tipId;
        static float _offset;
        static float _pending;
        static bool _open;
        /// <summary>
        /// Starting at int.MinValue means the first background armed always records its raycast
        /// setting, kept in _rayWas.
        /// </summary>
        static int _rayId = int.MinValue;
        static float _left, _bottom, _right, _top;
        static bool _rayWas;

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.tooltipscroll");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "tooltip scroll");
            // Undo unsubscribes Apply and clears _open so Read stops taking input.
            Ledger.Add("tooltip scroll", () =>
            {
                Canvas.willRenderCanvases -= new Canvas.WillRenderCanvases(Apply);
                _open = false;
            });
        }

        /// <summary>
        /// Input is only queued here. Apply folds it into the offset through
        /// ScrollRevealRules.Moved on the next render pass.
        /// </summary>
        internal static void Add(float by)
        {
            _pending += by;
        }

        internal static void Read()
        {
            // Read does nothing until Apply has found an overflowing tooltip.
            if (!_open) return;
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                float v = mouse.scroll.ReadValue().y;
                // The wheel counts only when the pointer is inside the tooltip's recorded columns
                // and the margin band.
                if (v != 0f && TooltipScrollRules.Contains(
                    mouse.position.ReadValue().x,
                    mouse.position.ReadValue().y,
                    _left, _bottom, _right, _top))
                    Add(ScrollRevealRules.Wheel(v, 48f, 3f));
            }
            // The right stick scrolls the tooltip too, so playing by stick
            // does not mean losing its lower lines.
            float stick = ZInput.GetJoyRightStickY();
            // A 0.15 dead zone ignores small stick values. Past it, up gives a negative amount at
            // 700 units per second of unscaled time: a full push for 0.1 s adds −70.
            if (Mathf.Abs(stick) > 0.15f)
                Add(-stick * 700f * Time.unscaledDeltaTime);
        }

        // Replaces the cap with the upward reveal, re-run shortly after Valheim's own pass.
        static void Apply()
        {
            GameObject tip = UITooltip.m_tooltip;
            // A missing, hidden or childless tooltip ends scrolling and forgets the offset.
            if (tip == null || !tip.activeInHierarchy ||
                tip.transform.childCount == 0)
            {
                _open = false;
                _offset = 0f;
                return;
            }
            var bkg = tip.transform.GetChild(0) as RectTransform;
            if (bkg == null) return;

            int id = tip.GetInstanceID();
            // A different tooltip object starts with no reveal and drops any queued input.
            if (id != _tipId)
            {
                _tipId = id;
                _offset = 0f;
                _pending = 0f;
            }

            bkg.GetWorldCorners(Corners);
            float height = Corners[1].y - Corners[0].y;
            float view = TooltipScrollRules.View(Screen.height);
            // The view is the screen height less two 8-unit margins, so a 1080 screen gives 1064,
            // and a background up to 1064.5 tall is left in place with any earlier raycast change
            // undone.
            if (!TooltipScrollRules.Needs(height, view))
            {
                _open = false;
                _offset = 0f;
                _pending = 0f;
                Disarm(bkg);
                return;
            }

            // Pending input is cleared once folded in, so it is not applied twice.
            _offset = ScrollRevealRules.Moved(_offset, _pending, height, view);
            _pending = 0f;

            // Top gives the margin-pinned top plus the reveal. Only the difference from the
            // current top is applied, and shifts under 0.01 are left alone.
            float wantTop = TooltipScrollRules.Top(Corners[1].y, height,
                Screen.height, _offset);
            float shift = wantTop - Corners[1].y;
            if (Mathf.Abs(shift) > 0.01f)
                bkg.position += new Vector3(0f, shift, 0f);

            // The x extent comes from corners read before the shift, which moves only y. The y
            // band is the whole margin-bounded screen, not the moved background.
            _left = Corners[0].x;
            _right = Corners[2].x;
            _bottom = TooltipScrollRules.Margin;
            _top = Screen.height - TooltipScrollRules.Margin;
            _open = true;
            Arm(bkg);
        }

        // The tooltip is Ignore Raycasts against the tray, so the wheel
        // reaches nothing and would scroll the stack behind instead.
        static void Arm(RectTransform bkg)
        {
            Image box = bkg.GetComponent<Image>();
            if (box != null)
            {
                int id = bkg.gameObject.GetInstanceID();
                // The setting is saved only the first time a given background is armed, so later
                // frames, which see true, do not replace the original.
                if (_rayId != id)
                {
                    _rayId = id;
                    _rayWas = box.raycastTarget;
                }
                box.raycastTarget = true;
            }
            if (bkg.GetComponent<Wheel>() == null)
                bkg.gameObject.AddComponent<Wheel>();
        }

        static void Disarm(RectTransform bkg)
        {
            Image box = bkg.GetComponent<Image>();
            // Only the background whose setting was saved gets it back.
            if (box != null && _rayId == bkg.gameObject.GetInstanceID())
                box.raycastTarget = _rayWas;
        }

        // An empty scroll handler swallows the wheel here, so it does not
        // fall through to the inventory behind.
        sealed class Wheel : MonoBehaviour, IScrollHandler
        {
            public void OnScroll(PointerEventData eventData)
            {
            }

            void Update()
            {
                // Read runs from the background's own Update, so input is gathered only while that
                // object is active.
                Read();
            }
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPatch(typeof(UITooltip), "OnHoverStart", typeof(GameObject))]
            [HarmonyPostfix]
            static void Shown()
            {
                // Removing before adding keeps repeated hovers from subscribing Apply more than
                // once.
                Canvas.willRenderCanvases -= new Canvas.WillRenderCanvases(Apply);
                Canvas.willRenderCanvases += new Canvas.WillRenderCanvases(Apply);
            }
        }
    }
}
