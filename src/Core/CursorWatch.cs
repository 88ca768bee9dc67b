namespace CyriBex.Core
{
    /// <summary>The style applied to one cursor, and whether it still holds.</summary>
    public struct CursorWatch
    {
        private long _handle;
        private bool _settling;
        public bool Applied { get; private set; }

        /// <param name="handles">Whether the current frame has a handle to compare.</param>
        /// <param name="current">The current handle — or <c>0</c>.</param>
        public bool Needs(bool handles, long current)
        {
            // Never applied means it always needs applying.
            if (!Applied) return true;
            // With no handle to compare, the style is assumed to still hold.
            if (!handles || current == 0) return false;
            // The first handle after Mark becomes the baseline. Only a change after that asks for
            // reapplying.
            if (_settling) { _settling = false; _handle = current; return false; }
            return current != _handle;
        }

        public void Mark() { Applied = true; _settling = true; }

        /// <summary>Loses all of it: the next reading always applies.</summary>
        public void Forget() { Applied = false; }
    }
}
