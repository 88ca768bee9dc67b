using System;

namespace CyriBex.Core {
  // Pure geometry and hover copy for native resource cards, kept free of
  // engine objects so the placement math is testable.
  public static class CostTileRules {
    /// <summary>
    /// The 60px step in TileCenter and RowWidth is Width plus TileGap (56 + 4).
    /// </summary>
    public const float Width = 56f, IconSize = 32f, SnapSize = 20f,
      TileRadius = 6f, CardRadius = 8f, TileGap = 4f, TextInset = 2f,
      Gap = 2f, Pad = 4f, Shrink = 0.7f, MinSize = 10f,
      ReadableContrast = 4.5f;

    const float HeaderGap = 6f;

    // How tall the name/amount row bands are per text size: 1.3 times the
    // text size, rounded up.
    public static float LineHeight(float fontSize) =>
      (float)Math.Ceiling(Math.Max(fontSize, 1f) * 1.3f);

    // How far an over-long name may shrink before it is cut short.
    public static float SmallestName(float fontSize) =>
      Math.Min(fontSize, Math.Max(MinSize, fontSize * Shrink));

    /// <summary>
    /// Bands run downward from the icon. The name starts Gap below it, the amount sits directly
    /// under the name, and the box reaches Pad past the icon top and the amount bottom.
    /// </summary>
    public static Rows Place(float iconBottom, float iconTop, float nameHeight, float amountHeight) {
      var nameTop = iconBottom - Gap;
      var amountTop = nameTop - nameHeight;
      return new Rows(nameTop, amountTop,
        iconTop + Pad, amountTop - amountHeight - Pad);
    }

    // Tile height: inset, icon, and two text bands each with a gap.
    public static float Height(float metaSize) =>
      TextInset + IconSize + 2f * (LineHeight(metaSize) + TileGap);

    /// <summary>
    /// bottom is chosen so the amount band ends at 2 * TextInset. At size 14 (h = 19) that gives
    /// bottom 44, NameTop 42, AmountTop 23, and an amount band from 4 to 23.
    /// </summary>
    public static Rows Compact(float metaSize) {
      var h = LineHeight(metaSize);
      var bottom = 2f * TextInset + 2f * h + Gap;
      return Place(bottom, bottom + IconSize, h, h);
    }

    // Row width: 60px per tile, less the last 4px gap.
    public static float RowWidth(int count) => count <= 0 ? 0f : count * (Width + TileGap) - TileGap;

    // Tiles are spread 60px apart around the card center, both odd and
    // even counts, which lands 4px between neighbours at this width.
    public static float TileCenter(int column, int count) => (column - (count - 1) * 0.5f) * (Width + TileGap);

    // Card geometry with our fixed-height text rows: width, where the name
    // row ends, where the description ends (6px above the cost tiles, so
    // where the cost area ends), and the total height.
    public static (float width, float nameBottom, float descriptionBottom, float height) Card(
        int count, float metaSize, float nameHeight, float descriptionHeight) {
      // With no tiles the cost area is 0 and gets no header gap. Three tiles at size 14 give width
      // 176 and costBottom 80 + 6 = 86.
      var costBottom = count > 0 ? Height(metaSize) + HeaderGap : 0f;
      var nameBottom = costBottom + descriptionHeight;
      return (RowWidth(count), nameBottom, costBottom, nameBottom + nameHeight);
    }

    // Native hover header: the name as is, and the description flattened to
    // one line when a piece is shown.
    public static (string name, string description) Header(
        bool hasPiece, string nativeName, string nativeDescription) =>
      (nativeName ?? "", hasPiece && !string.IsNullOrWhiteSpace(nativeDescription)
        ? nativeDescription.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') : "");

    /// <summary>
    /// The ratio runs from 1 (equal luminance) to 21, and argument order doesn't matter. The 0.05
    /// keeps pure black from dividing by zero, and results are meant to be checked against
    /// ReadableContrast.
    /// </summary>
    public static float Contrast(float r1, float g1, float b1, float r2, float g2, float b2) {
      var lighter = Math.Max(Luminance(r1, g1, b1), Luminance(r2, g2, b2));
      var darker = Math.Min(Luminance(r1, g1, b1), Luminance(r2, g2, b2));
      return (lighter + 0.05f) / (darker + 0.05f);
    }

    static float Luminance(float r, float g, float b) =>
      0.2126f * Linear(r) + 0.7152f * Linear(g) + 0.0722f * Linear(b);

    /// <summary>
    /// Channels are sRGB values from 0 to 1. Below the threshold the curve is a straight division.
    /// </summary>
    static float Linear(float c) =>
      c <= 0.03928f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);

    public readonly struct Rows {
      public readonly float NameTop, AmountTop, BoxTop, BoxBottom;
      public Rows(float nameTop, float amountTop, float boxTop, float boxBottom) {
        NameTop = nameTop;
        AmountTop = amountTop;
        BoxTop = boxTop;
        BoxBottom = boxBottom;
      }
    }
  }
}
