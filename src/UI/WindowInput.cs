/*
 * Links game input with the CyriBex window kit. Init installs Harmony patches; the menu-cancel,
 * bound-command and container-hold patches are each tried on their own, so a failure is logged
 * once and the rest still load. Pump is the per-frame entry that closes windows on an outside
 * click, gamepad Back or Escape. The patches hold back camera zoom, tab navigation, main-menu
 * keys, player controls, the hotbar and gamepad hotkeys while a window or CyriBex field is active.
 * They also make queries such as Chat.HasFocus and TextInput.IsVisible report that state to the
 * game. TakeEscape and TakeBack stamp the frame so a handler can claim a press before Pump acts on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyriBex.UI
{
    public static class WindowInput
    {
        /// <summary>
        /// Frame at which Escape or Back was last claimed, where -1 means never. Pump compares
        /// these with Time.frameCount, so a claim lasts for that frame only.
        /// </summary>
        static int _escapeTakenFrame = -1;
        static int _backTakenFrame = -1;

        public static bool Active { get { return KitBackdrop.AnyModal; } }
        public static bool AnyWindowOpen { get { return KitBackdrop.AnyOpen; } }

        /// <summary>
        /// True when NavigationRules decides native player input should not pass, given modal
        /// state, typing, gamepad navigation, open windows, input ownership and whether the press
        /// is spent. Both TakeInput postfixes and the hotbar prefix read it.
        /// </summary>
        static bool PlayerInputBlocked
        {
            get
            {
                return !NavigationRules.NativePlayerInput(Active, KitTextField.Typing,
                    KitNavigation.PadActive, KitBackdrop.AnyOpen,
                    KitNavigation.OwnsInput, KitNavigation.PressSpent);
            }
        }

        internal static void Init(string guid)
        {
            var harmony = new Harmony(guid + ".windowinput");
            LedgerTrack.Patch(harmony, "window input");
            // These two patch sets are applied directly, so an exception from them leaves Init.
            // The three transpilers below are each caught, so a changed game method costs only
            // that guard.
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(CameraZoom));
            try
            {
                harmony.PatchAll(typeof(MenuCancel));
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("menu-cancel",
                    "Native menu cancel guard unavailable: " + LedgerRules.Reason(e));
            }
            try
            {
                harmony.PatchAll(typeof(BoundDispatch));
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("bound-commands",
                    "Bound commands stay active while typing in a CyriBex field: "
                    + LedgerRules.Reason(e));
            }
            try
            {
                harmony.PatchAll(typeof(ContainerHold));
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("container-hold",
                    "Container hold typing guard unavailable: " + LedgerRules.Reason(e));
            }
            // Navigation patches go onto the same Harmony instance.
            KitNavigation.Init(harmony);
        }

        internal static void TakeEscape()
        {
            _escapeTakenFrame = Time.frameCount;
        }

        internal static void TakeBack()
        {
            _backTakenFrame = Time.frameCount;
        }

        public static void Pump()
        {
            // Navigation is pumped every frame, even with no window open.
            KitNavigation.Pump();
            if (!AnyWindowOpen) return;
            // Outside-click close needs a native left-click with no window in the way.
            if (ZInput.GetMouseButtonDown(0))
                KitBackdrop.CloseOutside(ZInput.pointerPosition);
            // Back closes like Escape, unless the press was already spent.
            bool gpClose = KitBackdrop.AnyModal && !KitNavigation.PressSpent &&
                ZInput.GetButtonDown("JoyButtonB");
            bool escape = ZInput.GetKeyDown(KeyCode.Escape, false);
            if (!gpClose && !escape) return;
            // A transient dropdown owns Escape first and closes only itself.
            if (KitDropdown.OpenOne != null)
            {
                KitDropdown.OpenOne.Dismiss();
                return;
            }
            // A press claimed earlier this frame through TakeEscape or TakeBack does not also
            // close the top window, nor does one made while typing or while Keys.Capturing is set.
            bool takenThisFrame = _escapeTakenFrame == Time.frameCount ||
                _backTakenFrame == Time.frameCount;
            if (!TypingRules.EscapeClosesWindow(KitTextField.Typing, takenThisFrame,
                Keys.Capturing))
                return;
            // Only the topmost window closes per press.
            KitBackdrop.CloseTop();
        }

        internal static bool GamePromptVisible()
        {
            // Reads the prompt's own flag directly, so the IsVisible postfix below does not change
            // this answer.
            TextInput input = TextInput.m_instance;
            return input != null && input.m_visibleFrame;
        }

        // The camera ignores the wheel while any window or native menu is open.
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", typeof(float))]
        static class CameraZoom
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Zoom(
                IEnumerable<CodeInstruction> instructions)
            {
                // Hands CameraZoomRules.Rewrite the ZInput.GetMouseScrollWheel method and Scroll
                // as its replacement hook.
                return CameraZoomRules.Rewrite(instructions,
                    AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"),
                    AccessTools.Method(typeof(CameraZoom), "Scroll"));
            }

            static float Scroll(float value)
            {
                Settings settings = Settings.instance;
                TextViewer viewer = TextViewer.instance;
                ZNet net = ZNet.instance;
                // The flag passed on is true when any CyriBex window or one of these native menus,
                // dialogs, chat or connection screens is showing. Missing instances count as
                // closed.
                return CameraZoomRules.Scroll(value,
                    AnyWindowOpen || SettingsWindow.IsOpen || Menu.IsVisible() ||
                    (settings != null && settings.gameObject.activeInHierarchy) ||
                    InventoryGui.IsVisible() || Minimap.IsOpen() ||
                    StoreGui.IsVisible() || Console.IsVisible() ||
                    TextInput.IsVisible() || (viewer != null && viewer.IsVisible()) ||
                    Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
                    UnifiedPopup.IsVisible() || Feedback.IsVisible() ||
                    PlayerCustomizaton.IsBarberGuiVisible() ||
                    (Chat.instance != null && Chat.instance.HasFocus()) ||
                    (net != null && (net.InPasswordDialog() || net.InConnectingScreen())));
            }
        }

        // Keep configured bindings from firing while a CyriBex field is focused.
        [HarmonyPatch]
        static class BoundDispatch
        {
            [HarmonyPatch(typeof(Chat), "Update")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> BoundCommandDispatch(
                IEnumerable<CodeInstruction> instructions)
            {
                return BoundCommands.Rewrite(instructions);
            }
        }

        // Escape closes CyriBex once; Valheim Cancel closes only its settings panel.
        [HarmonyPatch(typeof(Menu), "Update")]
        static class MenuCancel
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Cancel(
                IEnumerable<CodeInstruction> instructions)
            {
                // MenuCancelRules.Rewrite receives Menu.m_settingsInstance, the ZInput type and
                // SettingsWindow.AllowNativeMenuCancel.
                return MenuCancelRules.Rewrite(instructions,
                    AccessTools.Field(typeof(Menu), "m_settingsInstance"), typeof(ZInput),
                    AccessTools.Method(typeof(SettingsWindow),
                        "AllowNativeMenuCancel"));
            }
        }

        [HarmonyPatch]
        internal static class ContainerHold
        {
            [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> UpdateContainer(
                IEnumerable<CodeInstruction> instructions)
            {
                return Rewrite(instructions,
                    AccessTools.Method(typeof(InventoryGui), "UseButtonHeld"),
                    AccessTools.Method(typeof(ContainerHold), "Held"));
            }

            // Gate only the UseButtonHeld value, so the rest of the container
            // update runs as usual.
            static bool Held(bool held)
            {
                // The held state passes only while no CyriBex field is typed in.
                return TypingRules.NativeUiInput(held, KitTextField.Typing);
            }

            /// <summary>
            /// Passes every instruction through and, after each call to read, inserts a call to
            /// guard. Guard must take the value read and return one of the same type, left on the
            /// stack in its place. Exactly one such call must exist; otherwise the enumeration
            /// throws at its end, and Init catches and logs this under container-hold.
            /// </summary>
            internal static IEnumerable<CodeInstruction> Rewrite(
                IEnumerable<CodeInstruction> instructions, System.Reflection.MethodInfo read,
                System.Reflection.MethodInfo guard)
            {
                int found = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    // The original instruction goes first, so the guard call sits directly after
                    // the read and consumes its value.
                    yield return instruction;
                    if (!instruction.Calls(read)) continue;
                    found++;
                    yield return new CodeInstruction(OpCodes.Call, guard);
                }
                if (found != 1)
                    throw new InvalidOperationException(
                        "Container hold changed: expected one UseButtonHeld read, found " + found);
            }
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "Hide")]
            [HarmonyPostfix]
            static void InventoryClosed()
            {
                // Closing the inventory also hides the current kit hover name.
                KitHoverName.HideCurrent();
            }

            // Clear the world hover text and piece panels behind a modal window.
            [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
            [HarmonyPostfix]
            static void WorldHover(Hud __instance)
            {
                if (!Active) return;
                __instance.m_hoverName.text = "";
                __instance.m_pieceHealthRoot.gameObject.SetActive(false);
                __instance.m_hoveredPieceAuthorWindow.SetActive(false);
            }

            // Report the game prompt as visible while a modal window or a CyriBex field is active.
            [HarmonyPatch(typeof(TextInput), "IsVisible")]
            [HarmonyPostfix]
            static void PromptVisible(ref bool __result)
            {
                // With the prompt hidden (false) and a modal open, this reports true; with
                // neither, the native false stands.
                __result = TypingRules.GameSeesTyping(__result, Active || KitTextField.Typing);
            }

            // Build search counts a focused CyriBex field as its own focus.
            [HarmonyPatch(typeof(BuildUi), "get_SearchFieldFocused")]
            [HarmonyPostfix]
            static void BuildSearchFocused(ref bool __result)
            {
                __result = TypingRules.GameSeesTyping(__result, KitTextField.Typing);
            }

            // Tab handlers stay idle while a CyriBex field is typed in.
            [HarmonyPatch(typeof(TabHandler), "Update")]
            [HarmonyPrefix]
            static bool TabNavigation(bool __runOriginal = true)
            {
                // If an earlier prefix skipped the original, returning false keeps it skipped.
                // Otherwise the tab handler runs only when no field is being typed in.
                if (!__runOriginal) return false;
                return !KitTextField.Typing;
            }

            // The main menu skips its keyboard handling while a modal window is open.
            [HarmonyPatch(typeof(FejdStartup), "UpdateKeyboard")]
            [HarmonyPrefix]
            static bool MainMenuKeys(bool __runOriginal = true)
            {
                // Same pattern: the main-menu keyboard runs only while no modal is open.
                if (!__runOriginal) return false;
                return !Active;
            }

            // Chat reports focus while a CyriBex field is typed in.
            [HarmonyPatch(typeof(Chat), "HasFocus")]
            [HarmonyPostfix]
            static void TypingInField(ref bool __result)
            {
                __result = TypingRules.GameSeesTyping(__result, KitTextField.Typing);
            }

            [HarmonyPatch(typeof(Player), "TakeInput")]
            [HarmonyPostfix]
            static void PlayerControls(ref bool __result)
            {
                // Forcing false only narrows the native answer; it never grants input the game
                // refused.
                if (PlayerInputBlocked) __result = false;
            }

            [HarmonyPatch(typeof(PlayerController), "TakeInput")]
            [HarmonyPostfix]
            static void ControllerControls(ref bool __result)
            {
                if (PlayerInputBlocked) __result = false;
            }

            // While player input is blocked, the hotbar only refreshes its icons.
            [HarmonyPatch(typeof(HotkeyBar), "Update")]
            [HarmonyPrefix]
            static bool Hotbar(HotkeyBar __instance, bool __runOriginal = true)
            {
                // Same skip guard as the other prefixes.
                if (!__runOriginal) return false;
                if (!PlayerInputBlocked) return true;
                // Icons still refresh from the local player while the rest of the hotbar update is
                // skipped.
                __instance.UpdateIcons(Player.m_localPlayer);
                return false;
            }

            // Native gamepad buttons ignore presses while typing or while a window owns them.
            [HarmonyPatch(typeof(UIGamePad), "ButtonPressed")]
            [HarmonyPostfix]
            static void HotkeyButtons(UIGamePad __instance, ref bool __result)
            {
                // A press made while typing is always dropped.
                if (!TypingRules.NativeUiInput(__result, KitTextField.Typing))
                {
                    __result = false;
                    return;
                }
                // Only buttons whose ZInput key starts with "Joy" go further. Others keep the
                // native result.
                bool joyBinding = !string.IsNullOrEmpty(__instance.m_zinputKey) &&
                    __instance.m_zinputKey.StartsWith("Joy", StringComparison.Ordinal);
                if (!joyBinding) return;
                // If the button's own key code went down this frame, the native result stands.
                bool keyAlive = __instance.m_keyCode != KeyCode.None &&
                    ZInput.GetKeyDown(__instance.m_keyCode, true);
                if (keyAlive) return;
                // Otherwise NavigationRules.NativeHotkey decides, told whether the pad press was
                // already spent or the button lies in a scope that navigation owns.
                __result = NavigationRules.NativeHotkey(__result,
                    KitNavigation.PressSpent || KitNavigation.OwnsScope(
                        __instance.transform), joyBinding, keyAlive);
            }
        }
    }

    /// <summary>
    /// Empty or null text is dropped. Handler is copied to a local first, so a change between the
    /// check and the call cannot null it, and any exception the handler throws is logged once under
    /// window.notice and not passed on.
    /// </summary>
    public static class WindowNotice
    {
        public static Action<string> Handler;

        public static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                Action<string> handler = Handler;
                if (handler != null) handler(text);
            }
            catch (Exception e) { MwLog.WarnOnce("window.notice", "window notice failed: " + e.Message); }
        }
    }
}
