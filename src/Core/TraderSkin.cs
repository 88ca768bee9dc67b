/*
 * Replaces the native trader window with a custom panel, while the native StoreGui still does the
 * buying, stock and payment. Harmony postfixes on StoreGui Show and Hide, a prefix on its
 * OnDestroy, and the VanillaSkin.Switched event attach or remove a single Driver component, kept
 * in _driver, on the store object. The Driver builds the panel and hides the native panel and its
 * input. Every quarter second it compares trader stock and sellable inventory with cached copies,
 * rebuilding rows on change and otherwise refreshing totals. Buying calls the native OnBuyItem
 * once per bundle; selling goes through the static Sell, which adds coins, removes the item and
 * rolls both back through TraderSaleRules when a step fails.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// Merchant owns trading rules, stock refresh and payment. Cyribex observes that
    /// native transaction and replaces only its interface. Vanilla panel cannot run hidden.
    /// </summary>
    public static class TraderSkin
    {
        /// <summary>
        /// The one live Driver. Attach refuses to add a second one while this is set, and Close
        /// clears it.
        /// </summary>
        static Driver _driver;

        /// <summary>
        /// Patches first. If any patch throws, every patch from this Harmony id is removed and
        /// nothing else is registered, so the event subscription and ledger entry exist only when
        /// the hooks are in place.
        /// </summary>
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.traderskin");
            try { harmony.PatchAll(typeof(Patches)); }
            catch (Exception e)
            {
                harmony.UnpatchSelf();
                MwLog.WarnOnce("trader-panel-init", "Trader panel unavailable: " + LedgerRules.Reason(e));
                return;
            }
            LedgerTrack.Patch(harmony, "trader panel");
            VanillaSkin.Switched += Follow;
            // The ledger callback undoes the event subscription and closes any open panel.
            Ledger.Add("trader panel", delegate
            {
                VanillaSkin.Switched -= Follow;
                Close();
            });
        }

        /// <summary>
        /// Reacts to the skin being switched. Off removes the panel. On attaches to the current
        /// store instance, which Attach ignores when the native window is not showing.
        /// </summary>
        static void Follow()
        {
            if (!VanillaSkin.On) { Close(); return; }
            Attach(StoreGui.instance);
        }

        /// <summary>
        /// Ends the driver's panel and restores native UI, then destroys the component. Destroying
        /// it triggers Driver.OnDestroy, which calls Driver.Close a second time, so that method
        /// runs twice here.
        /// </summary>
        static void Close()
        {
            if (_driver != null)
            {
                _driver.Close();
                UnityEngine.Object.Destroy(_driver);
            }
            _driver = null;
        }

        /// <summary>
        /// Attaches only when a native store window is actually open and the skin is on, and never
        /// in batch mode, where there is no UI.
        /// </summary>
        static void Attach(StoreGui store)
        {
            if (Application.isBatchMode || !VanillaSkin.On || store == null || !store.m_rootPanel.activeSelf) return;
            // Show can fire again while the window is open; the existing driver keeps its state.
            if (_driver != null) return;
            // The build runs through OverlayRules.TryBuild with Close and Failed as its other
            // callbacks, so a failed build is paired with teardown and a single logged warning.
            OverlayRules.TryBuild(delegate
            {
                _driver = store.gameObject.AddComponent<Driver>();
                _driver.Store = store;
                _driver.Build();
            }, Close, Failed);
        }

        /// <summary>
        /// WarnOnce uses a fixed key, so repeated failures log one warning.
        /// </summary>
        static void Failed(Exception error)
        {
            MwLog.WarnOnce("trader-panel", "Trader panel unavailable: " + LedgerRules.Reason(error));
        }

        /// <summary>
        /// Lives on the StoreGui object for as long as the custom panel is shown. Everything it
        /// draws is rebuilt from the trader and the local player's inventory.
        /// </summary>
        sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// _native and _input remember what Suppress hid, so Close can restore the native panel
            /// and its input state.
            /// </summary>
            readonly OverlayParts _native = new OverlayParts();
            readonly PresentationJournal _input = new PresentationJournal();
            internal StoreGui Store;
            KitPanel _panel;
            KitList _list;
            KitStepper _count;
            KitTab _buyTab;
            KitTab _sellTab;
            KitButton _action;
            KitButton _all;
            TMP_Text _coins;
            TMP_Text _stockNote;
            /// <summary>
            /// Current buy and sell selections, kept across rebuilds while they are still present.
            /// </summary>
            Trader.TradeItem _buy;
            ItemDrop.ItemData _sell;
            bool _selling;
            /// <summary>
            /// Next unscaled time at which Update may refresh.
            /// </summary>
            float _next;
            readonly List<ItemDrop.ItemData> _sellable = new List<ItemDrop.ItemData>();
            /// <summary>
            /// _rows, _prices and _slots are parallel to _sellable when selling and to _stock when
            /// buying; RefreshTotals indexes all of them with one index.
            /// </summary>
            readonly List<KitRow> _rows = new List<KitRow>();
            readonly List<TMP_Text> _prices = new List<TMP_Text>();
            readonly List<KitSlot> _slots = new List<KitSlot>();
            List<Trader.TradeItem> _stock = new List<Trader.TradeItem>();

            /// <summary>
            /// Counts coins by the coin prefab's shared name, so every coin stack in the inventory
            /// is summed.
            /// </summary>
            int Coins { get { return Player.m_localPlayer.GetInventory().CountItems(Store.m_coinPrefab.m_itemData.m_shared.m_name); } }

            /// <summary>
            /// How many bundles of a trade the inventory can take. Free room in partial stacks of
            /// the same name, quality and current world level is summed. It is then passed to
            /// TraderRules.BundlesThatFit with the empty slot count, the max stack and the bundle
            /// size capped at one stack. Max stack 50 with held stacks of 30 and 50 gives room 20.
            /// A trade without a prefab returns int.MaxValue, so space never limits it.
            /// </summary>
            static int Fits(Trader.TradeItem trade)
            {
                if (trade == null || trade.m_prefab == null) return int.MaxValue;
                ItemDrop.ItemData item = trade.m_prefab.m_itemData;
                int maximum = item.m_shared.m_maxStackSize;
                Inventory inventory = Player.m_localPlayer.GetInventory();
                int room = 0;
                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                    if (held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality
                        && held.m_worldLevel == Game.m_worldLevel && held.m_stack < maximum)
                        room += maximum - held.m_stack;
                return TraderRules.BundlesThatFit(room, inventory.GetEmptySlots(), maximum, Math.Min(trade.m_stack, maximum));
            }

            /// <summary>
            /// Builds the panel at the top left, the header coin counter, the tab row with stock
            /// note, the row list and the footer controls. It fills the rows before hiding the
            /// native window, so native UI is suppressed only once the replacement exists.
            /// </summary>
            internal void Build()
            {
                _panel = Kit.Panel(Root.Transform,
                    (Store.m_trader != null ? Localize(Store.m_trader.m_name) : Lang.T("core.trader", "Trader")),
                    TraderRules.PanelWidth);
                RectTransform rect = (RectTransform)_panel.transform;
                rect.pivot = new Vector2(0, 1);
                rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
                rect.anchoredPosition = new Vector2(40, -56);
                _coins = Price(_panel.HeadEnd);

                RectTransform row = Parts.Rect("Tabs", _panel.Content);
                Parts.Row(row.gameObject, 0, TextAnchor.MiddleLeft);
                KitTabStrip tabs = Kit.TabStrip(row);
                _buyTab = tabs.Tab(Lang.T("core.buy", "Buy"), delegate { Switch(false); });
                _sellTab = tabs.Tab(Lang.T("core.sell", "Sell"), delegate { Switch(true); });
                // The flexible spacer pushes the stock note to the right end of the tab row.
                Parts.Size(Parts.Rect("Space", row).gameObject, 1, 1).flexibleWidth = 1;
                _stockNote = Kit.Label(row, "Stock", "");
                _stockNote.fontSize = Theme.TextSize(TextRole.Meta);
                _stockNote.color = Theme.TextDim;

                _list = Kit.List(_panel.Content, 456);
                _list.Bare = true;

                // The stepper starts at 1 within the range 1..1; RefreshTotals sets the real range
                // on every refresh.
                _count = Kit.Stepper(_panel.Foot, 1, 1, 1, delegate { RefreshTotals(); }, "Max");
                Parts.Size(Parts.Rect("Space", _panel.Foot).gameObject, 1, 1).flexibleWidth = 1;
                _all = Kit.Button(_panel.Foot, Lang.T("core.sell_all", "Sell all"), SellAll);
                _action = Kit.Button(_panel.Foot, Lang.T("core.buy", "Buy"), Transact, true);
                // Labels are runtime data; bounded text never expands a transaction panel.
                _action.Fit = true;
                _all.Fit = true;
                Rebuild();
                Suppress();
            }

            /// <summary>
            /// Hides the native panel's visuals and makes its CanvasGroup ignore clicks. The
            /// original raycast and interactable flags are captured first so the restore delegate
            /// can put them back. That delegate checks group for null because the native panel may
            /// already be destroyed when restore runs.
            /// </summary>
            void Suppress()
            {
                _native.Hide(Store.m_rootPanel.transform);
                CanvasGroup group = Store.m_rootPanel.GetComponent<CanvasGroup>();
                bool rays = group.blocksRaycasts, interact = group.interactable;
                _input.Hide(group,
                    delegate
                    {
                        if (group != null) { group.blocksRaycasts = rays; group.interactable = interact; }
                    },
                    delegate { group.blocksRaycasts = false; group.interactable = false; });
            }

            /// <summary>
            /// Deactivates before Destroy because Unity destroys at frame end, so the panel
            /// disappears at once. Then restores input and native visuals. A second call finds
            /// _panel null and skips the destroy step.
            /// </summary>
            internal void Close()
            {
                if (_panel != null)
                {
                    _panel.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(_panel.gameObject);
                }
                _panel = null;
                _input.Restore();
                _native.Restore();
            }

            void OnDestroy() { Close(); }

            /// <summary>
            /// As soon as the store, trader, skin, native window or local player goes away, this
            /// closes the whole skin, which destroys this component. Otherwise it refreshes at most
            /// four times a second using unscaled time, so it still runs when time scale is zero.
            /// </summary>
            void Update()
            {
                if (Store == null || Store.m_trader == null || !VanillaSkin.On || !Store.m_rootPanel.activeSelf || Player.m_localPlayer == null)
                {
                    TraderSkin.Close();
                    return;
                }
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.25f;
                OverlayRules.TryBuild(Refresh, TraderSkin.Close, TraderSkin.Failed);
            }

            /// <summary>
            /// Compares the trader's current offers with the cached _stock pairwise by Same. On the
            /// sell tab it also compares the valuable non-coin items with _sellable by reference
            /// and order. Any difference rebuilds the rows; otherwise only prices, counts and
            /// buttons are updated.
            /// </summary>
            void Refresh()
            {
                List<Trader.TradeItem> current = Store.m_trader.GetAvailableItems();
                bool changed = current.Count != _stock.Count;
                for (int i = 0; !changed && i < current.Count; i++)
                    changed = !Same(current[i], _stock[i]);
                if (_selling)
                {
                    var sellableNow = new List<ItemDrop.ItemData>();
                    Player.m_localPlayer.GetInventory().GetValuableItems(sellableNow);
                    sellableNow.RemoveAll(IsCoin);
                    changed |= sellableNow.Count != _sellable.Count;
                    for (int i = 0; !changed && i < sellableNow.Count; i++) changed = sellableNow[i] != _sellable[i];
                }
                if (changed) { Rebuild(); return; }
                RefreshTotals();
            }

            /// <summary>
            /// Coins are kept out of the sell list by shared name.
            /// </summary>
            bool IsCoin(ItemDrop.ItemData item)
            {
                return item.m_shared.m_name == Store.m_coinPrefab.m_itemData.m_shared.m_name;
            }

            /// <summary>
            /// Offer identity used to match cached and current stock. Two null offers count as
            /// different, and a change in price, stack, keys or season counts as a different offer.
            /// </summary>
            static bool Same(Trader.TradeItem a, Trader.TradeItem b)
            {
                return a != null && b != null && a.m_prefab == b.m_prefab && a.m_name == b.m_name
                    && a.m_price == b.m_price && a.m_stack == b.m_stack
                    && a.m_buyKey == b.m_buyKey && a.m_incrementKey == b.m_incrementKey
                    && TraderPresentation.Season(a) == TraderPresentation.Season(b);
            }

            /// <summary>
            /// Changing tabs resets the count to 1 and redraws every row.
            /// </summary>
            void Switch(bool sell)
            {
                _selling = sell;
                _count.Value = 1;
                Rebuild();
            }

            /// <summary>
            /// Destroys the old rows, deactivating them first so they vanish this frame. Then
            /// clears the parallel lists and reloads stock and sellable items.
            /// </summary>
            void Rebuild()
            {
                foreach (Transform child in _list.Content)
                {
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                _rows.Clear(); _prices.Clear(); _slots.Clear();
                _stock = Store.m_trader.GetAvailableItems();
                _sellable.Clear();
                Player.m_localPlayer.GetInventory().GetValuableItems(_sellable);
                _sellable.RemoveAll(IsCoin);
                _buyTab.Open = !_selling;
                _sellTab.Open = _selling;
                // The stock note names the season of the first seasonal offer and counts all
                // seasonal offers. With none, it is empty on the buy tab.
                List<Trader.TradeItem> seasonal = _stock.FindAll(item => !string.IsNullOrEmpty(TraderPresentation.Season(item)));
                _stockNote.text = _selling
                    ? Lang.T("core.in_your_bag", "{0} in your bag", _sellable.Count)
                    : (seasonal.Count > 0
                        ? Lang.T("core.season_stock", "{0} stock · {1}", TraderPresentation.Season(seasonal[0]), seasonal.Count)
                        : "");
                _all.gameObject.SetActive(_selling);

                if (_selling)
                {
                    // Keeps the sell selection if the same item object is still carried. Otherwise
                    // it selects the first item, or null when nothing can be sold.
                    if (!_sellable.Contains(_sell)) _sell = _sellable.Count > 0 ? _sellable[0] : null;
                    foreach (ItemDrop.ItemData carried in _sellable)
                    {
                        // Each row's click handler captures its own item, selects it, resets the
                        // count to 1 and refreshes totals.
                        ItemDrop.ItemData captured = carried;
                        AddRow(Localize(carried.m_shared.m_name), ItemIcons.Get(carried), delegate {
                            _sell = captured; _count.Value = 1; RefreshTotals(); },
                            carried.m_stack, carried);
                        Kit.ItemTooltip(_rows[_rows.Count - 1], carried);
                    }
                }
                else
                {
                    // The buy selection is matched by Same, so an equal offer in the reloaded
                    // stock keeps the selection even if it is a different object. Otherwise it
                    // falls back to the first offer, or null.
                    _buy = _stock.Find(item => Same(item, _buy))
                        ?? (_stock.Count > 0 ? _stock[0] : null);
                    foreach (Trader.TradeItem trade in _stock)
                    {
                        Trader.TradeItem captured = trade;
                        string name = trade.m_prefab != null ? trade.m_prefab.m_itemData.m_shared.m_name : trade.m_name;
                        // Buy rows pass count 0 so the slot shows no count; a bundle size above 1
                        // goes into the label as ×n instead.
                        AddRow(Localize(name) + (trade.m_stack > 1 ? " ×" + trade.m_stack : ""),
                            trade.m_icon != null ? trade.m_icon : ItemIcons.Default(trade.m_prefab), delegate {
                            _buy = captured; _count.Value = 1; RefreshTotals(); },
                            0, trade.m_prefab != null ? trade.m_prefab.m_itemData : null);
                        _rows[_rows.Count - 1].SetSub(TraderPresentation.Season(trade), false);
                        if (trade.m_prefab != null) Kit.ItemTooltip(_rows[_rows.Count - 1], trade.m_prefab.m_itemData);
                        // Offers without a prefab get no item tooltip. When they carry tooltip
                        // text, a UITooltip component is added by reflection: it copies the
                        // tooltip prefab from the native list element template and sets the
                        // localized text, with the offer name as topic. Nothing is added if the
                        // template has no UITooltip.
                        if (trade.m_prefab == null && !string.IsNullOrEmpty(trade.m_tooltip))
                        {
                            Type tooltip = AccessTools.TypeByName("UITooltip");
                            Component existing = Store.m_listElement.GetComponentInChildren(tooltip, true);
                            if (existing != null)
                            {
                                Component copy = _rows[_rows.Count - 1].gameObject.AddComponent(tooltip);
                                var source = AccessTools.Field(tooltip, "m_tooltipPrefab");
                                var text = AccessTools.Field(tooltip, "m_text");
                                var topic = AccessTools.Field(tooltip, "m_topic");
                                source.SetValue(copy, source.GetValue(existing));
                                text.SetValue(copy, Localize(trade.m_tooltip));
                                topic.SetValue(copy, Localize(name));
                            }
                        }
                    }
                }
                RefreshTotals();
            }

            /// <summary>
            /// Returns the key unchanged while localization is unavailable.
            /// </summary>
            static string Localize(string value)
            {
                return Localization.instance == null ? value : Localization.instance.Localize(value);
            }

            /// <summary>
            /// Adds one 46 high row with a 40 slot and a price label. It appends to _rows, _slots
            /// and _prices together, so their indexes stay aligned with the list being drawn.
            /// </summary>
            void AddRow(string label, Sprite icon, Action click, int count = 0, ItemDrop.ItemData item = null)
            {
                KitRow row = _list.AddRow(label);
                row.OnClick = click;
                Parts.Size(row.gameObject, 0, 46);
                KitSlot slot = Kit.Slot(row.Lead, SlotSize.S40);
                slot.Icon = icon;
                slot.BindSockets(item);
                if (item != null) Kit.ItemTooltip(row, item);
                // A count of 0 leaves the slot's count untouched.
                if (count > 0) slot.Count = count;
                _slots.Add(slot);
                _rows.Add(row);
                _prices.Add(Price(row.Slot));
            }

            /// <summary>
            /// Builds a right-aligned group of a coin glyph and an amount under parent, and returns
            /// the amount text for later updates.
            /// </summary>
            static TMP_Text Price(Transform parent)
            {
                RectTransform group = Parts.Rect("Price", parent);
                Parts.Row(group.gameObject, TraderRules.CoinGap, TextAnchor.MiddleRight);
                Image coin = Parts.Flat("Coin", group);
                coin.sprite = Glyphs.Get("coin");
                coin.color = Theme.Accent;
                Parts.Size(coin.gameObject, TraderRules.CoinSize, TraderRules.CoinSize);
                TMP_Text text = Kit.Label(group, "Amount", "");
                text.alignment = TextAlignmentOptions.Right;
                text.color = Colour(PriceTone.Text);
                return text;
            }

            /// <summary>
            /// Only PriceTone.Bad gets the bad colour; every other tone uses the normal text
            /// colour.
            /// </summary>
            static Color Colour(PriceTone tone)
            {
                return tone == PriceTone.Bad ? Theme.Bad : Theme.Text;
            }

            /// <summary>
            /// Recomputes everything that depends on coins, selection and count, without rebuilding
            /// rows.
            /// </summary>
            void RefreshTotals()
            {
                if (_panel == null || Player.m_localPlayer == null) return;
                int coins = Coins;
                _coins.text = TraderRules.Coins(coins);
                // Bundles per full stack of the selected offer, at least 1. Max stack 50 with a
                // bundle of 20 gives 2; a bundle larger than the stack, or no prefab, gives 1.
                int maximum = _buy != null && _buy.m_prefab != null
                    ? Math.Max(1, _buy.m_prefab.m_itemData.m_shared.m_maxStackSize / Math.Max(1, _buy.m_stack))
                    : 1;
                // Selling allows up to the selected stack. Buying asks TraderRules.MaxBuy, which
                // also receives whether the offer is an item and how many bundles fit. A zero
                // result disables the stepper, whose upper bound still stays 1.
                int maxCount = _selling
                    ? (_sell != null ? _sell.m_stack : 0)
                    : (_buy != null ? TraderRules.MaxBuy(_buy.m_price, coins, maximum, _buy.m_prefab != null, Fits(_buy)) : 0);
                _count.SetRange(1, Math.Max(1, maxCount));
                _count.Interactable = maxCount > 0;
                _count.MaxVisible = _selling;
                // Relies on rows being parallel to _sellable or _stock from the last Rebuild. Sell
                // prices are per unit and never dimmed; buy rows dim when the price is not
                // affordable.
                for (int i = 0; i < _rows.Count; i++)
                {
                    int price = _selling ? _sellable[i].m_shared.m_value : _stock[i].m_price;
                    _prices[i].text = _selling ? TraderRules.Each(price) : TraderRules.Coins(price);
                    bool affordable = _selling || TraderRules.Affordable(price, coins);
                    _prices[i].color = Colour(TraderRules.Tone(affordable));
                    _rows[i].Faint = !affordable;
                    if (_selling) _slots[i].Count = _sellable[i].m_stack;
                    _rows[i].Selected = _selling ? _sellable[i] == _sell : _stock[i] == _buy;
                }
                // The total is TraderRules.Sale of the stepper count and the selected unit price,
                // or of 0 with no selection.
                int total = _selling ? TraderRules.Sale(_count.Value, _sell != null ? _sell.m_shared.m_value : 0)
                    : TraderRules.Sale(_count.Value, _buy != null ? _buy.m_price : 0);
                _action.Label = _selling
                    ? Lang.T("core.sell_for", "Sell · {0}", TraderRules.Coins(total))
                    : Lang.T("core.buy_for", "Buy · {0}", TraderRules.Coins(total));
                Parts.Size(_action.gameObject, _selling ? 150 : 200, 38);
                // For buying, the button uses MaxBuy without the space arguments, so it can stay
                // enabled when the inventory is full; Transact then reports the block.
                _action.Interactable = _selling ? maxCount > 0
                    : (_buy != null && TraderRules.MaxBuy(_buy.m_price, coins, maximum) > 0);
                // Summed in long and capped at int.MaxValue for display, so many valuable stacks
                // cannot overflow the label.
                long all = 0;
                foreach (ItemDrop.ItemData item in _sellable) all += (long)item.m_stack * item.m_shared.m_value;
                _all.Label = Lang.T("core.sell_all_for", "Sell all · {0}", TraderRules.Coins((int)Math.Min(int.MaxValue, all)));
                _all.Interactable = all > 0;
            }

            /// <summary>
            /// Buying runs the native OnBuyItem once per requested bundle. Each pass re-finds the
            /// offer in the live stock, since a purchase can change it. It also rechecks coins and
            /// space, so a block shows its message and stops the loop.
            /// </summary>
            void Transact()
            {
                if (_selling)
                {
                    if (_sell != null) Sell(_sell, _count.Value);
                }
                else if (_buy != null)
                {
                    Trader.TradeItem trade = _buy;
                    for (int n = _count.Value, i = 0; i < n; i++)
                    {
                        trade = Store.m_trader.GetAvailableItems().Find(item => Same(item, trade));
                        if (trade == null) break;
                        TraderBuyBlock blocked = TraderRules.Blocked(trade.m_price, Coins, trade.m_prefab != null, Fits(trade));
                        if (blocked != TraderBuyBlock.None)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, TraderRules.BlockMessage(blocked));
                            break;
                        }
                        string itemName = trade.m_prefab != null ? trade.m_prefab.m_itemData.m_shared.m_name : null;
                        int countBefore = itemName != null ? Player.m_localPlayer.GetInventory().CountItems(itemName) : 0;
                        int coinsBefore = Coins;
                        Store.m_selectedItem = trade;
                        Store.OnBuyItem();
                        // If neither coins nor the bought item's count moved, the native purchase
                        // did nothing and the loop stops instead of repeating. For offers without
                        // a prefab, only coins are compared.
                        if (Coins == coinsBefore && (itemName == null || Player.m_localPlayer.GetInventory().CountItems(itemName) == countBefore))
                            break;
                    }
                }
                // Rebuild runs even when nothing was bought, so rows match the inventory.
                Rebuild();
            }

            /// <summary>
            /// Sells each listed stack in full, iterating a copy of _sellable, and stops at the
            /// first refused sale before redrawing.
            /// </summary>
            void SellAll()
            {
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(_sellable))
                    if (!Sell(item, item.m_stack)) break;
                Rebuild();
            }

            bool Sell(ItemDrop.ItemData item, int count) => TraderSkin.Sell(Store, item, count);
        }

        // Native trader failures must still be visible, so hooks never suppress merchant speech, effects or reasons.
        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Postfixes run after the native Show and Hide, so Attach sees the root panel already
            /// active and Close follows the native hide. The OnDestroy prefix removes the driver
            /// before the store itself goes.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "Show")]
            static void Show(StoreGui __instance) { Attach(__instance); }
            [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "Hide")]
            static void Hide() { Close(); }
            [HarmonyPrefix, HarmonyPatch(typeof(StoreGui), "OnDestroy")]
            static void Destroy() { Close(); }
        }

        /// <summary>
        /// Sells count units of one carried item for coins. It returns false with no change for an
        /// item not in the inventory, an item without value, a coin, a count outside 1..stack, a
        /// total too large for int, or coins that will not fit. Otherwise it snapshots coin stacks
        /// and lets TraderSaleRules.Sell drive Add, Remove and Undo.
        /// </summary>
        public static bool Sell(StoreGui Store, ItemDrop.ItemData item, int count)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            if (!inventory.ContainsItem(item) || item.m_shared.m_value <= 0 || item.m_shared.m_name == Store.m_coinPrefab.m_itemData.m_shared.m_name)
                return false;
            // The product is checked in long first. Count 3 at value 10 gives 30, well in range,
            // while a product above int.MaxValue is refused.
            if (count <= 0 || count > item.m_stack || (long)count * item.m_shared.m_value > int.MaxValue)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return false;
            }
            int value = TraderRules.Sale(count, item.m_shared.m_value);
            ItemDrop coin = Store.m_coinPrefab;
            if (!inventory.CanAddItem(coin.gameObject, value))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return false;
            }
            Func<int> coins = delegate {
                return inventory.CountItems(Store.m_coinPrefab.m_itemData.m_shared.m_name);
            };
            // The coin total, and every existing coin object's stack and cheated flag, are
            // recorded before anything changes, for Undo.
            int before = coins();
            int originalStack = item.m_stack;
            var coinStates = new Dictionary<ItemDrop.ItemData, KeyValuePair<int, bool>>();
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                if (held.m_shared.m_name == Store.m_coinPrefab.m_itemData.m_shared.m_name)
                    coinStates.Add(held, new KeyValuePair<int, bool>(held.m_stack, held.m_cheated));
            // Adds the payment as new coins carrying the sold item's cheated state. It reports
            // success only if the coin total rose by exactly value.
            bool Add()
            {
                inventory.AddItem(coin.name, value, coin.m_itemData.m_quality, coin.m_itemData.m_variant, 0, "", new Vector2i(-1, -1),
                    inventory.ItemCheated(item.m_shared.m_name), false, false);
                return coins() - before == value;
            }
            bool Remove() { return inventory.RemoveItem(item, count); }
            // Exact owned coin objects have no native subtraction; restore their quantity/flags,
            // then restore the sold item without creating new identity.
            void Undo()
            {
                // Edits the list GetAllItems returns. Coin objects absent from the snapshot are
                // dropped, snapshot coins get their old stack and flag back, and the sold item
                // regains its original stack. The item is re-added if removal took it out, and
                // Changed then announces the edit.
                List<ItemDrop.ItemData> all = inventory.GetAllItems();
                all.RemoveAll(entry => entry.m_shared.m_name == Store.m_coinPrefab.m_itemData.m_shared.m_name
                    && !coinStates.ContainsKey(entry));
                foreach (KeyValuePair<ItemDrop.ItemData, KeyValuePair<int, bool>> state in coinStates)
                {
                    state.Key.m_stack = state.Value.Key;
                    state.Key.m_cheated = state.Value.Value;
                }
                item.m_stack = originalStack;
                if (!all.Contains(item)) all.Add(item);
                inventory.Changed(false, false);
            }
            // A failure reported by TraderSaleRules.Sell ends the sale here with false, before any
            // effects, message or trader notification.
            if (!TraderSaleRules.Sell(count, item.m_stack, item.m_shared.m_value, Add, Remove, Undo))
                return false;
            // After a sale, this plays the sell effects, posts the sold message with count, item
            // and value, notifies the trader and refills the native list.
            Store.m_sellEffects.Create(Store.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", count.ToString() + "x" + item.m_shared.m_name, value.ToString()), 0, ItemIcons.Get(item));
            Store.m_trader.OnSold();
            Store.FillList();
            return true;
        }
    }
}
