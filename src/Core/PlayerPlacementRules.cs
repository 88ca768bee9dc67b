/*
 * PlayerPlacementRules.cs — where overflow records may sit in the player's
 * bag: fixed claims, reserved cells, stack groups and per-item maxima.
 */

using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// Placement rules for records in a bag grid of _width columns by _bagRows rows. Claim pins a
    /// record to one cell. Reserve blocks cells for every unclaimed record. Stack names feed
    /// CanCombine, and the two maxima tables feed Maximum.
    /// </summary>
    public sealed class PlayerPlacementRules
    {
        private readonly int _width;
        private readonly int _bagRows;
        /// <summary>
        /// This set is created on the first Reserve. While it is null no cell is reserved, and
        /// CanPlace checks for that before any lookup.
        /// </summary>
        private HashSet<(int, int)> _reserved;

        /// <summary>
        /// Keyed by record Id. Because Dictionary.Add is used, claiming the same Id twice throws
        /// ArgumentException.
        /// </summary>
        private readonly Dictionary<string, Tuple<int, int>> _claims = new Dictionary<string, Tuple<int, int>>();
        private readonly Dictionary<string, string> _stacks = new Dictionary<string, string>();
        /// <summary>
        /// Maxima given through Claim live here and win over the ones in _bagMaxima, which only
        /// SetMaximum writes.
        /// </summary>
        private readonly Dictionary<string, int> _maxima = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _bagMaxima = new Dictionary<string, int>();

        public PlayerPlacementRules(int width, int bagRows)
        {
            _width = width;
            _bagRows = bagRows;
        }

        public void Reserve(int x, int y)
        {
            if (_reserved == null)
                _reserved = new HashSet<(int, int)>();
            _reserved.Add((x, y));
        }

        public void Claim(OverflowRules.Record item, int x, int y, int maximum = 0, string stack = null)
        {
            // The claim is stored first, and then the record's X and Y are moved onto the claimed
            // cell. A claimed record therefore already sits on the one cell CanPlace will accept
            // for it.
            _claims.Add(item.Id, Tuple.Create(x, y));
            // A maximum of zero or less stores nothing, so Maximum falls through to the bag maxima
            // or the native size.
            if (maximum > 0)
                _maxima[item.Id] = maximum;
            if (stack != null)
                _stacks.Add(item.Id, stack);
            item.X = x;
            item.Y = y;
        }

        // Claimed maximum first, then the bag maximum of the item, then of
        // the item it came from; the native stack size otherwise.
        public int Maximum(OverflowRules.Record item, int native)
        {
            int max;
            if (_maxima.TryGetValue(item.Id, out max))
                return max;
            if (_bagMaxima.TryGetValue(item.Id, out max))
                return max;
            // A record with no entries of its own takes its origin's bag maximum. For example,
            // nothing stored for the Id but _bagMaxima[Origin] = 20 returns 20.
            if (item.Origin != null && _bagMaxima.TryGetValue(item.Origin, out max))
                return max;
            return native;
        }

        public void SetMaximum(OverflowRules.Record item, int maximum)
        {
            _bagMaxima[item.Id] = maximum;
        }

        public bool CanCombine(OverflowRules.Record left, OverflowRules.Record right)
        {
            string leftStack, rightStack;
            // The two records must share a cell and both must have been claimed with a stack name,
            // and the names must be equal. A record claimed without a stack does not combine.
            return left.X == right.X && left.Y == right.Y
                && _stacks.TryGetValue(left.Id, out leftStack)
                && _stacks.TryGetValue(right.Id, out rightStack)
                && leftStack == rightStack;
        }

        public bool CanPlace(OverflowRules.Record item, int x, int y)
        {
            Tuple<int, int> claim;
            // A claimed record may go only to its claimed cell, even if that cell lies outside the
            // bag or is reserved.
            if (_claims.TryGetValue(item.Id, out claim))
                return x == claim.Item1 && y == claim.Item2;
            // An unclaimed record may use any in-bag cell that is not reserved. For example, with
            // width 8 and bagRows 4, (7,3) is allowed and (8,0) is not.
            return BagCell(x, y, _width, _bagRows)
                && (_reserved == null || !_reserved.Contains((x, y)));
        }

        public static bool BagCell(int x, int y, int width, int bagRows)
        {
            // The upper bounds are exclusive, so valid columns run 0..width-1 and valid rows
            // 0..bagRows-1.
            return x >= 0 && x < width && y >= 0 && y < bagRows;
        }
    }
}
