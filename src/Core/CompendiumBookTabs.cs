/*
 * Builds the compendium's book pages: a two-column view with a virtualized entry list on the left
 * and a detail pane on the right that is filled over several frames. Init registers four tabs with
 * the host, and the host runs Build for each tab; BuildSearch, BuildCatalog and BuildReference
 * build the search, catalog and reference pages through the same Build. Each Page keeps its own
 * query, selection, filter and group choices and UI references, and FillList reads them to rebuild
 * the rows, then schedules the detail. Harmony patches on Player and Localization invalidate the
 * host when discoveries, player or language change, or only refresh the have-counts in open
 * details.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Core {
    internal static class CompendiumBookTabs {
        /// <summary>
        /// Keeps the left column's width in step with the row's width; Unity calls
        /// OnRectTransformDimensionsChange whenever the row's rect resizes, and Set calls it once
        /// so the width applies at once.
        /// </summary>
        internal sealed class ColumnsDriver : MonoBehaviour {
            LayoutElement _list;
            BookKind _kind;
            internal void Set(LayoutElement list, BookKind kind) {
                _list = list;
                _kind = kind;
                OnRectTransformDimensionsChange();
            }
            void OnRectTransformDimensionsChange() {
                float width = ((RectTransform)transform).rect.width;
                // Before Set runs, or before layout has given the row a width, there is nothing
                // useful to compute.
                if (_list == null || width <= 0f) return;
                // Zeroing flexibleWidth cancels the weight that Well gave the left column, so the
                // computed preferred width fixes it and the right well's flexible weight takes the
                // rest.
                _list.flexibleWidth = 0f;
                _list.preferredWidth = CompendiumLayoutRules.ListWidth(width, _kind);
            }
        }
        /// <summary>
        /// One search page is shared by every search build and reads the host's whole index; its
        /// Kind stays at the default value.
        /// </summary>
        static readonly Page SearchPage = new() { Read = () => CompendiumHost.Index };
        /// <summary>
        /// Built-in tab pages are keyed by kind, catalog and reference pages by id; their query,
        /// selection, filter choices and group survive rebuilds until ForgetCatalog or the ledger
        /// action clears them.
        /// </summary>
        static readonly Dictionary<BookKind, Page> Pages = [];
        static readonly Dictionary<string, Page> CatalogPages = [];
        /// <summary>
        /// A non-null Groups marks a reference page: it skips the discovered-only filter and gets
        /// search, filter dropdowns, group chips and a guide. Choices holds one dropdown index per
        /// filter, where 0 means all; Group is 0 for all or g for Groups[g-1]; GroupChips[0] is the
        /// all chip.
        /// </summary>
        sealed class Page {
            public BookKind Kind;
            public Func<List<BookEntry>> Read;
            public (string Name, string Hex)[] Groups;
            public CompendiumFilter[] Filters;
            public int[] Choices;
            public int Group;
            public KitChip[] GroupChips;
            public bool GuideOpen;
            public string GuideTitle;
            public Action<Transform> Guide;
            public string Query = "";
            public string Selected;
            public List<BookEntry> Entries = [];
            public List<string> NewEntries = [];
            public KitList List;
            public RectTransform Detail;
            public KitVirtualList Pool;
            public readonly List<Action> Requirements = [];
            public int DetailRevision;
        }

        internal static void BuildSearch(RectTransform body) {
            // The host's query is copied in before Build so that FillList's view uses it.
            SearchPage.Query = CompendiumHost.Query;
            Build(SearchPage, body);
        }

        internal static void Init() {
            var harmony = new Harmony("miteren.cyribex.core.compendium");
            harmony.PatchAll(typeof(DiscoveryPatches));
            LedgerTrack.Patch(harmony, "compendium discovery");
            Add("recipes", Lang.T("core.recipes", "Recipes"), BookKind.Recipe, CompendiumData.Recipes, () => CompendiumData.ReadRecipes());
            Add("pieces", Lang.T("core.pieces", "Pieces"), BookKind.Piece, CompendiumData.Pieces, () => CompendiumData.ReadPieces());
            Add("conversions", Lang.T("core.conversions", "Conversions"), BookKind.Conversion, CompendiumData.Conversions, () => CompendiumData.ReadConversions());
            Add("items", Lang.T("core.items", "Items"), BookKind.Item, CompendiumData.Items, () => CompendiumData.ReadItems());
            // The ledger action drops every page and the catalog data, so the next build of any
            // page starts from fresh state.
            Ledger.Add("compendium book pages", () => { Pages.Clear(); CatalogPages.Clear(); CompendiumData.ClearCatalog(); });
        }

        /// <summary>
        /// A catalog page is created once per id; a null selection keeps the stored one, so
        /// reopening a catalog returns to its last entry. Passing catalog true lets the column
        /// split follow the first entry's kind.
        /// </summary>
        internal static void BuildCatalog(RectTransform body, string id, string selected) { if (!CatalogPages.TryGetValue(id, out var page)) CatalogPages[id] = page = new() { Read = () => CompendiumHost.Entries(id) }; if (selected != null) page.Selected = selected; Build(page, body, true); }
        internal static void ForgetCatalog(string id) => CatalogPages.Remove(id);
        /// <summary>
        /// Choices are allocated only when the page is first created, so dropdown choices persist,
        /// while the reader, groups, filters and guide are replaced on every call.
        /// </summary>
        internal static void BuildReference(RectTransform body, string id, Func<List<BookEntry>> read, (string Name, string Hex)[] groups, CompendiumFilter[] filters, string guideTitle, Action<Transform> guide) { if (!CatalogPages.TryGetValue(id, out var page)) CatalogPages[id] = page = new() { Choices = new int[filters.Length] }; page.Read = read; page.Groups = groups; page.Filters = filters; page.GuideTitle = guideTitle; page.Guide = guide; Build(page, body, true); }

        static void Add(string id, string label, BookKind kind, Func<List<BookEntry>> read, Func<IEnumerable<BookEntry>> readSteps) {
            var page = new Page { Kind = kind, Read = () => CompendiumHost.Entries(id) };
            Pages[kind] = page;
            // The second callback drops the list, the detail and the entries, so FillList and
            // FillDetail return early until Build runs again.
            CompendiumHost.AddTab(id, label, body => Build(page, body), () => { page.List = null; page.Detail = null; page.Entries = []; }, read, readSteps: readSteps);
        }

        /// <summary>
        /// Null when there is no local player; the rule helpers take this dictionary for favourites
        /// and new-entry state.
        /// </summary>
        static System.Collections.Generic.IDictionary<string, string> CustomData() => Player.m_localPlayer == null ? null : Player.m_localPlayer.m_customData;

        static void Build(Page page, RectTransform body, bool catalog = false) {
            // Ordinary pages show only discovered entries; reference pages show everything their
            // reader returns.
            page.Entries = page.Groups == null ? CompendiumBookRules.Discovered(page.Read()) : page.Read();
            // Only unseen ids are kept, in the reverse of the order Load returns.
            page.NewEntries = NewEntryRules.Load(CustomData()).Where(e => !e.Seen).Reverse().Select(e => e.Id).ToList();
            var stack = new GameObject("Page", typeof(RectTransform));
            stack.transform.SetParent(body, false);
            var layout = stack.AddComponent<VerticalLayoutGroup>(); layout.spacing = 12f; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            var stackSize = stack.AddComponent<LayoutElement>(); stackSize.preferredHeight = stackSize.minHeight = 0f; stackSize.flexibleHeight = 1f; stackSize.minWidth = 0f;
            // On reference pages the columns go inside the browse stack, so hiding browse while
            // the guide is open also hides the list and detail.
            Transform content = page.Groups == null ? stack.transform : BuildReferenceControls(page, stack.transform);
            var row = new GameObject("Columns", typeof(RectTransform));
            row.transform.SetParent(content, false);
            var rowLayout = row.AddComponent<HorizontalLayoutGroup>(); rowLayout.spacing = CompendiumLayoutRules.Spacing; rowLayout.childControlWidth = rowLayout.childControlHeight = true; rowLayout.childForceExpandWidth = false; rowLayout.childForceExpandHeight = true;
            var rowSize = row.AddComponent<LayoutElement>(); rowSize.flexibleHeight = 1f; rowSize.minHeight = rowSize.preferredHeight = 0f; rowSize.minWidth = 0f;
            // Catalog pages leave Kind at its default, so they take their layout kind from the
            // first entry; an empty catalog falls back to the page's own kind.
            var shown = catalog && page.Entries.Count > 0 ? page.Entries[0].Kind : page.Kind;
            // The share splits the row as flexible weights, for example 0.4 for the list well and
            // 0.6 for the detail well, until ColumnsDriver gives the left well a fixed width.
            var share = CompendiumLayoutRules.ListShare(shown);
            var left = Well(row.transform, share); page.List = Kit.List(left, 0f);
            var leftSize = page.List.GetComponent<LayoutElement>(); leftSize.flexibleHeight = 1f;
            var right = Well(row.transform, 1f - share); var detail = Kit.List(right, 0f);
            var rightSize = detail.GetComponent<LayoutElement>(); rightSize.flexibleHeight = 1f;
            page.Detail = detail.Content;
            row.AddComponent<ColumnsDriver>().Set(left.GetComponent<LayoutElement>(), shown);
            // The button exists only in new-only mode; it marks everything seen, empties the local
            // new list and refills so the rows disappear from the view.
            if (CompendiumHost.NewOnly) Kit.Button(left, Lang.T("core.mark_all_seen", "Mark all seen"), () => { NewEntryRules.MarkSeen(CustomData()); page.NewEntries.Clear(); FillList(page); CompendiumHost.RefreshBadges(); }, false).Ghost = true;
            // While the guide is open the list is left empty; closing the guide fills it.
            if (!page.GuideOpen) FillList(page);
        }

        static Transform BuildReferenceControls(Page page, Transform column) {
            var nav = TipParts.Stack(column, "Catalog navigation", true);
            var search = Kit.Search(nav, Lang.T("core.catalog_search", "Search this catalog"), query => { page.Query = query; FillList(page); });
            search.Query = page.Query;
            var browse = TipParts.Stack(column, "Catalog", false);
            browse.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            var filters = TipParts.Stack(browse, "Filters", true);
            // The loop index is copied because the lambda would otherwise capture the shared loop
            // variable and see its final value.
            for (var f = 0; f < page.Filters.Length; f++) {
                var slot = f;
                var filter = page.Filters[f];
                // The all label takes dropdown index 0, so option i of the filter sits at index
                // i+1.
                var names = new[] { filter.AllLabel }.Concat(filter.Options).ToArray();
                Kit.Dropdown(filters, names, page.Choices[slot], index => { page.Choices[slot] = index; FillList(page); }).FillWidth = true;
            }
            var groups = Kit.Wrap(browse); groups.gameObject.name = "Catalog groups";
            page.GroupChips = new KitChip[page.Groups.Length + 1];
            // A swatch is added and moved before the label only when the hex string parses as a
            // colour.
            void AddGroup(int index, string name, string hex) { var chip = Kit.Chip(groups.transform, name, () => { page.Group = index; FillList(page); }); page.GroupChips[index] = chip; if (ColorUtility.TryParseHtmlString("#" + hex, out var color)) { var swatch = Kit.Swatch(chip.transform); swatch.color = color; swatch.transform.SetAsFirstSibling(); } }
            AddGroup(0, Lang.T("core.catalog_all_groups", "All groups"), null);
            for (var g = 0; g < page.Groups.Length; g++) AddGroup(g + 1, page.Groups[g].Name, page.Groups[g].Hex);
            var guide = Kit.List(column, 0f);
            var guideSize = guide.GetComponent<LayoutElement>();
            guideSize.flexibleHeight = 1f;
            var button = Kit.Button(nav, page.GuideTitle, null, false);
            button.Ghost = true;
            Action refresh = null;
            // Toggles between browse and guide; the guide's content is cleared and rebuilt every
            // time it opens.
            refresh = () => { browse.gameObject.SetActive(!page.GuideOpen); search.gameObject.SetActive(!page.GuideOpen); guide.gameObject.SetActive(page.GuideOpen); button.Label = page.GuideOpen ? Lang.T("core.catalog_back", "Back to catalog") : page.GuideTitle; if (!page.GuideOpen) return; guide.Clear(); var title = Kit.Label(guide.Content, "Guide title", page.GuideTitle); Theme.StyleText(title, TextRole.Subheading); Kit.WrapText(title); page.Guide(guide.Content); };
            // Closing the guide must refill the list, because Build and the filter callbacks may
            // have run while it was hidden.
            button.OnClick = () => { page.GuideOpen = !page.GuideOpen; refresh(); if (!page.GuideOpen) FillList(page); };
            refresh();
            return browse;
        }

        /// <summary>
        /// A vertical container whose flexibleWidth weight decides its share of the row's width;
        /// zero minimum and preferred sizes let that weight alone decide.
        /// </summary>
        static RectTransform Well(Transform parent, float weight) {
            var well = new GameObject("Well", typeof(RectTransform));
            well.transform.SetParent(parent, false);
            var layout = well.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset();
            layout.spacing = 10f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var size = well.AddComponent<LayoutElement>();
            size.preferredWidth = size.minWidth = 0f;
            size.preferredHeight = size.minHeight = 0f;
            size.flexibleHeight = 1f;
            size.flexibleWidth = weight;
            return (RectTransform)well.transform;
        }

        /// <summary>
        /// The view is rebuilt in order: query, marked-only and favourites, then dropdown filters,
        /// then new-only, then group counts and the group filter, then rows, then selection and the
        /// detail.
        /// </summary>
        static void FillList(Page page) {
            if (page.List == null) return;
            var favourites = CompendiumBookRules.Load(CustomData());
            var entries = CompendiumBookRules.View(page.Entries, page.Query, CompendiumHost.MarkedOnly, favourites, page.Groups != null);
            if (page.Groups != null) {
                for (var f = 0; f < page.Filters.Length; f++) {
                    // Subtracting 1 maps the dropdown index to an option index: 0 (all) becomes -1
                    // and is skipped, 2 matches option 1.
                    var choice = page.Choices[f] - 1;
                    if (choice >= 0) entries.RemoveAll(e => !page.Filters[f].Match(e, choice));
                }
            }
            if (CompendiumHost.NewOnly) entries = CompendiumBookRules.NewView(entries, page.NewEntries);
            if (page.Groups != null) {
                // Counts are taken before the group filter, so each chip shows how many entries
                // choosing it would give; chip 0 shows the total.
                var byGroup = entries.ToLookup(entry => entry.Group, StringComparer.Ordinal);
                for (var g = 0; g < page.GroupChips.Length; g++) { page.GroupChips[g].On = g == page.Group; page.GroupChips[g].SetCount(g == 0 ? entries.Count : byGroup[page.Groups[g - 1].Name].Count()); }
                if (page.Group > 0) entries.RemoveAll(e => e.Group != page.Groups[page.Group - 1].Name);
            }
            var rows = new List<BookEntry>();
            // Reference pages get their rows from ReferenceRows, or a single placeholder when
            // nothing matches. Other pages get a header row whenever an entry's group differs from
            // the previous one, so groups A, A, B give header A, e1, e2, header B, e3. Header rows
            // have a null Id.
            if (page.Groups != null) { rows = CompendiumBookRules.ReferenceRows(entries, page.Groups); if (rows.Count == 0) rows.Add(new() { Name = Lang.T("core.catalog_no_matches", "No matching entries") }); } else { string section = null; foreach (var entry in entries) { if (entry.Group != section) { section = entry.Group; rows.Add(new() { Name = TypographyRules.SectionLabel(section) }); } rows.Add(entry); } }
            // The selection stays while its entry is still in the filtered view; otherwise the
            // first real row is selected, or null when there is none.
            if (page.Selected == null || !entries.Exists(entry => entry.Id == page.Selected))
                page.Selected = rows.Find(entry => entry.Id != null)?.Id;
            page.Pool = page.List.VirtualRows(rows.Count, (row, index) => BindRow(page, row, rows[index]));
            // The entry may be null here, and then the detail build clears the pane and stops.
            page.List.StartCoroutine(DetailAfterLayout(page, entries.Find(entry => entry.Id == page.Selected)));
        }

        static IEnumerator DetailAfterLayout(Page page, BookEntry entry) {
            // The row pool needs a layout pass before the detail is built.
            yield return null;
            // If another click changed the selection during the wait frame, this stale build is
            // skipped.
            if (entry?.Id != page.Selected) yield break;
            FillDetail(page, entry);
            page.Detail.GetComponentInParent<CompendiumHostedPage>()?.FitNow();
        }

        /// <summary>
        /// Rows are pooled and rebound to different entries, so every branch resets what an earlier
        /// binding may have set: the swatch, the meta text, the selection and the click handler.
        /// </summary>
        static void BindRow(Page page, KitRow row, BookEntry entry) {
            row.Label = entry.Name;
            var label = row.transform.Find("Texts/Label").GetComponent<TMP_Text>();
            if (page.Groups == null) CompendiumNames.Bind(label, TextRole.List);
            else { label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis; var nativeSwatch = row.Lead.Find("Category swatch"); if (!string.IsNullOrEmpty(entry.Detail) && entry.Id == null && ColorUtility.TryParseHtmlString("#" + entry.Detail, out var color)) { var swatch = nativeSwatch == null ? Kit.Swatch(row.Lead) : nativeSwatch.GetComponent<Image>(); swatch.gameObject.SetActive(true); swatch.color = color; } else if (nativeSwatch != null) nativeSwatch.gameObject.SetActive(false); }
            // Station level counts appear only on header rows.
            row.Meta = entry.StationLevel > 0 && entry.Id == null ? RowMath.Count(entry.StationLevel) : "";
            if (page.Kind == BookKind.Piece) Kit.HoverName(row, entry.Id == null ? "" : entry.Name);
            row.Slot.gameObject.SetActive(entry.Id != null);
            if (entry.Id == null) {
                row.Selected = false;
                row.OnClick = null;
                return;
            }
            row.Selected = entry.Id == page.Selected;
            // Clicking marks the entry seen, refreshes badges and the pooled rows' highlight, then
            // rebuilds the detail.
            row.OnClick = () => { page.Selected = entry.Id; NewEntryRules.MarkSeen(CustomData(), entry.Id); CompendiumHost.RefreshBadges(); page.Pool.Refresh(); FillDetail(page, entry); };
            // The star button is created the first time a pooled row is bound and reused after
            // that.
            var mark = row.Slot.GetComponentInChildren<KitButton>(); if (mark == null) { Mark(row.Slot, entry.Id, false, null); mark = row.Slot.GetComponentInChildren<KitButton>(); }
            // Explicit navigation lets a controller move right from a row to its star and left
            // back again.
            row.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = mark }; mark.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = row };
            mark.Selected = CompendiumBookRules.IsFavourite(CustomData(), entry.Id); mark.OnClick = () => { CompendiumBookRules.Toggle(CustomData(), entry.Id); FillList(page); };
        }

        static void Mark(Transform parent, string id, bool marked, Action changed) { var mark = Kit.Button(parent, "", () => { CompendiumBookRules.Toggle(CustomData(), id); changed?.Invoke(); }, false); mark.Glyph = "star"; mark.Selected = marked; mark.Size = ButtonSize.Compact; mark.Square = true; mark.HoverName = Lang.T("core.mark", "Mark"); }

        /// <summary>
        /// The entry's detail is loaded before its sources are read.
        /// </summary>
        static BookSource[] Sources(BookEntry entry) { entry.LoadDetail(); return entry.Sources; }

        /// <summary>
        /// Runs through every page, but only details that are currently active re-count the
        /// player's items.
        /// </summary>
        static void RefreshRequirements() { foreach (var page in Pages.Values.Concat(CatalogPages.Values).Concat([SearchPage])) if (page.Detail != null && page.Detail.gameObject.activeInHierarchy) foreach (var update in page.Requirements) update(); }

        static void FillDetail(Page page, BookEntry entry) {
            if (page.List == null || page.Detail == null) return;
            // The new revision makes any earlier BuildDetail for this page stop at its next check.
            var revision = ++page.DetailRevision;
            page.List.StartCoroutine(BuildDetail(page, entry, page.Detail, revision));
        }
        /// <summary>
        /// Waits one frame, then steps through DetailSteps while the target is still the page's
        /// detail and the revision is current, yielding a frame whenever 2 ms have passed. If each
        /// step took 0.8 ms, the third step would cross 2 ms and the frame would end there.
        /// </summary>
        static IEnumerator BuildDetail(Page page, BookEntry entry, RectTransform target, int revision) {
            yield return null;
            // Spread the detail build over frames, about 2 ms each.
            var clock = Stopwatch.StartNew();
            using (var goal = DetailSteps(page, entry).GetEnumerator())
                while (target != null && target == page.Detail && revision == page.DetailRevision) {
                    if (!goal.MoveNext()) break;
                    if (clock.Elapsed.TotalMilliseconds >= 2d) {
                        yield return null;
                        clock.Restart();
                    }
                }
            // The host page is fitted only when this build ran to the end and is still current.
            if (target != null && target == page.Detail && revision == page.DetailRevision)
                target.GetComponentInParent<CompendiumHostedPage>()?.FitNow();
        }

        /// <summary>
        /// Each yielded null marks a point where BuildDetail may pause for the next frame; building
        /// stops early when the detail pane is gone or the entry is null.
        /// </summary>
        static IEnumerable<object> DetailSteps(Page page, BookEntry entry) {
            if (page.Detail == null)
                yield break;
            page.Detail.GetComponentInParent<CompendiumHostedPage>()?.FitNow();
            // The old update closures refer to cells that are about to be destroyed.
            page.Requirements.Clear();
            // Hide old rows at once; Destroy only takes effect at frame end.
            foreach (Transform child in page.Detail) {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            if (entry == null) yield break;
            // The count includes the hidden old children, which stay until the end of the frame.
            var old = page.Detail.childCount;
            // When the host builds its own detail, only a head line holding its heading and a star
            // is added.
            if (CompendiumHost.BuildEntryDetail(page.Detail, entry)) {
                var line = Line(page.Detail, 48f);
                line.SetSiblingIndex(0);
                // The line was added last and then moved to index 0, so the host's first child,
                // taken as the heading, now follows the old rows still pending destruction. With
                // no host child there is no heading to move.
                if (page.Detail.childCount > old + 1) {
                    var heading = page.Detail.GetChild(old + 1);
                    heading.SetParent(line, false);
                    var titleSize = heading.GetComponent<LayoutElement>() ?? heading.gameObject.AddComponent<LayoutElement>();
                    titleSize.minWidth = titleSize.preferredWidth = 0f; titleSize.flexibleWidth = 1f;
                }
                Mark(line, entry.Id, CompendiumBookRules.IsFavourite(CustomData(), entry.Id), () => FillList(page));
                yield break;
            }
            // Default detail: a head line with icon, title and star, then sections filled one step
            // at a time.
            var head = Line(page.Detail, 48f);
            Icon(head, entry.Kind, entry.Prefab, 44f);
            var title = Kit.Label(head, "Title", entry.Name);
            var detailRole = entry.Kind == BookKind.Piece ? TextRole.ValueLarge : TextRole.Value;
            Theme.StyleText(title, detailRole);
            // Items and recipes keep the colour of their text role; other kinds use the plain text
            // colour.
            if (entry.Kind != BookKind.Item && entry.Kind != BookKind.Recipe) title.color = Theme.Text;
            title.alignment = TextAlignmentOptions.Left;
            var size = Kit.WrapText(title);
            CompendiumNames.Bind(title, detailRole);
            size.minWidth = size.preferredWidth = 0f; // fill the head
            size.flexibleWidth = 1f;
            Mark(head, entry.Id, CompendiumBookRules.IsFavourite(CustomData(), entry.Id), () => FillList(page));
            yield return null;
            var description = CompendiumBookRules.JoinDetails(WhereLine(entry), entry.Kind == BookKind.Piece ? null : entry.Detail);
            if (!string.IsNullOrEmpty(description) || entry.Sources.Length != 0) Header(page.Detail, Lang.T("core.how_to_get", "How to get"));
            if (!string.IsNullOrEmpty(description)) WhereText(page.Detail, description);
            foreach (var part in entry.Inputs) {
                var prefab = ObjectDB.instance?.GetItemPrefab(part.Prefab)?.GetComponent<ItemDrop>();
                // Counts the player's items by the shared item name; the count is 0 when the
                // prefab or the player is missing.
                var haveCount = prefab != null && Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems(prefab.m_itemData.m_shared.m_name) : 0;
                var cell = Kit.ReqCell(page.Detail);
                var icon = CompendiumData.ItemIcon(part.Prefab);
                cell.Set(icon, part.Name, part.Amount, haveCount); var have = haveCount;
                // The closure keeps the last count in have and redraws the cell only when the
                // count changes; the null check covers a cell that Unity has already destroyed.
                page.Requirements.Add(() => { var count = prefab != null && Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems(prefab.m_itemData.m_shared.m_name) : 0; if (count != have && cell != null) cell.Set(icon, part.Name, part.Amount, have = count); });
                yield return null;
            }
            // Conversions always list their outputs; other kinds list them only when the first
            // output's amount is above 1, so a recipe that makes one item shows no MAKES section.
            if (entry.Outputs.Length > 0 && (entry.Kind == BookKind.Conversion || entry.Outputs[0].Amount > 1)) {
                Header(page.Detail, entry.Kind == BookKind.Conversion ? "OUTPUT" : "MAKES");
                foreach (var part in entry.Outputs) { PartRow(page.Detail, entry.Kind, part); yield return null; }
            }
            foreach (var source in entry.Sources) {
                WhereText(page.Detail, source.Text);
                yield return null;
            }
            // A recipe with outputs shows the stats of what it makes, not of its own prefab.
            var stats = CompendiumData.Stats(entry.Kind == BookKind.Recipe && entry.Outputs.Length != 0 ? entry.Outputs[0].Prefab : entry.Prefab);
            if (stats.Count > 0) Header(page.Detail, Lang.T("core.stats", "Stats"));
            foreach (var stat in stats) { Kit.Stat(page.Detail, stat.Key, stat.Value); yield return null; }
            // Uses are searched in the host's whole index, not only in this page's entries.
            var uses = CompendiumBookRules.UsedIn(CompendiumHost.Index, entry.Prefab);
            if (uses.Count > 0) Kit.Section(page.Detail, Lang.T("core.used_in", "Used in"));
            foreach (var use in uses) { var name = Kit.Label(page.Detail, "Used", use.Name); name.richText = false; Kit.WrapText(name); yield return null; }
            Header(page.Detail, Lang.T("core.where_the_parts_come_from", "Where the parts come from"));
            // Each input is matched to an item entry with the same prefab; that entry's detail is
            // loaded before its sources are listed.
            foreach (var part in entry.Inputs) { var material = CompendiumHost.Index.Find(e => e.Kind == BookKind.Item && e.Prefab == part.Prefab); if (material != null) foreach (var source in Sources(material)) { Kit.Stat(page.Detail, part.Name, source.Text); yield return null; } }
        }

        // How an entry is obtained.
        static string WhereLine(BookEntry entry) {
            if (entry.Kind == BookKind.Recipe)
                return Lang.T("core.crafted_at_line", "Crafted at: {0}", CompendiumBookRules.StationLine(entry.Station, entry.StationLevel));
            if (entry.Kind == BookKind.Conversion)
                return CompendiumBookRules.ConversionWhere(entry.Group) + entry.Station;
            if (entry.Kind == BookKind.Piece)
                return CompendiumBookRules.PieceWhere(entry.Detail, entry.Station);
            // Items have no station line, so JoinDetails receives only their detail text.
            return null;
        }

        /// <summary>
        /// A horizontal row with a minimum height whose children are not force-expanded, so only a
        /// child with flexibleWidth takes up the remaining width.
        /// </summary>
        static RectTransform Line(Transform parent, float height) {
            var line = new GameObject("Line", typeof(RectTransform));
            line.transform.SetParent(parent, false);
            var layout = line.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var size = line.AddComponent<LayoutElement>();
            size.minHeight = height;
            size.preferredWidth = size.minWidth = 0f;
            return (RectTransform)line.transform;
        }

        static Image Icon(Transform parent, BookKind kind, string prefab, float size) {
            var holder = new GameObject("Icon", typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            var holderSize = holder.AddComponent<LayoutElement>();
            holderSize.preferredWidth = holderSize.minWidth = size;
            holderSize.preferredHeight = holderSize.minHeight = size;
            var image = holder.AddComponent<Image>();
            image.raycastTarget = false;
            var sprite = CompendiumData.Icon(kind, prefab);
            // A missing sprite leaves a fully transparent image, so the slot keeps its size and
            // the line stays aligned.
            if (sprite != null) { image.sprite = sprite; image.color = Color.white; }
            else image.color = new Color(0f, 0f, 0f, 0f);
            return image;
        }

        static void WhereText(Transform parent, string text) {
            var label = Kit.Label(parent, "Info", text);
            label.fontSize = Theme.TextSize(TextRole.Body);
            label.richText = false;
            label.color = Theme.TextDim;
            label.alignment = TextAlignmentOptions.Left;
            Kit.WrapText(label);
        }

        static void Header(Transform parent, string text) {
            var header = SectionHeader.Create(parent, "Header_" + text, text);
            header.Rect.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
        }

        static void PartRow(Transform parent, BookKind kind, BookPart part) {
            var line = Line(parent, 40f);
            // The icon is always looked up as a conversion icon.
            Icon(line, BookKind.Conversion, part.Prefab, 34f);
            var name = Kit.Label(line, "Name", part.Name);
            name.fontSize = Theme.TextSize(TextRole.Body);
            name.color = Theme.Text;
            name.alignment = TextAlignmentOptions.Left;
            var size = Kit.WrapText(name);
            size.minWidth = size.preferredWidth = 0f;
            size.flexibleWidth = 1f;
            var amount = Kit.Label(line, "Amount", CompendiumBookRules.Amount(part.Amount));
            amount.fontSize = Theme.TextSize(TextRole.Body);
            Theme.NormalizeText(amount);
            amount.color = Theme.Heading;
            amount.alignment = TextAlignmentOptions.Right;
        }

        /// <summary>
        /// The prefix records the sizes of the known materials, recipes and trophies before an
        /// inventory change, and the postfix compares them afterwards. A change counted by
        /// CompendiumDiscoveryRules invalidates the host; otherwise only the have-counts in open
        /// details are refreshed. Only the local player is handled.
        /// </summary>
        static class DiscoveryPatches {
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnInventoryChanged")]
            static void BeforeInventory(HashSet<string> ___m_knownMaterial, HashSet<string> ___m_knownRecipes, HashSet<string> ___m_trophies, out (int, int, int) __state) => __state = (___m_knownMaterial.Count, ___m_knownRecipes.Count, ___m_trophies.Count);
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnInventoryChanged")]
            static void Inventory(Player __instance, HashSet<string> ___m_knownMaterial, HashSet<string> ___m_knownRecipes, HashSet<string> ___m_trophies, (int, int, int) __state) { if (__instance == Player.m_localPlayer && CompendiumDiscoveryRules.Changed(__state, (___m_knownMaterial.Count, ___m_knownRecipes.Count, ___m_trophies.Count))) CompendiumHost.Invalidate(); else if (__instance == Player.m_localPlayer) RefreshRequirements(); }
            [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe))]
            static void Recipe(Player __instance) { if (__instance == Player.m_localPlayer) CompendiumHost.Invalidate(); }
            [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AddKnownPiece))]
            static void Piece(Player __instance) { if (__instance == Player.m_localPlayer) CompendiumHost.Invalidate(); }
            [HarmonyPostfix, HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
            static void Language() => CompendiumHost.Invalidate();
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "SetLocalPlayer")]
            static void Character() => CompendiumHost.Invalidate();
        }
    }
}
