using System;
using System.Collections.Generic;

namespace CyriBex.UI {
	/// <summary>
	/// Which host tabs a kit adds to the shared terminal, and where they go. Pure: the host's
	/// panels and timers stay out, so the rule is one unit test instead of a running game.
	/// </summary>
	public static class HostStripRules {
		/// <summary>
		/// The tabs the host actually builds: everything a kit offers when the host opens
		/// generally, only its own tab when the kit opens it.
		/// </summary>
		public static List<string> ForHost(IList<string> offered, string onlyId) {
			List<string> kept = new List<string>();
			if (offered == null) return kept;
			// A null onlyId keeps every offered id. Otherwise only ids equal to it are kept, so an
			// onlyId that is not offered gives an empty list, and a duplicated one is kept as
			// often as it appears.
			foreach (string id in offered) if (onlyId == null || id == onlyId) kept.Add(id);
			return kept;
		}

		/// <summary>One tab's place: its block's order, then its kit's order.</summary>
		public struct Entry {
			public string Id;
			public int Order;
			public int Sequence;
			public bool Offered;
		}

		/// <summary>
		/// The tabs in stripe order: the order a block declares, with registration order
		/// as the tie-break, and ids not offered or empty left out.
		/// </summary>
		public static List<string> Order(IList<Entry> entries) {
			List<Entry> sorted = new List<Entry>();
			if (entries != null) foreach (Entry entry in entries)
				if (entry.Offered && !string.IsNullOrEmpty(entry.Id)) sorted.Add(entry);
			// List.Sort is not stable. Sequence breaks ties in Order so that equal-order tabs keep
			// registration order from run to run.
			sorted.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Sequence.CompareTo(b.Sequence));
			List<string> order = new List<string>();
			foreach (Entry entry in sorted) order.Add(entry.Id);
			return order;
		}

		/// <summary>
		/// A host window remembers the tab its user opened, but a kit's own open remembers
		/// nothing: next time the host opens generally it opens where its user left it.
		/// </summary>
		public static string Remember(string last, string opened, string onlyId) {
			// A kit's own open (onlyId set) hands back the previous last unchanged, even when that
			// is null.
			return onlyId != null ? last : opened;
		}

		/// <summary>
		/// Open as a window: only when not already one and the tab does not fit the host's own panel.
		/// </summary>
		public static bool OpensInWindow(bool window, bool fitsHost) { return !window && !fitsHost; }

		/// <summary>
		/// The tab to show now, from the ones offered: the one asked for while it is
		/// offered, else the one shown last time while it stays, else the first offered.
		/// Null with nothing offered, so the hub hides rather than showing a missing tab.
		/// </summary>
		public static string Resolve(IList<string> offered, string wanted, string last) {
			// A null or empty offer yields null, never an index into an empty list.
			if (offered == null || offered.Count == 0) return null;
			if (wanted != null && offered.Contains(wanted)) return wanted;
			if (last != null && offered.Contains(last)) return last;
			// Neither wanted nor last is offered, so fall back to the first offered tab in the
			// caller's order.
			return offered[0];
		}
	}
}
