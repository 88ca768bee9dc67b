/*
 * RoutedArrival.cs — the connection the message being handled arrived on.
 */

namespace CyriBex.Core
{
    public sealed class RoutedArrival<T> where T : class
    {
        public T Current { get; private set; }

        // Returns the previous connection so the caller can Restore it.
        public T Arrive(T connection)
        {
            T previous = Current;
            Current = connection;
            return previous;
        }

        public T Local()
        {
            T previous = Current;
            // Clears the connection for a message that did not arrive over one. Like Arrive, it
            // returns the previous value to restore.
            Current = default(T);
            return previous;
        }

        public void Restore(T previous)
        {
            Current = previous;
        }
    }
}
