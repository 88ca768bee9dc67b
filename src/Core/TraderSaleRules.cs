using System;

namespace CyriBex.Core
{
    // A credit stands only if the item being sold was also removed. If
    // removal fails or throws, the credit is undone.
    public static class TraderSaleRules
    {
        public static bool Sell(int count, int available, int each,
            Func<bool> credit, Func<bool> remove, Action undoCredit)
        {
            // The total is computed in long so that count times price cannot overflow int.
            if (count < 1 || count > available || each < 1 || (long)count * each > int.MaxValue)
                return false;

            try
            {
                if (credit() && remove())
                    return true;
            }
            catch
            {
                undoCredit();
                throw;
            }

            // This also runs when credit returned false, so undoCredit must cope with no credit
            // having been made.
            undoCredit();
            return false;
        }
    }
}
