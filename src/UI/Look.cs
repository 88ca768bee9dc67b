/*
 * Keeps a shared, themeable panel look and paints it onto Unity UI panels. Four static LookSlot
 * instances in PanelLook each hold a picture, a placement and a tint. Apply sizes a panel's fill
 * and outline, then calls Dress, which creates, reuses or hides named child images for the
 * surface, the two mirrored corner pictures and the top lip. Each visible slot child carries a
 * LookLayer that refills its sprite when LookSlot.Set or SetLip calls Raise. Colours and placement
 * are written only when Apply runs again. Child activation goes through RebuildSafe, so it can
 * wait until a canvas rebuild is over.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// <summary>
    /// One decorative picture plus how to place and colour it. Set raises PanelLook.Changed, but
    /// Put and Paint raise nothing, so a panel picks up new placement or tint the next time
    /// PanelLook.Apply runs on it.
    /// </summary>
    public sealed class LookSlot
    {
        public Sprite Sprite { get; private set; }
        public Material Material { get; private set; }
        public Image.Type Type { get; private set; }
        public float Strength { get; private set; }
        public LookPlace Place { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public float Share { get; private set; }
        public float Cap { get; private set; }
        public float Hud { get; private set; }
        public Func<Color> Tint { get; private set; }
        public bool Moves { get; private set; }
        /// <summary>
        /// A slot with neither sprite nor material counts as empty, and PanelLook.Layer then hides
        /// its child instead of drawing it.
        /// </summary>
        public bool Empty { get { return Sprite == null && Material == null; } }

        public void Set(Sprite sprite, Material material = null, Image.Type type = Image.Type.Sliced, float strength = 1f)
        {
            Sprite = sprite;
            Material = material;
            Type = type;
            // Strength is an opacity share kept in 0..1. Colour multiplies it by the share of each
            // use, so strength 0.8 at share 0.5 gives alpha 0.4.
            Strength = Mathf.Clamp01(strength);
            // Raise comes after every field is stored, so listeners refill from the complete new
            // picture.
            PanelLook.Raise();
        }

        /// <summary>
        /// Sizes are floored at zero and share is kept in 0..1. Width and Height size the corner
        /// pictures, while Share and Cap feed MotifMath.FootHeight for a foot surface.
        /// </summary>
        public void Put(LookPlace place, float width = 0f, float height = 0f, float share = 1f, float cap = 0f)
        {
            Place = place;
            Width = Mathf.Max(0f, width);
            Height = Mathf.Max(0f, height);
            Share = Mathf.Clamp01(share);
            Cap = Mathf.Max(0f, cap);
        }

        /// <summary>
        /// Tint is called every time Colour runs rather than stored as a colour. Hud scales the
        /// surface opacity on HUD panels.
        /// </summary>
        public void Paint(Func<Color> tint, float hud = 1f, bool moves = false)
        {
            Tint = tint;
            Hud = Mathf.Clamp01(hud);
            Moves = moves;
        }

        public void Clear()
        {
            // Set runs last, so its single Raise fires after placement and tint are already reset.
            Put(LookPlace.Stretch, 0f, 0f, 1f, 0f);
            Paint(null);
            Set(null);
        }

        /// <summary>
        /// Share and Hud start at full. Strength stays zero until Set is called.
        /// </summary>
        internal LookSlot() { Hud = 1f; Share = 1f; }
        internal void Fill(Image img)
        {
            if (img == null) return;
            img.sprite = Sprite;
            img.material = Material;
            // Without a sprite the stored type is not used, and the image draws as Simple.
            img.type = Sprite != null ? Type : Image.Type.Simple;
        }
        internal Color Colour(float share)
        {
            // With no tint the colour is white at the computed alpha, so the sprite keeps its own
            // colours; strength 0.8 and share 0.5 give white at 0.4.
            var alpha = Strength * share;
            return Tint == null ? new Color(1f, 1f, 1f, alpha) : Theme.Soft(Tint(), alpha);
        }
    }

    // the picture itself: repaint when the look changes
    internal sealed class LookLayer : MonoBehaviour
    {
        /// <summary>
        /// The slot whose picture this image shows; PanelLook.Layer assigns it.
        /// </summary>
        internal LookSlot Slot;
        /// <summary>
        /// Subscribing in OnEnable and leaving in OnDisable keeps inactive layers off the static
        /// event. Refilling on enable catches any Set made while the layer was off.
        /// </summary>
        void OnEnable() { PanelLook.Changed += Refill; Refill(); }
        void OnDisable() { PanelLook.Changed -= Refill; }
        void Refill()
        {
            var img = GetComponent<Image>();
            if (Slot == null || img == null) return;
            // Only the image is disabled, not the object, so this component stays subscribed and a
            // later Set can show it again.
            img.enabled = !Slot.Empty;
            Slot.Fill(img);
        }
    }

    public static class PanelLook
    {
        /// <summary>
        /// These slots are shared by every panel that PanelLook dresses.
        /// </summary>
        public static readonly LookSlot Surface = new LookSlot();
        public static readonly LookSlot Corners = new LookSlot();
        public static readonly LookSlot TitleRow = new LookSlot();
        public static readonly LookSlot ChosenMark = new LookSlot();
        /// <summary>
        /// Blank is never given a picture here, so it stays empty. Passing it to Layer hides a
        /// layer, and passing it to Fill clears an image's sprite and material.
        /// </summary>
        static readonly LookSlot Blank = new LookSlot();

        /// <summary>
        /// Apply and Dress look up child objects by these names with Find, so each panel reuses one
        /// child per role instead of adding another on every call.
        /// </summary>
        public const string OutlineName = "CyriBex.Border";
        public const string SurfaceName = "CyriBex.Surface";
        public const string CornerName = "CyriBex.Corner";
        public const string CornerFarName = "CyriBex.CornerFar";
        public const string LipName = "CyriBex.Lip";
        public const string TitleMarkName = "CyriBex.TitleMark";

        /// <summary>
        /// Lip opacity for normal and HUD panels, each in 0..1; zero hides the lip.
        /// </summary>
        static float _lip, _lipHud;
        static Func<Color> _lipTint;
        static int _version;
        public static void SetLip(Func<Color> tint, float strength, float hud)
        {
            _lipTint = tint;
            _lip = Mathf.Clamp01(strength);
            _lipHud = Mathf.Clamp01(hud);
            Raise();
        }

        public static event Action Changed;
        /// <summary>
        /// Combines the theme's counter with the count of Raise calls made here.
        /// </summary>
        internal static int Version { get { return Theme.Version + _version; } }
        /// <summary>
        /// Copying Changed to a local keeps the null check and the call on the same delegate.
        /// </summary>
        internal static void Raise() { _version++; var call = Changed; if (call != null) call(); }
        public static Color Under { get { return Theme.PanelSolid; } }

        /// <summary>
        /// The short form always allows the corner pictures.
        /// </summary>
        public static void Apply(Image fill, float radius, float border, bool hud = false)
        {
            Apply(fill, radius, border, hud, true);
        }
        public static void Apply(Image fill, float radius, float border, bool hud, bool corners)
        {
            if (fill == null) return;
            fill.color = hud ? Theme.PanelHud : Theme.Panel;
            var size = fill.rectTransform.rect;
            float r, w;
            // The radius is clamped to the rect and the border is kept between 1 and the radius.
            // The fill, the decoration inset and the outline ring all use the same r and w.
            PanelMath.Outline(size.width, size.height, radius, border, out r, out w);
            fill.sprite = Shapes.Fill(r);
            Dress(fill, size.width, size.height, r, w, hud, corners);
            // Reuses the OutlineName child, which RoundedBox.Attach also creates as its Border,
            // and builds one only when none is found.
            var found = fill.transform.Find(OutlineName);
            var outline = found != null ? found.GetComponent<Image>() : null;
            if (outline == null) outline = RoundedBox.Ring(fill.transform, OutlineName);
            outline.sprite = Shapes.Ring(r, w);
            outline.color = Theme.Border;
            // The ring copies the fill's pixels-per-unit multiplier, so its sliced edges scale
            // like the fill's.
            outline.pixelsPerUnitMultiplier = fill.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// Lays out the surface, corner and lip children inside the fill. The inset is the outline
        /// width, so decorations sit inside the border.
        /// </summary>
        static void Dress(Image fill, float width, float height, float radius, float inset, bool hud, bool allowCorners)
        {
            var host = fill.transform;
            var per = fill.pixelsPerUnitMultiplier;
            // On HUD panels the surface opacity is scaled by the slot's Hud share; on other panels
            // it is full.
            var ink = hud ? Surface.Hud : 1f;
            if (Surface.Place == LookPlace.Foot)
            {
                // A foot surface is anchored along the bottom edge across the full width, with its
                // height from MotifMath.FootHeight. It may move only on non-HUD panels.
                var layer = Layer(host, SurfaceName, Surface, ink, !hud);
                if (layer != null)
                {
                    layer.pixelsPerUnitMultiplier = per;
                    var r = layer.rectTransform;
                    r.anchorMin = Vector2.zero; r.anchorMax = new Vector2(1f, 0f);
                    r.pivot = new Vector2(0.5f, 0f);
                    r.offsetMin = Vector2.zero;
                    r.offsetMax = new Vector2(0f, MotifMath.FootHeight(height, Surface.Share, Surface.Cap));
                    // Records the freshly laid-out position in the Rest of any LookRise on the
                    // layer.
                    Rest(layer);
                }
            }
            else
            {
                // Any other placement stretches the surface over the fill inside the outline, and
                // that surface never moves.
                var layer = Layer(host, SurfaceName, Surface, ink, false);
                if (layer != null)
                {
                    var r = layer.rectTransform;
                    r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                    r.pivot = new Vector2(0.5f, 0.5f);
                    r.offsetMin = new Vector2(inset, inset);
                    r.offsetMax = new Vector2(-inset, -inset);
                }
            }
            // Corner pictures need three things: the caller's permission, a picture in the Corners
            // slot and MotifMath.ShowsBubbles for this width. Without all three, both corner
            // children are hidden.
            var bubbles = allowCorners && !Corners.Empty && MotifMath.ShowsBubbles(width, hud);
            Corner(host, CornerName, bubbles, false, height, inset, MotifMath.BubbleLeft);
            Corner(host, CornerFarName, bubbles, true, height, inset, MotifMath.BubbleRight);
            var lipShare = hud ? _lipHud : _lip;
            var lipHost = host.Find(LipName);
            // The lip is hidden when its share is zero, when it has no tint, or when the panel is
            // no wider than its two corner radii, which leaves no straight top edge. For example,
            // width 40 with radius 20 hides it.
            if (lipShare <= 0f || _lipTint == null || width <= 2f * radius)
            {
                if (lipHost != null) RebuildSafe.SetActive(lipHost.gameObject, false);
                return;
            }
            var lip = lipHost != null ? lipHost.GetComponent<Image>() : null;
            if (lip == null)
            {
                lip = RoundedBox.Ring(host, LipName);
                lip.type = Image.Type.Simple;
                // Moved to the front of the child list, so it draws behind the siblings that
                // follow it.
                lip.transform.SetSiblingIndex(0);
            }
            RebuildSafe.SetActive(lip.gameObject, true);
            // With no sprite, the lip is a flat coloured bar.
            lip.sprite = null;
            lip.color = Theme.Soft(_lipTint(), lipShare);
            var rl = lip.rectTransform;
            rl.anchorMin = new Vector2(0f, 1f); rl.anchorMax = Vector2.one;
            rl.pivot = new Vector2(0.5f, 1f);
            // The bar is one unit tall, just below the outline, and runs from one corner radius to
            // the other. With inset 2 it spans 2 to 3 units below the top edge.
            rl.offsetMin = new Vector2(radius, -inset - 1f);
            rl.offsetMax = new Vector2(-radius, -inset);
        }
        /// <summary>
        /// Draws or hides one corner picture; far places it in the bottom-right corner instead of
        /// the bottom-left.
        /// </summary>
        static void Corner(Transform host, string name, bool show, bool far, float height, float inset, float share)
        {
            var found = host.Find(name);
            if (!show)
            {
                if (found != null) RebuildSafe.SetActive(found.gameObject, false);
                return;
            }
            var ghost = Layer(host, name, Corners, share, true);
            if (ghost == null) return;
            ghost.type = Image.Type.Filled;
            ghost.fillMethod = Image.FillMethod.Vertical;
            ghost.fillOrigin = 0;
            // Filling vertically from the bottom crops the picture to the panel's inner height.
            // Panel height 100, inset 4 and picture height 184 give 92 / 184 = 0.5, so the lower
            // half shows. The divisor is at least 1, so a zero height cannot divide by zero.
            ghost.fillAmount = Mathf.Clamp01((height - 2f * inset) / Mathf.Max(1f, Corners.Height));
            var rt = ghost.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(far ? 1f : 0f, 0f);
            rt.pivot = Vector2.zero;
            rt.sizeDelta = new Vector2(Corners.Width, Corners.Height);
            rt.anchoredPosition = new Vector2(far ? -inset : inset, inset);
            // With the pivot at the lower left, an x scale of -1 makes the far picture extend
            // leftwards from the right inset, mirroring the near one.
            rt.localScale = new Vector3(far ? -1f : 1f, 1f, 1f);
            Rest(ghost);
        }
        static void Rest(Image img)
        {
            var rise = img.GetComponent<LookRise>();
            if (rise != null) rise.Rest = img.rectTransform.anchoredPosition;
        }

        // one layer per slot per panel, on or off with the picture
        internal static Image Layer(Transform host, string name, LookSlot slot, float share, bool moves)
        {
            var found = host.Find(name);
            // An empty slot or a zero share hides any existing child and returns null, so callers
            // must check for null.
            if (slot.Empty || share <= 0f)
            {
                if (found != null) RebuildSafe.SetActive(found.gameObject, false);
                return null;
            }
            var img = found != null ? found.GetComponent<Image>() : null;
            if (img == null)
            {
                img = RoundedBox.Ring(host, name);
                // A new layer goes to the front of the child list, so it draws behind the fill's
                // other children.
                img.transform.SetSiblingIndex(0);
            }
            RebuildSafe.SetActive(img.gameObject, true);
            img.enabled = true;
            // The LookLayer keeps the sprite current on later Changed events; the colour is set
            // only here.
            var layer = img.GetComponent<LookLayer>() ?? img.gameObject.AddComponent<LookLayer>();
            layer.Slot = slot;
            slot.Fill(img);
            img.color = slot.Colour(share);
            var rise = img.GetComponent<LookRise>();
            // Motion needs both the caller's permission and the slot's Moves flag. Play runs only
            // when the LookRise is first added, with the cue picked by placement: Corners drift,
            // Hang drops, and everything else rises. Without motion, any existing LookRise is told
            // to Finish.
            if (moves && slot.Moves)
            {
                if (rise == null)
                {
                    rise = img.gameObject.AddComponent<LookRise>();
                    rise.Kind = slot.Place == LookPlace.Corners ? LookRise.Cue.Drift
                        : slot.Place == LookPlace.Hang ? LookRise.Cue.Drop : LookRise.Cue.Rise;
                    rise.Play();
                }
            }
            else if (rise != null) rise.Finish();
            return img;
        }
        /// <summary>
        /// Only a Stretch slot is drawn; any other placement swaps in Blank, which hides the layer.
        /// The layer never moves and is set to the given sibling index and inset.
        /// </summary>
        internal static void Layer(Transform host, string name, LookSlot slot, float inset, int sibling)
        {
            var layered = slot.Place == LookPlace.Stretch ? slot : Blank;
            var img = Layer(host, name, layered, 1f, false);
            if (img == null) return;
            img.transform.SetSiblingIndex(sibling);
            var rt = img.rectTransform;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
        /// <summary>
        /// Replays Play on each direct child that is active itself and has a LookRise. Nested and
        /// inactive children are skipped.
        /// </summary>
        internal static void Opened(Transform fill)
        {
            if (fill == null) return;
            foreach (Transform child in fill)
            {
                var rise = child.GetComponent<LookRise>();
                if (rise != null && child.gameObject.activeSelf) rise.Play();
            }
        }

        public static void Mark(Image img)
        {
            if (img == null) return;
            // A Hang mark takes nothing from the slot, because Blank clears the sprite and
            // material. Either way the image is tinted with the accent colour.
            if (ChosenMark.Place == LookPlace.Hang) Blank.Fill(img); else ChosenMark.Fill(img);
            img.color = Theme.Accent;
        }
    }
}
