using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
namespace CyriBex.Core
{
    /// <summary>Reads one row's fields; false with a problem skips the row.</summary>
    public delegate bool BulkRowReader<TRow>(Dictionary<string, object> fields, out TRow row, out string problem);

    /// <summary>
    /// Size, row and depth limits for a bulk table file and its packed form.
    /// </summary>
    public sealed class BulkTableBounds
    {
        /// <summary>
        /// File limit is 262144 bytes; packed limit is 65536 bytes.
        /// </summary>
        public const int DefaultFileBytes = 256 * 1024;
        public const int DefaultRows = 512;
        public const int DefaultPackedBytes = 64 * 1024;
        public const int DefaultDepth = 6;
        public static readonly BulkTableBounds Default = new BulkTableBounds(DefaultFileBytes, DefaultRows, DefaultPackedBytes, DefaultDepth);

        public BulkTableBounds(int maxFileBytes = DefaultFileBytes, int maxRows = DefaultRows,
            int maxPackedBytes = DefaultPackedBytes, int maxDepth = DefaultDepth)
        {
            if (maxFileBytes <= 0) throw new ArgumentOutOfRangeException("maxFileBytes");
            if (maxRows <= 0) throw new ArgumentOutOfRangeException("maxRows");
            // The packed limit must also pass ServerBlobRules, not just be positive.
            if (!ServerBlobRules.ValidBound(maxPackedBytes)) throw new ArgumentOutOfRangeException("maxPackedBytes");
            // Depths below 2 are rejected.
            if (maxDepth < 2) throw new ArgumentOutOfRangeException("maxDepth");
            MaxFileBytes = maxFileBytes; MaxRows = maxRows; MaxPackedBytes = maxPackedBytes; MaxDepth = maxDepth;
        }
        public int MaxFileBytes { get; }
        public int MaxRows { get; }
        public int MaxPackedBytes { get; }
        public int MaxDepth { get; }
    }

    public sealed class BulkTableData<TRow>
    {
        /// <summary>
        /// Shared empty result: no rows, packed as "[]", nothing skipped and FirstSkip null.
        /// </summary>
        public static readonly BulkTableData<TRow> Empty = new BulkTableData<TRow>(new TRow[0], "[]", 0, null);
        internal BulkTableData(IReadOnlyList<TRow> rows, string packed, int skipped, string firstSkip)
        {
            Rows = rows; Packed = packed; Skipped = skipped; FirstSkip = firstSkip;
        }
        public IReadOnlyList<TRow> Rows { get; }
        public string Packed { get; }
        public int Skipped { get; }
        public string FirstSkip { get; }
    }

    public struct BulkFileText
    {
        public string Text; public bool Missing; public string Problem;
        /// <summary>
        /// Null text becomes "", so a read file never has null Text.
        /// </summary>
        public static BulkFileText Of(string text) { return new BulkFileText { Text = text ?? "" }; }
        /// <summary>
        /// Text and Problem stay null; only Missing is set.
        /// </summary>
        public static BulkFileText Absent() { return new BulkFileText { Missing = true }; }
        /// <summary>
        /// Problem is never null, and Missing stays false.
        /// </summary>
        public static BulkFileText Unreadable(string problem) { return new BulkFileText { Problem = problem ?? "unreadable" }; }
    }
}

namespace CyriBex.Core
{
    /// <summary>A module's authored table on disk, synced from the server where there is one.
    /// <para>An edit is accepted or refused whole. A file that does not read is said about once,
    /// and the last valid rows stand.</para>
    /// </summary>
    public sealed class BulkTable<TRow> : IDisposable
    {
        readonly BulkTableBook<TRow> book;
        readonly BulkTableBounds bounds;
        readonly string example;

        ServerBlobChannel channel;
        bool disposed;

        /// <summary>Loads the file right away, so the rows are in place before any session exists.</summary>
        internal BulkTable(
            string module, string name, BulkRowReader<TRow> reader, BulkTableBounds bounds, string example)
        {
            Module = module;
            Name = name;
            this.bounds = bounds;
            this.example = example;
            FilePath = Path.Combine(BulkTables.Folder(module), name + ".json");
            book = new BulkTableBook<TRow>(module + "/" + name + ".json", bounds, reader);

            // Registration can fail. The table then runs local only, and Authority falls back to
            // the ZNet check.
            try
            {
                channel = ServerBlobs.Register(module, "table-" + name, bounds.MaxPackedBytes);
                channel.Received += Received;
                channel.SourceOfTruthChanged += SourceChanged;
            }
            catch (Exception e)
            {
                channel = null;
                MwLog.WarnOnce("bulk table channel " + module + "/" + name,
                    "Table " + module + "/" + name + " stays local, not synced: " + e.Message);
            }

            // Load runs after the channel is hooked up, so an authority publishes its rows on the
            // very first load.
            Load();
        }

        public string Module { get; }
        public string Name { get; }
        public string FilePath { get; }

        /// <summary>What is in force now: the server's, once a table has come - else the
        /// local one.</summary>
        public IReadOnlyList<TRow> Rows => book.Active.Rows;

        public bool FromServer => book.FromServer;

        /// <summary>The rows changed - from a reload, a server table, or its loss.</summary>
        public event Action Changed;

        /// <summary>
        /// With no channel, this machine is the authority when there is no ZNet instance or when it
        /// is the server.
        /// </summary>
        bool Authority { get { return channel != null ? channel.IsAuthority : ZNet.instance == null || ZNet.instance.IsServer(); } }

        /// <summary>Called by <see cref="BulkTables"/>'s pump when a session starts: reloads the
        /// file where this machine is the authority.</summary>
        internal void SessionStarted()
        {
            if (!disposed && Authority) Load();
        }

        /// <summary>Reads the file and, where a valid table came of it, saves it as this
        /// machine's last valid copy.</summary>
        void Load()
        {
            try
            {
                Say(BulkTableFiles.WriteExample(FilePath, example), "example could not be written: ");

                var summary = book.LoadLocal(BulkTableFiles.Read(FilePath, bounds.MaxFileBytes),
                    () => BulkTableFiles.ReadLastGood(FilePath, bounds.MaxPackedBytes), out var fresh);
                if (summary != null) MwLog.WarnOnce("bulk table " + summary, "Table " + summary);

                // Only a table freshly read from the file is saved as the last valid copy. A
                // restored or kept table is never written back.
                if (fresh) Say(BulkTableFiles.Commit(FilePath, book.Local.Packed, bounds.MaxPackedBytes),
                    "last valid copy could not be saved: ");

                // Only the authority publishes, and only when the packed text differs, so a reload
                // that changes nothing sends nothing.
                if (channel != null && channel.IsAuthority && !string.Equals(channel.Value, book.Local.Packed, StringComparison.Ordinal))
                    channel.TrySet(book.Local.Packed);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("bulk table load " + Module + "/" + Name,
                    "Table " + Module + "/" + Name + " could not be loaded: " + e.Message);
            }
            // Raised even after a failed load, so listeners always read the rows in force.
            Raise();
        }

        void Say(string problem, string what)
        {
            if (problem != null) MwLog.WarnOnce("bulk table " + Module + "/" + Name + " " + what, "Table " + Module + "/" + Name + " " + what + problem);
        }

        void Received(string packed)
        {
            if (disposed || ModuleSetParity.ServerLacksCyriBex) return;

            var summary = book.Receive(packed);
            if (summary != null) MwLog.WarnOnce("bulk table " + summary, "Table " + summary);
            Raise();
        }

        void SourceChanged(bool owner)
        {
            if (disposed || !owner) return;

            // The server's table is gone: back to this machine's own rows.
            book.ServerGone();
            Raise();
        }

        void Raise()
        {
            var changed = Changed;
            if (changed == null) return;
            // Each handler runs on its own, so one that throws does not stop the rest.
            foreach (Action a in changed.GetInvocationList())
                try { a(); } catch (Exception e) { MwLog.Warn("Table " + Module + "/" + Name + " change handler failed: " + e.Message); }
        }

        /// <summary>Lets go of the channel, the handlers, and the pump's hold. A second call does nothing.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (channel != null)
            {
                channel.Received -= Received;
                channel.SourceOfTruthChanged -= SourceChanged;
                channel.Dispose();
                channel = null;
            }
            // Dropping the subscribers keeps them from being held by a disposed table.
            Changed = null;
            BulkTables.Forget(this);
        }
    }
}
