using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// A module's initialisation followed by the ledger records of what it changed, which
    /// are undone when the module ends.
    ///
    /// <para>During a session, ends and restarts are held and carried out once the session
    /// is over.</para>
    ///
    /// <para><b>Idempotent.</b> Ending an owner that is not loaded does nothing.</para>
    /// </summary>
    public static class ModuleLife
    {
        /// <summary>
        /// Next is a held restart's initialisation; Ended is a held end.
        /// </summary>
        private sealed class Module
        {
            public string Owner;
            public Action Init;
            public bool Leaving;
            public bool Ended;
            public Action Next;
        }

        private static readonly List<Module> Modules = new List<Module>();
        private static bool _coreDown;
        private static bool _held;

        /// <summary>
        /// Until this is set, nothing counts as in a session, so nothing is held.
        /// </summary>
        internal static Func<bool> InSession = () => false;
        internal static Action<string> Warn = m => MwLog.Warn(m);

        /// <summary>Whether changes are held: in a session while core is up.</summary>
        private static bool Holds() { return !_coreDown && InSession(); }

        public static bool Loaded(string owner)
        {
            return Find(owner) != null;
        }

        public static void Start(string owner, Action init)
        {
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("owner");
            if (init == null) throw new ArgumentNullException("init");

            Module existing = Find(owner);
            // A held restart replaces any earlier held end or restart; Init stays unchanged until
            // the session is over.
            if (existing != null && Holds())
            {
                // Mid-session the restart waits for the session to end.
                existing.Next = init;
                existing.Ended = false;
                _held = true;
                return;
            }

            if (existing != null)
            {
                // The old records are undone before the new initialisation runs.
                Ledger.UndoOwner(owner, Warn);
                Modules.Remove(existing);
            }

            // The module is listed before Run, so Loaded and Find see it during its own init.
            Module module = new Module { Owner = owner, Init = init };
            Modules.Add(module);
            try { Run(module); }
            catch
            {
                // Records from a failed start are undone, and the exception still reaches the
                // caller.
                Modules.Remove(module);
                Ledger.UndoOwner(owner, Warn);
                throw;
            }
        }

        /// <summary>
        /// Marks a module as leaving, so <see cref="CoreDown"/> undoes its records.
        /// Marking alone does nothing.
        /// </summary>
        public static void Leaving(string owner)
        {
            Module module = Find(owner);
            // An unknown owner is ignored.
            if (module != null) module.Leaving = true;
        }

        public static void End(string owner)
        {
            Module module = Find(owner);
            if (module == null) return;

            if (Holds())
            {
                // Mid-session the end is only marked; the undo happens once the
                // session is over. Its name stays registered until then.
                module.Ended = true;
                // A held end cancels any held restart.
                module.Next = null;
                _held = true;
                return;
            }

            Modules.Remove(module);
            Ledger.UndoOwner(owner, Warn);
        }

        /// <summary>
        /// Carries out held ends and restarts once the session is over.
        /// </summary>
        public static void Pump()
        {
            // Only does work when something was held and the session has ended.
            if (_held && !InSession()) SessionOver();
        }

        internal static void SessionOver()
        {
            _held = false;
            // A snapshot, because removals and restarts change Modules during the loop.
            foreach (Module module in Modules.ToArray())
            {
                // Skips a module that code run earlier in this loop removed.
                if (!Modules.Contains(module)) continue;
                if (module.Ended)
                {
                    Modules.Remove(module);
                    Ledger.UndoOwner(module.Owner, Warn);
                }
                else if (module.Next != null)
                {
                    // The old records are undone before the new init runs.
                    Ledger.UndoOwner(module.Owner, Warn);
                    module.Init = module.Next;
                    module.Next = null;
                    Restart(module);
                }
            }
        }

        /// <summary>
        /// Undoes every record except those of modules that stay (neither leaving nor
        /// ended), and drops the ended modules.
        /// </summary>
        public static void CoreDown()
        {
            CoreDown(0);
        }

        internal static void CoreDown(int mark)
        {
            Ledger.UndoExcept(Stays, Warn, mark);
            // Leaving modules stay listed so CoreUp can restart them.
            Modules.RemoveAll(m => m.Ended);
            // While core is down, Holds is false, so Start and End act at once.
            _coreDown = true;
        }

        /// <summary>
        /// Clears the core-down flag without restarting anything.
        /// </summary>
        internal static void ResetCoreDown()
        {
            _coreDown = false;
        }

        /// <summary>
        /// After <see cref="CoreDown"/>: drop ended modules and restart the rest, each from
        /// clean state.
        /// </summary>
        public static void CoreUp()
        {
            // Only runs after CoreDown.
            if (!_coreDown) return;
            _coreDown = false;

            foreach (Module module in Modules.ToArray())
            {
                if (!Modules.Contains(module)) continue;
                if (module.Ended)
                {
                    Modules.Remove(module);
                    Ledger.UndoOwner(module.Owner, Warn);
                    continue;
                }

                module.Leaving = false;
                if (module.Next != null)
                {
                    // A pending restart replaces the old initialisation.
                    module.Init = module.Next;
                    module.Next = null;
                }
                // Each module's remaining records are undone before it restarts, so every restart
                // begins clean.
                Ledger.UndoOwner(module.Owner, Warn);
                Restart(module);
            }
        }

        private static void Restart(Module module)
        {
            // Unlike Start, a failed restart is warned about, not thrown, so the loop goes on.
            try { Run(module); }
            catch (Exception failure)
            {
                // A module that threw halfway has its records undone.
                Ledger.UndoOwner(module.Owner, Warn);
                Warn("module '" + module.Owner + "' did not start again: " + LedgerRules.Reason(failure));
            }
        }

        private static bool Stays(string owner)
        {
            Module module = Find(owner);
            // An unknown owner does not stay, so CoreDown undoes its records.
            return module != null && !module.Leaving && !module.Ended;
        }

        private static void Run(Module module)
        {
            // Records made during init are filed under this owner.
            using (Ledger.Scope(module.Owner))
                module.Init();
        }

        private static Module Find(string owner)
        {
            foreach (Module module in Modules)
                if (module.Owner == owner) return module;
            return null;
        }
    }
}
