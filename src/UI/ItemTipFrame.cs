/*
 * Restyles the game's item tooltip background in place and can undo it. Prepare first restores any
 * earlier styling. It then snapshots the background's size, position, image, layout group and size
 * fitter into a hidden Saved component. Next it hides the stock Topic and Text labels and installs
 * a padded vertical layout with a preferred-size fitter before framing it. Place later moves the
 * styled tip and its optional comparison card so both stay on screen beside the slot. Restore
 * removes the added children, shows the stock labels again and writes the snapshot back; a Saved
 * component marks a prepared background.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.UI
{
    /// <summary>
    /// Styles the stock item tooltip without replacing its runtime data.
    /// </summary>
    public static class ItemTipFrame
    {
        public const string Root = "CyriBex.Tip";
        public const string CompareRoot = Root + ".Compare";
        /// <summary>
        /// Shared buffer for GetWorldCorners, refilled before each read; Unity fills it
        /// bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        public static void Prepare(Transform bkg, Color fill)
        {
            // Restoring first makes a repeated Prepare snapshot the unstyled state rather than the
            // styled one, and keeps a single Saved component.
            Restore(bkg);
            Remember(bkg);
            foreach (TMPro.TMP_Text stock in bkg.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (stock.name == "Topic" || stock.name == "Text")
                {
                    stock.gameObject.SetActive(false);
                }
            }
            VerticalLayoutGroup layout = bkg.GetComponent<VerticalLayoutGroup>();
            if (layout == null)
            {
                layout = bkg.gameObject.AddComponent<VerticalLayoutGroup>();
            }
            layout.padding = new RectOffset(16, 16, 14, 14);
            layout.spacing = 0f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fit = bkg.GetComponent<ContentSizeFitter>();
            if (fit == null)
            {
                fit = bkg.gameObject.AddComponent<ContentSizeFitter>();
            }
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            TipParts.Frame(bkg, fill, CyriBex.Core.Theme.Border, CyriBex.Core.Theme.RadiusTip, 1f);
        }
        public static bool IsPrepared(Transform bkg)
        {
            return bkg.GetComponent<Saved>() != null;
        }
        /// <summary>Keeps the complete tip and optional card inside the screen.</summary>
        public static void Place(RectTransform bkg, RectTransform slot)
        {
            // Nothing is placed unless the background has a child named Root.
            if (bkg == null || slot == null || bkg.Find(Root) == null)
            {
                return;
            }
            // World corners keep this correct under the Hud's scale.
            slot.GetWorldCorners(Corners);
            float slotLeft = Corners[0].x, slotBottom = Corners[0].y;
            float slotRight = Corners[2].x, slotTop = Corners[2].y;
            // World-corner sizes are in screen units, so the card's local rect size and the 8-unit
            // gap are multiplied by the tip's scale, floored so the later division stays finite.
            float scale = Mathf.Max(0.0001f, bkg.lossyScale.x);
            RectTransform comparison = bkg.Find(CompareRoot) as RectTransform;
            bkg.GetWorldCorners(Corners);
            ItemTipPosition.TipPlacement place = ItemTipPosition.Place(slotLeft, slotBottom, slotRight, slotTop,
                Corners[2].x - Corners[0].x, Corners[2].y - Corners[0].y,
                comparison != null ? comparison.rect.width * scale : 0f, comparison != null ? comparison.rect.height * scale : 0f,
                8f * scale, Screen.width, Screen.height);
            // Corners[1] is the tip's world top-left, so subtracting it from the chosen top-left
            // gives the move needed.
            float shift = place.Left - Corners[1].x;
            float vertical = place.Top - Corners[1].y;
            // Moves shorter than 0.1 units are skipped, so a tip already in place is left
            // untouched.
            if (shift * shift + vertical * vertical > 0.01f)
            {
                bkg.position += new Vector3(shift, vertical, 0f);
            }
            if (comparison != null)
            {
                // The gap is divided by the scale to turn it back into the card's local units.
                SetCardSide(comparison, place.CardRight, place.CardGap / scale);
            }
        }
        private static void SetCardSide(RectTransform card, bool right, float gap)
        {
            float side = right ? 1f : 0f;
            float offset = right ? gap : -gap;
            // Leaves the card alone when it is already anchored on that side with the same offset.
            if (card.anchorMin.x == side && card.pivot.x == 1f - side && Mathf.Abs(card.anchoredPosition.x - offset) < 0.01f)
            {
                return;
            }
            // On the right the card is anchored at the tip's top-right with its pivot on its own
            // left edge and offset by +gap; the left side mirrors this, so the card always sits
            // just outside the tip.
            card.anchorMin = card.anchorMax = new Vector2(side, 1f);
            card.pivot = new Vector2(1f - side, 1f);
            card.anchoredPosition = new Vector2(offset, 0f);
        }
        public static void PlaceCompare(Transform bkg)
        {
            RectTransform comparison = bkg.Find(CompareRoot) as RectTransform;
            if (comparison != null)
            {
                // Puts the card on the right with an 8-unit gap.
                SetCardSide(comparison, true, 8f);
            }
        }
        private static void Remember(Transform bkg)
        {
            // The snapshot lives on the background object, so it goes away with it and IsPrepared
            // can test for it.
            Saved saved = bkg.gameObject.AddComponent<Saved>();
            saved.Size = ((RectTransform)bkg).sizeDelta;
            saved.Position = bkg.localPosition;
            Image image = bkg.GetComponent<Image>();
            if (image != null)
            {
                saved.Image = true;
                saved.Material = image.material;
                saved.Sprite = image.sprite;
                saved.ImageType = image.type;
                saved.Color = image.color;
                saved.PixelsPerUnit = image.pixelsPerUnitMultiplier;
            }
            // Records whether a border child existed already, so Restore deletes only one added
            // later.
            saved.Border = bkg.Find("CyriBex.Border") != null;
            VerticalLayoutGroup group = bkg.GetComponent<VerticalLayoutGroup>();
            if (group != null)
            {
                saved.Group = true;
                // Copied into a new RectOffset so the snapshot does not share an object with the
                // live group.
                saved.Padding = new RectOffset(group.padding.left, group.padding.right, group.padding.top, group.padding.bottom);
                saved.Spacing = group.spacing;
                saved.Align = group.childAlignment;
                saved.ControlWidth = group.childControlWidth;
                saved.ControlHeight = group.childControlHeight;
                saved.ExpandWidth = group.childForceExpandWidth;
                saved.ExpandHeight = group.childForceExpandHeight;
            }
            ContentSizeFitter fit = bkg.GetComponent<ContentSizeFitter>();
            if (fit != null)
            {
                saved.Fit = true;
                saved.FitH = fit.horizontalFit;
                saved.FitV = fit.verticalFit;
            }
        }
        public static void Restore(Transform bkg)
        {
            Transform own = bkg.Find(Root);
            if (own != null)
            {
                UnityEngine.Object.DestroyImmediate(own.gameObject);
            }
            Transform comparison = bkg.Find(CompareRoot);
            if (comparison != null)
            {
                UnityEngine.Object.DestroyImmediate(comparison.gameObject);
            }
            // Stock labels are shown again even when no snapshot exists.
            foreach (TMPro.TMP_Text stock in bkg.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (stock.name == "Topic" || stock.name == "Text")
                {
                    stock.gameObject.SetActive(true);
                }
            }
            Saved saved = bkg.GetComponent<Saved>();
            if (saved == null)
            {
                // Without a snapshot, only the added children and the label visibility are undone.
                return;
            }
            ContentSizeFitter fit = bkg.GetComponent<ContentSizeFitter>();
            if (saved.Fit)
            {
                if (fit != null)
                {
                    fit.horizontalFit = saved.FitH;
                    fit.verticalFit = saved.FitV;
                }
            }
            else if (fit != null)
            {
                // A fitter or group that did not exist before Prepare is removed rather than
                // reset.
                UnityEngine.Object.DestroyImmediate(fit);
            }
            VerticalLayoutGroup group = bkg.GetComponent<VerticalLayoutGroup>();
            if (saved.Group)
            {
                if (group != null)
                {
                    group.padding = saved.Padding;
                    group.spacing = saved.Spacing;
                    group.childAlignment = saved.Align;
                    group.childControlWidth = saved.ControlWidth;
                    group.childControlHeight = saved.ControlHeight;
                    group.childForceExpandWidth = saved.ExpandWidth;
                    group.childForceExpandHeight = saved.ExpandHeight;
                }
            }
            else if (group != null)
            {
                UnityEngine.Object.DestroyImmediate(group);
            }
            Image image = bkg.GetComponent<Image>();
            if (saved.Image && image != null)
            {
                image.material = saved.Material;
                image.sprite = saved.Sprite;
                image.type = saved.ImageType;
                image.color = saved.Color;
                image.pixelsPerUnitMultiplier = saved.PixelsPerUnit;
            }
            if (!saved.Border)
            {
                Transform border = bkg.Find("CyriBex.Border");
                if (border != null)
                {
                    UnityEngine.Object.DestroyImmediate(border.gameObject);
                }
            }
            ((RectTransform)bkg).sizeDelta = saved.Size;
            bkg.localPosition = saved.Position;
            UnityEngine.Object.DestroyImmediate(saved);
            // Marks the background so Unity's layout pass recomputes it after these changes.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)bkg);
        }
        /// <summary>
        /// Hidden snapshot of the background before styling; the Image, Group and Fit flags record
        /// whether each optional component existed.
        /// </summary>
        private sealed class Saved : MonoBehaviour
        {
            public Vector2 Size;
            public Vector3 Position;
            public bool Image;
            public Material Material;
            public Sprite Sprite;
            public UnityEngine.UI.Image.Type ImageType;
            public Color Color;
            public float PixelsPerUnit;
            public bool Border;
            public bool Group;
            public RectOffset Padding;
            public float Spacing;
            public TextAnchor Align;
            public bool ControlWidth, ControlHeight, ExpandWidth, ExpandHeight;
            public bool Fit;
            public ContentSizeFitter.FitMode FitH, FitV;
        }
    }
}
