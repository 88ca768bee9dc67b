using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.UI
{
    // Chat command binds. The terminal's bind dispatch reads its binds table; that read is
    // rewritten to a getter that hands out an empty table while bind dispatch is not allowed
    // (for example while typing in one of our text fields).
    static class BoundCommands
    {
        static Dictionary<KeyCode, List<string>> ReadBindings()
        {
            // The empty table is shared and must stay empty, or its binds would dispatch while
            // blocked.
            return TypingRules.DispatchBindings(KitTextField.Typing) ? Terminal.m_binds : None;
        }

        static readonly Dictionary<KeyCode, List<string>> None =
            new Dictionary<KeyCode, List<string>>();

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = AccessTools.Field(typeof(Terminal), "m_binds");
            MethodInfo read = AccessTools.Method(typeof(BoundCommands), "ReadBindings");
            return BindDispatchRules.Rewrite(instructions, field, read);
        }
    }

    internal static class BindDispatchRules
    {
        // Exactly one static read of the field must be rewritten to a call of the getter.
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, FieldInfo field, MethodInfo read)
        {
            int found = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only static loads of that exact field are rewritten. Other reads of it are left
                // as they are.
                if (instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, field))
                { instruction.opcode = OpCodes.Call; instruction.operand = read; found++; }
                yield return instruction;
            }
            // The iterator is lazy, so this check runs only once the caller has consumed every
            // instruction. Zero or several reads make patching fail rather than leave dispatch
            // partly guarded.
            if (found != 1)
                throw new System.InvalidOperationException(
                    "Chat bind dispatch changed: expected one binding table read, found " + found);
        }
    }

    // Camera zoom ignores the scroll wheel while a menu is visible: a guard call is inserted
    // after each of the two scroll reads.
    static class CameraZoomRules
    {
        internal static float Scroll(float value, bool menuVisible) { return menuVisible ? 0 : value; }

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, MethodInfo read, MethodInfo guard)
        {
            // Listed first so the read count is known before any instruction is handed out.
            List<CodeInstruction> code = instructions.ToList();
            if (code.Count(i => i.Calls(read)) != 2) throw new System.InvalidOperationException("Camera zoom changed: expected two scroll reads");
            foreach (CodeInstruction instruction in code)
            { yield return instruction; if (instruction.Calls(read)) yield return new CodeInstruction(OpCodes.Call, guard); }
        }
    }
}
