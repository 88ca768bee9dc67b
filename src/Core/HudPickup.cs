/*
 * Replaces the game's top-left pickup, skill and unlock messages with a local stack of up to four
 * rows, while the setting is on and a Rows component is attached. Init must run first: it creates
 * the toggle, installs the MessageHud prefixes and resolves the log method. Attach then builds the
 * Rows component, and Detach or the ledger entry undo that work. Patched messages are turned into
 * entries in the shared static Feed, and Rows redraws from that Feed every LateUpdate. Rows also
 * hides the native unlock cards and pushes the native message text below the stack. Unlock notices
 * still pending in the Feed are handed back to the native queue whenever the local rows stop
 * taking over.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    public static partial class HudPickup
    {
        public const string WidgetId = "core.pickup";

        /// <summary>
        /// Size of the accent strip drawn at the left edge of a row's card; Make shows it only for
        /// skill rows.
        /// </summary>
        internal const float AccentWidth = 3f, AccentHeight = 32f;

        public static Func<bool> StateSource;

        public static Func<float> RadiusSource;

        /// <summary>
        /// Stays null until Init runs and is set back to null by the ledger restoration, which
        /// makes Active false.
        /// </summary>
        private static Setting<bool> _on;
        private static Rows _rows;
        private static readonly PickupFeed Feed = new PickupFeed();

        /// <summary>
        /// Resolved by name in Init; Take skips logging when this is null.
        /// </summary>
        private static MethodInfo _addLog;

        /// <summary>
        /// True only when Init has run, the toggle is on and a Rows component is attached.
        /// </summary>
        internal static bool Active =>
            _on != null && _on.Value && _rows != null;

        /// <summary>
        /// Unlock notices are taken from the native cards only while this holds; the extra checks
        /// keep them native when the HUD shell or the rows object is disabled.
        /// </summary>
        private static bool UnlockRows =>
            Active && HudShell.Enabled && _rows.isActiveAndEnabled;

        /// <summary>
        /// Screen-space y of the stack's lower edge, refreshed each LateUpdate and cleared to null
        /// when Rows is disabled or destroyed.
        /// </summary>
        internal static float? StackBottomScreen { get; private set; }

        /// <summary>
        /// Turning the toggle off hands queued unlock notices back to the native queue, so none of
        /// them are dropped.
        /// </summary>
        private static void Switched()
        {
            if (!Active)
                ReturnPendingUnlocks();
        }

        /// <summary>
        /// Without a Localization instance the fallback is returned as is; AddWord is followed by
        /// cache eviction so the next Localize call sees the newly registered word.
        /// </summary>
        private static string Word(string key, string fallback, string native = null)
        {
            Localization l = Localization.instance;
            if (l == null)
                return fallback;
            // Prefer the game's own translation; otherwise register this mod's word once.
            if (native != null && l.m_translations.ContainsKey(native))
                return l.Localize("$" + native);
            if (!l.m_translations.ContainsKey(key))
            {
                l.AddWord(key, Lang.Derived(key, fallback));
                l.m_cache.EvictAll();
            }
            return l.Localize("$" + key);
        }

        /// <summary>
        /// Each pending notice is enqueued again and the native count is raised by one per notice,
        /// so the original UpdateUnlockMsg shows them as native cards.
        /// </summary>
        private static void ReturnPendingUnlocks()
        {
            MessageHud h = MessageHud.instance;
            if (h == null || !Feed.HasPendingUnlocks) return;

            foreach (PickupFeed.Notice notice in Feed.TakePendingUnlocks())
            {
                h.m_unlockMsgQueue.Enqueue(new MessageHud.UnlockMsg
                {
                    m_icon = notice.Icon as Sprite,
                    m_topic = notice.Topic,
                    m_description = notice.Description
                });
                h.m_unlockMsgCount++;
            }
        }

        /// <summary>
        /// Nothing is recorded while inactive; entries are stamped with unscaled time, so changes
        /// to the game's time scale do not affect their age.
        /// </summary>
        public static void Show(string key, string name, int amount, string total, Sprite icon)
        {
            if (!Active) return;
            Feed.Add(key, name, amount, total, Time.unscaledTime, icon);
        }

        /// <summary>
        /// Returns true when the message was consumed, which makes the ShowMessage prefix skip the
        /// original. Messages without an icon, or seen before localization exists, are left to the
        /// game.
        /// </summary>
        private static bool Take(MessageHud hud, string raw, int amount, Sprite icon, bool log)
        {
            if (!Active || !HudShell.Active) return false;
            if (icon == null || Localization.instance == null)
                return false;

            // The parsed kind decides what happens: "text" is not taken, "item" gets a running
            // total and "skill" gets the part appended to its title.
            PickupFeed.Parse(raw, out string kind, out string set, out string part);
            if (kind == "text")
                return false; // nothing to show; let the stock message through

            string title = Localization.instance.Localize(set);
            string total = null;
            // For items the total is the local player's inventory count for the parsed set, as a
            // string; it stays null when there is no local player.
            if (kind == "item")
            {
                Player pl = Player.m_localPlayer;
                if (pl != null)
                    total = pl.GetInventory().CountItems(set).ToString();
            }
            else if (kind == "skill")
            {
                // Skill rows show no total and no amount, so amount is forced to zero.
                total = null;
                if (!string.IsNullOrEmpty(part))
                    title += " " + part;
                amount = 0;
            }

            // The key joins kind and set, so an item and a skill that parse to the same set string
            // get different keys.
            Show(kind + ":" + set, title, amount, total, icon);
            // The consumed message still reaches the message log; if the reflected call throws, a
            // warning is written once and the message still counts as taken.
            if (log && _addLog != null)
            {
                try { _addLog.Invoke(hud, new object[] { Localization.instance.Localize(raw) }); }
                catch (Exception ex) { MwLog.WarnOnce("pickup.log", "message log unavailable: " + ex.Message); }
            }
            return true;
        }

        /// <summary>
        /// The stretched object is registered with MapHide, and the Rows added to it builds its
        /// four views in Awake.
        /// </summary>
        internal static void Attach(Transform hudRoot)
        {
            GameObject row = HudShell.Stretch("CyriBex.Pickups", hudRoot).gameObject;
            MapHide.Register(row);
            _rows = row.AddComponent<Rows>();
            Feed.Attach();
        }

        /// <summary>
        /// Pending notices are returned before the native message text and icon go back to their
        /// saved positions.
        /// </summary>
        internal static void Detach()
        {
            ReturnPendingUnlocks();
            if (_rows != null)
            {
                _rows.RestoreNative();
            }
        }

        /// <summary>
        /// The ledger entry unsubscribes Switched, returns pending notices and clears _on and
        /// _rows, which leaves Active false.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("pickup", "Pickups and skill gains", true, SettingPolicy.Personal, false);
            _on.Changed += Switched;
            var h = new Harmony("miteren.cyribex.core.pickuprows");
            h.PatchAll(typeof(Patches));
            LedgerTrack.Patch(h, "pickup rows");
            _addLog = AccessTools.Method(typeof(MessageHud), "AddLog");

            // Restoration returns any notice still queued to the native unlock card.
            Ledger.Add("pickup rows", () => {
                _on.Changed -= Switched;
                ReturnPendingUnlocks();
                _on = null;
                _rows = null;
            });
        }

        private static class Patches
        {
            /// <summary>
            /// Returning false skips the original QueueUnlockMsg. When __runOriginal is already
            /// false, an earlier prefix has skipped it and that choice is kept.
            /// </summary>
            [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
            [HarmonyPrefix]
            static bool Unlock(MessageHud __instance, Sprite icon, string topic, string description, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!UnlockRows || Localization.instance == null) return true;

                // The Feed is given a localizer, a log writer that calls the reflected AddLog on
                // this hud, and the label for new build pieces.
                Feed.RecordUnlock(topic, description, Time.unscaledTime, icon,
                    text => Localization.instance.Localize(text),
                    text => _addLog.Invoke(__instance, new object[] { text }),
                    Word("mw_new_build_pieces", "New build pieces", "msg_newpieces"));
                return false;
            }

            /// <summary>
            /// Notices already in the native queue are drained into the Feed and the native count
            /// is reset, so the original updater has nothing left to show. When the rows are not
            /// taking over, pending notices go back first and the original runs.
            /// </summary>
            [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg")]
            [HarmonyPrefix]
            static bool UpdateUnlocks(MessageHud __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!UnlockRows) { ReturnPendingUnlocks(); return true; }

                while (__instance.m_unlockMsgQueue.Count > 0)
                {
                    MessageHud.UnlockMsg msg = __instance.m_unlockMsgQueue.Dequeue();
                    Feed.AddUnlock(msg.m_topic, msg.m_description, Time.unscaledTime, msg.m_icon, null, null);
                }
                __instance.m_unlockMsgCount = 0;
                return false;
            }

            /// <summary>
            /// Only top-left messages are handled, and a message hidden by the user's HUD setting
            /// is left to the game.
            /// </summary>
            [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
            [HarmonyPrefix]
            static bool ShowMessage(MessageHud __instance,
                MessageHud.MessageType type, string text, int amount, Sprite icon,
                bool showDespiteHiddenHUD, bool log, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (type != MessageHud.MessageType.TopLeft) return true;

                if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return true;

                // While the rows take over, messages ending in the new-log marker are kept off
                // screen but still written to the log when asked.
                if (UnlockRows && text != null && text.EndsWith(" $inventory_logs_new", StringComparison.Ordinal))
                {
                    if (log) _addLog.Invoke(__instance, new object[] { Localization.instance.Localize(text) });
                    return false;
                }

                // If Take throws, the warning is written once and the original message runs, so
                // the notice is still shown natively.
                try { return !Take(__instance, text, amount, icon, log); }
                catch (Exception ex)
                {
                    MwLog.WarnOnce("pickup.rows", "pickup rows unavailable: " + ex.Message);
                    return true;
                }
            }
        }

        [DefaultExecutionOrder(100)]
        private sealed partial class Rows : MonoBehaviour
        {
            /// <summary>
            /// One view per visible row; Feed rows past the fourth are not drawn.
            /// </summary>
            private readonly View[] _views = new View[4];
            private readonly Vector3[] _corners = new Vector3[4];
            /// <summary>
            /// Time of the previous frame in which the inventory or chat input was open, or -1 when
            /// that frame was not held.
            /// </summary>
            private float _held = -1f;
            /// <summary>
            /// Offset from the parent's top-left corner, used when no hotbar corner is known.
            /// </summary>
            private static readonly Vector2 Fallback = new Vector2(30f, -136f);
            private RectTransform _list;
            // slot -> root
            private readonly GameObject[] _cards = new GameObject[8];
            private readonly RectTransform[] _cardRects = new RectTransform[8];
            /// <summary>
            /// Tracks the native unlock cards hidden while the rows take over, so they can be
            /// restored.
            /// </summary>
            private readonly OverlayParts _nativeCards = new OverlayParts();
            private RectTransform _nativeText;
            private RectTransform _nativeIcon;
            /// <summary>
            /// Original anchored positions of the native text and icon, put back by RestoreNative.
            /// </summary>
            private Vector2 _textPosition;
            private Vector2 _iconPosition;

            private Canvas _canvas;

            private sealed class View
            {
                public RectTransform Rt;
                public CanvasGroup Group;
                public GameObject Accent;
                public Image Icon;
                public TMP_Text Text;
                public TMP_Text Amount;
                public TMP_Text New;
            }

            /// <summary>
            /// Deepest lower edge among active native unlock-card backgrounds, checking at most
            /// eight slots. The Find result is cached per slot and looked up again only when the
            /// slot holds a different GameObject.
            /// </summary>
            private float? CardsBottom()
            {
                // The local list replaces this message; leave the unread native frame alone.
                if (UnlockRows) return null;
                // Vanilla list. Only the visible slots extend the stack.
                var list = MessageHud.instance != null ? MessageHud.instance.m_unlockMessages : null;
                if (list == null) return null;
                float? bottom = null;
                for (int i = 0; i < list.Count && i < _cards.Length; i++)
                {
                    GameObject root = list[i];
                    if (root == null)
                    {
                        _cards[i] = null;
                        _cardRects[i] = null;
                        continue;
                    }
                    if (_cards[i] != root)
                    {
                        _cards[i] = root;
                        _cardRects[i] = root.transform.Find("UnlockMessage/bkg") as RectTransform;
                    }
                    RectTransform bkg = _cardRects[i];
                    if (bkg == null || !bkg.gameObject.activeInHierarchy) continue;
                    float card = TopDepth(bkg, true);
                    if (bottom == null || card > bottom.Value) bottom = card;
                }
                return bottom;
            }
            internal void RestoreNative()
            {
                if (_nativeText != null) _nativeText.anchoredPosition = _textPosition;
                if (_nativeIcon != null) _nativeIcon.anchoredPosition = _iconPosition;
                _nativeText = _nativeIcon = null;
            }

            /// <summary>
            /// Moves the native message text and icon so that their top sits at the given depth.
            /// The shift is measured from where they are now, so after the first move it drops
            /// under the 0.1-unit threshold and nothing moves until the target changes.
            /// </summary>
            private void PlaceNative(float top)
            {
                // Reference identity catches a GameObject re-created at the same fields.
                MessageHud hud = MessageHud.instance;
                RectTransform text = hud != null && hud.m_messageText != null ? hud.m_messageText.rectTransform : null;
                RectTransform icon = hud != null && hud.m_messageIcon != null ? hud.m_messageIcon.rectTransform : null;

                // When the hud re-creates these components, the old ones get their positions
                // restored and the new ones have their starting positions saved.
                if (text != _nativeText || icon != _nativeIcon)
                {
                    RestoreNative();
                    _nativeText = text;
                    _nativeIcon = icon;
                    if (text != null) _textPosition = text.anchoredPosition;
                    if (icon != null) _iconPosition = icon.anchoredPosition;
                }
                if (text == null || !text.gameObject.activeInHierarchy) return;

                float messageTop = TopDepth(text, false);
                if (icon != null)
                    messageTop = Mathf.Min(messageTop, TopDepth(icon, false));
                // The depth difference is converted through the list's parent to a world-space
                // vector, because position is in world space.
                Vector3 shift = _list.parent.TransformVector(new Vector3(0f, messageTop - top, 0f));
                if (shift.sqrMagnitude < 0.01f) return;

                text.position += shift;
                if (icon != null) icon.position += shift;
            }

            /// <summary>
            /// The list is anchored top-left, starts at the fallback offset and is 420 by 208;
            /// LateUpdate later resizes and moves it.
            /// </summary>
            private void Awake()
            {
                var row = new GameObject("Rows", typeof(RectTransform));
                row.transform.SetParent(transform, false);
                _list = (RectTransform)row.transform;
                _list.anchorMin = _list.anchorMax = _list.pivot = new Vector2(0f, 1f);
                _list.anchoredPosition = Fallback;
                _list.sizeDelta = new Vector2(420f, 208f);
                for (int i = 0; i < _views.Length; i++) _views[i] = Make(i);
            }

            /// <summary>
            /// Default layout is one row every 52 units at a height of 48, with the icon at x 8,
            /// text at x 54 and 218 wide, and the amount right-aligned in 72. LateUpdate overrides
            /// the row position, size and text width each frame.
            /// </summary>
            private View Make(int i)
            {
                var go = new GameObject("Row" + i, typeof(RectTransform));
                go.transform.SetParent(_list, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(0f, -i * 52f);
                rt.sizeDelta = new Vector2(420f, 48f);
                var v = new View { Rt = rt, Group = go.AddComponent<CanvasGroup>() };
                v.Group.interactable = v.Group.blocksRaycasts = false;

                RectTransform card = HudShell.Stretch("NoticeCard", rt);
                HudShell.Box(card, Theme.PanelHud, Theme.Border, Theme.RadiusTip, 1f);
                var accent = Parts.Round("Accent", card,
                    ShapeMath.ClampRadius(Theme.Radius, 3f, AccentHeight));
                accent.color = Theme.Accent;
                Parts.Left(accent.rectTransform, 1f, AccentWidth, AccentHeight);
                v.Accent = accent.gameObject;

                RectTransform item = Parts.Rect("Item", rt);
                Parts.Left(item, 8f, 36f, 36f);
                v.Icon = Parts.Flat("Icon", item);
                Parts.Stretch(v.Icon.rectTransform);
                v.Icon.preserveAspect = true;

                v.Amount = Label(go.transform, "Amount", 20f, Theme.Text);
                Theme.NormalizeText(v.Amount);
                v.Amount.alignment = TextAlignmentOptions.MidlineRight;
                Parts.Right(v.Amount.rectTransform, 8f, 72f, 36f);
                v.Text = Label(go.transform, "Text", 20f, Theme.Text);
                Theme.NormalizeText(v.Text);
                // Built always and positioned per frame.
                v.New = Label(go.transform, "New", 14f, Theme.Accent);
                v.New.text = Word("mw_pickup_new", "New");
                Theme.NormalizeText(v.New);
                v.New.gameObject.SetActive(false);
                Parts.Left(v.Text.rectTransform, 54f, 218f, 36f);
                v.Text.overflowMode = TextOverflowModes.Ellipsis;
                go.SetActive(false);
                return v;
            }

            private static TMP_Text Label(Transform parent, string name,
                float size, Color color)
            {
                TextMeshProUGUI t = HudText.Create(parent, name, "", false);
                t.fontSize = size;
                t.color = color;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.enableWordWrapping = false;
                HudText.Shadow(t);
                return t;
            }

            /// <summary>
            /// Also clears the static _rows, but only when it still points to this instance.
            /// </summary>
            private void OnDestroy()
            {
                RestoreNative();
                _nativeCards.Restore();
                StackBottomScreen = null;
                if (_rows == this) _rows = null;
            }

            private void OnDisable() { _nativeCards.Restore(); StackBottomScreen = null; }

            private void LateUpdate()
            {
                // Native cards are hidden only while the rows take over; in every other case they
                // are restored.
                if (UnlockRows && MessageHud.instance != null)
                {
                    foreach (GameObject card in MessageHud.instance.m_unlockMessages)
                        if (card != null) _nativeCards.Hide(card.transform);
                }
                else _nativeCards.Restore();
                float now = Time.unscaledTime;
                bool held = InventoryGui.IsVisible() || HudChat.InputOpen;
                // On each consecutive held frame the Feed is given the current time and the
                // previous held time, so the pause covers the whole span the inventory or chat is
                // open.
                if (held && _held >= 0f) Feed.Pause(now, _held);
                if (UnlockRows)
                {
                    // Expiry runs while not held and on the first held frame only; when the rows
                    // are not taking over, unlocks go back to the native queue.
                    if (!held || _held < 0f) Feed.Expire(now);
                }
                else
                    ReturnPendingUnlocks();
                _held = held ? now : -1f;

                var parent = (RectTransform)_list.parent;
                Vector2 at = Fallback;
                var corner = HudParts.HotbarCorner;
                // Without a hotbar corner the stack starts at depth 126, which is 136 minus 10.
                float above = -Fallback.y - 10f;
                if (corner != null)
                {
                    Vector3 local = parent.InverseTransformPoint(corner.Value);
                    above = parent.rect.yMax - local.y;
                    at.x = local.x - parent.rect.xMin;
                }
                float gainsTop = PickupFeed.Below(above);
                float reservedWidth = HudLayoutRules.LeftWidth(parent.rect.width, at.x, 420f);
                _list.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, reservedWidth);
                at.y = -gainsTop;
                // The list is moved only when it drifts by more than 0.5 units.
                if ((_list.anchoredPosition - at).sqrMagnitude > 0.25f)
                    _list.anchoredPosition = at;

                IList<PickupFeed.Row> rows = Feed.Rows;
                float bottom = gainsTop;
                for (int i = 0; i < _views.Length; i++)
                {
                    View v = _views[i];
                    // All rows are hidden while the inventory or chat is open.
                    bool on = Active && _held < 0f && i < rows.Count;
                    if (v.Rt.gameObject.activeSelf != on) v.Rt.gameObject.SetActive(on);
                    if (!on) continue;

                    PickupFeed.Row r = rows[i];
                    v.Rt.anchoredPosition = new Vector2(0f, -PickupFeed.Top(rows, i));
                    v.Rt.sizeDelta = new Vector2(reservedWidth, PickupFeed.Height(r) - 4f);
                    v.Accent.SetActive(PickupFeed.IsSkill(r));
                    string rowText = r.Name ?? "";
                    if (v.Text.text != rowText) v.Text.text = rowText;
                    if (v.New.gameObject.activeSelf != r.New) v.New.gameObject.SetActive(r.New);
                    float badge = r.New ? Mathf.Min(80f, v.New.preferredWidth) : 0f;
                    // Example: with reservedWidth 420, an ordinary row gets min(218, 278) = 218
                    // and an unlock row gets min(358, 358) = 358. A new badge 40 wide then lowers
                    // 218 to 172.
                    float textLimit = Mathf.Max(0f, Mathf.Min(r.Unlock ? 358f : 218f,
                        reservedWidth - (r.Unlock ? 62f : 142f)) - (r.New ? badge + 6f : 0f));
                    v.Text.rectTransform.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Horizontal, textLimit);
                    if (r.New)
                        Parts.Left(v.New.rectTransform,
                            54f + Mathf.Min(v.Text.preferredWidth, textLimit) + 6f,
                            badge, 36f);
                    string amount = PickupFeed.AmountText(r);
                    if (v.Amount.text != amount) v.Amount.text = amount;

                    var icon = r.Icon as Sprite;
                    if (v.Icon.sprite != icon) v.Icon.sprite = icon;
                    v.Icon.enabled = icon != null;
                    v.Group.alpha = PickupFeed.Alpha(now - r.Born);
                    // After the loop, bottom holds the lower edge of the last shown row; with no
                    // rows, stackBottom falls back to 10 above gainsTop.
                    bottom = gainsTop + PickupFeed.Top(rows, i) + PickupFeed.Height(r);
                }
                float stackBottom = bottom > gainsTop ? bottom : gainsTop - 10f;

                if (_canvas == null) _canvas = GetComponentInParent<Canvas>();
                // An overlay canvas converts points with a null camera; other render modes use the
                // canvas's world camera.
                Camera cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? _canvas.worldCamera : null;
                Vector3 spot = parent.TransformPoint(
                    new Vector3(parent.rect.xMin, parent.rect.yMax - stackBottom, 0f));
                StackBottomScreen = RectTransformUtility.WorldToScreenPoint(cam, spot).y;

                // Native text goes below whichever is lower, the local stack or the visible native
                // unlock cards.
                float? native = CardsBottom();
                if (native != null && native.Value > stackBottom) stackBottom = native.Value;
                PlaceNative(PickupFeed.Below(stackBottom));
            }
        }
    }
}
