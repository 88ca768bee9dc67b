using System;

namespace CyriBex.UI {
	/// <summary>
	/// The look, before Unity draws it: the geometry of its shapes as
	/// pixel tests, so the curves and glyphs are settled by numbers that hold
	/// in tests and not by shapes squinted at on a monitor. The look
	/// owns its shapes wholly: nothing here fetches or borrows another program's.
	/// </summary>
	public static class MotifMath {
		/// <summary>The foot's height, from the panel laid below the bezel gap.</summary>
		public const float FootShare = .46f;
		public const float FootCap = 280f;
		/// <summary>The hud's share, for a panel laid without an inset.</summary>
		public const float HudShare = .55f;
		/// <summary>The ease's knee in parameter and in alpha.</summary>
		public const float RampKnee = .46f;
		public const float RampAtKnee = 0.35294116f;
		public const int RampRows = 64;
		/// <summary>The lip's share on a window sheet and on a HUD slot.</summary>
		public const float Lip = .2f;
		public const float LipHud = .14f;
		public const int BubbleSize = 256;
		public const float BubbleMinWidth = 300f;
		public const float BubbleLeft = .45f;
		public const float BubbleRight = .31f;
		const float BubbleStroke = 1f;
		const float RingShare = .56f;
		public const float DropWidth = 4f;
		public const float DropHeight = 6f;
		public const float DropRadius = 2f;
		public const float MarkWidth = 17f;
		public const float MarkHeight = 21f;
		public const float MarkStroke = 1.6f;
		public const float RiseDelay = .05f;
		public const float RiseTime = .55f;
		public const float DriftDelay = .2f;
		public const float DriftTime = .9f;
		public const float Drift = 16f;
		public const float DropDelay = .1f;
		public const float DropTime = .3f;
		const float Field = 210f;

		/// <summary>The flat ring data, cx, cy, r per ring.</summary>
		static readonly float[] Rings = {
			24f, 184f, 4.5f, 54f, 158f, 2.8f, 38f, 124f, 2f,
			84f, 190f, 3.2f, 100f, 148f, 1.7f, 18f, 92f, 1.5f,
			132f, 178f, 2.3f, 66f, 84f, 1.3f, 158f, 194f, 1.6f,
			30f, 48f, 1.1f, 190f, 186f, 1.2f };

		/// <summary>Ring count.</summary>
		public static int RingCount { get { return Rings.Length / 3; } }

		/// <summary>The foot's pixel height, 0 when the panel has not laid yet.</summary>
		public static float FootHeight(float panel, float share = FootShare, float cap = FootCap) {
			if (panel <= 0f) return 0f;
			float want = panel * share;
			// A cap of 0 or less means uncapped. For example, panel 800 gives min(368, 280) = 280,
			// and panel 400 gives 184.
			return cap > 0f ? Math.Min(want, cap) : want;
		}

		/// <summary>The ease at +parameter fraction: 1 down to the knee's alpha up to the knee, then down to 0 at the floor.</summary>
		public static float Ramp(float t) {
			if (t <= 0f) return 1f;
			if (t >= 1f) return 0f;
			// Two straight pieces meeting at the knee: t = 0.23 gives halfway between 1 and
			// RampAtKnee, and t = 1 reaches 0.
			if (t <= RampKnee) return 1f + (RampAtKnee - 1f) * (t / RampKnee);
			return RampAtKnee * (1f - (t - RampKnee) / (1f - RampKnee));
		}

		/// <summary>Whether the bar carries the grain: a window at least the minimum width, never the hud's.</summary>
		public static bool ShowsBubbles(float width, bool hud) { return !hud && width >= BubbleMinWidth; }

		/// <summary>The bubble fill, keyed to the poured channel's height: empty at 0, full by 256.</summary>
		public static float BubbleFill(float innerHeight) { return innerHeight <= 0f ? 0f : Math.Min(1f, innerHeight / BubbleSize); }

		/// <summary>The grain at one texel centre, at weight 1: the rings, and the nose arc.</summary>
		public static float Bubble(int x, int y) {
			float px = x + .5f;
			// Flips y, so ring centres are read in a downward frame Field units tall.
			float py = Field - (y + .5f);
			float best = 0f;
			for (int i = 0; i < Rings.Length; i += 3) {
				float dx = px - Rings[i];
				float dy = py - Rings[i + 1];
				float w = Math.Abs((float)Math.Sqrt(dx * dx + dy * dy) - Rings[i + 2]);
				// 1 − w: full on the ring line and gone one texel off it. RingShare caps rings at
				// 0.56 below the nose.
				float m = Clamp01(.5f - w + .5f) * RingShare;
				if (m > best) best = m;
			}
			float ndx = px - 24.4f;
			float ndy = py - 182.9f;
			float nw = Math.Abs((float)Math.Sqrt(ndx * ndx + ndy * ndy) - 3f);
			double a = Math.Atan2(-ndy, ndx);
			// Only this angular span of the circle counts, making the nose an arc at full weight
			// rather than a ring.
			if (a > 1.5707963267948966 && a < 2.9845130209103035) {
				float nose = Clamp01(.5f - nw + .5f);
				if (nose > best) best = nose;
			}
			return best;
		}

		/// <summary>The drop under the chosen mark: a capsule of strength 1 at the scale.</summary>
		public static float Drop(int x, int y, int scale) {
			float w = DropWidth * scale;
			float radius = DropRadius * scale;
			float px = x + .5f;
			float py = y + .5f;
			if (px < 0 || px > w || py < 0 || py > DropHeight * scale) return 0f;
			// Above the radius the capsule is solid. Only the rounded bottom end is antialiased.
			if (py >= radius) return 1f;
			// Clamp x into [radius, w − radius]. At Scale 2 that is [4, 4], so the end is a half
			// circle about x = 4.
			float qx = px < radius ? radius : (px > w - radius ? w - radius : px);
			float dx = px - qx;
			float dy = py - radius;
			return Clamp01(radius - (float)Math.Sqrt(dx * dx + dy * dy) + .5f);
		}

		/// <summary>The glide mark's strokes, as polylines in the logo's viewBox frame.</summary>
		public static readonly float[][] Mark = {
			new[] { 3f, 2f, 3f, 19f },
			new[] { 11f, 2f, 11f, 19f },
			new[] { 3f, 2f, 11f, 10f },
			new[] { 11f, 2f, 3f, 10f },
			new[] { 11f, 2f, 15.5f, 6f, 11f, 10f } };

		/// <summary>A row pixel centre's stroke coverage, before the flat tint.</summary>
		public static float MarkCover(int x, int y, int scale) {
			float px = (x + .5f) / scale;
			float py = (y + .5f) / scale;
			float best = float.MaxValue;
			foreach (float[] run in Mark) {
				// Walks consecutive point pairs: a four-number run is one segment and the
				// six-number run is two.
				for (int i = 0; i + 3 < run.Length; i += 2) {
					float d = GlyphMath.Segment(px, py, run[i], run[i + 1], run[i + 2], run[i + 3]);
					if (d < best) best = d;
				}
			}
			// At Scale 2, half the stroke is 0.8 layout units. A centre 0.8 away covers 0.5,
			// fading out over half a unit.
			return Clamp01((MarkStroke * .5f - best) * scale + .5f);
		}

		/// <summary>The eased 0..1 value past the delay, finishing at length with the cubic-out curve.</summary>
		public static float Ease(float elapsed, float delay, float length) {
			// A zero length jumps from 0 to 1 at the delay instead of dividing by zero.
			if (length <= 0f) return elapsed >= delay ? 1f : 0f;
			float t = Clamp01((elapsed - delay) / length);
			float u = 1f - t;
			// Cubic-out: halfway through, t = 0.5 gives 0.875.
			return 1f - u * u * u;
		}

		/// <summary>Whether the entrance has run its course.</summary>
		public static bool Done(float elapsed, float delay, float length) { return elapsed >= delay + length; }

		static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
	}
}
