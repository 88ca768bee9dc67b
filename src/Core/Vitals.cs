using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMP_Text = TMPro.TMP_Text;
using Image = UnityEngine.UI.Image;

namespace CyriBex.Core
{
    /// <summary>The bottom HUD: the health, stamina, eitr and adrenaline bars, the weapon line, and
    /// the food, mead and ammo strips.  The bars and the strips each have their own switch.
    ///
    /// The strips are SEPARATE, anchored either side of the bottom centre, with ammo on its own
    /// strip beside the gear group.</summary>
    internal class Vitals : MonoBehaviour
    {
        /// <summary>Where the bars were laid out last frame, in screen space; null while the panel
        /// is not shown.  Position readouts use this rather than measuring the panel on their own.</summary>
        internal static float? BarsTop, SlotsTop, Left;

        private Bar _health, _stamina, _eitr, _adrenaline;
        private TMP_Text _weapon;
        private RectTransform _weaponGlass;
        private bool _weaponFontDirty, _headsFontDirty;
        private string _headsLanguage;
        /// <summary>The weapon line used instead of the plain one when the weapon has a secondary
        /// attack: item icon, item name, attack name and a keycap that counts down the cooldown.</summary>
        private GameObject _secLine;
        private Image _secIcon;
        private TMP_Text _secName, _secAttackName;
        private CyriBex.UI.KitChip _secKeycap;
        private string _secKey;
        /// <summary>The keycap's showing face (seconds while it cools; -1 forces a repaint);
        /// repainted only when the whole second changes.</summary>
        private int _secShown = -1;
        /// <summary>The weapon line's change detector.</summary>
        private readonly WeaponHudRules _weaponState = new WeaponHudRules();
        private GameObject _pair;
        private RectTransform _slots;
        private const float SlotSize = 56;
        /// <summary>How tall a strip's name strip is, above its boxes.</summary>
        private const int HeaderHeight = 16;
        private const float Base = 24f;      // bottom of the bars and of both strips.
        private const float BarsWidth = 366f;   // health/stamina panel width, any Hud scale.

        /// <summary>The weapon glass's gap to the left of the panel.</summary>
        private const float WeaponGap = 8f;
        /// <summary>The weapon line's own height.</summary>
        private const float WeaponHeight = 28f;
        /// <summary>The mead strip, anchored to the right of the bottom centre; food sits to the LEFT.</summary>
        private RectTransform _carried;

        private Cell[] _food = new Cell[HudCarried.Counts.Food];
        private Cell[] _mead = new Cell[HudCarried.Counts.Mead];
        private Cell[] _ammo = new Cell[HudCarried.Counts.Ammo];
        /// <summary>The strips' captions, re-fitted when the language or the fonts change.</summary>
        private readonly List<TMP_Text> _slotHeads = new List<TMP_Text>();
        /// <summary>The shown mode of a cell painted from the slot reader.</summary>
        private const int SlotMode = 2;
        private readonly List<ItemDrop.ItemData> _meadFound = new List<ItemDrop.ItemData>();
        private readonly List<ItemDrop.ItemData> _ammoFound = new List<ItemDrop.ItemData>();
        private readonly Dictionary<string, int> _meadCounts = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _ammoCounts = new Dictionary<string, int>();
        private readonly CarriedCache<ItemDrop.ItemData.SharedData> _meadHidden =
            new CarriedCache<ItemDrop.ItemData.SharedData>();
        private static int _carriedEpoch;
        private int _seenEpoch = -1, _seenFilter = -1;
        private Func<HudGroup, int, ItemDrop.ItemData[]> _seenSlots;
        private float _nextConsumableTimers;
        private bool _showFood = true;
        /// <summary>The ammo strip, anchored to the bottom-left corner and seated beside the gear group.</summary>
        private RectTransform _ammoStrip;
        /// <summary>The vanilla piece panel and the parts of it that are moved, with where they rested.</summary>
        private RectTransform _icon, _infoBox, _info;
        private Vector3 _iconScale, _infoScale;
        private Vector2 _infoPos, _iconPos;
        private Image _infoBkg, _reqBkg;   // the info panel's own backing boxes.
        private Color _infoBkgColor, _reqBkgColor;
        private TMPro.TextAlignmentOptions _nameAlign, _descAlign;
        private RectTransform[] _texts;
        private Vector2[] _textPos;
        private GameObject[] _pieceRequirementItems;
        private Image[] _pieceRequirementIcons;
        private readonly Vector3[] _c = new Vector3[4];
        private readonly List<Graphic> _graphics = new List<Graphic>();
        private readonly Vector3[] _g = new Vector3[4];

        internal static Vitals Create(Transform parent, bool bars, bool food)
        {
            // The bars and the strips share one horizontal offset; with food hidden the bars stay centred.
            var counts = HudCarried.Counts;
            // The bars and the strips share one horizontal offset. With food hidden, the bars stay
            // centred.
            float barsOffset = VitalsMath.BarsOffset(counts.Food, counts.Mead);
            var go = Bare(parent, "Vitals", new Vector2(0.5f, 0f), new Vector2(food ? barsOffset : 0f, Base));
            var panelRect = (RectTransform)go.transform;
            var column = go.AddComponent<VerticalLayoutGroup>();
            column.spacing = 6f; column.childControlWidth = true; column.childControlHeight = true;
            column.childForceExpandWidth = true; column.childForceExpandHeight = false;
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The width is fixed, and the ContentSizeFitter drives only the height from the
            // stacked rows.
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BarsWidth);
            MapHide.Register(go);
            var v = go.AddComponent<Vitals>();
            // The weapon glass: a caption box outside the layout, hanging off the panel's top-left
            // corner; it is sized to the weapon name when one is shown.
            v._weaponGlass = HudShell.Stretch("WeaponGlass", go.transform);
            v._weaponGlass.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            v._weaponGlass.anchorMin = v._weaponGlass.anchorMax = new Vector2(0, 1);
            v._weaponGlass.pivot = Vector2.zero;
            // Eight units left of the panel and four up. The y is overwritten each frame by Place
            // in LateUpdate.
            v._weaponGlass.anchoredPosition = new Vector2(-WeaponGap, 4);
            HudShell.CaptionBox(v._weaponGlass);
            v._weaponGlass.gameObject.SetActive(false);
            v._weapon = WeaponText(go.transform, "Weapon", Theme.HudText, Vector2.zero, rich: true);
            // The second-attack line: icon tile, item name, a divider, the attack name and a keycap,
            // all in one row on a caption box above the panel.
            const float iconSize = 32f;
            var secLine = new GameObject("SecondaryLine", typeof(RectTransform));
            secLine.transform.SetParent(go.transform, false);
            var secRect = (RectTransform)secLine.transform;
            secRect.anchorMin = secRect.anchorMax = new Vector2(0.5f, 1);
            secRect.pivot = new Vector2(0.5f, 0);
            // This 40-unit height is the one LateUpdate adds above the bars when this line shows.
            secRect.sizeDelta = new Vector2(0, iconSize + 8f);
            secRect.anchoredPosition = new Vector2(0, 8f);
            secLine.AddComponent<LayoutElement>().ignoreLayout = true;
            HudShell.CaptionBox(secLine.transform);
            var secRow = secLine.AddComponent<HorizontalLayoutGroup>();
            secRow.padding = new RectOffset(8, 8, 4, 4); secRow.spacing = 8f;
            secRow.childAlignment = TextAnchor.MiddleCenter;
            secRow.childControlWidth = true; secRow.childControlHeight = false;
            secRow.childForceExpandWidth = false; secRow.childForceExpandHeight = false;
            var secFit = secLine.AddComponent<ContentSizeFitter>();
            secFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            secFit.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            var secTile = new GameObject("ItemTile", typeof(RectTransform));
            secTile.transform.SetParent(secLine.transform, false);
            ((RectTransform)secTile.transform).sizeDelta = new Vector2(32, 32);
            var secTileSize = secTile.AddComponent<LayoutElement>();
            secTileSize.preferredWidth = secTileSize.preferredHeight = 32f;
            HudShell.Box(secTile.transform, Theme.Slot, Theme.Border, Theme.RadiusSmall, 1);
            var secIconObj = new GameObject("Icon", typeof(RectTransform));
            secIconObj.transform.SetParent(secTile.transform, false);
            var secIconRect = (RectTransform)secIconObj.transform;
            secIconRect.pivot = new Vector2(0.5f, 0.5f);
            secIconRect.anchorMin = secIconRect.anchorMax = new Vector2(0.5f, 0.5f);
            secIconRect.sizeDelta = new Vector2(Base, Base);
            v._secIcon = secIconObj.AddComponent<Image>();
            v._secIcon.preserveAspect = true;
            v._secIcon.raycastTarget = false;

            v._secName = HudText.Create(secLine.transform, "ItemTitle", "");
            v._secName.fontSize = 20;
            Theme.NormalizeText(v._secName);
            v._secName.color = Theme.HudText;
            v._secName.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            v._secName.richText = true;

            var secDivider = new GameObject("Divider", typeof(RectTransform));
            secDivider.transform.SetParent(secLine.transform, false);
            ((RectTransform)secDivider.transform).sizeDelta = new Vector2(9, 20);
            var secDiv = secDivider.AddComponent<LayoutElement>();
            secDiv.preferredWidth = 9; secDiv.preferredHeight = 20;
            var topSecLine = new GameObject("TopLine", typeof(RectTransform));
            topSecLine.transform.SetParent(secDivider.transform, false);
            var topSecRect = (RectTransform)topSecLine.transform;
            topSecRect.anchorMin = topSecRect.anchorMax = new Vector2(0.5f, 1);
            topSecRect.pivot = new Vector2(0.5f, 1);
            topSecRect.sizeDelta = new Vector2(1, 7);
            Graphic topSecLineGraphic = topSecLine.AddComponent<Image>();
            topSecLineGraphic.color = Theme.Line;
            topSecLineGraphic.raycastTarget = false;
            var secDiamond = new GameObject("Diamond", typeof(RectTransform));
            secDiamond.transform.SetParent(secDivider.transform, false);
            var secDiamondRect = (RectTransform)secDiamond.transform;
            secDiamondRect.pivot = new Vector2(0.5f, 0.5f);
            secDiamondRect.anchorMin = secDiamondRect.anchorMax = new Vector2(0.5f, 0.5f);
            secDiamondRect.sizeDelta = new Vector2(4, 4);
            secDiamondRect.localEulerAngles = new Vector3(0f, 0f, 45f);
            Graphic secDiamondGraphic = secDiamond.AddComponent<Image>();
            secDiamondGraphic.color = Theme.Accent;
            secDiamondGraphic.raycastTarget = false;
            var botSecLine = new GameObject("BottomLine", typeof(RectTransform));
            botSecLine.transform.SetParent(secDivider.transform, false);
            var botSecRect = (RectTransform)botSecLine.transform;
            botSecRect.anchorMin = botSecRect.anchorMax = new Vector2(0.5f, 0);
            botSecRect.pivot = new Vector2(0.5f, 0);
            botSecRect.sizeDelta = new Vector2(1, 7);
            Graphic botSecLineGraphic = botSecLine.AddComponent<Image>();
            botSecLineGraphic.color = Theme.Line;
            botSecLineGraphic.raycastTarget = false;

            v._secAttackName = HudText.Create(secLine.transform, "SecTitle", "");
            v._secAttackName.fontSize = 20;
            Theme.NormalizeText(v._secAttackName);
            v._secAttackName.color = Theme.HudText;
            v._secAttackName.alignment = TMPro.TextAlignmentOptions.MidlineLeft;

            var secCap = CyriBex.UI.KeyHints.Cap(secLine.transform, "");
            secCap.sizeDelta = new Vector2(secCap.sizeDelta.x, 26);
            var secCapObj = secCap.gameObject;
            v._secKeycap = secCapObj.GetComponent<CyriBex.UI.KitChip>();

            secLine.SetActive(false);
            v._secLine = secLine;

            // Top to bottom: Health, Stamina, then Eitr and Adrenaline side by side in one row.
            v._health = Bar.Create(go.transform, "Health", "HP", Theme.Health, withMax: true, withFlash: false);
            v._stamina = Bar.Create(go.transform, "Stamina", "ST", Theme.Stamina, withMax: false, withFlash: false);

            // The third row: Eitr in the left half, Adrenaline in the right; the row hides when
            // neither bar shows.
            var pair = new GameObject("Pair", typeof(RectTransform));
            pair.transform.SetParent(go.transform, false);
            var pairRow = pair.AddComponent<HorizontalLayoutGroup>();
            pairRow.spacing = 8; pairRow.childControlWidth = true; pairRow.childControlHeight = true;
            pairRow.childForceExpandWidth = true; pairRow.childForceExpandHeight = false;
            v._pair = pair;
            v._eitr = Bar.Create(pair.transform, "Eitr", "EITR", Theme.Eitr, withMax: false, withFlash: false);
            v._adrenaline = Bar.Create(pair.transform, "Adrenaline", "ADRENALINE", Theme.Adrenaline, withMax: false, withFlash: true);

            v._slots = Strip(parent, "Food", left: true, VitalsMath.StripWidth(v._food.Length));
            v._slots.anchoredPosition += new Vector2(barsOffset, 0);
            v.Head(v._slots, "Food", 0f);
            for (int i = 0; i < v._food.Length; i++)
                v._food[i] = Slot(v._slots, $"Food{i}", textSize: 20f, left: VitalsMath.CellLeft(i));
            v._carried = Strip(parent, "Carried", left: false, VitalsMath.StripWidth(v._mead.Length));
            v._carried.anchoredPosition += new Vector2(barsOffset, 0);
            v.Head(v._carried, "Mead", 0f);
            for (int i = 0; i < v._mead.Length; i++)
                v._mead[i] = Slot(v._carried, $"Mead{i}", textSize: 20f, left: VitalsMath.CellLeft(i));
            // Ammo has its own strip at the bottom-left corner: one slot wide and as tall as its
            // stacked slots; PlaceAmmo seats it beside the gear group each frame.
            v._ammoStrip = (RectTransform)Bare(parent, "Ammo", Vector2.zero,
                new Vector2(VitalsMath.AmmoBeside(360f), Base)).transform;
            v._ammoStrip.sizeDelta = new Vector2(SlotSize, VitalsMath.AmmoHeight(v._ammo.Length));
            MapHide.Register(v._ammoStrip.gameObject);
            v.Head(v._ammoStrip, "Ammo", 0f);
            // Called once all three heads exist, since it captions every entry in _slotHeads.
            v.FitSlotHeads();
            for (int i = 0; i < v._ammo.Length; i++)
            {
                v._ammo[i] = Slot(v._ammoStrip, $"Ammo{i}", textSize: 20f, left: 0f);
                // The icon's parent is the slot cell, so the cells stack upward from the strip's
                // bottom.
                v._ammo[i].Icon.transform.parent.GetComponent<RectTransform>().anchoredPosition =
                    new Vector2(0f, VitalsMath.AmmoBottom(i, v._ammo.Length));
            }
            // OnEnable already ran inside AddComponent, before any cell existed, so
            // RefreshShortcuts skipped every null cell then; this second call fills the shortcut
            // labels now that the cells are built.
            v.RefreshShortcuts();

            v._showFood = food;
            // The switches hide; they do not stop the display running, so the strips keep filling
            // and ageing their slots whether or not they are on show.
            if (!bars) Clear(go);
            // Hidden through MapHide rather than deactivated, so LateUpdate keeps updating the
            // strips while they are hidden.
            if (!food) { Clear(v._slots.gameObject); Clear(v._carried.gameObject);
                Clear(v._ammoStrip.gameObject); }
            return v;
        }

        /// <summary>Off, without destroying: the hidden parts keep updating.</summary>
        private static void Clear(GameObject go)
        {
            MapHide.SetHidden(go, "hud.preference", true);
        }

        /// <summary>A bare RectTransform child whose anchors and pivot share one point.</summary>
        private static GameObject Bare(Transform parent, string name, Vector2 anchor, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = pos;
            return rect.gameObject;
        }

        /// <summary>A consumable strip whose anchor is the bottom centre; the left strip's right edge
        /// sits at its position, the right one's left edge, so they hang either side of the middle.</summary>
        private static RectTransform Strip(Transform parent, string name, bool left, float width)
        {
            var go = Bare(parent, name, new Vector2(0.5f, 0f), new Vector2(left ? VitalsMath.FoodRight : VitalsMath.CarriedLeft, Base));
            var rect = (RectTransform)go.transform;
            rect.pivot = new Vector2(left ? 1f : 0f, 0f);
            rect.sizeDelta = new Vector2(width, VitalsMath.StripHeight);
            MapHide.Register(go);
            return rect;
        }

        /// <summary>A strip's name, above its boxes, on the same caption box as the weapon glass.</summary>
        private void Head(RectTransform strip, string text, float left)
        {
            // A child of the strip, hung from its top-left corner, so it moves and hides with it.
            var box = CyriBex.UI.Parts.Rect(text + "Caption", strip);
            box.pivot = new Vector2(0f, 1f);
            box.anchorMin = box.anchorMax = new Vector2(0f, 1f);
            box.anchoredPosition = new Vector2(left, 0);
            HudShell.CaptionBox(box);
            var name = HudParts.Header(box, "Head " + text, text, Theme.HudText);
            name.fontSize = 20;
            name.characterSpacing = 0f;
            name.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            var r = name.rectTransform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(8f, 4f); r.offsetMax = new Vector2(-8f, -4f);
            _slotHeads.Add(name);
        }

        /// <summary>Captions the slot heads in the current language and sizes each caption's glass to
        /// its own name, placed against the strip's outer side.</summary>
        private void FitSlotHeads()
        {
            _headsFontDirty = false;
            _headsLanguage = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
            foreach (var text in _slotHeads)
            {
                // The key is read back from the object name Head builds ("Head " + text), so
                // renaming either breaks the captions.
                var key = text.name.Substring("Head ".Length);
                text.text = key == "Food" ? CyriBex.UI.Kit.Word("mw_hud_food", "Food")
                    : key == "Mead" ? CyriBex.UI.Kit.Word("mw_hud_mead", "Mead")
                    : key == "Ammo" ? CyriBex.UI.Kit.Word("mw_hud_ammo", "Ammo")
                    : key;
                var glass = (RectTransform)text.transform.parent;
                float width = HudGlassRules.TextWidth(text.GetPreferredValues(text.text).x);
                var parent = (RectTransform)glass.parent;
                glass.anchoredPosition = new Vector2(
                    HudGlassRules.SlotCaptionLeft(parent.pivot.x == 1f, parent.rect.width, width), 0f);
                glass.sizeDelta = new Vector2(width, 34f);
            }
        }

        /// <summary>The weapon name's own line, outside the panel's layout and anchored to its
        /// top-left corner. `rich` carries the tag colouring of the quality mark.</summary>
        private static TMP_Text WeaponText(Transform panel, string name, Color color, Vector2 offset, bool rich)
        {
            var text = HudText.Create(panel, name, "");
            text.alignment = TMPro.TextAlignmentOptions.BottomLeft;
            // A clean cap line, matching every other caption's size.
            text.fontSize = 20; text.color = color; text.richText = rich;
            text.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var rt = text.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 0f);
            // Wide enough to span the panel and the mead strip beside it.
            rt.sizeDelta = new Vector2(382f + VitalsMath.StripWidth(HudCarried.Counts.Mead), WeaponHeight);
            rt.anchoredPosition = new Vector2(0f, 8f) + offset;
            text.gameObject.SetActive(false);
            return text;
        }

        private static Cell Slot(Transform parent, string name, float textSize, float left)
        {
            // Drawn in code (HudShell.Box) at the slot's own size.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.sizeDelta = new Vector2(SlotSize, SlotSize);
            rect.anchoredPosition = new Vector2(left, 0f);
            HudShell.Box(go.transform, Theme.PanelHud, Theme.Border, Theme.RadiusSmall, 1);
            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(go.transform, false);
            var icon = iconGo.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.enabled = false;
            var iconRect = icon.rectTransform;
            iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one;
            // A 3.5-unit inset on every side (4 × 0.875).
            iconRect.offsetMin = new Vector2(4f, 4f) * 0.875f; iconRect.offsetMax = new Vector2(-4f, -4f) * 0.875f;

            var text = HudText.Create(go.transform, "Text", "");
            text.fontSize = textSize;
            Theme.NormalizeText(text);
            // The count sits in the bottom-right corner, with a shadow to lift it off bright icons.
            text.alignment = TMPro.TextAlignmentOptions.BottomRight;
            HudText.Shadow(text);
            var r = text.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            // Clear of the frame, seated the same from the box's floor.
            r.offsetMin = new Vector2(2f, 1f); r.offsetMax = new Vector2(-3f, -1f);

            var timer = CyriBex.UI.Kit.CountdownBadge(go.transform);
            // The equipped mark: an accent ring over the box.
            var ring = CyriBex.UI.RoundedBox.Ring(go.transform, "Equipped");
            CyriBex.UI.EquipMark.Apply(ring, Theme.RadiusSmall, text);
            ring.gameObject.SetActive(false);
            var shortcut = HudText.Create(go.transform, "Shortcut", "");
            shortcut.fontSize = shortcut.fontSizeMax = 11; shortcut.fontSizeMin = 5f; shortcut.characterWidthAdjustment = 35f;
            shortcut.enableAutoSizing = true; shortcut.overflowMode = TMPro.TextOverflowModes.Truncate;
            shortcut.color = Theme.HudText;
            shortcut.alignment = TMPro.TextAlignmentOptions.TopLeft;
            HudText.Shadow(shortcut);
            var shortcutRect = shortcut.rectTransform;
            shortcutRect.pivot = new Vector2(0f, 1f);
            shortcutRect.anchorMin = shortcutRect.anchorMax = new Vector2(0f, 1f);
            shortcutRect.anchoredPosition = new Vector2(5f, -2f) * 0.875f;
            shortcutRect.sizeDelta = new Vector2(46f, 14);
            return new Cell { Icon = icon, Text = text, Timer = timer, Ring = ring.gameObject, Shortcut = shortcut };
        }

        private void OnEnable()
        {
            Theme.FontsResolved += FontsChanged;
            Keys.BindingsChanged += RefreshShortcuts;
            RefreshShortcuts();
        }

        private void OnDisable()
        {
            Theme.FontsResolved -= FontsChanged;
            Keys.BindingsChanged -= RefreshShortcuts;
            // Cleared so position readouts see null while the panel is not shown.
            Left = SlotsTop = BarsTop = null;
        }

        private void RefreshShortcuts()
        {
            RefreshShortcuts(HudGroup.Food, _food);
            RefreshShortcuts(HudGroup.Mead, _mead);
            RefreshShortcuts(HudGroup.Ammo, _ammo);
        }

        private static void RefreshShortcuts(HudGroup group, Cell[] cells)
        {
            for (int index = 0; index < cells.Length; index++)
            {
                var cell = cells[index];
                // Null while Create is still building the cells, because OnEnable fires from
                // AddComponent before the slot loops run.
                if (cell == null) continue;
                cell.Shortcut.text = VitalsMath.SlotShortcut(group, index, Keys.BindingText);
                // With a shortcut shown in the top corner, the countdown badge stops short of it;
                // without one it keeps the full cell.
                ((RectTransform)cell.Timer.transform).offsetMax =
                    new Vector2(0, cell.Shortcut.text.Length > 0 ? -13 : 0);
            }
        }

        private void FontsChanged()
        {
            _weaponFontDirty = _headsFontDirty = true;
        }

        private void OnDestroy()
        {
            Left = SlotsTop = BarsTop = null;
            RestorePiece(teardown: true);
        }

        /// <summary>Restores the piece panel's relocated parts, shows its header again and removes
        /// the backing box added to it.</summary>
        internal void RestorePiece() => RestorePiece(teardown: false);

        /// <summary>How many of the piece panel's requirement rows are showing an item.</summary>
        private int ActiveRequirements(Hud hud)
        {
            var items = hud.m_requirementItems;
            if (items == null) return 0;
            // Icon lookups are cached per requirement array and rebuilt only when the array is
            // replaced. A row without a "res_icon" child keeps a null icon, which counts as no
            // item.
            if (!ReferenceEquals(items, _pieceRequirementItems))
            {
                _pieceRequirementItems = items;
                _pieceRequirementIcons = new Image[items.Length];
                for (int index = 0; index < items.Length; index++)
                    if (items[index] != null)
                        _pieceRequirementIcons[index] = items[index].transform.Find("res_icon")?.GetComponent<Image>();
            }
            int count = 0;
            for (int index = 0; index < items.Length; index++)
            {
                Image icon = _pieceRequirementIcons[index];
                if (PieceInfoRules.RequirementVisible(items[index] != null && items[index].activeInHierarchy,
                    icon != null && icon.gameObject.activeInHierarchy, icon != null && icon.enabled, icon != null && icon.sprite != null))
                    count++;
            }
            return count;
        }

        private static void ShowPieceHeader(Hud hud, bool shown)
        {
            if (hud.m_buildIcon != null && hud.m_buildIcon.gameObject.activeSelf != shown)
                hud.m_buildIcon.gameObject.SetActive(shown);
            if (hud.m_buildSelection != null && hud.m_buildSelection.gameObject.activeSelf != shown)
                hud.m_buildSelection.gameObject.SetActive(shown);
            if (hud.m_pieceDescription != null && hud.m_pieceDescription.gameObject.activeSelf != shown)
                hud.m_pieceDescription.gameObject.SetActive(shown);
        }

        private void RestorePiece(bool teardown)
        {
            var hud = Hud.instance;
            if (hud != null) ShowPieceHeader(hud, true);
            if (_info == null) return;
            var info = _info;
            // Cleared before the restore, so a second call finds _info null and stops after
            // showing the header. Restoring twice is harmless.
            _info = null;
            info.anchoredPosition = _infoPos; info.localScale = _infoScale;
            if (_infoBkg != null) _infoBkg.color = _infoBkgColor;
            if (_reqBkg != null) _reqBkg.color = _reqBkgColor;
            if (_infoBox != null)
            {
                // Detached at once so the panel stops measuring it before the deferred Destroy;
                // not needed during teardown.
                if (!teardown) _infoBox.SetParent(null, false);
                UnityEngine.Object.Destroy(_infoBox.gameObject);
                _infoBox = null;
            }
            if (hud != null && hud.m_buildSelection != null) hud.m_buildSelection.alignment = _nameAlign;
            if (hud != null && hud.m_pieceDescription != null) hud.m_pieceDescription.alignment = _descAlign;
            if (_icon != null) { _icon.localScale = _iconScale; _icon.anchoredPosition = _iconPos; _icon = null; }
            if (_texts != null)
            {
                for (int i = 0; i < _texts.Length; i++)
                    if (_texts[i] != null) _texts[i].anchoredPosition = _textPos[i];
                _texts = null;
            }
        }

        private void PlacePiece(float barsTop, float centreX)
        {
            var hud = Hud.instance;
            // The build HUD is hidden while the inventory is open. It then fails the check below,
            // and nothing is placed.
            if (hud != null && hud.m_buildHud != null && hud.m_buildHud.activeSelf && InventoryGui.IsVisible())
                hud.m_buildHud.SetActive(false);
            if (hud == null || hud.m_buildHud == null || !hud.m_buildHud.activeInHierarchy || hud.m_buildSelection == null) return;
            // When the name is not under the build HUD, the panel's layout is not the one this
            // code moves. The added box is hidden and the header shown instead.
            if (!hud.m_buildSelection.transform.IsChildOf(hud.m_buildHud.transform))
            {
                if (_infoBox != null) _infoBox.gameObject.SetActive(false);
                ShowPieceHeader(hud, true);
                return;
            }
            if (_infoBox != null) _infoBox.gameObject.SetActive(true);
            // With TileOnly true for the current requirement count, the icon, name and description
            // are hidden.
            ShowPieceHeader(hud, !PieceInfoRules.TileOnly(ActiveRequirements(hud)));

            if (_info == null)
            {
                var selectionParent = hud.m_buildSelection.transform.parent;
                // The panel that is moved and boxed is the name's grandparent. Without one there
                // is nothing to place yet, and the next frame tries again.
                if (selectionParent == null || selectionParent.parent == null) return;
                _info = (RectTransform)selectionParent.parent;
                _infoPos = _info.anchoredPosition; _infoScale = _info.localScale;
                var background = _info.Find("Bkg2");
                _infoBkg = background != null ? background.GetComponent<Image>() : null;
                if (_infoBkg != null) { _infoBkgColor = _infoBkg.color; _infoBkg.color = Color.clear; }
                var requirements = _info.Find("requirements");
                _reqBkg = requirements != null ? requirements.GetComponent<Image>() : null;
                if (_reqBkg != null) { _reqBkgColor = _reqBkg.color; _reqBkg.color = Color.clear; }
                _nameAlign = hud.m_buildSelection.alignment;
                hud.m_buildSelection.alignment = TMPro.TextAlignmentOptions.Left;
                if (hud.m_pieceDescription != null)
                {
                    _descAlign = hud.m_pieceDescription.alignment;
                    hud.m_pieceDescription.alignment = TMPro.TextAlignmentOptions.TopLeft;
                }
                // The icon is scaled to the slot size and the name and description are remembered,
                // so PlaceIcon can seat them and RestorePiece can put them back.
                if (hud.m_buildIcon != null)
                {
                    _icon = hud.m_buildIcon.rectTransform; _iconScale = _icon.localScale; _iconPos = _icon.anchoredPosition;
                    float h0 = _icon.rect.height * _iconScale.y;
                    // This scales the icon so its on-screen height equals SlotSize. For example, a
                    // 64-high rect at scale 1 gives h0 = 64, and the scale becomes 56/64 = 0.875.
                    // A collapsed rect (h0 ≤ 0.5) keeps its scale rather than blowing up.
                    if (h0 > 0.5f) _icon.localScale = _iconScale * (SlotSize / h0);
                    _texts = new[] { hud.m_buildSelection.rectTransform, hud.m_pieceDescription != null ? hud.m_pieceDescription.rectTransform : null };
                    _textPos = new Vector2[2];
                    for (int i = 0; i < 2; i++) if (_texts[i] != null) _textPos[i] = _texts[i].anchoredPosition;
                }
                var box = new GameObject("CyriBex.PieceBox", typeof(RectTransform));
                // As the first sibling it draws behind every other part of the panel.
                box.transform.SetParent(_info, false); box.transform.SetSiblingIndex(0);
                _infoBox = (RectTransform)box.transform;
                // Anchored at the panel's pivot with a zero pivot, so anchoredPosition is measured
                // in the same panel-local frame that InverseTransformPoint returns below. That
                // lets lo be written straight into it.
                _infoBox.anchorMin = _infoBox.anchorMax = _info.pivot; _infoBox.pivot = Vector2.zero;
                HudShell.PanelBox(box.transform);
            }
            PlaceIcon(hud);

            // Sized to what the panel's visible parts actually occupy, in panel-local units.
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            _info.GetComponentsInChildren(false, _graphics);
            foreach (var graphic in _graphics)
            {
                // The box and its children are skipped so it never measures itself and grows frame
                // after frame. Near-transparent graphics are skipped too, including the two
                // backings cleared to Color.clear above.
                if (!graphic.enabled || graphic.color.a < 0.05f || graphic.rectTransform == _infoBox || graphic.transform.IsChildOf(_infoBox)) continue;
                Vector3 a, b;
                if (graphic is TMP_Text text)
                {
                    if (string.IsNullOrEmpty(text.text)) continue;
                    var local = text.textBounds;
                    // Text is measured by its glyph bounds, not its rect, so the box hugs the
                    // words actually drawn.
                    if (local.size.x <= 0f) continue;
                    a = text.rectTransform.TransformPoint(local.min); b = text.rectTransform.TransformPoint(local.max);
                }
                else
                {
                    // An Image with no sprite is skipped; only a sprited image counts by its rect
                    // corners.
                    if (graphic is Image image && image.sprite == null) continue;
                    graphic.rectTransform.GetWorldCorners(_g); a = _g[0]; b = _g[2];
                }
                a = _info.InverseTransformPoint(a); b = _info.InverseTransformPoint(b);
                lo = Vector2.Min(lo, Vector2.Min(a, b)); hi = Vector2.Max(hi, Vector2.Max(a, b));
            }
            // With nothing measured, the box keeps its last position and size, and the panel is
            // not rescaled or moved this frame.
            if (lo.x == float.MaxValue) return;   // nothing shown yet.
            const float Outset = 6f; // tight around the parts rather than a loose backing card behind everything.
            _infoBox.anchoredPosition = lo - new Vector2(Outset, Outset);
            // For example, lo = (−100, −40) and hi = (120, 30) give a position of (−106, −46) and
            // a size of (232, 82).
            _infoBox.sizeDelta = hi - lo + new Vector2(Outset * 2f, Outset * 2f);

            // The canvas's world scale turns the fixed unit margins (Outset, 8) into world units
            // for the corner maths below.
            var scale = transform.lossyScale.y;
            float fit = 1f; // extra shrink when the piece panel would pass under the piece view above it.
            if (hud.m_buildUi != null && hud.m_buildUi.gameObject.activeInHierarchy)
            {
                // Climbs to the piece view's ancestor directly under the build UI and measures
                // the room between its bottom and the bars.
                var glyph = hud.m_buildUi.m_pieceView;
                while (glyph.parent != null && glyph.parent != hud.m_buildUi.transform) glyph = (RectTransform)glyph.parent;
                glyph.GetWorldCorners(_c);
                // The room between the piece view's bottom and the bars' top, each less an outset
                // margin, in world units. A negative value means there is no room at all.
                float over = _c[0].y - Outset * scale - (barsTop + Outset * scale);
                // Built from _infoScale, the scale remembered before any shrink, not from the
                // current scale. The fit is therefore worked out from the unshrunk size each
                // frame, and an earlier shrink does not feed back into the next one.
                float h = _infoBox.sizeDelta.y * _infoScale.y * _info.parent.lossyScale.y;
                fit = PieceInfoRules.FitScale(over, h);
            }
            // When the panel sits as high as the food strip, it also shrinks to fit the room right of it.
            if (_slots != null && _slots.gameObject.activeInHierarchy)
            {
                _slots.GetWorldCorners(_c);
                // This only applies when the panel's bottom would sit lower than 8 units above the
                // food strip's top.
                if (barsTop + Outset * scale < _c[1].y + 8f * scale)
                {
                    // The panel is centred on centreX, so its full width must fit in twice the
                    // room between the centre and the food strip's right edge plus an 8-unit gap.
                    // For example, a centre at 960 and a strip edge at 700 give 2 × (960 − 708) =
                    // 504 at canvas scale 1.
                    float availW = 2f * (centreX - (_c[2].x + 8f * scale));
                    float w = _infoBox.sizeDelta.x * _infoScale.x * _info.parent.lossyScale.x;
                    // Whichever constraint is tighter wins. The scale is never taken above what
                    // FitScale returns for either.
                    fit = Mathf.Min(fit, PieceInfoRules.FitScale(availW, w));
                }
            }
            var desired = _infoScale * fit;
            if ((_info.localScale - desired).sqrMagnitude > 1e-6f) _info.localScale = desired;

            // Centred just above the bars, plus a lateral nudge clear of the food strip.
            _infoBox.GetWorldCorners(_g);
            // This moves the box's horizontal middle onto centreX and its bottom to Outset above
            // barsTop. The whole panel moves, not the box, so its parts keep their layout.
            var shift = new Vector3(centreX - (_g[0].x + _g[2].x) * 0.5f, barsTop + Outset * scale - _g[0].y, 0f);
            if (_slots != null && _slots.gameObject.activeInHierarchy)
            {
                _slots.GetWorldCorners(_c);
                // The edges passed in are the box's edges after the centring shift, so the nudge
                // is measured from where the panel is about to be.
                shift.x += PieceInfoRules.ClearLeftPanel(_g[0].x + shift.x, _g[2].x + shift.x,
                    _g[0].y + shift.y, _c[0].x, _c[2].x, _c[1].y, 8f * scale);
            }
            // A squared length of 0.25 is half a unit of movement.
            if (shift.sqrMagnitude > 0.25f) _info.position += shift;   // a settled panel is not moved every frame.
        }

        /// <summary>Lines the piece icon's left edge up with the leftmost shown requirement, centres it
        /// vertically on the name and description, then moves the texts to start 10 px right of it.</summary>
        private void PlaceIcon(Hud hud)
        {
            if (_icon == null || _texts == null) return;
            var title = hud.m_buildSelection;
            title.rectTransform.GetWorldCorners(_g);
            float textTop = _g[1].y, textBottom = _g[0].y;
            var description = hud.m_pieceDescription;
            if (description != null && !string.IsNullOrEmpty(description.text))
            {
                var local = description.textBounds;
                // The description's bottom is taken from its drawn glyphs when it has any.
                // Otherwise the name's own rect bottom stands.
                if (local.size.y > 0f)
                    textBottom = description.rectTransform.TransformPoint(local.min).y;
            }
            float iconLeft = float.NaN;
            if (hud.m_requirementItems != null)
                foreach (var item in hud.m_requirementItems)
                {
                    if (item == null || !item.gameObject.activeInHierarchy) continue;
                    ((RectTransform)item.transform).GetWorldCorners(_g);
                    if (float.IsNaN(iconLeft) || _g[0].x < iconLeft) iconLeft = _g[0].x;
                }
            _icon.GetWorldCorners(_g);
            // NaN means no requirement row is shown. The icon then keeps its horizontal place and
            // is only centred vertically.
            float delta = float.IsNaN(iconLeft) ? 0f : iconLeft - _g[0].x;
            float vertical = (textTop + textBottom) * 0.5f - (_g[0].y + _g[1].y) * 0.5f;
            if (Mathf.Abs(delta) > 0.05f || Mathf.Abs(vertical) > 0.05f)
                _icon.position += new Vector3(delta, vertical, 0f);   // no-op once settled

            _icon.GetWorldCorners(_g);
            float iconRight = _g[2].x;
            title.rectTransform.GetWorldCorners(_g);
            // The gap is 10 panel units, scaled to world. Both texts move by the same amount so
            // the description stays under the name.
            float shift = iconRight + 10f * _info.lossyScale.x - _g[0].x;
            if (Mathf.Abs(shift) > 0.05f)
                foreach (var rect in _texts)
                    if (rect != null) rect.position += new Vector3(shift, 0f, 0f);
        }

        private void LateUpdate()
        {
            var p = Player.m_localPlayer;
            // With no local player only the weapon line is hidden. Nothing else is updated or
            // placed, and the readouts keep whatever they last held.
            if (p == null) { UpdateWeapon(null); return; }
            // A language switch re-captions the strips on the same path as a font change.
            if (Localization.instance != null && _headsLanguage != Localization.instance.GetSelectedLanguage())
                _headsFontDirty = true;
            if (_headsFontDirty) FitSlotHeads();
            _health.Set(p.GetHealth(), p.GetMaxHealth());
            _stamina.Set(p.GetStamina(), p.GetMaxStamina());
            Optional(_eitr, p.GetEitr(), p.GetMaxEitr());
            UpdateAdrenaline(p, p.GetMaxAdrenaline());
            UpdateWeapon(p);
            UpdateCarried(p);
            UpdateConsumableTimers(p);
            // The panel and both strips share the largest lift any of them needs to clear the hints.
            var panel = (RectTransform)transform;
            // All three use the largest lift so the panel and both strips stay on one baseline.
            float lift = Mathf.Max(LiftY(panel), Mathf.Max(LiftY(_slots), LiftY(_carried)));
            Place(panel, lift);
            Place(_slots, lift);
            Place(_carried, lift);
            PlaceAmmo();
            // The weapon lines sit above the panel; with food shown they also clear the strips' height.
            float weaponBottom = VitalsMath.WeaponBottom(panel.rect.height, _showFood ? VitalsMath.StripHeight : 0f);
            if (_secLine != null) Place((RectTransform)_secLine.transform, weaponBottom);
            Place(_weapon.rectTransform, weaponBottom);
            Place(_weaponGlass, weaponBottom - 4f);
            panel.GetWorldCorners(_c);
            // The top of everything above the bars: the weapon line's height when one is shown.
            bool hasSec = _secLine != null && _secLine.activeSelf;
            bool hasAttack = _weapon != null && _weapon.gameObject.activeSelf;
            float secHeight = hasSec ? 40f : 32f;
            // The bars' top is lifted by the weapon line when either line shows: weaponBottom plus
            // the line's height (40 for the secondary line, which is iconSize + 8, or 32
            // otherwise), scaled to world. For example, weaponBottom 70 at scale 1 with the
            // secondary line adds 110.
            float barsTop = _c[1].y + (hasSec || hasAttack ? (weaponBottom + secHeight) * panel.lossyScale.y : 0f);
            BarsTop = barsTop;
            float panelLeft = _c[0].x;
            float centreX = (_c[0].x + _c[2].x) * 0.5f;
            PlacePiece(barsTop, centreX);
            // The left edge of the row: the food strip's with food shown, else the panel's.
            _slots.GetWorldCorners(_c);
            float groupTop = _c[1].y;
            Left = _showFood ? _c[0].x : panelLeft;
            _carried.GetWorldCorners(_c);
            // BarsTop was assigned above, so with food hidden SlotsTop reads the same value.
            SlotsTop = _showFood ? Mathf.Max(groupTop, _c[1].y) : BarsTop;
        }

        /// <summary>Moves only when the lift changed, so a settled panel is not re-laid-out every
        /// frame.</summary>
        private static void Place(RectTransform panel, float y)
        {
            // A half-unit dead band, so float jitter does not rewrite the position every frame.
            if (Mathf.Abs(panel.anchoredPosition.y - y) > 0.5f)
                panel.anchoredPosition = new Vector2(panel.anchoredPosition.x, y);
        }

        /// <summary>Seats the ammo strip to the right of the gear group, at its bottom; without the
        /// gear bounds it stays at x = 30, bottom = Base.  A visible chat window that overlaps it
        /// pushes it up above the chat.</summary>
        private void PlaceAmmo()
        {
            var canvas = (RectTransform)_ammoStrip.transform.parent;
            float x = 30f, y = Base;
            var bounds = HudGear.Bounds;
            if (bounds != null)
            {
                bounds.GetWorldCorners(_c);
                // The gear group's bottom-right corner in canvas units, measured from the canvas's
                // bottom-left, which is the frame the strip's zero anchor uses.
                x = VitalsMath.AmmoBeside(canvas.InverseTransformPoint(_c[2]).x - canvas.rect.xMin);
                y = canvas.InverseTransformPoint(_c[0]).y - canvas.rect.yMin;
            }
            // Only a chat window that is actually visible counts.
            var chat = Chat.instance != null ? Chat.instance.m_chatWindow : null;
            var chatCanvasGroup = chat != null ? chat.GetComponent<CanvasGroup>() : null;
            if (chat != null && chat.gameObject.activeInHierarchy &&
                (chatCanvasGroup == null || chatCanvasGroup.alpha > 0.05f))
            {
                chat.GetWorldCorners(_c);
                var a = canvas.InverseTransformPoint(_c[0]) - (Vector3)canvas.rect.min;
                var b = canvas.InverseTransformPoint(_c[2]) - (Vector3)canvas.rect.min;
                // A rectangle overlap test between the strip and the chat window, both in the same
                // bottom-left-origin canvas units.
                if (x < b.x && x + _ammoStrip.rect.width > a.x && y < b.y && y + _ammoStrip.rect.height > a.y)
                    y = b.y + 16f;   // just above the chat box
            }
            _ammoStrip.anchoredPosition = new Vector2(x, y);
            // The hint clearance may lift the strip further above the chat or gear position just
            // set.
            Place(_ammoStrip, HudHintClearance.Bottom(_ammoStrip, y));
            HudCarry.Window(InventoryGui.IsVisible());
            // The strip is handed over only while there are no gear bounds to seat it beside.
            HudCarry.Ammo(bounds == null && _ammoStrip.gameObject.activeInHierarchy ? _ammoStrip : null);
        }

        /// <summary>A group's baseline, lifted clear of the hints from its resting Base.</summary>
        private float LiftY(RectTransform panel)
        {
            return HudHintClearance.Bottom(panel, Base);
        }

        private void UpdateWeapon(Player p)
        {
            var weapon = p != null ? p.GetCurrentWeapon() : null;
            // The bare-handed default weapon counts as no weapon; WeaponHudRules decides the rest.
            bool shownWeapon = WeaponHudRules.Visible(p != null && !p.IsDead(), weapon != null,
                weapon != null && p.m_unarmedWeapon != null && weapon == p.m_unarmedWeapon.m_itemData,
                weapon != null && weapon.m_shared.m_useDurability,
                weapon != null ? weapon.m_durability : 0f);
            if (!shownWeapon) weapon = null;
            var secProvider = HudShell.SecondaryProvider;
            HudShell.SecondaryAttackInfo secInfo = weapon != null && secProvider != null ? secProvider(weapon) : null;
            // True when the weapon, its quality or the secondary attack's presence, name or key
            // differ from the last call. Texts are rebuilt only then.
            bool changed = _weaponState.Set(weapon, weapon != null ? weapon.m_quality : 0, secInfo != null,
                secInfo?.Name, secInfo?.Key);
            // Fonts changed, so the texts are re-set and the glass is re-measured once even for
            // the same weapon.
            if (_weaponFontDirty) { changed = true; _weaponFontDirty = false; }
            if (weapon == null)
            {
                CyriBex.UI.Kit.ItemTooltip(_secIcon, null, 0);
                CyriBex.UI.Kit.ItemTooltip(_weapon, null, 0);
                if (_weapon.gameObject.activeSelf) _weapon.gameObject.SetActive(false);
                if (_weaponGlass.gameObject.activeSelf) _weaponGlass.gameObject.SetActive(false);
                if (_secLine != null && _secLine.activeSelf) _secLine.SetActive(false);
                return;
            }
            if (secInfo != null)
            {
                CyriBex.UI.Kit.ItemTooltip(_secIcon, weapon, 0);
                // The second-attack line replaces the plain weapon line.
                if (_weapon.gameObject.activeSelf) _weapon.gameObject.SetActive(false);
                if (_weaponGlass.gameObject.activeSelf) _weaponGlass.gameObject.SetActive(false);
                if (!_secLine.activeSelf) _secLine.SetActive(true);
                if (changed)
                {
                    _secIcon.sprite = ItemIcons.Get(weapon);
                    var itemName = Localization.instance != null ? Localization.instance.Localize(weapon.m_shared.m_name) : weapon.m_shared.m_name;
                    _secName.text = weapon.m_shared.m_maxQuality > 1
                        ? itemName + "  <color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(Theme.Accent) + ">★" + weapon.m_quality + "</color>"
                        : itemName;
                    _secAttackName.text = secInfo.Name ?? "";
                    _secKey = CyriBex.UI.KeyHintMath.ChipCap(secInfo.Key);
                    // −1 matches no face, so the keycap repaints this frame with the new key.
                    _secShown = -1;
                }
                // The cooldown rides the keycap face, repainted only when the whole second changes;
                // the keycap is on when the attack is ready.
                int secondsLeft = secInfo.RemainingSeconds > 0.05f
                    ? Mathf.CeilToInt(secInfo.RemainingSeconds) : 0;
                if (secondsLeft != _secShown)
                {
                    _secShown = secondsLeft;
                    _secKeycap.Label = secondsLeft > 0 ? secondsLeft + "s" : _secKey;
                    _secKeycap.On = secondsLeft == 0;
                }
                return;
            }
            CyriBex.UI.Kit.ItemTooltip(_weapon, weapon, 0);
            if (_secLine != null && _secLine.activeSelf) _secLine.SetActive(false);
            if (!_weapon.gameObject.activeSelf) _weapon.gameObject.SetActive(true);
            if (!_weaponGlass.gameObject.activeSelf) _weaponGlass.gameObject.SetActive(true);
            if (changed)
            {
                var itemName = Localization.instance != null ? Localization.instance.Localize(weapon.m_shared.m_name) : weapon.m_shared.m_name;
                _weapon.text = weapon.m_shared.m_maxQuality > 1
                    ? itemName + "  <color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(Theme.Accent) + ">★" + weapon.m_quality + "</color>"
                    : itemName;
                // The glass follows the text's preferred width, so a longer name or quality mark
                // widens it.
                _weaponGlass.sizeDelta = new Vector2(
                    HudGlassRules.TextWidth(_weapon.GetPreferredValues(_weapon.text).x),
                    36);
            }
        }

        /// <summary>Refreshes the adrenaline bar at once and flashes it, instead of waiting for the
        /// next LateUpdate.</summary>
        internal void FlashAdrenaline(Player player)
        {
            // Nothing to flash while the panel is off, the player is dead or the bar is hidden.
            if (!isActiveAndEnabled || player == null || player.IsDead()) return;
            float max = player.GetMaxAdrenaline();
            // A hidden bar is not updated or flashed.
            if (!VitalsMath.Shows(max)) return;
            UpdateAdrenaline(player, max);
            _adrenaline.Flash();
        }

        /// <summary>Updates the adrenaline bar, and shows the Eitr/Adrenaline row while either of
        /// its bars shows.</summary>
        private void UpdateAdrenaline(Player player, float max)
        {
            Optional(_adrenaline, player.GetAdrenaline(), max);
            // Read after Optional has set the adrenaline bar and LateUpdate has set eitr, so the
            // row follows both this frame.
            bool shows = _eitr.gameObject.activeSelf || _adrenaline.gameObject.activeSelf;
            if (_pair.activeSelf != shows) _pair.SetActive(shows);
        }

        /// <summary>A pair cell that shows only while VitalsMath.Shows allows its maximum, so a hidden
        /// one neither draws an empty meter nor reserves width; the other one fills the row.</summary>
        private static void Optional(Bar bar, float value, float max)
        {
            bool shows = VitalsMath.Shows(max);
            if (bar.gameObject.activeSelf != shows) bar.gameObject.SetActive(shows);
            if (shows) bar.Set(value, max);
        }

        /// <summary>Fills the cells from the slot reader when one is installed, each with its own
        /// stack size and the equipped item ringed.  False when there is no reader, it fails or it
        /// gives nothing, so the caller counts the inventory instead.</summary>
        private static bool SlotCells(HudGroup group, Cell[] cells, ItemDrop.ItemData equipped)
        {
            var reader = HudCarried.SlotItems;
            if (reader == null) return false;
            ItemDrop.ItemData[] items;
            // A failing reader is logged once per exception type, and the strip falls back to
            // counting the inventory.
            try { items = reader(group, cells.Length); }
            catch (Exception error)
            {
                MwLog.WarnOnce("hud:slots:" + error.GetType().Name,
                    "HUD slot boxes show the carried items; the slot reader failed (" + error.GetType().Name + ")");
                return false;
            }
            if (items == null) return false;
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                // A reader array shorter than the strip leaves the remaining cells empty.
                var item = i < items.Length ? items[i] : null;
                SetCarriedItem(cell, item);
                bool equippedHere = item != null && item == equipped;
                if (cell.Ring.activeSelf != equippedHere) cell.Ring.SetActive(equippedHere);
                if (item == null)
                {
                    if (cell.Icon.enabled)
                    {
                        cell.Icon.enabled = false; cell.Text.text = "";
                        // The shown state is reset so the next item in this cell repaints its
                        // count.
                        cell.ShownValue = int.MinValue; cell.ShownMode = int.MinValue;
                    }
                    continue;
                }
                cell.Icon.enabled = true;
                cell.Icon.sprite = ItemIcons.Get(item);
                cell.Icon.color = Color.white;
                cell.Text.color = Theme.Text;
                // The count text is only rewritten when the stack or the paint source changes.
                if (cell.ShownMode != SlotMode || cell.ShownValue != item.m_stack)
                {
                    cell.ShownMode = SlotMode; cell.ShownValue = item.m_stack;
                    cell.Text.text = item.m_stack.ToString();
                }
            }
            return true;
        }

        /// <summary>Asks for the carried strips to be recounted on the next frame.</summary>
        internal static void MarkCarriedDirty()
        {
            // Any change to the counter makes UpdateCarried see the strips as stale on its next
            // run.
            _carriedEpoch++;
        }

        /// <summary>Once a second: the mead boxes show their running status's remaining time, and the
        /// food boxes show each eaten food's countdown.
        ///
        /// A food box shows the slot reader's item when there is one, else the eaten food mapped to
        /// it.  An eaten food that is no longer active is shown faded and without a tooltip; the
        /// count is the slot's stack, or without a slot reader the inventory's total of that item.</summary>
        private void UpdateConsumableTimers(Player p)
        {
            // Paced by Time.time, so the timers tick once a second of game time.
            if (Time.time < _nextConsumableTimers) return;
            _nextConsumableTimers = Time.time + 1f;
            // Rebuilt on every tick from the mead cells shown now.
            MeadCountdown.Shown.Clear();
            foreach (var cell in _mead)
            {
                var se = MeadCountdown.Active(p, cell.Item);
                if (se != null) MeadCountdown.Shown.Add(se.NameHash());
                cell.Timer.Set(FoodCountdownRules.MeadLabel(se != null ? se.GetRemaningTime() : 0f), false);
            }
            var carried = FoodCountdown.Read(p);
            var foodItems = HudCarried.SlotItems?.Invoke(HudGroup.Food, _food.Length);
            string[] foodNames = new string[_food.Length];
            for (int i = 0; i < foodNames.Length; i++)
                foodNames[i] = foodItems != null && i < foodItems.Length ? foodItems[i]?.m_shared.m_name : null;
            // SlotMap gives each food cell the index of the eaten entry shown there, or −1 for
            // none.
            int[] slotMap = carried.State.SlotMap(foodNames);
            for (int i = 0; i < _food.Length; i++)
            {
                var cell = _food[i];
                int eater = slotMap[i];
                var entry = eater >= 0 ? carried.State.Entries[eater] : null;
                ItemDrop.ItemData explicitItem = foodItems != null && i < foodItems.Length ? foodItems[i] : null;
                // A slot reader's item wins over the eaten food mapped to the cell.
                var item = explicitItem ?? (eater >= 0 ? carried.Item(eater) : null);
                if (item == null)
                {
                    CyriBex.UI.Kit.ItemTooltip(cell.Icon, null, 0);
                    cell.Icon.enabled = false; cell.Text.text = ""; cell.Timer.Set("", false);
                    continue;
                }
                CyriBex.UI.Kit.ItemTooltip(cell.Icon, entry == null || entry.Active ? item : null, 0);
                cell.Icon.enabled = true;
                cell.Icon.sprite = ItemIcons.Get(item);
                cell.Icon.color = entry == null || entry.Active ? Color.white : Theme.Soft(Color.white, 0.35f);
                // Without a reader this is the inventory's total of that name. With one it is the
                // slot's own stack, and 0 for a cell showing only an eaten food.
                int held = foodItems == null ? p.GetInventory().CountItems(item.m_shared.m_name, -1, false)
                    : explicitItem != null ? explicitItem.m_stack : 0;
                cell.Text.text = FoodCountdownRules.StackLabel(held);
                string timer = FoodCountdown.Label(entry, out bool holdsRest);
                cell.Timer.Set(timer, holdsRest);
            }
        }

        /// <summary>Recounts the mead and ammo strips when the carried items, the filter or the slot
        /// reader changed.  The slot reader fills a strip when it is there; otherwise the inventory
        /// is counted, one box per item name, with the equipped ammo first.</summary>
        private void UpdateCarried(Player p)
        {
            var slotsMode = HudCarried.SlotItems;
            var filter = HudCarried.Filter;
            // Nothing is recounted unless the epoch, the filter version or the reader delegate
            // changed since the last count.
            if (!HudCarried.CarriedStale(_seenEpoch, _carriedEpoch, _seenFilter, filter.Version, !ReferenceEquals(_seenSlots, slotsMode)))
                return;
            _seenEpoch = _carriedEpoch;
            _seenFilter = filter.Version;
            _seenSlots = slotsMode;
            _meadFound.Clear(); _meadCounts.Clear(); _ammoFound.Clear(); _ammoCounts.Clear();
            var equippedAmmo = p.GetAmmoItem();
            // Mead cells ring nothing. The equipped ammo is passed so its slot can be ringed.
            bool meadDone = SlotCells(HudGroup.Mead, _mead, null);
            bool ammoDone = SlotCells(HudGroup.Ammo, _ammo, equippedAmmo);
            // Both strips came from the reader, so the inventory is not walked.
            if (meadDone && ammoDone) return;
            // The equipped ammo is seeded first with a count of zero. The inventory loop then
            // meets the same item, adds its stack to that total and does not add a second box, so
            // it stays first with the right count. Only items typed as ammo are seeded.
            if (equippedAmmo != null && equippedAmmo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                _ammoFound.Add(equippedAmmo);
                _ammoCounts[equippedAmmo.m_shared.m_name] = 0;
            }
            foreach (var it in p.GetInventory().GetAllItems())
            {
                var shared = it.m_shared;
                if (MeadCountdown.IsMead(shared))
                {
                    if (!MeadHidden(it)) Accumulate(it, _meadFound, _meadCounts);
                }
                else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                    Accumulate(it, _ammoFound, _ammoCounts);
            }
            if (!meadDone) FillCells(_mead, _meadFound, _meadCounts, null);
            if (!ammoDone) FillCells(_ammo, _ammoFound, _ammoCounts, equippedAmmo);
        }

        private bool MeadHidden(ItemDrop.ItemData it)
        {
            var filter = HudCarried.Filter;
            // Version 0 hides nothing. Otherwise the answer is cached per item type under the
            // current filter.
            if (filter.Version == 0) return false;
            if (_meadHidden.TryGet(filter, it.m_shared, out bool hidden)) return hidden;
            var drop = it.m_dropPrefab;
            // With no drop prefab there is no name to test, so the item shows and nothing is
            // cached.
            if (drop == null) return false;
            hidden = filter.Excludes(drop.name);
            _meadHidden.Store(filter, it.m_shared, hidden);
            return hidden;
        }

        private static void Accumulate(ItemDrop.ItemData it, List<ItemDrop.ItemData> found, Dictionary<string, int> counts)
        {
            var name = it.m_shared.m_name;
            // One box per item name. The first stack met stands for the name, and the rest only
            // add to its total.
            if (counts.TryGetValue(name, out int have)) { counts[name] = have + it.m_stack; return; }
            counts[name] = it.m_stack;
            found.Add(it);
        }

        private static void SetCarriedItem(Cell cell, ItemDrop.ItemData item)
        {
            // A different item type in the cell clears the old countdown, so a previous item's
            // time does not linger.
            if (cell.Item?.m_shared != item?.m_shared) cell.Timer.Set("", false);
            cell.Item = item;
            CyriBex.UI.Kit.ItemTooltip(cell.Icon, item, 0);
        }

        private static void FillCells(Cell[] cells, List<ItemDrop.ItemData> found, Dictionary<string, int> counts, ItemDrop.ItemData equipped)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                var item = i < found.Count ? found[i] : null;
                SetCarriedItem(cell, item);
                if (item == null)
                {
                    // A cell already empty is left untouched.
                    if (cell.Icon.enabled) { cell.Icon.enabled = false; cell.Text.text = ""; cell.ShownValue = int.MinValue; }
                    if (cell.Ring.activeSelf) cell.Ring.SetActive(false);
                    continue;
                }
                cell.Icon.enabled = true;
                cell.Icon.sprite = ItemIcons.Get(item);
                int count = counts[item.m_shared.m_name];  // this item's own total across the inventory
                // A cell last painted from the slot reader repaints even when the counts match.
                if (cell.ShownValue != count || cell.ShownMode == SlotMode) { cell.ShownMode = int.MinValue; cell.ShownValue = count; cell.Text.text = count.ToString(); }
                // Rings the cell whose item name the equipped item carries.
                bool equippedHere = equipped != null && item.m_shared.m_name == equipped.m_shared.m_name;
                if (cell.Ring.activeSelf != equippedHere) cell.Ring.SetActive(equippedHere);
            }
        }

        private sealed class Cell
        {
            public Image Icon;
            public TMP_Text Text;
            public CyriBex.UI.KitCountdownBadge Timer;
            public TMP_Text Shortcut;
            public ItemDrop.ItemData Item;
            public GameObject Ring;
            /// <summary>
            /// int.MinValue means nothing has been painted yet, so the first paint always writes
            /// the text.
            /// </summary>
            public int ShownValue = int.MinValue;
            public int ShownMode = int.MinValue;
        }
    }
}
