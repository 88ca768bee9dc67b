/*
 * Remembers one borrowed world and manager pair by reference; Suspended is a separate flag that
 * Begin and End leave untouched.
 */
namespace CyriBex.Core
{
    // Tracks the world/manager pair this plugin has borrowed and whether native setup is suspended.
    internal sealed class ContainerProjectionSession
    {
        private object _world;
        private object _manager;

        internal bool Suspended { get; private set; }

        internal void Begin(object world, object manager)
        {
            _world = world;
            _manager = manager;
        }

        internal bool Owns(object world, object manager)
        {
            // Uses reference equality and is false before Begin or after End, even when both
            // arguments are null.
            return _world != null && _manager != null && _world == world && _manager == manager;
        }

        internal void Suspend()
        {
            Suspended = true;
        }

        internal void Resume()
        {
            Suspended = false;
        }

        internal void End()
        {
            _world = _manager = null;
        }
    }
}
