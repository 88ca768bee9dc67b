using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>One module's standing in the window: its rows, and whether any
    /// of them is its own. Foreign-only modules land in "Other mods" together
    /// with their count.</summary>
    public struct ViewSource
    {
        public string Module;     // technical module id ("" when none)
        public string Title;      // page title
        public bool Own;          // its rows are placed in this window
        public bool General;      // has rows outside any named page
        public bool Hud;          // shapes a HUD you are meant to see change
        public ViewSource(string module, string title, bool own, bool general = false, bool hud = false)
        { Module = module; Title = title; Own = own; General = general; Hud = hud; }
    }

    /// <summary>One page in the rail, in the order it should be shown.
    /// Interface comes first, then the mods alphabetically, then the server
    /// pages, and "Other mods" last.</summary>
    public struct ViewPage
    {
        public string Id;
        public string Title;
        public string Group;      // "Interface", "Mods", "Server" or "Elsewhere"
        /// <summary>
        /// Left at 0 for every page but Other mods.
        /// </summary>
        public int Count;         // rows, where that is known up front
        public ViewPage(string id, string title, string group, int count = 0)
        { Id = id; Title = title; Group = group; Count = count; }
    }

    /// <summary>
    /// What the settings window decides, without any of the widgets: the
    /// proportions it lays out with, the order of its pages and which one
    /// opens, how the value row shows its options, and the keys its folds
    /// remember by.
    /// </summary>
    public static class SettingsViewRules
    {
        /// Fixed proportions of the window and its parts.
        public const float Width = 1180;
        public const float Height = 780;
        public const float Side = 226;          // the page rail and the right column
        public const float Search = 300;        // searching lives at the window's top
        public const float PageHead = 34;       // where the page's own title sits
        public const float PageTitle = 20;
        public const float SectionGap = 14;     // between two folds
        public const float FoldHeight = 34;     // the one height a toggle can reach
        /// <summary>
        /// Raising this turns four-option rows into buttons too; a single option never is.
        /// </summary>
        public const int SegmentedLimit = 3;    // at most this many options as buttons in a row
        public const float WheelRows = 3;       // what three notches of the mouse wheel move past

        /// <summary>
        /// The scroll offset that brings an opened fold into view.
        /// <paramref name="clip"/> is taken off the view's height to get what
        /// is really visible. A fold too tall to be seen whole is scrolled to
        /// its header; a fold above <paramref name="current"/> is scrolled to
        /// its header; one whose bottom lies below the view is scrolled just
        /// far enough to show its bottom; otherwise the offset stays. The
        /// result is clamped to the scrollable range, and is 0 when the
        /// content fits.
        /// </summary>
        public static float FoldScroll(float content, float view, float header, float fold,
            float current, float clip)
        {
            // Zero when the content fits or the view has no height.
            if (content <= view || view <= 0) return 0;
            float limit = content - view;
            // A negative clip counts as none; a clip that would leave under one unit visible is
            // ignored. Example: content 1000, view 400, no clip, current 100; a 100-high fold at
            // 450 ends at 550, past 500, so the target is 150.
            float visible = view - (clip > 0 ? clip : 0);
            if (visible < 1f) visible = view;

            float target;
            if (fold >= visible)
                target = header;                   // the whole thing cannot be seen: start it
            else
            {
                float bottom = header + fold;
                // The half-unit tolerance keeps a header lying at the current offset from counting
                // as above it.
                if (header < current - 0.5f) target = header;                 // open above: bring it down
                else if (bottom > current + visible) target = bottom - visible; // open below: bring it into view
                else target = current;             // already fully shown
            }
            // Clamped to 0..content-view, so a header near the end stops at the limit.
            if (target < 0) target = 0;
            if (target > limit) target = limit;
            return target;
        }

        /// <summary>
        /// The height a page body has - and the rail has: the window's height less the
        /// title row, the hairline, the vertical padding on both sides and the footer.
        /// </summary>
        public static float BodyHeight(float titleRow, float hairline, float padY, float footer = 0)
            => Math.Max(0, Height - titleRow - hairline - 2 * padY - footer);

        /// <summary>
        /// The real pages, in order. <paramref name="modules"/> is what registered
        /// rows, in registration order; the mods pages are sorted by title
        /// (case-insensitive), which overrides whatever order the mods registered
        /// in. <paramref name="otherMods"/> is what was left out.
        /// </summary>
        public static List<ViewPage> Pages(IList<ViewSource> modules, bool keys, int otherMods)
        {
            var result = new List<ViewPage>();
            var mods = new List<ViewPage>();
            var server = new List<ViewPage>();
            bool general = false, hud = false;
            if (modules != null)
                foreach (var m in modules)
                {
                    // General and HUD are collected from every module, including ones that get no
                    // page of their own.
                    general |= m.General;
                    hud |= m.Hud;
                    // Modules that are not own or have no id get no page.
                    if (!m.Own || string.IsNullOrEmpty(m.Module)) continue;
                    var page = new ViewPage(m.Module, TitleOf(m.Module, m.Title), IsServer(m.Module) ? "Server" : "Mods", 0);
                    if (IsServer(m.Module)) server.Add(page);
                    else mods.Add(page);
                }
            // Interface pages always come in the order General, HUD, Keys.
            if (general) result.Add(new ViewPage("general", Lang.T("core.general", "General"), "Interface"));
            if (hud) result.Add(new ViewPage("hud", "HUD", "Interface"));
            if (keys) result.Add(new ViewPage("keys", Lang.T("core.keys", "Keys"), "Interface"));
            // List.Sort is not stable, so mods with equal titles may come out in either order.
            mods.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            result.AddRange(mods);
            // Ranks put core first, then cheats, then dev.
            server.Sort((a, b) => ServerRank(a.Id).CompareTo(ServerRank(b.Id)));
            result.AddRange(server);
            // The Other mods page appears only with a positive count, which it carries.
            if (otherMods > 0)
                result.Add(new ViewPage("other", Lang.T("core.other_mods", "Other mods"), "Elsewhere", otherMods));
            return result;
        }

        /// The modules whose pages belong to the server group.
        public static bool IsServer(string module) => module == "core" || module == "cheats" || module == "dev";

        /// Whether a module should have a page of its own: when it has rows of
        /// its own, or for the core module when the viewer administrates.
        public static bool HasOwnPage(string module, bool ownRows, bool admins)
        {
            if (ownRows) return true;
            return module == "core" && admins;
        }

        // The core page comes first among the server pages, then cheats,
        // then the rest.
        static int ServerRank(string module)
            => module == "core" ? 0 : module == "cheats" ? 1 : 2;

        /// The core module's page is titled "Server"; every other keeps its title.
        public static string TitleOf(string module, string title)
            => module == "core" ? Lang.T("core.server", "Server") : title;

        /// Which page id to open: the wanted one if it exists, then the remembered
        /// one, otherwise the first page. Null when there are no pages at all.
        public static string Resolve(IList<ViewPage> pages, string wanted, string last)
        {
            if (pages == null || pages.Count == 0) return null;
            // The wanted page beats the remembered one wherever it stands; a null id never
            // matches.
            foreach (var p in pages) if (wanted != null && p.Id == wanted) return wanted;
            foreach (var p in pages) if (last != null && p.Id == last) return last;
            return pages[0].Id;
        }

        /// <summary>The fold button is drawn only when there are advanced
        /// settings and no search is running.</summary>
        public static bool ShowsFold(int advanced, bool searching)
            => advanced > 0 && !searching;

        /// <summary>Whether the advanced settings are shown: because they are
        /// open or because a search wants them.</summary>
        public static bool ShowsAdvanced(int advanced, bool open, bool searching)
            => advanced > 0 && (open || searching);

        /// A settings row shows its options as buttons only from two up to
        /// <see cref="SegmentedLimit"/> options.
        public static bool Segmented(int options)
            => options >= 2 && options <= SegmentedLimit;

        /// <summary>The key a fold remembers under. Each page keeps its own
        /// choices: the same title may mean different rows on different pages.</summary>
        public static string FoldKey(string page, string section) => page + "/" + section;

        /// <summary>What must never reach a page: a declared fold no row carries,
        /// or a row naming a fold that is not declared.</summary>
        public static List<string> FoldProblems(IList<string> declared, IList<string> rowFolds)
        {
            var problems = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (declared != null)
                foreach (var fold in declared)
                {
                    // Empty and repeated declarations are skipped, so each fold is checked once.
                    if (string.IsNullOrEmpty(fold) || !seen.Add(fold)) continue;
                    bool used = false;
                    if (rowFolds != null) foreach (var name in rowFolds) if (name == fold) { used = true; break; }
                    if (!used) problems.Add("fold '" + fold + "' has no rows");
                }
            if (rowFolds != null)
            {
                // Each undeclared fold is reported once however many rows name it; an empty name
                // marks a plain row.
                var reported = new HashSet<string>(StringComparer.Ordinal);
                foreach (var fold in rowFolds)
                    if (!string.IsNullOrEmpty(fold) && !seen.Contains(fold) && reported.Add(fold))
                        problems.Add("row names fold '" + fold + "' which does not exist");
            }
            return problems;
        }

        /// <summary>
        /// The list a page is drawn from, in order: each plain row, and for each
        /// fold its header where its first row stands, followed by all its rows
        /// when the fold is open.
        /// </summary>
        public static List<PageEntry> Arrange(IList<string> folds, Func<string, bool> open)
        {
            var list = new List<PageEntry>();
            if (folds == null) return list;
            var started = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < folds.Count; i++)
            {
                var fold = folds[i];
                // A plain row stands alone and is its own first row.
                if (string.IsNullOrEmpty(fold)) { list.Add(new PageEntry(i, i, null, 0)); continue; }
                // Later rows of a fold already placed are skipped; they were pulled up under its
                // header.
                if (!started.Add(fold)) continue;
                var group = new List<int>();
                // Rows of one fold need not be adjacent. Example: folds "", A, "", A with A open
                // give row 0, header A (first 1, count 2), rows 1 and 3, then row 2.
                for (int j = i; j < folds.Count; j++) if (folds[j] == fold) group.Add(j);
                list.Add(new PageEntry(-1, i, fold, group.Count));
                // With no open callback every fold stays shut, but its header is still listed.
                if (open != null && open(fold)) foreach (var j in group) list.Add(new PageEntry(j, j, fold, 0));
            }
            return list;
        }
    }

    /// <summary>One slot of a page as it is laid out: either a row - with
    /// the fold it belongs to, if any - or the header of a fold with the
    /// number of rows it holds.</summary>
    public struct PageEntry
    {
        /// <summary>The row's own index, or -1 for a fold's header.</summary>
        public int Row;
        /// <summary>The first row of the thing this slot belongs to: the slot
        /// itself for a plain row, the row a fold opens at for its header.</summary>
        public int First;
        public string Fold;
        /// <summary>Rows in this fold, for a header; 0 otherwise.</summary>
        public int Count;
        public PageEntry(int row, int first, string fold, int count)
        { Row = row; First = first; Fold = fold; Count = count; }
        public bool IsHead => Row < 0;
    }

    /// <summary>Which folds are open. A fresh instance starts with
    /// everything shut.</summary>
    public sealed class FoldState
    {
        private readonly HashSet<string> _open = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A null key is never open, and Toggle on null changes nothing.
        /// </summary>
        public bool IsOpen(string page) => page != null && _open.Contains(page);
        /// <summary>true when the fold is open afterwards.</summary>
        public bool Toggle(string page)
        {
            if (page == null) return false;
            // Removing an open fold closes it; otherwise it is added.
            if (_open.Remove(page)) return false;
            _open.Add(page);
            return true;
        }
        public void Clear() => _open.Clear();
    }
}
