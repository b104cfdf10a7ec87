/*
 * Keeps its items in a List ordered by Comparer, so Add, IndexOf, Remove and Contains can use
 * binary search. The Duplicates value decides whether an equal item throws ArgumentException or is
 * dropped silently. Load replaces the whole content at once and can optionally sort it and remove
 * equal neighbours. If CheckDuplicate throws during Load, the old content stays, because _list is
 * assigned only at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rendazo.Utils.Interfaces;

namespace Rendazo.Utils.Classes
{
/// <summary>
/// A list kept sorted by its comparer; IndexOf searches binary.
/// </summary>
public class RendazoSortedList<T> : IEnumerable<T>
{
    private List<T> _list = new List<T>();
    private readonly Duplicates _duplicates;

    public RendazoSortedList(Duplicates duplicates)
        : this(duplicates, Comparer<T>.Default)
    {
    }

    public RendazoSortedList(Duplicates duplicates, IComparer<T> comparer)
    {
        _duplicates = duplicates;
        Comparer = comparer;
    }

    /// <summary>
    /// Assigning a new comparer does not reorder the items. Sort must follow, or the binary
    /// searches give wrong answers.
    /// </summary>
    public IComparer<T> Comparer { get; set; }

    public int Count => _list.Count;

    public T this[int index] => _list[index];

    /// <summary>
    /// Replaces the content by items.
    /// </summary>
    public void Load(IEnumerable<T> items, bool sortList, bool checkDuplicates, int capacity = 0)
    {
        var list = new List<T>(capacity);
        list.AddRange(items);
        if (sortList) {
            // Without sortList the items must already be in Comparer order, otherwise the
            // duplicate check below and later searches fail.
            list = list.OrderBy(i => i, Comparer).ToList();
        }

        if (checkDuplicates) {
            // The loop walks backwards so that RemoveAt(i) does not shift items not yet visited,
            // and the first item of each equal run stays. Example: for 1,2,2,3 it removes index 2.
            for (int i = list.Count - 1; i > 0; i--) {
                if (Comparer.Compare(list[i - 1], list[i]) == 0) {
                    CheckDuplicate();
                    list.RemoveAt(i);
                }
            }
        }

        _list = list;
    }

    public void Add(T item)
    {
        // When the item is absent, BinarySearch returns the complement of the insertion index.
        // Example: in [1,3], adding 2 gives -2, and ~(-2) is 1, which places 2 between 1 and 3.
        int idx = _list.BinarySearch(item, Comparer);
        if (idx >= 0) {
            CheckDuplicate();
            return;
        }

        _list.Insert(~idx, item);
    }

    private void CheckDuplicate()
    {
        if (_duplicates != Duplicates.DoNotAdd) {
            throw new ArgumentException("The list holds this item already.");
        }
    }

    public bool Remove(T item)
    {
        int idx = IndexOf(item);
        if (idx < 0) {
            return false;
        }

        _list.RemoveAt(idx);
        return true;
    }

    public void RemoveAt(int index)
    {
        _list.RemoveAt(index);
    }

    public void Clear()
    {
        _list.Clear();
    }

    public void Sort()
    {
        _list = _list.OrderBy(i => i, Comparer).ToList();
    }

    public int IndexOf(T item)
    {
        int idx = _list.BinarySearch(item, Comparer);
        // If equal items are present, for example after a Load without checkDuplicates,
        // BinarySearch may return any one of them.
        return idx < 0 ? -1 : idx;
    }

    public bool Contains(T item)
    {
        return IndexOf(item) >= 0;
    }

    public IEnumerator<T> GetEnumerator()
    {
        return _list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
}
