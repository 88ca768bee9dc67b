using System;
using System.Collections.Generic;
using System.Reflection;

namespace CyriBex.Core
{
    // Ledger - every runtime surface the mod creates, with the call that
    // removes it. A reload tears the whole surface down and brings it back,
    // so adding a surface means adding an Undo.
    public static class LedgerRules
    {
        // Undo from the newest entry back to mark, whatever any of them
        // throws; every failure is returned as a message.
        public static List<string> UndoFrom(List<KeyValuePair<string, Action>> entries, int mark, Action<int> removed = null)
        {
            List<string> failed = new List<string>();
            // A mark outside 0..Count undoes nothing.
            if (mark < 0 || mark > entries.Count) return failed;
            for (int i = entries.Count - 1; i >= mark; i--)
            {
                KeyValuePair<string, Action> entry = entries[i];
                // Each entry comes out before its undo runs, and removed lets a parallel list drop
                // the same index. An undo that calls back into the ledger therefore no longer
                // finds itself.
                entries.RemoveAt(i);
                if (removed != null) removed(i);
                try { entry.Value.Invoke(); }
                catch (Exception ex) { failed.Add("ledger undo '" + entry.Key + "' failed: " + Reason(ex)); }
            }
            return failed;
        }

        public static string Reason(Exception error)
        {
            // Invoke wraps the undo's own objection: say what it said.
            while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
            return error.GetType().Name + ": " + error.Message;
        }

        // Undo several steps as one entry: a throwing step does not stop
        // the ones after it.
        public static void Steps(string label, Action<string> warn, params Action[] steps)
        {
            for (int i = 0; i < steps.Length; i++)
                try { steps[i].Invoke(); }
                catch (Exception ex)
                {
                    // Steps are numbered from 1 in the warning.
                    if (warn != null) warn("ledger undo '" + label + "' step " + (i + 1)
                        + " failed: " + Reason(ex));
                }
        }
    }

    public static class Ledger
    {
        /// <summary>
        /// Owners runs parallel to this list: Owners[i] owns Entries[i], so every add and remove
        /// touches both.
        /// </summary>
        static readonly List<KeyValuePair<string, Action>> Entries = new List<KeyValuePair<string, Action>>();

        // the owner of every entry, beside it.
        static readonly List<string> Owners = new List<string>();
        /// <summary>
        /// Null outside any Scope, so Add there files an unowned entry, as AddShared does.
        /// </summary>
        static string _owner;

        // Set once the game is quitting: runtime entries then skip their undo.
        internal static bool Quitting;
        /// <summary>
        /// Quitting is read when an undo runs, not when it is filed, so entries filed earlier are
        /// skipped too.
        /// </summary>
        internal static void BeginQuit() { Quitting = true; }

        public static int Count => Entries.Count;
        internal static string Owner => _owner;

        // The position the next entry will be filed at.
        public static int Mark() => Entries.Count;

        // How many entries `owner` filed.
        public static int CountOf(string owner)
        {
            int n = 0;
            foreach (string o in Owners) if (o == owner) n++;
            return n;
        }

        public static void Add(string label, Action undo) => File(_owner, label, undo);

        // An entry whose undo is skipped once the game is quitting.
        public static void AddRuntime(string label, Action undo)
            => Add(label, () => { if (!Quitting) undo(); });

        // An entry with no owner: UndoOwner never reaches it.
        public static void AddShared(string label, Action undo) => File(null, label, undo);

        static void File(string owner, string label, Action undo)
        {
            Entries.Add(new KeyValuePair<string, Action>(label, undo));
            Owners.Add(owner);
        }
        static void RemoveAt(int index) { Entries.RemoveAt(index); Owners.RemoveAt(index); }

        // Everything filed inside is filed under `owner`.
        public static IDisposable Scope(string owner) => new OwnerScope(owner);

        class OwnerScope : IDisposable
        {
            readonly string _before;
            bool _closed;
            internal OwnerScope(string owner) { _before = _owner; _owner = owner; }
            /// <summary>
            /// Restores the owner in force before this scope, so scopes nest. A second Dispose does
            /// nothing.
            /// </summary>
            public void Dispose() { if (!_closed) { _closed = true; _owner = _before; } }
        }

        // An entry that undoes at most once; the returned action takes it out
        // of the ledger and runs it.
        public static Action Own(string label, Action undo)
        {
            bool released = false;
            // The flag makes the undo run at most once, whether the ledger or the returned action
            // gets there first.
            Action once = () => { if (!released) { released = true; undo(); } };
            Add(label, once);
            // Removed before running, so a later ledger undo does not find it.
            return () => { Remove(once); once(); };
        }

        // Remove an entry without running it.
        public static bool Remove(Action undo)
        {
            if (undo == null) return false;
            // Matched by delegate equality, newest entry first. Only the first match is removed.
            for (int i = Entries.Count - 1; i >= 0; i--)
                if (Entries[i].Value == undo)
                {
                    RemoveAt(i);
                    return true;
                }
            return false;
        }

        // Forget, not undo: the entries since mark whose label `drop` picks.
        public static void DropSince(int mark, Predicate<string> drop)
        {
            if (drop == null || mark < 0 || mark > Entries.Count) return;
            for (int i = Entries.Count - 1; i >= mark; i--)
                if (drop(Entries[i].Key)) RemoveAt(i);
        }

        // Play entries back newest first, down to mark.
        public static void UndoSince(int mark, Action<string> warn)
        {
            // Owners.RemoveAt keeps the owner list aligned while UndoFrom removes entries.
            foreach (string failure in LedgerRules.UndoFrom(Entries, mark, Owners.RemoveAt))
                if (warn != null) warn(failure);
        }

        // Undo only what `owner` filed.
        public static void UndoOwner(string owner, Action<string> warn)
        {
            if (owner == null) return;
            UndoWhere(o => o == owner, warn, 0);
        }

        // Undo every entry from mark on whose owner `stays` does not keep;
        // entries without an owner always go.
        public static void UndoExcept(Predicate<string> stays, Action<string> warn, int mark = 0)
        {
            UndoWhere(o => o == null || stays == null || !stays(o), warn, mark);
        }

        static void UndoWhere(Predicate<string> leaves, Action<string> warn, int mark)
        {
            for (int i = Entries.Count - 1; i >= mark && i >= 0; i--)
            {
                if (i >= Entries.Count) continue; // an undo removed more than itself
                // Entries of other owners stay where they are, in their order.
                if (!leaves(Owners[i])) continue;
                KeyValuePair<string, Action> entry = Entries[i];
                RemoveAt(i);
                try { entry.Value.Invoke(); }
                catch (Exception ex) { if (warn != null) warn("ledger undo '" + entry.Key + "' failed: " + LedgerRules.Reason(ex)); }
            }
        }

        public static void UndoAll(Action<string> warn)
        {
            // A throwing undo must not leave the rest of the surface behind.
            for (int i = Entries.Count - 1; i >= 0; i--)
                if (i < Entries.Count) // an undo may have removed more than itself
                {
                    KeyValuePair<string, Action> entry = Entries[i];
                    try { entry.Value.Invoke(); }
                    catch (Exception ex) { if (warn != null) warn("ledger undo '" + entry.Key + "' failed: " + LedgerRules.Reason(ex)); }
                }
            // Unlike the other undos, entries stay in the list while theirs run. Both lists are
            // cleared only after every undo has run.
            Entries.Clear();
            Owners.Clear();
        }
    }

    // A Unity object's Destroy filed as a ledger entry; when the object is
    // destroyed first, its entry goes with it.
    public static class LedgerTrack
    {
        public static T Object<T>(T obj, string label) where T : UnityEngine.Object
        {
            // Unity's null check is also true for an object already destroyed, so the undo then
            // does nothing.
            Action undo = () => { if (obj != null) UnityEngine.Object.Destroy(obj); };
            Ledger.Add("object " + label, undo);
            UnityEngine.GameObject game = obj as UnityEngine.GameObject;
            if (game == null)
            {
                UnityEngine.Component component = obj as UnityEngine.Component;
                if (component != null) game = component.gameObject;
            }
            // For a component, the leash goes on its GameObject. Destroying the whole GameObject
            // drops the entry; destroying only the component does not.
            if (game != null) game.AddComponent<Leash>().Undo = undo;
            return obj;
        }

        // The harmony's patches, unpatched on undo.
        public static void Patch(HarmonyLib.Harmony harmony, string label)
            => Ledger.Add("patch " + label, () => harmony.UnpatchSelf());

        // An event subscription, unsubscribed on undo.
        public static void Subscription(string label, Action unsubscribe)
            => Ledger.Add("event " + label, unsubscribe);

        sealed class Leash : UnityEngine.MonoBehaviour
        {
            internal Action Undo;
            /// <summary>
            /// Takes the entry out, so the ledger holds no undo for a destroyed object.
            /// </summary>
            void OnDestroy() => Ledger.Remove(Undo);
        }
    }
}
