using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CyriBex.UI {
	/// <summary>Gates the game's menu Cancel. The bare test is pure; the transpiler names the game's menu handler.</summary>
	internal sealed class MenuCancelRules {
		private object _menu;
		private bool _open;
		// A key event in the same frame that closed the menu wears the Escape
		// that closed it, so it must not start the game's Cancel.
		private int _closedFrame = -1;

		internal void Open(object menu) { _menu = menu; _open = true; }

		internal void Close(int frame) {
			if (_open) {
				// Only a close from the open state records its frame, so a repeated Close does not
				// move it.
				_closedFrame = frame;
			}
			_open = false;
		}

		/// <summary>True when the key starts the game's Cancel.</summary>
		internal bool Allow(bool pressed, object menu, int frame) {
			// Presses for any other menu, or with no menu, always pass. This menu's press is held
			// while open and in its closing frame: closed in frame 10, a press in 10 is held and
			// one in 11 passes.
			return pressed && (menu == null || menu != _menu || (!_open && _closedFrame != frame));
		}

		/// <summary>Insert the cancel guard after each settings input read in Update.</summary>
		internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, FieldInfo settings, System.Type input, MethodInfo guard) {
			List<CodeInstruction> code = instructions.ToList();
			// The first load of the settings field marks the branch. Only reads before it are
			// guarded.
			int start = code.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, settings));
			System.Func<CodeInstruction, bool> reads = i => i.operand is MethodInfo method
				&& method.DeclaringType == input
				&& (method.Name == "GetKeyDown" || method.Name == "GetButtonDown");
			CodeInstruction[] preceding = code.Take(System.Math.Max(0, start)).Where(reads).ToArray();
			// Fail the patch outright rather than guard the wrong reads when the handler's shape
			// differs.
			if (start < 0 || preceding.Length != 3) throw new System.InvalidOperationException("Menu cancel branch changed: expected three input reads before native settings");
			foreach (CodeInstruction read in preceding.Reverse()) {
				// The read's bool, then this, go to guard, whose result replaces the read. guard
				// must take them in that order and return a bool.
				code.InsertRange(code.IndexOf(read) + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, guard) });
			}
			return code;
		}

	}
}
