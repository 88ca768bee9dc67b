using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI {
	/// <summary>
	/// The lock glyph the bar's lock button and window show. Built disabled:
	/// enabling wakes its OnEnable, which paints the padlock, so a plain lock button
	/// gets no extra MonoBehaviour to wire up.
	/// </summary>
	public sealed class LockIcon : MonoBehaviour {
		private const float Size = 18f;

		/// <summary>Show the open padlock; repaint if the glyph exists.</summary>
		public bool Open {
			get { return _open; }
			set {
				if (_open == value) return;
				_open = value;
				// Before Build sets _glyph, only the flag changes. The next OnEnable paints from
				// it.
				if (_glyph != null) Restyle();
			}
		}

		/// <summary>A disabled glyph carrying the padlock; enable it to put it on screen.</summary>
		public static GameObject Build(Transform parent) {
			GameObject go = new GameObject("Lock", typeof(RectTransform));
			// Deactivated before AddComponent, so OnEnable cannot run Restyle while _glyph is
			// still null.
			go.SetActive(false);
			go.transform.SetParent(parent, false);
			Parts.Size(go, Size, Size);
			// Build commits the box: reading sizeDelta before the next layout pass
			// answers zero, and a zero height hid the padlock in the centered bar.
			((RectTransform)go.transform).sizeDelta = new Vector2(Size, Size);
			LockIcon icon = go.AddComponent<LockIcon>();
			icon._glyph = go.AddComponent<Image>();
			icon._glyph.raycastTarget = false;
			return go;
		}

		private void OnEnable() {
			// Subscribed only while enabled. OnDisable undoes it, so a hidden or destroyed glyph
			// is not repainted by theme changes.
			Theme.Changed += Restyle;
			Restyle();
		}

		private void OnDisable() { Theme.Changed -= Restyle; }

		private void Restyle() {
			_glyph.sprite = Glyphs.Get(_open ? "unlock" : "lock");
			_glyph.color = _open ? Theme.TextDim : Theme.Locked;
		}

		bool _open;
		Image _glyph;
	}
}
