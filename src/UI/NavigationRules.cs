using System.Collections.Generic;

namespace CyriBex.UI {
	/// <summary>
	/// The pad navigator's gate and choice, separate from Unity so the changing rules are unit tested.
	/// </summary>
	public static class NavigationRules {
		/// <summary>
		/// Navigator scope: the game allows UI input, and with a window open it is the top one.
		/// </summary>
		public static bool Eligible(bool active, bool hasWindow, bool topWindow) {
			return active && (!hasWindow || topWindow);
		}

		/// <summary>
		/// Pick by score, forward of the direction (> 0 in the compass's own frame)
		/// over planar distance squared, so a nearer candidate that is barely forward
		/// does not beat one that points the way the player asked. A non-positive
		/// distance scores 0: the selected element itself, or coincidence.
		/// </summary>
		public static float Score(float forward, float distanceSquared) {
			// Forward 1 at distance² 4 scores 0.25 and beats forward 0.2 at distance² 1 (0.2).
			// Anything not forward scores 0.
			return forward > 0f && distanceSquared > 0f ? forward / distanceSquared : 0f;
		}

		/// <summary>
		/// The score a candidate enters the compass with: its same-scope score,
		/// and every failure of usable or scope membership presented as an
		/// ordinary non-candidate scoring 0.
		/// </summary>
		public static float CandidateScore(bool sameScope, bool usable, float forward, float distanceSquared) {
			return sameScope && usable ? Score(forward, distanceSquared) : 0f;
		}

		/// <summary>
		/// Whether a press still reaches the game's own hotkey: always when the kit
		/// does not own the scope or the press is not a pad binding, and always when
		/// the keyboard pressed it.
		/// </summary>
		public static bool NativeHotkey(bool pressed, bool ownsScope, bool padBinding, bool keyboardPressed) {
			return pressed && (!ownsScope || !padBinding || keyboardPressed);
		}

		/// <summary>
		/// Whether the game's native input runs: not while the kit owns the input.
		/// </summary>
		public static bool NativeInput(bool kitOwnsInput) {
			return !kitOwnsInput;
		}

		/// <summary>
		/// Whether the player's native input runs: never while modal or typing; on a
		/// pad, not while a window is up, the kit owns input, or the press was spent.
		/// </summary>
		public static bool NativePlayerInput(bool modal, bool typing, bool pad, bool window, bool ownsInput, bool pressSpent) {
			// Modal or typing blocks every device. The window, ownership and spent tests apply
			// only on a pad.
			return !modal && !typing && (!pad || !(window || ownsInput || pressSpent));
		}

		/// <summary>
		/// Whether the game's recipe cycle may take a press: not once the press is
		/// spent, while the kit owns the scope, or while a kit's group is active.
		/// </summary>
		public static bool NativeRecipeInput(bool pressSpent, bool ownsScope, bool activeKitGroup) {
			return !pressSpent && !ownsScope && !activeKitGroup;
		}

		/// <summary>
		/// Whether the native key moved the group walk: always without a native
		/// cycle, else only when the group changed.
		/// </summary>
		public static bool CycleMovedGroup(bool nativeCycle, int before, int after) {
			return !nativeCycle || before != after;
		}

		/// <summary>
		/// Whether the kit's group slot gives its press back to the recipe walk:
		/// true while the native cycle came through on a kit's group with no
		/// window in front.
		/// </summary>
		public static bool CycleLeavesKitFocus(bool nativeCycle, bool kitOwnsInput, bool modal) {
			return nativeCycle && kitOwnsInput && !modal;
		}

		/// <summary>
		/// What a cached same-frame window total is keyed by: the count, and on
		/// the start screen the frame itself, so the next frame's question does
		/// not reuse the previous one's count under the same value.
		/// </summary>
		public static long ScopeStamp(int windows, bool startScreen, int frame) {
			// frame + 1 keeps start-screen stamps apart from plain counts at frame 0. Two windows
			// give 2 off the start screen and (1 << 32) | 2 on it at frame 0.
			return startScreen ? ((long)(frame + 1) << 32) | (uint)windows : (uint)windows;
		}

		/// <summary>
		/// Whether the pad-slot pick should keep its per-frame pump: an action
		/// names its button, the slot is focused, or a hold fill preview drains
		/// frame by frame.
		/// </summary>
		public static bool SlotNeedsFrame(bool hasAction, bool focused, bool previewing) {
			return hasAction || focused || previewing;
		}
	}

	/// <summary>
	/// A value cached under its execution frame and action version. The first read
	/// for a frame computes; later reads in the same frame are the cached value.
	/// A read on a later frame, or one carrying another version than the keys,
	/// clears the keys, so menu focus cannot reuse another widget's action and a
	/// state change cannot keep a value read under the old kind.
	/// </summary>
	public sealed class FrameCache<TKey, TValue> {
		readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
		int _frame = -1 /*sentinel*/;
		int _version = -1 /*sentinel*/;

		public int Count { get { return _values.Count; } }

		public TValue Get(TKey key, int frame, int version, System.Func<TKey, TValue> compute) {
			// Either key moving drops every entry, not just the one asked for.
			if (frame != _frame || version != _version) { _values.Clear(); _frame = frame; _version = version; }
			TValue value;
			bool cached = _values.TryGetValue(key, out value);
			// TryGetValue tells a stored null or default from a missing key, so such a value is
			// not recomputed.
			if (!cached) { value = compute(key); _values[key] = value; }
			// A throwing compute stores nothing, but the frame and version have already moved.
			return value;
		}

		public void Clear() { _values.Clear(); _frame = _version = -1 /*sentinel*/; }
	}

	/// <summary>
	/// Compatible with mutable UI objects: remembers a value per key under the parent
	/// it was computed with. A parent change invalidates the entry, and the
	/// count cap bounds growth across screen changes while the values stay reference keys.
	/// </summary>
	public sealed class ScopeCache<TKey, TValue> where TKey : class {
		struct Entry { public TValue Value; public TKey Parent; }
		readonly Dictionary<TKey, Entry> _values = new Dictionary<TKey, Entry>();
		long _version = -1;
		const int Limit = 4096;

		public int Count { get { return _values.Count; } }

		public TValue Get(TKey key, TKey parent, long version, System.Func<TKey, TValue> compute) {
			// Only Get enforces the cap. The map is cleared once it holds more than 4096 entries,
			// so at most 4097 are ever held going into a Get.
			if (version != _version || _values.Count > Limit) { _values.Clear(); _version = version; }
			Entry entry;
			// The parent is compared by reference. A null parent matches an entry stored with
			// null.
			if (_values.TryGetValue(key, out entry) && ReferenceEquals(entry.Parent, parent)) return entry.Value;
			return Store(key, parent, compute);
		}

		public TValue Refresh(TKey key, TKey parent, long version, System.Func<TKey, TValue> compute) {
			if (version != _version) { _values.Clear(); _version = version; }
			// Always recomputes and overwrites, whatever is stored.
			return Store(key, parent, compute);
		}

		TValue Store(TKey key, TKey parent, System.Func<TKey, TValue> compute) {
			TValue value = compute(key);
			_values[key] = new Entry { Value = value, Parent = parent };
			return value;
		}

		public void Drop(TKey key) { _values.Remove(key); }
		public void Clear() { _values.Clear(); _version = -1 /*sentinel*/; }
	}

	/// <summary>
	/// One selection pump's pad state, independent of Unity: keyboard or
	/// pointer input ends pad navigation, while navigation input starts it.
	/// </summary>
	/// <typeparam name="T">The Unity type of a selected object.</typeparam>
	public sealed class NavigationSession<T> where T : class {
		readonly System.Func<T, T> _scope;
		readonly System.Func<T, bool> _usable;
		/// <summary>
		/// int.MinValue, so Spent is false for every real frame until a release marks one.
		/// </summary>
		int _spent = int.MinValue /*sentinel*/;

		public NavigationSession(System.Func<T, T> scope, System.Func<T, bool> usable) {
			_scope = scope;
			_usable = usable;
		}

		public bool Navigating { get; private set; }

		/// <summary>
		/// A hit target's navigable scope: its stamped window, else walking up the
		/// tree, the outermost panel seen before the first native sheet; at the
		/// native sheet with no panel seen, the sheet itself for a kit and nothing
		/// otherwise. Without a native sheet, the outermost panel seen, if any.
		/// </summary>
		public static T Scope(T target, System.Func<T, T> parent, System.Func<T, T> window, System.Func<T, bool> panel, System.Func<T, bool> native, bool kit) {
			if (target == null) return null;
			T stamped = window(target);
			if (stamped != null) return stamped;
			T found = null;
			for (T at = target; at != null; at = parent(at)) {
				if (panel(at)) found = at;
				// Walking upward overwrites found, so it holds the outermost panel below the
				// native sheet.
				if (native(at)) return found ?? (kit ? at : null);
			}
			return found;
		}

		/// <summary>
		/// One synchronous selection pump: losing focus or pointer input clears navigating;
		/// navigation input sets it; otherwise it clears once the selection is unusable
		/// or out of scope.
		/// </summary>
		public void Pump(T selected, bool pointer, bool navigation, bool focused) {
			// Losing focus or pointer input wins over navigation input in the same pump.
			if (!focused || pointer) { Navigating = false; return; }
			if (navigation) { Navigating = true; return; }
			// With nothing selected, the current state stands.
			if (selected != null && (!_usable(selected) || _scope(selected) == null)) Navigating = false;
		}

		/// <summary>True when the current navigation pass should drive the cursor.</summary>
		public bool OwnsInput(T selected) {
			return Navigating && selected != null && _usable(selected) && _scope(selected) != null;
		}

		/// <summary>Stop pad navigation on a pointer-move, pointer-down, or keyboard edge.</summary>
		public void Release() { Navigating = false; }

		/// <summary>
		/// Release for a frame-filtered keyboard event: a navigation ended this way
		/// marks the frame as spent.
		/// </summary>
		public void Release(int frame) {
			// Only a release that actually ended navigation spends the frame.
			if (Navigating) _spent = frame;
			Navigating = false;
		}

		/// <summary>True when a keyboard release this frame spent navigation.</summary>
		public bool Spent(int frame) { return _spent == frame; }
	}

	/// <summary>
	/// Arithmetic extracted from Unity object reads so the control paths keep tested.
	/// </summary>
	public static class PadNavigationRules {
		/// <summary>
		/// One clamped arrow-key adjustment: the step when the element names one,
		/// else a tenth of the range; an inverted range holds the minimum.
		/// </summary>
		public static float Step(float value, float min, float max, float step, int direction) {
			// An inverted range always yields min, whatever the value.
			if (max < min) return min;
			float off = step > 0f ? step : (max - min) * .1f;
			// Only the sign of direction counts. With min 0, max 10 and no step, each press moves
			// by 1, clamped to the range.
			return System.Math.Max(min, System.Math.Min(max, value + (direction < 0 ? -1 : direction > 0 ? 1 : 0) * off));
		}

		/// <summary>
		/// Whether a kit pad press still steps the native game: only a press
		/// nothing of a kit's delivered this frame, while a kit name is selected,
		/// and while the pad is the only device in play. Down only.
		/// </summary>
		public static bool Dispatch(bool pressed, bool deliveredThisFrame, bool kitSelected, bool exclusivePad) {
			// All four must hold: a press already delivered to a kit this frame never steps the
			// game.
			return pressed && !deliveredThisFrame && kitSelected && exclusivePad;
		}
	}
}
