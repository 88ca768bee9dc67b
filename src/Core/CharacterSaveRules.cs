/*
 * Runs at most one background save per profile at a time, keeping only the newest submitted bytes
 * queued behind it. Submit copies bytes into Pending and starts a task when none is running. Pump
 * collects finished tasks and starts the next pending one; Flush waits for every task and writes
 * pending bytes synchronously. A failed background or scheduling step marks the profile Failed,
 * and the same pass retries those bytes synchronously. All calls must come from the constructing
 * thread and not from inside a running pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace CyriBex.Core
{
    public sealed class CharacterSaveRules
    {
        private sealed class Profile
        {
            /// <summary>
            /// Active holds bytes given to the current or failed write; Pending holds the newest
            /// not yet started.
            /// </summary>
            public byte[] Active; public byte[] Pending;
            public Task Work; public bool Failed;
        }
        private readonly Action<string, byte[]> _background;
        private readonly Action<string, byte[]> _synchronous;
        private readonly Action<string> _warn;
        private readonly Func<Action, Task> _start;
        private readonly Dictionary<string, Profile> _profiles =
            new Dictionary<string, Profile>(StringComparer.Ordinal);
        private readonly int _owner = Thread.CurrentThread.ManagedThreadId;
        private bool _servicing;
        /// <summary>
        /// Only the first failure is reported for the whole life of the instance.
        /// </summary>
        private bool _warned;
        public CharacterSaveRules(Action<string, byte[]> background,
            Action<string, byte[]> synchronous, Action<string> warn)
            : this(background, synchronous, warn, null) { }
        internal CharacterSaveRules(Action<string, byte[]> background,
            Action<string, byte[]> synchronous, Action<string> warn,
            Func<Action, Task> start)
        {
            _background = background ?? throw new ArgumentNullException("background");
            _synchronous = synchronous ?? throw new ArgumentNullException("synchronous");
            _warn = warn ?? throw new ArgumentNullException("warn");
            // By default work runs on the thread pool.
            _start = start ?? ((work) => Task.Run(work));
        }
        public static bool MustFlush(CharacterSaveBoundary boundary)
        {
            return boundary != CharacterSaveBoundary.Normal;
        }
        public void Submit(string profile, byte[] finishedBytes)
        {
            CheckOwner();
            if (string.IsNullOrEmpty(profile)) throw new ArgumentException("A storage identity is required", "profile");
            if (finishedBytes == null) throw new ArgumentNullException("finishedBytes");
            Profile state;
            if (!_profiles.TryGetValue(profile, out state))
                _profiles.Add(profile, state = new Profile());
            // The copy isolates queued bytes from later changes by the caller, and an earlier
            // unstarted submission is replaced.
            state.Pending = (byte[])finishedBytes.Clone();
            Start(profile, state);
        }
        public bool Pump() { return Service(false); }
        public bool Flush() { return Service(true); }
        private bool Service(bool flush)
        {
            CheckOwner(); _servicing = true;
            try
            {
                bool success = true;
                // Keys are copied because entries are removed inside the loop.
                foreach (string key in new List<string>(_profiles.Keys))
                {
                    Profile state = _profiles[key];
                    if (state.Work != null)
                    {
                        // Pump skips unfinished tasks, while Flush blocks until each completes.
                        if (!flush && !state.Work.IsCompleted) continue;
                        try { state.Work.GetAwaiter().GetResult(); state.Active = null; }
                        catch(Exception e){state.Failed=true;Warn(key,"background",e);}
                        state.Work = null;
                    }
                    // Failed bytes are retried synchronously on every pass, and on Flush pending
                    // bytes are written synchronously instead of in the background.
                    if (state.Failed || (flush && state.Pending != null))
                    {
                        // Newer pending bytes take the place of the failed ones.
                        state.Active = state.Pending ?? state.Active;
                        state.Pending = null;
                        try { _synchronous(key, (byte[])state.Active.Clone()); state.Active = null; state.Failed = false; }
                        catch(Exception e){state.Failed=true;success=false;Warn(key,"synchronous",e);}
                    }
                    if (!flush) Start(key, state);
                    // A profile is dropped only when idle, clean and with nothing pending, so
                    // failures stay for the next retry.
                    if (state.Work == null && !state.Failed && state.Pending == null) _profiles.Remove(key);
                }
                // False only when a synchronous write failed during this pass.
                return success;
            }
            finally { _servicing = false; }
        }
        private void Start(string key, Profile state)
        {
            if (state.Work != null || state.Failed || state.Pending == null) return;
            state.Active = state.Pending; state.Pending = null;
            byte[] bytes = (byte[])state.Active.Clone();
            try { state.Work = _start(() => _background(key, bytes)); }
            catch (Exception e) { state.Failed = true; Warn(key, "scheduling", e); }
        }
        private void Warn(string key, string phase, Exception e)
        {
            if (_warned) return; _warned = true;
            // Exceptions from the warning callback are discarded.
            try { _warn("Character save " + phase + " failed for " + key + ": " + e.Message); }
            catch { }
        }
        private void CheckOwner()
        {
            // The _servicing check stops reentry, for example a callback calling Submit during a
            // pass.
            if (Thread.CurrentThread.ManagedThreadId != _owner || _servicing)
                throw new InvalidOperationException("Character save requests and completion must run on the owning thread without reentry");
        }
    }
}
