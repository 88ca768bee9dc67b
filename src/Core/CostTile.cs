using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.UI;

namespace CyriBex.Core {
  // Native resource cards keep their icon and labels, while carrier width,
  // gap, shape, spacing and colors are ours.
  internal sealed class CostTile : MonoBehaviour {
    RectTransform _tile;
    Image _icon;
    TMP_Text _name, _amount;
    RoundedBox _box;
    System.Action _restore;
    /// <summary>
    /// -1 marks a tile never placed, so the first Place after styling always lays it out.
    /// </summary>
    int _column = -1, _count;
    bool _looked;

    // Visible only while native shows the requirement with its icon.
    internal bool Visible => _icon != null && _name != null && _amount != null &&
      PieceInfoRules.RequirementVisible(
        gameObject.activeSelf, _icon.gameObject.activeSelf, _icon.enabled,
        _icon.sprite != null);

    // Hides the backing when the requirement is hidden; styles on first show.
    internal bool Show() {
      // Children are looked up only once. If one is missing, Visible stays false and the tile is
      // never styled.
      if (!_looked) {
        _looked = true;
        _tile = (RectTransform)transform;
        _icon = _tile.Find("res_icon")?.GetComponent<Image>();
        _name = _tile.Find("res_name")?.GetComponent<TMP_Text>();
        _amount = _tile.Find("res_amount")?.GetComponent<TMP_Text>();
      }
      // The backing follows visibility before the early return, so a hidden requirement never
      // leaves an empty rounded box behind.
      var visible = Visible;
      if (_box != null && _box.gameObject.activeSelf != visible)
        _box.gameObject.SetActive(visible);
      if (!visible) return false;
      // Style runs only after Visible has shown that icon, name and amount exist, because it
      // dereferences all three.
      if (_box == null) Style();
      // Native code tints the amount with its own ink states; map them onto
      // the theme's colors.
      var c = _amount.color;
      // Tones other than Short and Enough leave native's color as it is.
      var level = NativeSkinRules.RequirementInk(c.r, c.g, c.b);
      if (level == RequirementTone.Short) _amount.color = Theme.Bad;
      else if (level == RequirementTone.Enough) _amount.color = Theme.Text;
      return true;
    }

    internal void Place(int column, int count) {
      // Skipped until the tile is styled, and when column and count are unchanged, so repeated
      // calls don't re-lay the rect.
      if (_box == null || _column == column && _count == count) return;
      _column = column; _count = count;
      BuildCostCard.PlaceInRow(_tile, CostTileRules.TileCenter(column, count),
        0f, CostTileRules.Width,
        CostTileRules.Height(Theme.TextSize(TextRole.Meta)));
    }

    void Style() {
      var back = GetComponent<Image>();
      var backColor = back != null ? back.color : Color.clear;
      var aspect = _icon.preserveAspect;
      var tileRect = KeepRect(_tile);
      var iconRect = KeepRect(_icon.rectTransform);
      var nameLook = KeepText(_name, true);
      // The amount color is not restored, because native keeps tinting it itself.
      var amountLook = KeepText(_amount, false);
      // Everything this closure puts back is captured above, before any change below.
      _restore = () => {
        tileRect();
        iconRect();
        if (back != null) back.color = backColor;
        if (_icon != null) _icon.preserveAspect = aspect;
        nameLook();
        amountLook();
      };
      if (back != null) back.color = Color.clear;

      // The icon floats at its native size just above the name band.
      var fontSize = Theme.TextSize(TextRole.Meta);
      var lineHeight = CostTileRules.LineHeight(fontSize);
      var rows = CostTileRules.Compact(fontSize);
      // At meta size 14 the line height is 19 and NameTop is 42, so the icon spans 44 to 76,
      // inside the tile height of 80.
      BuildCostCard.PlaceInRow(_icon.rectTransform, 0f,
        rows.NameTop + CostTileRules.TextInset,
        CostTileRules.IconSize, CostTileRules.IconSize);
      _icon.preserveAspect = true;

      // Fixed one-line label bands bottom-to-top, icon kept above them.
      Line(_name, rows.NameTop - lineHeight, lineHeight);
      // Line turned auto sizing off. Only the name turns it back on, shrinking to SmallestName
      // before the ellipsis cuts it.
      _name.enableAutoSizing = true;
      _name.fontSizeMin = CostTileRules.SmallestName(fontSize);
      _name.fontSizeMax = fontSize;
      _name.color = Theme.Text;

      // Native's ink is kept across Line so the tone mapping in Show still reads native's colors.
      var amountColor = _amount.color;
      Line(_amount, rows.AmountTop - lineHeight, lineHeight);
      _amount.color = amountColor;

      // Carrier: a child pinned to the prefab, so the prefab keeps its
      // shape, sprite, and color; only ours is styled.
      var box = CyriBex.UI.Parts.Rect("CyriBex.CostTile", _tile);
      // As first sibling the carrier draws behind the icon and labels.
      box.SetAsFirstSibling();
      RoundedBox.Inset(box, 0f);
      _box = RoundedBox.Attach(box.gameObject, false);
      _box.RadiusOverride = CostTileRules.TileRadius;
      _box.BorderOverride = 1;
      // The backing must not take pointer events meant for the card.
      _box.Fill.raycastTarget = false;
      _box.Fill.color = Theme.PanelSolid;
      _box.Border.color = Theme.Border;
      _box.Refresh();
    }

    // One fixed one-line band at the given bottom, in the meta text style,
    // centered and cut with an ellipsis when too long.
    static void Line(TMP_Text text, float bottom, float height) {
      BuildCostCard.PlaceInRow(text.rectTransform, 0f, bottom,
        CostTileRules.Width - 2 * CostTileRules.TextInset, height);
      Theme.StyleText(text, TextRole.Meta);
      text.enableAutoSizing = false;
      text.alignment = TextAlignmentOptions.Center;
      text.textWrappingMode = TextWrappingModes.NoWrap;
      text.overflowMode = TextOverflowModes.Ellipsis;
    }

    // --- saved native look, so the clone is returned whole ---

    static System.Action KeepRect(RectTransform rect) {
      var min = rect.anchorMin;
      var max = rect.anchorMax;
      var pivot = rect.pivot;
      var pos = rect.anchoredPosition;
      var size = rect.sizeDelta;
      return () => {
        // The rect may already be destroyed when restore runs; Unity's null check covers that.
        if (rect == null) return;
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.pivot = pivot;
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
      };
    }

    // Includes the TMP material, sizing and font-style state so Restore
    // truly hands the clone back untouched.
    static System.Action KeepText(TMP_Text text, bool restoreColor) {
      var rect = KeepRect(text.rectTransform);
      var font = text.font;
      var material = text.fontSharedMaterial;
      var size = text.fontSize;
      var min = text.fontSizeMin;
      var max = text.fontSizeMax;
      var auto = text.enableAutoSizing;
      var alignment = text.alignment;
      var color = text.color;
      var wrap = text.textWrappingMode;
      var overflow = text.overflowMode;
      var style = text.fontStyle;
      var weight = text.fontWeight;
      var spacing = text.characterSpacing;
      var processor = text.textPreprocessor;
      return () => {
        if (text == null) return;
        rect();
        text.font = font;
        // Set after the font so the saved material is the one that stays.
        text.fontSharedMaterial = material;
        text.fontSize = size;
        text.fontSizeMin = min;
        text.fontSizeMax = max;
        text.enableAutoSizing = auto;
        text.alignment = alignment;
        text.textWrappingMode = wrap;
        text.overflowMode = overflow;
        text.fontStyle = style;
        text.fontWeight = weight;
        text.characterSpacing = spacing;
        text.textPreprocessor = processor;
        if (restoreColor) text.color = color;
      };
    }

    internal void Restore() {
      // Cleared after use so the second call, from OnDestroy, does nothing.
      _restore?.Invoke(); _restore = null;
      if (_box != null) {
        // Destroy takes effect at the end of the frame, so deactivating first hides the box at
        // once.
        _box.gameObject.SetActive(false);
        Destroy(_box.gameObject);
        _box = null;
      }
    }
    void OnDestroy() => Restore();
  }
}
