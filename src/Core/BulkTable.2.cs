using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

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
