/*
 * Keeps at most one entry in Ledger per instance: File withdraws any earlier entry before adding a
 * new one, and the entry clears the field when it runs, so a later Withdraw does nothing.
 */
using CyriBex.Core;

namespace CyriBex.UI
{
    internal sealed class HostTabEntry
    {
        private System.Action _undo;

        internal void File(string label, System.Action unregister)
        {
            Withdraw();
            _undo = () =>
            {
                _undo = null;
                unregister();
            };
            Ledger.Add(label, _undo);
        }

        internal void Withdraw()
        {
            System.Action undo = _undo;
            _undo = null;
            if (undo != null)
            {
                Ledger.Remove(undo);
            }
        }
    }
}
