/*
 * Shows requirement chips, each an icon followed by a "×N" count, wrapping onto more lines when
 * the width runs out. NeedStripMath does the sizing and greedy line breaking as plain arithmetic,
 * and KitNeedStrip applies it to chip objects. Set stores the needs and rebuilds the chips,
 * measuring each one's width. Chips are only positioned when HeightAt is called with a width, so
 * HeightAt must follow Set before the chips are placed.
 */
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
  // Pure layout, no GameObjects, so it runs where the HUD cannot.
  public static class NeedStripMath
  {
    public const float Icon = 18f, IconGap = 3f, ChipGap = 8f, Line = 20f, LineGap = 2f;

    public static string Count(int amount) { return "×" + amount.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// A count 30 wide gives 18 + 3 + 30 = 51; a negative measurement counts as zero.
    /// </summary>
    public static float ChipWidth(float countWidth) { return Icon + IconGap + Mathf.Max(0f, countWidth); }

    // Assign in order until the line is out of room, then break.
    public static int[] Lines(IList<float> widths, float available)
    {
      var result = new int[widths == null ? 0 : widths.Count];
      var line = 0;
      var left = 0f;
      for (var i = 0; i < result.Length; i++) {
        if (left > 0f && left + widths[i] > available) { line++; left = 0f; }
        result[i] = line;
        left += widths[i] + ChipGap;
      }
      return result;
    }

    public static int LineCount(IList<float> widths, float available)
    {
      if (widths == null || widths.Count == 0) return 0;
      var lines = Lines(widths, available);
      return lines[lines.Length - 1] + 1;
    }

    /// <summary>
    /// Gaps fall only between lines: two lines give 2 × 20 + 2 = 42.
    /// </summary>
    public static float Height(int lines) { return lines <= 0 ? 0f : lines * Line + (lines - 1) * LineGap; }

    public static bool CanShow(IList<KitNeed> needs)
    {
      if (needs == null || needs.Count == 0) return false;
      foreach (var need in needs) if (need.Icon is null) return false;
      return true;
    }
  }

  public sealed class KitNeedStrip : MonoBehaviour
  {
    readonly List<Chip> _chips = new List<Chip>();
    readonly List<float> _widths = new List<float>();
    IList<KitNeed> _needs;
    bool _bad;
    int _lines;
    float _laidOutWidth = -1f;
    // Wrapped lines.
    public int Lines { get { return _lines; } }

    internal static KitNeedStrip Create(Transform parent)
    {
      var rect = Parts.Rect("CyriBex.Needs", parent);
      Parts.Ignore(rect.gameObject);
      return rect.gameObject.AddComponent<KitNeedStrip>();
    }

    public void Set(IList<KitNeed> needs, bool bad)
    {
      _needs = needs;
      _bad = bad;
      // Resetting the width means the next HeightAt lays out again even at the same width.
      _laidOutWidth = -1f;
      Rebuild();
    }

    // The parent asks how tall the strip is before Unity has placed it,
    // because the window sizes for everything when it opens.
    public float HeightAt(float width)
    {
      Layout(width);
      return NeedStripMath.Height(_lines);
    }

    // A theme flip leaves old colours on the chips otherwise.
    public void Restyle() { for (var i = 0; i < _chips.Count; i++) Paint(_chips[i]); }

    void Rebuild()
    {
      // Chips are only added, never destroyed. Extras are deactivated and get no width, so
      // _widths[i] matches _chips[i] for every shown chip.
      var need = _needs == null ? 0 : _needs.Count;
      while (_chips.Count < need) _chips.Add(MakeChip());
      _widths.Clear();
      for (var i = 0; i < _chips.Count; i++) {
        var chip = _chips[i];
        var shown = i < need;
        chip.Rect.gameObject.SetActive(shown);
        if (!shown) continue;
        var item = _needs[i];
        chip.Icon.sprite = item.Icon;
        chip.Count.text = NeedStripMath.Count(item.Amount);
        Paint(chip);
        // Measured after Paint, so the preferred size uses the current font and style.
        chip.Width = NeedStripMath.ChipWidth(chip.Count.GetPreferredValues(chip.Count.text).x);
        _widths.Add(chip.Width);
        Kit.HoverName(chip.Rect, Lang.T("core.need_hover", "{0} ×{1} · have {2}", item.Name, item.Amount, item.Have));
      }
      // Zeroing _lines defeats Layout's cache, which skips work only when _lines is above zero.
      _lines = 0;
    }

    sealed class Chip
    {
      public RectTransform Rect;
      public Image Icon;
      public TextMeshProUGUI Count;
      public float Width;
    }

    Chip MakeChip()
    {
      var chip = new Chip { Rect = Parts.Rect("Need", transform) };
      // Raycastable: an icon with nothing to hit gets no tooltip.
      Graphic target = chip.Rect.gameObject.AddComponent<Image>();
      target.color = new Color(0f, 0f, 0f, 0f);
      target.raycastTarget = true;
      chip.Icon = Parts.Flat("Icon", chip.Rect);
      chip.Icon.preserveAspect = true;
      chip.Icon.raycastTarget = false;
      var rect = chip.Icon.rectTransform;
      rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
      rect.sizeDelta = new Vector2(NeedStripMath.Icon, NeedStripMath.Icon);
      rect.anchoredPosition = Vector2.zero;
      chip.Count = Text.Create(chip.Rect, "Count", "");
      chip.Count.alignment = TextAlignmentOptions.Left;
      var count = chip.Count.rectTransform;
      count.anchorMin = new Vector2(0f, 0f);
      count.anchorMax = new Vector2(1f, 1f);
      count.pivot = new Vector2(0f, 0.5f);
      count.offsetMin = new Vector2(NeedStripMath.Icon + NeedStripMath.IconGap, 0f);
      count.offsetMax = Vector2.zero;
      return chip;
    }

    void Paint(Chip chip)
    {
      chip.Count.font = Theme.BodyFont;
      Theme.StyleText(chip.Count, TextRole.Meta);
      chip.Count.color = _bad ? Theme.Bad : Theme.Faint;
    }

    void Layout(float width)
    {
      // An empty strip has zero lines, so it is never cached and is recomputed on every call.
      if (Mathf.Approximately(_laidOutWidth, width) && _lines > 0) return;
      _laidOutWidth = width;
      _lines = NeedStripMath.LineCount(_widths, width);
      var assigned = NeedStripMath.Lines(_widths, width);
      var x = 0f;
      var line = 0;
      for (var i = 0; i < _widths.Count; i++) {
        if (assigned[i] != line) { line = assigned[i]; x = 0f; }
        var rect = _chips[i].Rect;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(_widths[i], NeedStripMath.Line);
        rect.anchoredPosition = new Vector2(x, -line * (NeedStripMath.Line + NeedStripMath.LineGap));
        x += _widths[i] + NeedStripMath.ChipGap;
      }
    }

    void OnEnable() { Theme.Changed += Restyle; }
    void OnDisable() { Theme.Changed -= Restyle; }
  }
}
