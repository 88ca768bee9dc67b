/*
 * Restyles the build HUD's requirement slots as placed tiles and lays a centred header over the
 * game's piece info plate, then undoes all of it on demand. Apply runs repeatedly. When the HUD or
 * its slot array changes, it first restores the old binding and then rebinds. It lazily adds a
 * CostTile to each active slot, counts the tiles that report visible, and places them by index. It
 * then builds or refreshes the PieceHeader while the build UI is active. Restore re-enables the
 * row's layout group, restores and destroys tiles and header, and clears the cache so the next
 * Apply starts fresh.
 */
using System.Collections.Generic;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    // The build HUD's requirement row as appraisal tiles, with a centred
    // in-row header for the selected piece.
    // All state is cached presentation only: no game/save field is written.
    internal static class BuildCostCard
    {
        /// <summary>
        /// Cache key together with _items: a change in either one triggers a full Restore and
        /// rebind.
        /// </summary>
        static Hud _hud;
        static GameObject[] _items;
        static CostTile[] _tiles;
        /// <summary>
        /// Null while the build UI is inactive or the info plate path was not found; Apply retries
        /// creating it on each call until that succeeds.
        /// </summary>
        static PieceHeader _header;
        /// <summary>
        /// The requirement row's layout group that Apply switched off, remembered so Restore can
        /// switch it back on; stays null if the group was absent or already disabled.
        /// </summary>
        static LayoutGroup _rowLayout;

        internal static void Apply(Hud hud, Piece piece)
        {
            GameObject[] slots = hud.m_requirementItems;
            if (hud != _hud || slots != _items)
            {
                // The previous binding is undone first so no tile or header from an old HUD
                // survives the rebind.
                Restore();
                _hud = hud;
                _items = slots;
                _tiles = new CostTile[slots.Length];
                // Only the first non-null slot is inspected: its parent is taken as the row for
                // all slots, and the loop breaks after that one check.
                foreach (GameObject item in slots)
                {
                    if (item == null) continue;
                    LayoutGroup row = item.transform.parent.GetComponent<LayoutGroup>();
                    if (row == null || !row.enabled) break;
                    _rowLayout = row;
                    // Switched off so the group no longer drives the slots' positions; Restore
                    // turns it back on.
                    row.enabled = false;
                    break;
                }
            }
            int visible = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                GameObject slot = slots[i];
                // Missing or inactive slots keep any tile they already have but are neither shown
                // nor counted.
                if (slot == null || !slot.activeSelf) continue;
                CostTile tile = _tiles[i];
                // A tile is added once per slot index and reused on later calls.
                if (tile == null) _tiles[i] = tile = slot.AddComponent<CostTile>();
                if (tile.Show()) visible++;
            }
            // Second pass, because the total is known only after every Show: visible tiles at
            // slots 0, 2 and 3 get indexes 0, 1 and 2 with a total of 3.
            int index = 0;
            foreach (CostTile tile in _tiles)
            {
                if (tile != null && tile.Visible) tile.Place(index++, visible);
            }
            BuildUi buildUi = hud.m_buildUi;
            // Hiding the build UI tears down only the header, so the game's info plate returns to
            // normal while the tiles stay.
            if (buildUi == null || !buildUi.gameObject.activeInHierarchy)
            {
                if (_header != null) _header.Restore();
                _header = null;
                return;
            }
            if (_header == null)
            {
                // Walks up from the selection label: its parent is the selected cell, and that
                // cell's parent is the info plate holding the requirements row.
                Transform selected = hud.m_buildSelection != null ? hud.m_buildSelection.transform.parent : null;
                Transform info = selected != null ? selected.parent : null;
                RectTransform row = info != null ? info.Find("requirements") as RectTransform : null;
                // If any step of the path is missing, or the info plate is not under the build HUD,
                // the header stays null and is retried on the next call.
                if (row == null || !info.IsChildOf(hud.m_buildHud.transform)) return;
                _header = new PieceHeader(selected, row, info);
            }
            // piece is used only to tell whether one is selected; the texts themselves are read
            // from the HUD.
            _header.Show(hud, piece != null, visible);
        }

        /// <summary>
        /// Works with nothing bound, since each step checks for null first.
        /// </summary>
        internal static void Restore()
        {
            if (_header != null) _header.Restore();
            _header = null;
            if (_tiles != null)
            {
                foreach (CostTile tile in _tiles)
                {
                    if (tile == null) continue;
                    tile.Restore();
                    // Each tile restores its slot before its component is destroyed.
                    Object.Destroy(tile);
                }
            }
            if (_rowLayout != null) _rowLayout.enabled = true;
            _rowLayout = null;
            // Clearing _hud and _items forces the next Apply to rebind, even for the same HUD.
            _items = null;
            _tiles = null;
            _hud = null;
        }

        // Header parts stay out of the (disabled) layout groups and are
        // placed by hand about the row's bottom centre.
        internal static void IgnoreLayout(RectTransform rect)
        {
            rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        /// <summary>
        /// Anchors and pivot sit at the row's bottom centre, so x is an offset from the centre and
        /// bottom is a height above the row's bottom edge; x 0 with width 200 spans -100 to 100.
        /// </summary>
        internal static void PlaceInRow(RectTransform rect, float x, float bottom, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(x, bottom);
            rect.sizeDelta = new Vector2(width, height);
        }

        // The game's own info plate, reused: the "selected" cell is
        // deactivated and its backgrounds hidden; the header is plain text
        // parented in the requirements row.
        sealed class PieceHeader
        {
            /// <summary>
            /// The icon is 20 wide, but the name reserves 22 on each of its sides, so the name
            /// stays centred while the icon sits at its right.
            /// </summary>
            const float IconSize = 20f;
            const float IconSlot = 22f;

            readonly Transform _selected;
            readonly Transform _info;
            /// <summary>
            /// Restore returns the selected cell to this state rather than forcing it active.
            /// </summary>
            readonly bool _selectedWasActive;
            readonly TMP_Text _name;
            readonly TMP_Text _description;
            readonly Image _snapping;
            readonly RoundedBox _fallback;
            RoundedBox _hudBox;
            float _hudRadius;
            /// <summary>
            /// Holds only the images this header disabled, so Restore re-enables exactly those.
            /// </summary>
            readonly List<Image> _hidden = new List<Image>();
            const int UnknownCount = -1;
            /// <summary>
            /// -1 never equals a real count, so the first Show always lays out.
            /// </summary>
            int _count = UnknownCount;

            internal PieceHeader(Transform selected, RectTransform row, Transform info)
            {
                _selected = selected;
                _info = info;
                _selectedWasActive = selected.gameObject.activeSelf;

                // A fallback card behind the text; it shows only while the
                // info plate's own box is missing or off.
                RectTransform card = Parts.Rect("CyriBex.BuildCard", row);
                IgnoreLayout(card);
                card.SetAsFirstSibling();
                HudShell.PanelBox(card, CostTileRules.CardRadius);
                _fallback = card.GetComponent<RoundedBox>();

                _name = HeaderLine(row, "CyriBex.PieceName", TextRole.Subheading);
                _description = HeaderLine(row, "CyriBex.PieceDescription", TextRole.Meta);
                _snapping = Parts.Flat("CyriBex.Snapping", row);
                _snapping.preserveAspect = true;
                IgnoreLayout(_snapping.rectTransform);

                selected.gameObject.SetActive(false);
                Hide(info.Find("Bkg2"));
                Hide(info.Find("Bkg2 (1)"));
                Hide(row);
            }

            void Hide(Transform node)
            {
                Image image = node != null ? node.GetComponent<Image>() : null;
                // Images that are missing or already disabled are skipped, so they stay off after
                // Restore.
                if (image == null || !image.enabled) return;
                _hidden.Add(image);
                image.enabled = false;
            }

            static TMP_Text HeaderLine(Transform row, string id, TextRole role)
            {
                TextMeshProUGUI text = CyriBex.UI.Text.Create(row, id, "");
                Theme.StyleText(text, role);
                // Only the name line switches to the heading font; the description keeps its Meta
                // styling.
                if (role == TextRole.Subheading) text.font = Theme.HeadingFont;
                text.alignment = TextAlignmentOptions.Center;
                // Ellipsis keeps an overlong name inside the width PlaceInRow gives it.
                text.overflowMode = TextOverflowModes.Ellipsis;
                IgnoreLayout(text.rectTransform);
                return text;
            }

            // Relays the piece name, description and snapping icon; the
            // layout is redone only when the count or text changes.
            internal void Show(Hud hud, bool hasPiece, int count)
            {
                (string name, string description) = CostTileRules.Header(hasPiece,
                    hud.m_buildSelection.text,
                    hud.m_pieceDescription != null ? hud.m_pieceDescription.text : null);
                // The icon mirrors the game's snapping icon only while a piece is selected and the
                // game is showing that icon.
                Sprite snap = hasPiece && hud.m_snappingIcon != null && hud.m_snappingIcon.enabled
                    ? hud.m_snappingIcon.sprite : null;
                if (_snapping.sprite != snap) _snapping.sprite = snap;
                if (_snapping.enabled != (snap != null)) _snapping.enabled = snap != null;

                // The width test catches the icon appearing or vanishing, since PlaceInRow last
                // set that width to IconSize or 0.
                if (_count != count || _name.text != name || _description.text != description
                    || _snapping.rectTransform.rect.width != (snap != null ? IconSize : 0f))
                {
                    _count = count;
                    _name.text = name;
                    _description.text = description;
                    // An empty description is hidden and given no height.
                    _description.gameObject.SetActive(description.Length > 0);
                    float nameH = CostTileRules.LineHeight(_name.fontSize);
                    float descH = description.Length > 0 ? CostTileRules.LineHeight(_description.fontSize) : 0f;
                    (float boxW, float nameBottom, float descBottom, float boxH) = CostTileRules.Card(count,
                        Theme.TextSize(TextRole.Meta), nameH, descH);
                    float iconW = snap != null ? IconSlot : 0f;
                    // Room for the icon is added on both sides of the name, so the name stays
                    // centred.
                    float contentW = Mathf.Max(_name.GetPreferredValues().x + 2f * iconW,
                        descH > 0f ? _description.GetPreferredValues().x : 0f);
                    // For a name 150 wide with an icon: 150 + 44 = 194, plus 8 gives 202, inside
                    // the 96–356 clamp. With boxW 180, innerW is 202 and the name gets 158 between
                    // the two icon slots.
                    float innerW = Mathf.Max(boxW, Mathf.Clamp(contentW + 8f, 96f, 356f));
                    PlaceInRow(_name.rectTransform, 0f, nameBottom, innerW - 2f * iconW, nameH);
                    PlaceInRow(_description.rectTransform, 0f, descBottom, innerW, descH);
                    // The icon's centre sits IconSize/2 in from the right edge of innerW and is
                    // centred vertically on the name line; without a sprite its width is 0.
                    PlaceInRow(_snapping.rectTransform, innerW * 0.5f - IconSize * 0.5f,
                        nameBottom + (nameH - IconSize) * 0.5f, snap != null ? IconSize : 0f, IconSize);
                    float inset = 6f;
                    // The card extends 6 past the content on every side: for innerW 202 and boxH
                    // 60 it is 214 by 72 and starts 6 below the row's bottom.
                    PlaceInRow(_fallback.transform as RectTransform, 0f, -inset,
                        innerW + 2f * inset, boxH + 2f * inset);
                }

                // The info plate's own box, when present, takes a matching
                // radius and stands in for the fallback card.
                if (_hudBox == null)
                {
                    Transform hudTip = _info.Find("CyriBex.PieceBox");
                    if (hudTip != null && hudTip.gameObject.activeInHierarchy)
                    {
                        _hudBox = hudTip.GetComponent<RoundedBox>();
                        if (_hudBox != null)
                        {
                            _hudRadius = _hudBox.RadiusOverride;
                            _hudBox.RadiusOverride = CostTileRules.CardRadius;
                            _hudBox.Refresh();
                        }
                    }
                }
                // The fallback card shows only when no plate box was found or that box is inactive
                // in the hierarchy.
                bool fallback = _hudBox == null || !_hudBox.gameObject.activeInHierarchy;
                if (_fallback.gameObject.activeSelf != fallback) _fallback.gameObject.SetActive(fallback);
            }

            internal void Restore()
            {
                if (_selected != null) _selected.gameObject.SetActive(_selectedWasActive);
                foreach (Image image in _hidden)
                {
                    if (image != null) image.enabled = true;
                }
                if (_hudBox != null)
                {
                    _hudBox.RadiusOverride = _hudRadius;
                    _hudBox.Refresh();
                }
                foreach (Graphic graphic in new Graphic[] { _name, _description, _snapping,
                    _fallback != null ? _fallback.Fill : null })
                {
                    if (graphic == null) continue;
                    // Deactivated first because Destroy takes effect only at the end of the frame,
                    // so the parts vanish at once.
                    graphic.gameObject.SetActive(false);
                    Object.Destroy(graphic.gameObject);
                }
            }
        }
    }
}
