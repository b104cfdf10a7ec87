/*
 * Orders RowVersionInfo items by PKey alone, ignoring both row version values; nulls sort first,
 * and two items with equal keys compare as equal.
 */
using System.Collections.Generic;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    // Comparer für Sortierung
    internal class RowVersionInfoComparer<T> : IComparer<T> where T : RowVersionInfo
    {
        public int Compare(T x, T y)
        {
            if (x == null && y == null)
                return 0;

            if (x == null)
                return -1;

            if (y == null)
                return 1;

            if (x == y)
                return 0;

            return Comparer<int>.Default.Compare(x.PKey, y.PKey);
        }
    }
}
