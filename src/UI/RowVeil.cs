using CyriBex.Core;
namespace CyriBex.UI
{
    /// <summary>View-veil cache shared by every floating key strip and panel.</summary>
    public struct RowVeil<TRow> where TRow : class
    {
        private bool _hidden;
        public TRow Row { get; private set; }
        public bool Changed(TRow row, bool hidden)
        {
            // Rows are compared by reference, so a rebuilt but equal row still counts as a change.
            // A first call with a null row that is not hidden reports no change.
            if (ReferenceEquals(row, Row) && hidden == _hidden)
            {
                return false;
            }
            Row = row;
            _hidden = hidden;
            return true;
        }
    }
}
