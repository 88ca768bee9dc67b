using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI {
	/// <summary>
	/// The one entrance a panel has: the whole sheet rising from its bottom edge while
	/// it fades in, a drift up into its resting place while it fades in, or a drop that
	/// grows the shape without a fade. A finished panel rests without ticking, so one
	/// shown as often as a kept HUD costs nothing once it lands.
	/// </summary>
	internal sealed class LookRise : MonoBehaviour {
		public enum Cue { Rise, Drift, Drop }

		public Cue Kind;
		public Vector2 Rest;
		float _elapsed;
		bool _playing;

		public void Play() {
			_elapsed = 0f;
			_playing = true;
			enabled = true;
			// Paint the starting pose at once. With a delay, Progress at zero elapsed is 0, so the
			// panel does not flash at rest for a frame.
			Step(Progress());
		}

		/// <summary>Land now: the panel sits where the host would have it anyway.</summary>
		public void Finish() {
			_playing = false;
			Step(1f);
			enabled = false;
		}

		private void Update() {
			// An idle component switches itself off, so a landed panel costs no Update.
			if (!_playing) { enabled = false; return; }
			// Unscaled time, so the entrance still plays while the game's timeScale is zero.
			_elapsed += Time.unscaledDeltaTime;
			// Checked before stepping, so the last frame lands exactly at 1. For example, Rise is
			// done at 0.05 + 0.55 = 0.6 s.
			if (MotifMath.Done(_elapsed, Delay, Length)) { Finish(); return; }
			Step(Progress());
		}

		/// <summary>Disabled mid-play, the panel lands where it rests.</summary>
		private void OnDisable() { if (_playing) Finish(); }

		/// <summary>
		/// Any Kind other than Rise or Drift takes the Drop timings.
		/// </summary>
		private float Delay { get { return Kind == Cue.Rise ? MotifMath.RiseDelay : Kind == Cue.Drift ? MotifMath.DriftDelay : MotifMath.DropDelay; } }
		private float Length { get { return Kind == Cue.Rise ? MotifMath.RiseTime : Kind == Cue.Drift ? MotifMath.DriftTime : MotifMath.DropTime; } }
		private float Progress() { return MotifMath.Ease(_elapsed, Delay, Length); }

		private void Step(float e) {
			RectTransform rt = (RectTransform)transform;
			Graphic fill = GetComponent<Graphic>();
			if (Kind == Cue.Drift) {
				// At e = 0 the panel sits Drift (16) units below Rest, and at e = 1 exactly on
				// Rest.
				rt.anchoredPosition = Rest - new Vector2(0f, MotifMath.Drift * (1f - e));
				if (fill != null) fill.canvasRenderer.SetAlpha(e);
				return;
			}
			// Vertical only, so the rectangle never smears and the bottom edge stays the bottom edge.
			Vector3 s = rt.localScale;
			rt.localScale = new Vector3(s.x, e, s.z);
			// Drop grows without fading: only Rise sets alpha here.
			if (fill != null && Kind == Cue.Rise) fill.canvasRenderer.SetAlpha(e);
		}
	}

	/// <summary>
	/// Which version a cached screen last laid out. A stamp is the same version one step
	/// later, so a panel built fresh (stamp zero) is behind even at version zero, and the
	/// first laying keeps its entrance where a relayout afterward spares it.
	/// </summary>
	public struct LookStamp {
		private int _seen;

		/// <summary>Is the cached layout behind the published state?</summary>
		public bool Stale(int version) { return _seen != version + 1; }

		/// <summary>The version handed out counts as laid out from here.</summary>
		public void Mark(int version) { _seen = version + 1; }
	}
}
