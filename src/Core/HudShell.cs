/*
 * Swaps parts of the game's HUD for CyriBex views while the HUD setting is on. It restyles vanilla
 * text in place, parks the vitals clusters under an invisible holder, and creates a stretched root
 * that holds the vitals, compass, reframed minimap, hotbar frames and effect rows. Each change
 * registers a restore action, either in the global Undo list or, for elements the game recreates
 * or updates, in the Live map keyed by transform. Remove runs Undo in reverse and then the Live
 * restores, so Refresh (Remove then Build) turns every settings change into a full rebuild. Init
 * must run first: it creates the settings, subscribes Refresh and applies the Harmony patches. The
 * patches then rebuild on Hud.Awake and reapply per-element styling after hotbar, status-effect
 * and enemy-hud updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    // The opt-in HUD shell. Vanilla UI stays live and is themed in place;
    // while active, vanilla vitals hide behind an empty holder and the CyriBex panel reveals
    // its values. The shell owns placement, sizing and style.
    public static class HudShell
    {
        /// <summary>
        /// Plain data for one secondary attack: display name, key, icon, and remaining and total
        /// seconds. It is the result type of SecondaryProvider.
        /// </summary>
        public sealed class SecondaryAttackInfo
        {
            public string Name { get; set; }
            public string Key { get; set; }
            public Sprite Icon { get; set; }
            public float RemainingSeconds { get; set; }
            public float TotalSeconds { get; set; }
        }

        /// <summary>
        /// Public static delegate slot that maps an item to its SecondaryAttackInfo. Any module can
        /// assign it, and this file never invokes it.
        /// </summary>
        public static Func<ItemDrop.ItemData, SecondaryAttackInfo> SecondaryProvider;

        /// <summary>
        /// Restore actions for everything one Build changed. Remove runs them last-to-first and
        /// then clears the list, so each restore sees the state left after the steps registered
        /// before it were undone. The list is internal, so other code in the assembly can register
        /// restores here too.
        /// </summary>
        internal static readonly List<Action> Undo = new List<Action>();
        private const float Pad = 14f;
        /// <summary>
        /// These stay null until Init runs. On treats null as on, so any property read before Init
        /// reports its piece as shown.
        /// </summary>
        private static Setting<bool> _on, _hotbar, _vitals, _food, _gear, _carry, _effects, _text, _numbers;
        internal static Setting<bool> _compass;
        private static Setting<string> _foodTimers;
        /// <summary>
        /// Stretched container for all CyriBex views. Being non-null means a shell is built right
        /// now, which is what Active and EffectRows test.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Kept so the adrenaline patch can forward flashes to the current view. Remove clears it.
        /// </summary>
        private static Vitals _vitalsView;
        /// <summary>
        /// The first of the eight frame slots made in Hotbar. It is null whenever no hotbar is
        /// built.
        /// </summary>
        internal static RectTransform FirstSlot;

        // Settings-menu window: CyriBex oak over the game's InnerEdge.
        internal static Color32 OakFill => Theme.PanelSolid;
        internal static Color32 OakBorder => Theme.Border;
        internal static Color32 OakDark => Theme.InnerEdge;

        // Shared hud-text dark underlay.
        internal static Color TextShade => Theme.Soft(Theme.InnerEdge, 0.86f);

        // A missing setting counts as on.
        private static bool On(Setting<bool> s) { return s == null || s.Value; }

        // Pinned minimap text turns off with the hud.
        public static bool MinimapText { get { return Enabled && On(_text); } }

        /// <summary>
        /// Needs both Enabled and the food toggle. FilterEffects passes it on when deciding which
        /// native effects stay in the game's list.
        /// </summary>
        internal static bool FoodShown { get { return Enabled && On(_food); } }

        /// <summary>
        /// Tests _root, not Enabled, so it is true only while a shell is actually built. Enabled
        /// can hold while Build has not run yet because Hud.instance was missing.
        /// </summary>
        internal static bool EffectRows { get { return _root != null && On(_effects); } }

        /// <summary>
        /// HudMatchRules decides this from the master toggle together with Application.isBatchMode,
        /// not from the toggle alone.
        /// </summary>
        public static bool Enabled { get { return HudMatchRules.Enabled(On(_on), Application.isBatchMode); } }

        /// <summary>
        /// Same null-as-on rule as On, read straight from the field.
        /// </summary>
        internal static bool VitalsNumbers { get { return _numbers == null || _numbers.Value; } }

        // Food timers are a user choice.
        internal static string FoodTimers { get { return _foodTimers == null ? "Always" : _foodTimers.Value; } }

        /// <summary>
        /// Raised through Turned only when the master toggle changes. Turned is subscribed after
        /// Refresh.
        /// </summary>
        public static event System.Action EnabledChanged;

        private static void Turned()
        {
            // Copying to a local first means a handler that unsubscribes between the check and the
            // call cannot cause a null invocation.
            System.Action a = EnabledChanged;
            if (a != null) a();
        }

        /// <summary>
        /// Creates the settings, wires Refresh to every toggle, to theme changes and to carried
        /// counts, then initialises the helper modules and applies the patches. It registers the
        /// teardown with Ledger and ends with a Refresh so a Hud that already exists is built at
        /// once. Later Huds are built by the Awake postfix.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("hud", "CyriBex HUD", true, SettingPolicy.Personal, false);
            _on.Changed += Refresh;
            _on.Changed += Turned;
            Theme.Changed += Refresh;
            HudCarried.CountsChanged += Refresh;
            // Any settings change only marks the carried totals dirty; it does not rebuild the
            // shell.
            Settings.AnyChanged += Vitals.MarkCarriedDirty;
            _hotbar = page.Toggle("hud_hotbar", "Hotbar", true, SettingPolicy.Personal, false);
            _compass = page.Toggle("compass", "Compass", true, SettingPolicy.Personal, false);
            _text = page.Toggle("hud_text", "Minimap text", true, SettingPolicy.Personal, false);
            _effects = page.Toggle("hud_effects", "Effects", true, SettingPolicy.Personal, false);
            _vitals = page.Toggle("hud_vitals", "Vitals", true, SettingPolicy.Personal, false);
            _food = page.Toggle("hud_food", "Food, mead and ammo", true, SettingPolicy.Personal, false);
            _gear = page.Toggle("hud_gear", "Gear durability", true, SettingPolicy.Personal, false);
            _carry = page.Toggle("hud_carry", "Carry weight", true, SettingPolicy.Personal, false);
            _numbers = page.Toggle("hud_numbers", "Vitals numbers", true, SettingPolicy.Personal, false);
            _foodTimers = page.Choice("hud_food_timers", "Food timers", "Always",
                new[] { "Always", "Low", "Off" }, SettingPolicy.Personal, false);
            // The numbers toggle hangs under vitals and the timer choice under food. What Depends
            // enforces is up to SettingsPage.
            page.Depends(_numbers, _vitals);
            page.Depends(_foodTimers, _food);
            _numbers.Changed += Refresh;
            _foodTimers.Changed += Refresh;
            // Each child toggle rebuilds the shell when it changes and depends on the master
            // toggle.
            foreach (Setting<bool> child in new[] { _hotbar, _compass, _effects, _vitals, _food, _gear, _carry, _text })
                { child.Changed += Refresh; page.Depends(child, _on); }
            page.Depends(_text, _on);
            MapHide.Init();
            HudChat.Init(page, _on);
            HudConsole.Init();
            HudGear.Init(_gear);
            HudCarry.Init(_carry);
            HudStatus.Init(_text, _on);
            HudFeedback.Init(page);
            // PatchAll with typeof(Patches) applies only the annotated methods of the nested
            // Patches class.
            var harmony = new Harmony("miteren.cyribex.core.hud");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "hud shell");
            // The teardown unsubscribes the three static handlers that Init added, rolls the shell
            // back with Remove, and then clears the state kept by the effect, countdown and
            // top-band helpers.
            Ledger.Add("hud shell", delegate { Theme.Changed -= Refresh; HudCarried.CountsChanged -= Refresh; Settings.AnyChanged -= Vitals.MarkCarriedDirty; Remove(); HudEffectRows.Clear(); FoodCountdown.Clear(); MeadCountdown.Clear(); HudTopBand.Clear(); });
            HudCarried.TrackTeardown();
            // Builds immediately if a Hud exists. If not, Remove simply finds nothing to undo.
            Refresh();
        }

        /// <summary>
        /// Always removes first, so a rebuild never stacks a second root. It then builds only if
        /// Init has run, the shell is enabled and a Hud exists. Turning the HUD off is therefore
        /// just Remove with no Build.
        /// </summary>
        private static void Refresh()
        {
            Remove();
            if (_on != null && Enabled && Hud.instance != null) Build(Hud.instance);
        }

        // Detach then destroy.
        internal static void DestroyDetached(GameObject go)
        {
            if (go == null) return;
            // Object.Destroy only takes effect at the end of the frame. Unparenting first takes
            // the object out of the hierarchy now, so Find, GetComponentInChildren and child loops
            // later in the same frame no longer see it.
            go.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(go);
        }

        // Drop entries whose transforms have been destroyed.
        private static void PruneLive()
        {
            // A destroyed Unity object compares equal to null but its key stays in the dictionary.
            // Keys are gathered into Dead first because removing entries while enumerating a
            // Dictionary throws.
            foreach (Transform t in Live.Keys) if (t == null) Dead.Add(t);
            if (Dead.Count == 0) return;
            foreach (Transform t in Dead) Live.Remove(t);
            Dead.Clear();
        }

        // Roll back whatever this shell has touched, so off is genuinely off.
        private static void Remove()
        {
            // The root is hidden before any restores run, so no half-restored frame shows it.
            if (_root != null) _root.SetActive(false);
            // Undo runs in reverse order of registration.
            for (int i = Undo.Count - 1; i >= 0; i--)
            {
                // A failing restore is swallowed so the remaining ones still run. For example,
                // Hotbar registers its reparent first and its slot cleanup last, so the slots are
                // destroyed before the bar returns to its old parent.
                try { Undo[i](); } catch (Exception) { }
            }
            Undo.Clear();
            // Iterates a snapshot of Live. Entries whose transform has been destroyed are skipped
            // rather than restored.
            foreach (KeyValuePair<Transform, Action> e in new List<KeyValuePair<Transform, Action>>(Live))
                if (e.Key != null) try { e.Value(); } catch (Exception) { }
            Live.Clear();
            DestroyDetached(_root);
            _root = null;
            // Every cached reference is reset so the next Build starts from nothing.
            _vitalsView = null;
            FirstSlot = null;
            EffectCount = 0;
            EffectDetails = 0f;
        }

        internal static void Remember(RectTransform rt, List<Action> undo)
        {
            // Parent, sibling index and rect geometry are captured now. SetParent with
            // worldPositionStays false keeps local values, so the captured anchors and offsets can
            // be reapplied as they are.
            var parent = rt.parent;
            int index = rt.GetSiblingIndex();
            Vector2 min = rt.anchorMin, max = rt.anchorMax, pivot = rt.pivot, pos = rt.anchoredPosition, size = rt.sizeDelta;
            Vector3 scale = rt.localScale;
            undo.Add(delegate {
                // If either the element or its original parent has been destroyed, the restore
                // does nothing.
                if (rt == null || parent == null) return;
                rt.SetParent(parent, false);
                rt.SetSiblingIndex(index);
                rt.anchorMin = min; rt.anchorMax = max; rt.pivot = pivot; rt.anchoredPosition = pos; rt.sizeDelta = size;
                rt.localScale = scale;
            });
        }

        private static void Build(Hud hud)
        {
            // Build expects m_rootObject, m_healthBarRoot and its parent to be set on the Hud.
            Transform canvas = hud.m_rootObject.transform;

            // These texts stay where they are and are only restyled. Each Style call returns the
            // action that undoes it.
            foreach (TMP_Text t in new[] { hud.m_hoverName, hud.m_actionName, hud.m_mountHealthText,
                hud.m_mountStaminaText, hud.m_buildSelection, hud.m_pieceDescription })
                Undo.Add(HudText.Style(t, false, false));
            Undo.Add(HudText.Style(hud.m_mountNameText, true, false));
            Undo.Add(HudText.Style(hud.m_eventName, true, false));
            if (hud.m_shipHudRoot != null)
                foreach (TMP_Text c in hud.m_shipHudRoot.GetComponentsInChildren<TMP_Text>(true))
                    Undo.Add(HudText.Style(c, false, false));
            // A null requirement array counts as empty.
            foreach (GameObject req in hud.m_requirementItems ?? Array.Empty<GameObject>())
                if (req != null) foreach (TMP_Text c in req.GetComponentsInChildren<TMP_Text>(true))
                    Undo.Add(HudText.Style(c, false, false));

            // Born-hidden holder so a moved panel never paints at its vanilla spot for a frame.
            RectTransform hidden = Stretch("CyriBex.Hidden", canvas);
            // At alpha 0, with no raycast blocking and no interaction, parked panels keep running
            // but can be neither seen nor clicked.
            CanvasGroup hiddenFade = hidden.gameObject.AddComponent<CanvasGroup>();
            hiddenFade.alpha = 0f;
            hiddenFade.blocksRaycasts = false;
            hiddenFade.interactable = false;
            // Registered before the Hide restores, so on Remove the panels are moved back out
            // first and the holder is destroyed afterwards.
            Undo.Add(() => { if (hidden != null) DestroyDetached(hidden.gameObject); });

            // m_healthBarRoot's parent owns the corner anchors, so hide that.
            Transform cluster = hud.m_healthBarRoot.parent;
            // Read before Hide moves the cluster, so the new root can take its place in draw
            // order.
            int clusterIndex = cluster.GetSiblingIndex();
            // Hide moves only the panels whose parent is the canvas, the holder's parent. Any
            // other panel keeps its place.
            foreach (Transform child in new[] { cluster, hud.m_staminaBar2Root, hud.m_eitrBarRoot,
                hud.m_adrenalineBarRoot, hud.m_gpRoot })
                Hide(child, hidden);

            _root = Stretch("CyriBex.Hud", canvas).gameObject;
            // Example: if the cluster sat at index 5, the root, created last, moves to index 5 and
            // draws where the vitals used to.
            _root.transform.SetSiblingIndex(clusterIndex);
            HudLayout.Canvas((RectTransform)_root.transform);

            // The vitals and food flags are read only here, so changing either one needs a
            // rebuild, which Init arranges.
            _vitalsView = Vitals.Create(_root.transform, On(_vitals), On(_food));
            // RestorePiece runs as an undo and also before the build menu opens.
            Undo.Add(_vitalsView.RestorePiece);
            Compass.Create(_root.transform).gameObject.AddComponent<CompassPins.Driver>();

            // The minimap's small view is optional. Its texts are restyled, with the biome name
            // getting the first Style flag, and then it is reframed.
            GameObject small = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
            if (small != null)
            {
                foreach (TMP_Text t in small.GetComponentsInChildren<TMP_Text>(true))
                    Undo.Add(HudText.Style(t,
                        t == Minimap.instance.m_biomeNameSmall, false));
                MapFrame(small.transform);
            }

            // With effects on, the shell takes over the status rows. With effects off, the vanilla
            // status list is hidden instead.
            if (On(_effects))
            {
                var effects = _root.AddComponent<Effects>();
                effects.Init(hud);
                Undo.Add(effects.Clear);
                EffectSlots(hud);
            }
            else Unseen(hud.m_statusEffectListRoot);

            // includeInactive is true, so an inactive bar is found as well.
            HotkeyBar bar = hud.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
            if (bar != null)
            {
                if (On(_hotbar))
                {
                    Hotbar(bar);
                    Slots(bar);
                }
                else Unseen(bar.transform);
            }

            HudPickup.Attach(_root.transform);
            // Only the pickup view registers a detach here. The gear, carry and feedback views are
            // attached under the root.
            Undo.Add(HudPickup.Detach);
            HudGear.Attach(_root.transform);
            HudCarry.Attach(_root.transform);

            HudFeedback.Attach(_root.transform);

            MwLog.Debug("hud shell built");
        }

        /// <summary>
        /// Hides the object through MapHide under the reason "hud.disabled". The undo clears that
        /// same reason, so both calls must use identical strings.
        /// </summary>
        private static void Unseen(Transform t)
        {
            if (t == null) return;
            MapHide.SetHidden(t.gameObject, "hud.disabled", true);
            Undo.Add(() => { if (t != null) MapHide.SetHidden(t.gameObject, "hud.disabled", false); });
        }

        /// <summary>
        /// Remember is registered first, so the bar's reparent is the last Hotbar restore to run.
        /// The bar then moves into the root, spaces its elements 62 apart, sizes to eight 56-pixel
        /// slots, and gets eight frame slots behind its elements.
        /// </summary>
        private static void Hotbar(HotkeyBar bar)
        {
            Remember((RectTransform)bar.transform, Undo);
            bar.transform.SetParent(_root.transform, false);
            var art = (RectTransform)bar.m_elementPrefab.transform;

            // Each slot is a square our own border rings.
            var box = new Vector2(56, 56);
            // The old spacing is kept both for the undo and for reseating the existing elements.
            float oldSpace = bar.m_elementSpace;
            float space = 62;     // 56 box + 6 gap
            bar.m_elementSpace = space;
            RectTransform barRect = (RectTransform)bar.transform;
            Vector2 oldSize = barRect.sizeDelta;
            barRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                SlotMath.RowWidth(SlotSize.S56, 8));
            barRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 56f);
            // Reseats the elements from 62 back to the old spacing before the old spacing and size
            // are restored.
            Undo.Add(() => {
                if (bar == null) return;
                SeatHotbar(bar, space, oldSpace);
                bar.m_elementSpace = oldSpace;
                barRect.sizeDelta = oldSize;
            });
            // Seat the existing elements on the new spacing.
            SeatHotbar(bar, oldSpace, space);
            MapHide.RegisterTop(bar.gameObject, true);

            // Slot i sits at i × 62, so slot 8 sits at x 434. Sibling index i places every frame
            // before the game's elements, so the frames draw beneath them.
            for (int i = 0; i < 8; i++)
            {
                var slot = new GameObject("Slot" + (i + 1), typeof(RectTransform));
                slot.transform.SetParent(bar.transform, false);
                slot.transform.SetSiblingIndex(i);
                var rt = (RectTransform)slot.transform;
                rt.anchorMin = art.anchorMin;
                rt.anchorMax = art.anchorMax;
                rt.pivot = art.pivot;
                rt.sizeDelta = box;
                rt.localPosition = new Vector3(i * space, 0f, 0f);
                Box(slot.transform, Theme.PanelHud, Theme.Border, Theme.RadiusSmall, 1f);
                if (i == 0) FirstSlot = rt;

                var num = HudText.Create(slot.transform, "Num", (i + 1).ToString());
                num.fontSize = 11;
                Theme.NormalizeText(num);
                num.color = Theme.TextDim;
                num.alignment = TextAlignmentOptions.TopLeft;
                var nr = num.rectTransform;
                nr.anchorMin = Vector2.zero; nr.anchorMax = Vector2.one;
                // Offsets come to (4.375, 0) and (0, -1.75) after the 0.875 scale.
                nr.offsetMin = new Vector2(5, 0) * 0.875f; nr.offsetMax = new Vector2(0, -2) * 0.875f;
            }
            // Matches by name rather than by keeping references, so any child whose name starts
            // with "Slot" is destroyed. The matches are gathered first because DestroyDetached
            // reparents, which would change the child list mid-loop.
            Undo.Add(() => {
                if (bar == null) return;
                var mine = new List<GameObject>();
                foreach (Transform child in bar.transform)
                    if (child.name == "CyriBex.HotbarFrame" || child.name.StartsWith("Slot"))
                        mine.Add(child.gameObject);
                foreach (GameObject go in mine) DestroyDetached(go);
            });
        }

        // Moves each element from one slot spacing to another.
        private static void SeatHotbar(HotkeyBar bar, float from, float to)
        {
            // Only children with a Button are moved, which leaves out the frame slots. Max(1,
            // from) guards against dividing by zero, and y and z are kept.
            foreach (Transform child in bar.transform)
                if (child.GetComponent<Button>() != null)
                {
                    Vector3 p = child.localPosition;
                    child.localPosition = new Vector3(Mathf.Round(p.x / Mathf.Max(1, from)) * to, p.y, p.z);
                }
        }

        /// <summary>
        /// Runs at build time and after every UpdateIcons call. An element whose selected child
        /// already holds the CyriBex.Border ring is skipped, so each element is styled once and
        /// elements the game recreates are styled again. Each element's restores go into Live under
        /// its transform and run in reverse on Remove.
        /// </summary>
        private static void Slots(HotkeyBar bar)
        {
            // Drops destroyed elements before new Live entries are added.
            PruneLive();
            foreach (Transform slot in bar.transform)
            {
                if (slot.GetComponent<Button>() == null || slot.Find("selected/CyriBex.Border") != null) continue;
                var local = new List<Action>();
                foreach (TMP_Text text in slot.GetComponentsInChildren<TMP_Text>(true))
                    local.Add(HudText.Style(text, false, false));
                local.Add(CyriBex.UI.ItemSlotSizing.Resize(slot));
                Fade(slot.Find("bkg"), local);
                // Works on the children of selected, or on the element's own children if it has no
                // selected child.
                foreach (Transform child in slot.Find("selected") ?? slot)
                    if (child.name == "shadow" || child.name == "selected inner") Fade(child, local);
                Round(slot.Find("queued"), local);
                // Found by the game's own child names, so a missing child just skips its step.
                var worn = slot.Find("equiped") != null ? slot.Find("equiped").GetComponent<Image>() : null;
                var binding = slot.Find("binding") != null ? slot.Find("binding").GetComponent<TMP_Text>() : null;
                if (worn != null)
                {
                    local.Add(CyriBex.UI.EquipMark.Apply(worn, Theme.RadiusSmall, binding));
                    // The number object is destroyed by the element's restore.
                    GameObject number = WornNumber(worn, bar, slot);
                    local.Add(() => DestroyDetached(number));
                }
                if (binding != null)
                {
                    // alpha, not disable: the game can reshow it.
                    Color was = binding.color;
                    // The old colour is captured so the restore can put it back.
                    binding.color = Color.clear;
                    local.Add(() => { if (binding != null) binding.color = was; });
                }
                Transform selected = slot.Find("selected");
                if (selected != null)
                {
                    Image ring = RoundedBox.Ring(selected, "CyriBex.Border");
                    RectTransform rt = ring.rectTransform;
                    // Pulls the ring in from the selected frame to the element's size. Example:
                    // selected at 64 wide over a 56-wide element gives an inset of 4 on each side.
                    float inset = (((RectTransform)selected).rect.width - ((RectTransform)slot).rect.width) * 0.5f;
                    rt.offsetMin = new Vector2(inset, inset);
                    rt.offsetMax = new Vector2(-inset, -inset);
                    ring.sprite = Shapes.Ring(Theme.RadiusSmall, 2f);
                    ring.color = Theme.Accent;
                    Px(ring);
                    GameObject go = ring.gameObject;
                    local.Add(() => DestroyDetached(go));
                }
                // Overwrites any earlier entry for the same element and runs its restores
                // last-to-first.
                Live[slot] = () => { for (int i = local.Count - 1; i >= 0; i--) local[i](); };
            }
        }

        // Slot number printed on top of the worn marker.
        private static GameObject WornNumber(Image worn, HotkeyBar bar, Transform el)
        {
            float spacing = bar.m_elementSpace;
            // Recovers the 1-based slot number from the element's x position: x 124 with spacing
            // 62 gives Round(2) + 1 = 3. A spacing of 0 gives 1.
            int i = spacing > 0 ? Mathf.RoundToInt(el.localPosition.x / spacing) + 1 : 1;
            var num = HudText.Create(worn.transform, "CyriBex.WornNum", i.ToString());
            num.fontSize = 11;
            Theme.NormalizeText(num);
            num.color = Theme.HudText;
            num.alignment = TextAlignmentOptions.TopLeft;
            HudText.Shadow(num);
            Vector2 size = ((RectTransform)el).rect.size;
            RectTransform nr = num.rectTransform;
            nr.anchorMax = nr.anchorMin = nr.pivot = new Vector2(0, 1);
            nr.anchoredPosition = new Vector2(5, -2) * 0.875f;
            // Fills the element's area from a top-left corner, less the 5 and 2 offsets, clamped
            // at zero.
            nr.sizeDelta = new Vector2(Mathf.Max(0f, size.x - 5f), Mathf.Max(0f, size.y - 2f));
            return num.gameObject;
        }

        // Replaces the stock minimap frame and mask with our own rounded base.
        private static void MapFrame(Transform small)
        {
            Image img = small.GetComponent<Image>();
            if (img == null) return;
            // Both enabled states are captured so the restore puts back exactly what was there
            // before.
            bool imgOn = img.enabled;
            Mask mask = small.GetComponent<Mask>();
            bool maskOn = mask != null && mask.enabled;
            img.enabled = false;
            if (mask != null) mask.enabled = false;
            Undo.Add(() => {
                if (mask != null) mask.enabled = maskOn;
                if (img != null) img.enabled = imgOn;
            });
            var baseGo = new GameObject("CyriBex.MapBase", typeof(RectTransform));
            baseGo.transform.SetParent(small, false);
            // As first sibling, the base draws behind all the map content.
            baseGo.transform.SetAsFirstSibling();
            var baseRt = (RectTransform)baseGo.transform;
            baseRt.anchorMin = Vector2.zero; baseRt.anchorMax = Vector2.one;
            baseRt.offsetMin = baseRt.offsetMax = Vector2.zero;
            Box(baseGo.transform, Theme.PanelSolid, Theme.Border, Theme.RadiusWindow, 1f);
            var map = baseGo.AddComponent<MapBase>();
            map.Init((RectTransform)small);

            // MapBase.Init runs before this move, so it sees the small view under its original
            // parent.
            small.SetParent(_root.transform, false);
            Undo.Add(() => { if (map != null) map.Restore(); DestroyDetached(baseGo); });
            // Registered on the right-hand side with MapHide.
            MapHide.RegisterRight(small.gameObject);
        }

        /// <summary>
        /// Parallel lists: entry k holds the time and the flash flag of the k-th non-null,
        /// non-hidden effect, in list order.
        /// </summary>
        private static readonly List<float> EffectTimes = new List<float>();
        private static readonly List<bool> EffectHarm = new List<bool>();
        internal static void ReadEffects(System.Collections.Generic.List<StatusEffect> effects)
        {
            EffectTimes.Clear(); EffectHarm.Clear();
            if (effects == null) return;
            foreach (StatusEffect e in effects)
            {
                if (e == null || e.m_hidden) continue;
                // A timed effect never reads below 0.01, so 0 is kept for untimed effects.
                // Example: ttl 60 with nothing left reads 0.01, while ttl 0 reads 0.
                EffectTimes.Add(e.m_ttl > 0f ? Mathf.Max(0.01f, e.GetRemaningTime()) : 0f);
                EffectHarm.Add(e.m_flashIcon);
            }
        }

        /// <summary>
        /// Scratch buffers for EffectMath.Order, reused across calls.
        /// </summary>
        private static int[] _effectIndex = new int[16], _effectRank = new int[16];
        internal static int EffectCount;
        internal static float EffectDetails;

        internal static void EffectSlots(Hud hud, System.Collections.Generic.List<StatusEffect> effects = null)
        {
            PruneLive();
            int perRow = hud.m_effectsPerRow;
            float vanilla = hud.m_statusEffectSpacing;
            int n = hud.m_statusEffects.Count;
            EffectCount = n;
            // They only grow, to twice the needed size: 20 entries gives buffers of 40.
            if (_effectRank.Length < n) { _effectIndex = new int[n * 2]; _effectRank = new int[n * 2]; }
            int[] rank = _effectRank;
            EffectMath.Order(EffectTimes, n, _effectIndex, rank);
            for (int i = 0; i < n; i++)
            {
                RectTransform rt = hud.m_statusEffects[i];
                if (rt == null) continue; // RemoveEntriesCorrespondingToNonexistantEffects can null-out
                // The CyriBex.Slot child marks an entry that is already styled, so its frame and
                // its Live restore are made only once.
                if (rt.Find("CyriBex.Slot") == null)
                {
                    Action restore;
                    GameObject go = EffectSlot(rt, out restore);
                    if (go != null)
                    {
                        // A for loop shares one variable across iterations, so the index is copied
                        // for the closure.
                        int at = i;
                        Live[rt] = () => {
                            restore();
                            DestroyDetached(go);
                            float placedX, placedY;
                            // The restore puts the entry back at its vanilla grid position for
                            // index at, using the vanilla spacing on both axes.
                            EffectMath.Position(at, perRow, vanilla, vanilla, out placedX, out placedY);
                            rt.anchoredPosition = new Vector2(placedX, placedY);
                        };
                    }
                }
                // Rows are ordered by the rank from EffectMath.Order, not by list position, and
                // are all placed at x 0.
                float y = EffectMath.RowY(rank[i]);
                rt.anchoredPosition = new Vector2(0, y);

                // Rested shows its comfort bonus instead of a timer.
                TMP_Text name = rt.Find("Name") != null ? rt.Find("Name").GetComponent<TMP_Text>() : null;
                if (name != null)
                {
                    // The type check uses the effects list passed in from the postfix. Without
                    // that list, the label is left as it is.
                    if (effects != null && i < effects.Count && effects[i] is SE_Cozy
                        && Player.m_localPlayer != null)
                    {
                        name.text = HudEffectBoard.ComfortLabel(Localization.instance.Localize("$se_rested_comfort"), Player.m_localPlayer.GetComfortLevel());
                        var tt = rt.Find("TimeText");
                        if (tt != null) tt.gameObject.SetActive(false);
                    }
                    Color want = i < EffectHarm.Count && EffectHarm[i] ? Theme.Bad : Theme.Text;
                    // The colour is assigned only when it differs, so the text is not marked dirty
                    // on every update.
                    if (name.color != want) name.color = want;
                    // Resizes the right-aligned name to its preferred width so its left edge
                    // follows the text.
                    name.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, name.preferredWidth);
                }
            }
        }

        internal static Color EffectTimerColour { get { return Theme.HudDim; } }

        /// <summary>
        /// Returns null, with restore left null, when the entry has no Icon child or is not a
        /// RectTransform. Otherwise the entry is anchored top-right at 32×32, its icon and cooldown
        /// are centred at 24×24, and the time and name texts sit to the left. A frame is added at
        /// the icon's sibling index so it draws beneath the icon.
        /// </summary>
        internal static GameObject EffectSlot(Transform entry, out Action restore)
        {
            restore = null;
            var icon = entry.Find("Icon") as RectTransform;
            var rt = entry as RectTransform;
            if (icon == null || rt == null) return null;
            var undo = new List<Action>();
            Remember(rt, undo); Remember(icon, undo);
            rt.pivot = rt.anchorMin = rt.anchorMax = Vector2.one;
            rt.sizeDelta = new Vector2(32, 32);
            icon.pivot = icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
            icon.anchoredPosition = Vector2.zero;
            Vector2 iconBox = new Vector2(24, 24);
            // Measure before resizing.
            Vector2 full = icon.sizeDelta;
            icon.sizeDelta = iconBox;
            undo.Add(delegate { if (icon != null) icon.sizeDelta = full; });
            var cd = entry.Find("Cooldown") as RectTransform;
            if (cd != null) { Remember(cd, undo);
                Vector2 cdFull = cd.sizeDelta; cd.sizeDelta = iconBox;
                undo.Add(delegate { if (cd != null) cd.sizeDelta = cdFull; });
            }
            var corners = new Vector3[4];
            icon.GetWorldCorners(corners);
            // -16 is the left edge of the 32-wide entry, measured from its centre. The time text's
            // right edge lands at -24 with a width of 44, and the name's right edge at -76, sized
            // to its text.
            Vector2 rel = new Vector2(-16, 0);
            var time = entry.Find("TimeText") as RectTransform;
            if (time != null) RowText(time, new Vector2(rel.x - 8, rel.y), 44, 13f, EffectTimerColour, undo);
            var nameRt = entry.Find("Name") as RectTransform;
            if (nameRt != null) RowText(nameRt,
                new Vector2(rel.x - 16 - 44, rel.y), 0f, 14f, Theme.Text, undo);
            // Runs the entry's restores last-to-first, so the geometry comes back before the
            // Remember restores reparent it.
            restore = delegate { for (int i = undo.Count - 1; i >= 0; i--) undo[i](); };
            var ring = new GameObject("CyriBex.Slot", typeof(RectTransform));
            ring.transform.SetParent(entry, false);
            ring.transform.SetSiblingIndex(icon.GetSiblingIndex());
            var r = (RectTransform)ring.transform;
            r.anchorMin = icon.anchorMin; r.anchorMax = icon.anchorMax; r.pivot = icon.pivot;
            r.anchoredPosition = icon.anchoredPosition;
            r.sizeDelta = new Vector2(32, 32);
            Box(ring.transform, Theme.Slot, Theme.Line, 6f, 1f);
            return ring;
        }

        // Right-aligned single-line row text beside the icon; a width of 0 sizes to the text.
        private static void RowText(RectTransform rt, Vector2 at, float width, float fontSize, Color color, List<Action> undo)
        {
            // Text elements are restyled; any other element is left alone.
            TMP_Text text = rt.GetComponent<TMP_Text>();
            if (text == null) return;
            Vector2 min = rt.anchorMin, max = rt.anchorMax, pivot = rt.pivot, pos = rt.anchoredPosition, wh = rt.sizeDelta;
            TextAlignmentOptions align = text.alignment;
            float size = text.fontSize;
            bool auto = text.enableAutoSizing;
            Color was = text.color;
            TextWrappingModes wrap = text.textWrappingMode;
            bool enabled = text.enabled;
            TextOverflowModes overflow = text.overflowMode;
            // The Style undo goes in first and the field restore last, so on Remove the captured
            // fields are reapplied before Style's own undo runs.
            undo.Add(HudText.Style(text, false, false));
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = at;
            text.enabled = true;
            text.alignment = TextAlignmentOptions.MidlineRight;
            text.enableAutoSizing = false;
            text.fontSize = fontSize;
            // The preferred width is measured after autosizing is turned off and the font size
            // set, so it reflects the final size.
            rt.sizeDelta = new Vector2(width > 0f ? width : text.preferredWidth, 32f);
            text.color = color;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            undo.Add(HudText.Shadow(text));
            undo.Add(delegate {
                if (rt == null || text == null) return;
                rt.anchorMin = min; rt.anchorMax = max; rt.pivot = pivot; rt.anchoredPosition = pos;
                rt.sizeDelta = wh;
                text.alignment = align;
                text.fontSize = size;
                text.enableAutoSizing = auto;
                text.color = was;
                text.textWrappingMode = wrap;
                text.enabled = enabled;
                text.overflowMode = overflow;
            });
        }

        // Stock art goes transparent; undo restores its colour.
        private static void Fade(Transform t, List<Action> list = null)
        {
            // With no list given, the restore goes to the global Undo.
            Image img = t == null ? null : t.GetComponent<Image>();
            if (img == null) return;
            Color wasColor = img.color;
            img.color = Color.clear;
            (list ?? Undo).Add(delegate { if (img != null) img.color = wasColor; });
        }

        // Swaps the sprite for a rounded fill; sprite and multiplier restore together.
        private static void Round(Transform t, List<Action> list = null)
        {
            Image img = t == null ? null : t.GetComponent<Image>();
            if (img == null) return;
            Sprite sprite = img.sprite; float ppu = img.pixelsPerUnitMultiplier;
            // Sprite and multiplier are captured together, because Px changes the multiplier to
            // suit the new sprite.
            img.sprite = Shapes.Fill(Theme.RadiusSmall);
            Px(img);
            (list ?? Undo).Add(delegate { if (img != null) { img.sprite = sprite; img.pixelsPerUnitMultiplier = ppu; } });
        }

        private static void Hide(Transform panel, Transform hidden)
        {
            Transform parent = panel.parent;
            // The holder's parent is the canvas, so only panels sitting directly on the canvas are
            // parked.
            if (parent != hidden.parent) return;   // a sibling we didn't arrange stays untouched
            int index = panel.GetSiblingIndex();
            panel.SetParent(hidden, false);
            // Puts the panel back at the same parent and index.
            Undo.Add(delegate { if (panel != null && parent != null) { panel.SetParent(parent, false); panel.SetSiblingIndex(index); } });
        }

        internal static RectTransform Stretch(string name, Transform parent)
        {
            // Zero offsets with full anchors make the object fill its parent exactly.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        internal static bool Active { get { return _root != null; } }

        // Places a sibling of the shell root directly below it in draw order.
        internal static void UnderCompass(Transform t)
        {
            // Works only when the shell exists and t shares its parent. Example: with the root at
            // 6 and t at 2, t moves to 5 and the root shifts to 6, so t draws just behind it. With
            // t at 8, t moves to 6 and the root to 7.
            if (_root == null || t == null || t.parent != _root.transform.parent) return;
            int hud = _root.transform.GetSiblingIndex();
            int boss = t.GetSiblingIndex();
            if (boss == hud - 1) return;
            t.SetSiblingIndex(boss < hud ? hud - 1 : hud);
        }

        internal static Image FlatBox(Transform t) { return Box(t, Theme.Panel, Theme.Border, Theme.RadiusWindow, 2f); }
        internal static Image CaptionBox(Transform t) { return Box(t, Theme.PanelHud, Theme.Border, Theme.RadiusWindow, 1f); }
        internal static Image PanelBox(Transform t) { return PanelBox(t, Theme.RadiusWindow); }
        /// <summary>
        /// Box always leaves a RoundedBox on t, so the lookup here finds one. The Panel and Hud
        /// flags are then set and the box is refreshed again.
        /// </summary>
        internal static Image PanelBox(Transform t, float radius)
        {
            float border = Theme.BorderWidth;
            Image fill = Box(t, Theme.PanelHud, Theme.Border, radius, border);
            var rounded = t.GetComponent<RoundedBox>();
            rounded.Panel = true;
            rounded.Hud = true;
            rounded.Refresh();
            return fill;
        }
        internal static Image Box(Transform t, Color fill, Color border, float radius, float width)
        {
            // An existing RoundedBox is reused, so calling this twice restyles the same box.
            var rounded = t.GetComponent<RoundedBox>() ?? RoundedBox.Attach(t.gameObject);

            // Explicit values, not CyriBex scale.
            rounded.RadiusOverride = radius;
            rounded.BorderOverride = width;
            rounded.Fill.color = fill;
            // Turning off raycasts on the fill lets clicks pass through to what lies behind it.
            rounded.Fill.raycastTarget = false;
            rounded.Border.color = border;
            rounded.Refresh();
            return rounded.Fill;
        }

        internal static void Px(Image img)
        {
            Canvas canvas = img.canvas;
            if (canvas == null || img.sprite == null) return;
            // Sets the effective pixels per unit to the canvas reference. Example: reference 100
            // with a 200-pixel sprite gives 0.5.
            img.pixelsPerUnitMultiplier = canvas.referencePixelsPerUnit / img.sprite.pixelsPerUnit;
        }
        /// <summary>
        /// Scratch corners shared by every boss in BossPosition.
        /// </summary>
        private static readonly Vector3[] BossCorners = new Vector3[4];
        /// <summary>
        /// Scratch list for PruneLive, emptied after each use.
        /// </summary>
        private static readonly List<Transform> Dead = new List<Transform>();
        /// <summary>
        /// Restores for elements that the game creates or updates, keyed by transform so each one
        /// is styled once.
        /// </summary>
        private static readonly Dictionary<Transform, Action> Live = new Dictionary<Transform, Action>();

        private static class Patches
        {
            [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
            [HarmonyPostfix]
            static void Awake() { Refresh(); }

            [HarmonyPatch(typeof(Hud), nameof(Hud.AdrenalineBarFlash))]
            [HarmonyPostfix]
            static void AdrenalineFlash(Hud __instance)
            {
                // Forwards the flash only while the vitals view is visible: shell enabled, vitals
                // shown, HUD not hidden by the user, and map closed.
                if (__instance == Hud.instance && Enabled && On(_vitals) && !Hud.IsUserHidden() && !MapHide.MapOpen && _vitalsView != null)
                    _vitalsView.FlashAdrenaline(Player.m_localPlayer);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
            [HarmonyPostfix]
            static void CarriedInventory(Player __instance) { if (__instance == Player.m_localPlayer) Vitals.MarkCarriedDirty(); }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
            [HarmonyPostfix]
            static void CarriedGear(Humanoid __instance) { if (__instance == Player.m_localPlayer) Vitals.MarkCarriedDirty(); }

            [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            [HarmonyPostfix]
            static void CarriedPlayer() { Vitals.MarkCarriedDirty(); }

            [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
            [HarmonyPrefix]
            static void OpenBuildMenu()
            {
                // Found through the root rather than _vitalsView, and restored before the build
                // menu opens.
                var view = _root != null ? _root.GetComponentInChildren<Vitals>() : null;
                if (view != null) view.RestorePiece();
            }

            [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            static void FilterEffects(List<StatusEffect> statusEffects)
            {
                Player local = Player.m_localPlayer;
                if (!EffectRows || statusEffects == null || local == null) return;

                local.GetGuardianPowerHUD(out StatusEffect power, out float _);
                // Passes 0 when the player has no guardian power.
                int powerHash = power != null ? power.NameHash() : 0;
                // Walking backwards means RemoveAt never shifts an index that is still to be
                // visited.
                for (int i = statusEffects.Count - 1; i >= 0; i--)
                {
                    StatusEffect effect = statusEffects[i];
                    if (effect == null) continue;
                    effect.NameHash();
                    if (!HudEffectBoard.ShowNative(effect, FoodShown, powerHash)) statusEffects.RemoveAt(i);
                }
            }

            [HarmonyPatch(typeof(Minimap), nameof(Minimap.Awake))]
            [HarmonyPostfix]
            static void MapAwake(Minimap __instance)
            {
                // Every new minimap is watched. It is reframed only while a shell exists and it
                // has no MapBase yet.
                MapHide.WatchMap(__instance);
                if (_root != null && __instance.m_smallRoot != null && __instance.m_smallRoot.transform.Find("CyriBex.MapBase") == null)
                    MapFrame(__instance.m_smallRoot.transform);
            }

            [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
            [HarmonyPostfix]
            static void BossPosition(EnemyHud __instance)
            {
                // Prunes Live first because boss huds come and go.
                PruneLive();
                // Boss bars stack downward, below the compass when its lower edge is known.
                float stacked = HudMatchRules.BossTop;
                // Sorting by instance ID keeps the stacking order the same from frame to frame.
                // Entries without a character sort as 0.
                foreach (EnemyHud.HudData data in __instance.m_huds.Values.OrderBy(e => e.m_character != null ? e.m_character.GetInstanceID() : 0))
                {
                    if (data.m_character == null || !data.m_character.IsBoss() || data.m_gui == null || data.m_name == null) continue;
                    var gui = data.m_gui.transform as RectTransform;
                    var root = gui != null ? gui.parent as RectTransform : null;
                    if (root == null) continue;
                    // Converts the compass bottom into root space, measured down from the top,
                    // plus a 12 gap. Max keeps bosses from moving up past that point.
                    if (Compass.Bottom.HasValue) stacked = Mathf.Max(stacked, root.rect.yMax - root.InverseTransformPoint(new Vector3(0, Compass.Bottom.Value, 0)).y + 12f);
                    // Registration happens before the root check, so boss huds are registered even
                    // with the shell off.
                    MapHide.RegisterTop(data.m_gui, false);   // own GUI object, so the plain SetActive rule
                    if (_root == null || !data.m_gui.activeInHierarchy) continue;
                    // The original placement is remembered once per hud, and its restore runs when
                    // the shell is removed.
                    if (!Live.ContainsKey(gui))
                    {
                        var undo = new List<Action>();
                        Remember(gui, undo);
                        Live[gui] = () => { foreach (Action a in undo) a(); };
                    }
                    Vector3[] v = BossCorners;
                    data.m_name.rectTransform.GetWorldCorners(v);
                    Vector3 at = root.TransformPoint(new Vector3(root.rect.center.x, root.rect.yMax - stacked, 0));
                    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. The
                    // hud shifts so the name's horizontal centre meets the root's centre and the
                    // name's top edge meets the stacked line.
                    gui.position += new Vector3(at.x - (v[0].x + v[3].x) * 0.5f, at.y - v[1].y, 0);
                    // Each boss reserves at least 48 plus a 12 gap. Example: a 40-high bar moves
                    // the next one down by 60.
                    stacked += Mathf.Max(gui.rect.height, 48f) + 12f;
                }
            }

            [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
            [HarmonyPostfix]
            static void StatusEffects(Hud __instance, List<StatusEffect> statusEffects)
            {
                // As a postfix it sees the list after FilterEffects has removed entries.
                if (_root == null || !On(_effects)) return;
                ReadEffects(statusEffects);
                EffectSlots(__instance, statusEffects);
            }

            [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
            [HarmonyPostfix]
            static void Icons(HotkeyBar __instance, Player player)
            {
                // Only items in row 0 whose x falls inside the element count are checked. Their
                // equipped mark follows HandEquipment rather than the game's own flag.
                foreach (ItemDrop.ItemData item in __instance.m_items)
                {
                    int x = item.m_gridPos.x;
                    if (item.m_gridPos.y == 0 && x >= 0 && x < __instance.m_elements.Count)
                        __instance.m_elements[x].m_equiped.SetActive(HandEquipment.Current.Read(player, item).Equipped);
                }
                MapHide.RegisterTop(__instance.gameObject, true);
                // Newly created elements are styled here; already-styled ones are skipped by
                // Slots.
                if (_root != null && On(_hotbar)) Slots(__instance);
                NativeSocketSlots.Hotbar(__instance, player);
            }
        }
    }
}
