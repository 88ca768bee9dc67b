using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace CyriBex.Core
{
    /// <summary>File helpers for one bounded text table.</summary>
    public static class BulkTableFiles
    {
        public static string LastGoodPath(string path)
        {
            return path + ".last-good";
        }

        public static BulkFileText Read(string path, int maxBytes)
        {
            try
            {
                // A missing file or folder is Absent. Any other failure, including an over-size
                // file or bad UTF-8, is Unreadable with its message.
                return BulkFileText.Of(ReadText(path, maxBytes));
            }
            catch (FileNotFoundException)
            {
                return BulkFileText.Absent();
            }
            catch (DirectoryNotFoundException)
            {
                return BulkFileText.Absent();
            }
            catch (Exception e)
            {
                return BulkFileText.Unreadable(e.Message);
            }
        }

        public static string ReadLastGood(string path, int maxBytes)
        {
            try
            {
                return ReadText(LastGoodPath(path), maxBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Saves the last valid table beside the file; an unchanged copy is not rewritten.
        /// Returns the problem, or null.</summary>
        public static string Commit(string path, string packed, int maxBytes)
        {
            var lastGood = LastGoodPath(path);
            try
            {
                // ReadLastGood gives null on any failure, so an unreadable copy always gets
                // rewritten.
                if (ReadLastGood(path, maxBytes) == packed) return null;

                // The copy is written beside the target and then swapped in, so a failed write
                // leaves the previous copy whole. File.Replace needs an existing target and
                // File.Move refuses one, hence the branch.
                File.WriteAllText(lastGood + ".tmp", packed, new UTF8Encoding(false));
                if (File.Exists(lastGood)) File.Replace(lastGood + ".tmp", lastGood, null);
                else File.Move(lastGood + ".tmp", lastGood);

                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>Writes the example as the file - only while neither it nor its last valid
        /// copy exists: an example written over a file somebody made would be worse than no example.</summary>
        public static string WriteExample(string path, string example)
        {
            if (string.IsNullOrEmpty(example)) return null;
            try
            {
                if (File.Exists(path) || File.Exists(LastGoodPath(path))) return null;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, example, new UTF8Encoding(false));
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>Reads exactly; one byte past the bound is a file over the bound.</summary>
        static string ReadText(string path, int maxBytes)
        {
            // The buffer is one byte over the bound, so an over-size file is caught without
            // reading all of it. With maxBytes 4 the buffer holds 5; a file of 5 or more bytes
            // fills it and is refused.
            var buffer = new byte[maxBytes + 1];
            var total = 0;
            using (var stream = File.OpenRead(path))
            {
                int n;
                while (total < buffer.Length && (n = stream.Read(buffer, total, buffer.Length - total)) > 0) total += n;
            }
            if (total > maxBytes) throw new FormatException("larger than " + maxBytes + " bytes");

            // The throwing decoder turns invalid UTF-8 into an exception rather than replacement
            // characters.
            var text = new UTF8Encoding(false, true).GetString(buffer, 0, total);
            // A leading byte-order mark is dropped so the JSON parser never sees it.
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }
    }

    /// <summary>Registry for the modules' bounded text tables.</summary>
    public static class BulkTables
    {
        static int _session;
        static bool _ready;

        /// <summary>A module's tables live together here, one file per table.</summary>
        public static string Folder(string module)
        {
            return Path.Combine(Paths.ConfigPath, "CyriBex", module);
        }

        internal static void Init()
        {
            // Teardown disposes every table, clears both lists, and leaves Register refusing until
            // Init runs again.
            _ready = true;

            Ledger.Add("bulk tables", delegate
            {
                // The keys are copied first: each Dispose calls Forget, which removes from Owners.
                foreach (var owner in new List<object>(Owners.Keys)) (owner as IDisposable)?.Dispose();
                Starts.Clear();
                Owners.Clear();
                // Reset so that the first Pump after a new Init treats a live session as a new
                // one.
                _session = 0;
                _ready = false;
            });
        }

        /// <summary>Registers a module's table: validated, synced where the module's channel
        /// allows it, and handed to the caller ready to read.</summary>
        /// <param name="reader">Each object in the file, bounded already; false with which of
        /// its cells is wrong, or with an exception's message.</param>
        /// <param name="example">Written as the file itself while neither it nor its last valid
        /// copy exists.</param>
        public static BulkTable<TRow> Register<TRow>(
            string module, string name, BulkRowReader<TRow> reader, BulkTableBounds bounds = null, string example = null)
        {
            if (!_ready) throw new InvalidOperationException("Core bulk tables are not ready");
            // The name becomes both the file name and part of the channel key "table-" + name.
            if (!ServerBlobRules.ValidPart(module) || !ServerBlobRules.ValidPart(name) || name.Length > 58)
                throw new ArgumentException("Invalid table name: " + module + "/" + name);
            if (reader == null) throw new ArgumentNullException("reader");

            var table = new BulkTable<TRow>(module, name, reader, bounds ?? BulkTableBounds.Default, example);
            // The same delegate instance is kept in both collections, so Forget removes exactly
            // this table's entry from Starts.
            Action start = table.SessionStarted;
            Owners[table] = start;
            Starts.Add(start);
            return table;
        }

        /// <summary>Called by each table's own dispose: drops the hold, so a torn-down module's
        /// tables can be collected at all.</summary>
        internal static void Forget(object table)
        {
            Action start;
            if (!Owners.TryGetValue(table, out start)) return;

            Owners.Remove(table);
            Starts.Remove(start);
        }

        internal static void Pump()
        {
            int now = SessionWatch.Live;
            // Starts run only when SessionWatch.Live changes to a nonzero value. A change to zero
            // only records it.
            if (now == _session) return;

            _session = now;
            if (now == 0 || Starts.Count == 0) return;

            // Iterated over a copy: a start raises Changed, and a handler may dispose a table,
            // which edits Starts.
            foreach (Action start in Starts.ToArray()) start();
        }

        static readonly List<Action> Starts = new List<Action>();
        static readonly Dictionary<object, Action> Owners = new Dictionary<object, Action>();
    }
}
