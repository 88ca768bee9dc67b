using System;

namespace CyriBex.Core
{
    // One way to obtain an entry: where the item drops from, which recipe builds it,
    // where a tree yields it.
    public struct BookSource
    {
        public SourceKind Kind;
        public string Name;
        public string Detail;

        public BookSource(SourceKind kind, string name, string detail)
        {
            Kind = kind;
            // Null texts become "", so Text never joins a null.
            Name = name ?? "";
            Detail = detail ?? "";
        }

        public string Text { get { return CompendiumBookRules.JoinDetails(Name, Detail); } }
    }

    public struct BookPart
    {
        public string Prefab;
        public string Name;
        public int Amount;

        public BookPart(string prefab, string name, int amount)
        {
            Prefab = prefab ?? "";
            Name = name ?? "";
            Amount = amount;
        }
    }

    // One page of the book. LoadDetail runs the detail factory once, and only for a known page.
    // `Outputs` holds every product of the row.
    public sealed class BookEntry
    {
        public string Id;
        public BookKind Kind;
        public string Name;
        public string Prefab;
        public string Group;
        public string Station;
        public int StationLevel;
        public string Detail;
        public bool Known;
        public bool ReferenceOnly;
        public Action<BookEntry> DetailFactory;
        public void LoadDetail()
        {
            // An unknown page keeps its factory, so the detail can still load once the page
            // becomes known.
            if (!Known || DetailFactory == null) return;
            DetailFactory(this);
            // Dropping the factory after one run makes further calls do nothing.
            DetailFactory = null;
        }
        /// <summary>
        /// The arrays start empty rather than null, so readers can iterate them without a null
        /// check unless they are reassigned.
        /// </summary>
        public BookPart[] Inputs = new BookPart[0];
        public BookPart[] Outputs = new BookPart[0];
        public BookSource[] Sources = new BookSource[0];
    }
}
