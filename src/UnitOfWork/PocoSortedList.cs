/*
 * Keeps entities in the order of the comparer handed to the base list and finds one by id with a
 * binary search, which works only while that order is ascending by id.
 */
using System.Collections.Generic;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
/// <summary>
/// Entities kept sorted by id.
/// </summary>
public class PocoSortedList<T> : RendazoSortedList<T> where T : class, IPocoBase
{
    public PocoSortedList(Duplicates duplicates, IComparer<T> comparer) : base(duplicates, comparer)
    {
    }

    /// <summary>
    /// The entity with this id, or null.
    /// </summary>
    public T? GetPoco(int id)
    {
        int low = 0;
        int high = Count - 1;
        while (low <= high) {
            int mid = (low + high) / 2;
            // Example: ids 1, 2, 5 and id 5: mid 1 gives 2, so low becomes 2; mid 2 gives 5 and it
            // is returned.
            int midId = this[mid].GetId();
            if (midId == id) {
                return this[mid];
            }

            if (midId < id) {
                low = mid + 1;
            } else {
                high = mid - 1;
            }
        }

        return null;
    }
}
}
