using System;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI {
	/// <summary>
	/// The look's pixel work: the soft ramp behind the terminal sheet's lower
	/// part, the bubble grain over a bar, the glide mark on the title row, the
	/// drop under the chosen tile, and the lip.
	/// </summary>
	public static class MeadGlass {
		/// <summary>
		/// Texture pixels per layout pixel. A rounded rectangle makes a sprite mesh
		/// (tessellated, antialiased), so it rasterizes the geometry at panel size
		/// and the net below samples that at layout size again: the curves come out
		/// soft but the straights stay hard-edged. Authoring doubles loses the net
		/// once and leaves both.
		/// </summary>
		public const int Scale = 2;

		private static Sprite _ramp;
		private static Sprite _bubbles;
		private static Sprite _mark;
		private static Sprite _drop;
		private static Action _releaseRamp;
		private static bool _rampLinear;
		private static Color _rampHoney;
		private static Color _rampUnder;
		private static float _rampStrength;
		private static bool _on;

		/// <summary>
		/// Paint the ramp behind the lower sheet, under the glass, and repaint it
		/// whenever the theme changes.
		/// </summary>
		public static void Init() {
			// Batch mode has no graphics to paint. _on keeps a second Init from subscribing Apply
			// twice.
			if (Application.isBatchMode || _on) return;
			_on = true;
			Apply();
			Theme.Changed += Apply;
			// On teardown the look is dropped, so a rebuild starts from nothing.
			Ledger.Add("mead glass", () => {
				Theme.Changed -= Apply;
				// A changer added across a rebuild must not mistake old art for fresh.
				_on = false;
				_drop = null; _mark = null; _bubbles = null; _ramp = null; _releaseRamp = null;
				// Back to the unpainted radius, so the first Ramp after a rebuild cannot match the
				// old cache key.
				_rampRadius = -1 /*sentinel*/;
				// A removed look stops naming sprites: the reverted panel stops drawing the ramp under.
				PanelLook.Surface.Clear(); PanelLook.Corners.Clear(); PanelLook.TitleRow.Clear();
				PanelLook.ChosenMark.Clear(); PanelLook.SetLip(null, 0f, 0f);
			});
		}

		/// <summary>
		/// Declare the look for the panels: the surface and its ramp, the corner
		/// bubbles, the title row's mark, the chosen drop and the lip.
		/// </summary>
		private static void Apply() {
			// Apply can still be called after teardown has cleared the look. It then declares
			// nothing.
			if (!_on) return;
			// The glass rear: one band the honey paints over, soft at its top edge.
			PanelLook.Surface.Put(LookPlace.Foot, 0f, 0f, MotifMath.FootShare, MotifMath.FootCap);
			PanelLook.Surface.Paint(() => Theme.Honey, MotifMath.HudShare, true);
			// The previous ramp releases only once this look's own art stands, so a
			// repaint neither lets it dip through nor keeps a new glass off until the next repaint.
			Sprite retiredRamp = _ramp; Action retiredRelease = _releaseRamp;
			PanelLook.Surface.Set(Ramp(), null, Image.Type.Sliced, Theme.HoneyStrength);
			// When Ramp hit its cache, _ramp is unchanged and the live sprite is not released.
			if (_ramp != retiredRamp && retiredRelease != null) retiredRelease();
			// The bubbles fill the bottom corners, tinted with the foam.
			PanelLook.Corners.Put(LookPlace.Corners, MotifMath.BubbleSize, MotifMath.BubbleSize, 1f, 0f);
			PanelLook.Corners.Paint(() => Theme.Foam, 0f, true);
			PanelLook.Corners.Set(Bubbles(), null, Image.Type.Simple, 1f);
			// The mark leads the title row in the heading colour; the drop hangs under
			// the chosen cell in the accent.
			PanelLook.TitleRow.Put(LookPlace.Lead, MotifMath.MarkWidth, MotifMath.MarkHeight, 1f, 0f);
			PanelLook.TitleRow.Paint(() => Theme.Heading, 1f, false);
			PanelLook.TitleRow.Set(Mark(), null, Image.Type.Simple, 1f);
			PanelLook.ChosenMark.Put(LookPlace.Hang, MotifMath.DropWidth, MotifMath.DropHeight, 1f, 0f);
			PanelLook.ChosenMark.Paint(() => Theme.Accent, 1f, true);
			PanelLook.ChosenMark.Set(Drop(), null, Image.Type.Simple, 1f);
			// The liquid lip along the floor's front: the window sheet's, and the
			// smaller take on a HUD slot.
			PanelLook.SetLip(() => Theme.Foam, MotifMath.Lip, MotifMath.LipHud);
		}

		/// <summary>
		/// The back's ramp for the terminal sheet: solid over its rounded top corners,
		/// then fading down over 64 rows.
		/// </summary>
		private static Sprite Ramp() {
			int radius = ShapeMath.PixelRadius(Theme.RadiusWindow);
			// Linear redraws when the space or a colour changes.
			bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
			Color stateHoney = Theme.Stated("honey");
			Color under = Theme.PanelSolid;
			float strength = Theme.HoneyStrength;
			// The ramp is cached on all six inputs. A change to any one of them repaints it.
			if (_ramp != null && radius == _rampRadius && linear == _rampLinear
			    && stateHoney == _rampHoney && under == _rampUnder && strength == _rampStrength) return _ramp;
			_rampRadius = radius; _rampLinear = linear; _rampHoney = stateHoney; _rampUnder = under; _rampStrength = strength;
			int w = ShapeMath.TextureSize(radius);
			// The corner rows plus a fixed 64-row fade. For example, radius 12 gives 76 rows.
			int h = radius + MotifMath.RampRows;
			// In linear the alpha is recounted against the honey and the panel under
			// it, so both colour spaces paint one hue.
			float stateLuma = TintMath.Luma(stateHoney.r, stateHoney.g, stateHoney.b);
			float underLuma = TintMath.Luma(under.r, under.g, under.b);
			// sheet is the linear alpha at full ramp. Each row's alpha below is divided by it, so
			// the top rows stay at 1.
			float sheet = linear ? TintMath.LinearAlpha(stateLuma, underLuma, strength) : strength;
			Color32[] px = new Color32[w * h];
			for (int y = 0; y < h; y++) {
				// The ramp, in alpha only; linear remeasures that alpha against the
				// colour above, keeping the same curve.
				float a = y < radius ? 1f : MotifMath.Ramp((y - radius + 0.5f) / MotifMath.RampRows);
				// Guards the division: a zero sheet keeps the plain ramp alpha.
				if (linear && sheet > 0f) {
					a = Mathf.Clamp01(TintMath.LinearAlpha(stateLuma, underLuma, strength * a) / sheet);
				}
				for (int x = 0; x < w; x++) {
					// Only the corner rows consult the rounded shape. Every row from radius up is
					// full width.
					float fill = y >= radius ? 1f : ShapeMath.Fill(radius, x, y);
					// Adding 0.5 rounds to the nearest byte, so a full pixel is 255 and not 254.
					px[y * w + x] = new Color32(255, 255, 255, (byte)(fill * a * 255f + 0.5f));
				}
			}
			// Border is left, bottom, right, top. The radius keeps its size on three sides, and
			// the top has none, so the fade stretches with the panel.
			_ramp = Make("CyriBex.Honey", w, h, px, 100f, new Vector4(radius, radius, radius, 0f), out _releaseRamp);
			return _ramp;
		}

		/// <summary>The stroked rings of the logo, grain-weight so they hum at low fill.</summary>
		private static Sprite Bubbles() {
			if (_bubbles != null) return _bubbles;
			int n = MotifMath.BubbleSize;
			Color32[] px = new Color32[n * n];
			for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
				px[y * n + x] = new Color32(255, 255, 255, (byte)(MotifMath.Bubble(x, y) * 255f + 0.5f));
			_bubbles = Make("CyriBex.Bubbles", n, n, px, 100f, Vector4.zero);
			return _bubbles;
		}

		/// <summary>The glide mark at 2x, before the tint.</summary>
		private static Sprite Mark() {
			if (_mark != null) return _mark;
			int scale = Scale;
			// At Scale 2 this is 34 × 42 texels.
			int w = (int)MotifMath.MarkWidth * scale;
			int h = (int)MotifMath.MarkHeight * scale;
			Color32[] px = new Color32[w * h];
			for (int py = 0; py < h; py++)
				for (int x = 0; x < w; x++) px[(h - 1 - py) * w + x] = new Color32(255, 255, 255, (byte)(MotifMath.MarkCover(x, py, scale) * 255f + 0.5f));
			// ppu scales with Scale, so the 2x texture lays out at 1x size: 34 texels at 200 ppu
			// equals 17 at 100.
			_mark = Make("CyriBex.Mark", w, h, px, 100f * scale, Vector4.zero);
			return _mark;
		}

		/// <summary>The drop under the chosen mark, a capsule carrying its own falloff.</summary>
		private static Sprite Drop() {
			if (_drop != null) return _drop;
			int scale = Scale;
			// At Scale 2 this is 8 × 12, not flipped, so the capsule's rounded end sits in the
			// texture's bottom rows.
			int w = (int)MotifMath.DropWidth * scale;
			int h = (int)MotifMath.DropHeight * scale;
			Color32[] px = new Color32[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++) px[y * w + x] = new Color32(255, 255, 255, (byte)(MotifMath.Drop(x, y, scale) * 255f + 0.5f));
			_drop = Make("CyriBex.Drop", w, h, px, 100f * scale, Vector4.zero);
			return _drop;
		}

		private static Sprite Make(string name, int w, int h, Color32[] px, float ppu, Vector4 border) {
			Action release;
			// Callers of this overload keep no release of their own.
			return Make(name, w, h, px, ppu, border, out release);
		}

		private static Sprite Make(string name, int w, int h, Color32[] px, float ppu, Vector4 border, out Action release) {
			Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
			tex.name = name;
			tex.filterMode = FilterMode.Bilinear;
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.SetPixels32(px);
			// SetPixels32 must come before this. Apply(false, true) uploads without mipmaps and
			// drops the CPU copy, so the texture is no longer readable.
			tex.Apply(false, true);
			Sprite s = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.Tight, border);
			s.name = name;
			Action releaseTexture = Ledger.Own("look texture", () => { if (tex != null) UnityEngine.Object.Destroy(tex); });
			Action releaseSprite = Ledger.Own("look sprite", () => { if (s != null) UnityEngine.Object.Destroy(s); });
			// The sprite goes first, then the texture it draws from. Each is destroyed only if
			// still alive.
			release = () => { releaseSprite(); releaseTexture(); };
			return s;
		}

		/// <summary>Radius of the ramp already painted, so a same-size set reuses it.</summary>
		private static int _rampRadius = -1 /*sentinel*/;
	}
}
