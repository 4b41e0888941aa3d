/*
 * A list of ints over an ArrayList that stores boxed values. Its members wrap the matching
 * ArrayList operations and add linear searches with explicit range checks. Value equality compares
 * elements in order. The range helpers map "from" and "last" searches onto one bounded loop each.
 */
using System;
using System.Collections;
using System.Text;

internal class IntList : ICollection
{
    private ArrayList items;

    public IntList()
    {
        items = new ArrayList();
    }

    public int Add(int value)
    {
        // Values are only ever added as ints, so the unboxing in the indexer cannot fail.
        return items.Add(value);
    }

    public void Clear()
    {
        items.Clear();
    }

    public virtual object Clone()
    {
        IntList copy = new IntList();
        // ArrayList.Clone is shallow, but the boxed ints are immutable, so the copy is independent
        // in practice.
        copy.items = (ArrayList)items.Clone();
        return copy;
    }

    public bool Contains(int value)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (this[i] == value)
            {
                return true;
            }
        }
        return false;
    }

    public void CopyToArray(Array array)
    {
        // Copies from the start of the target array, which must be large enough and of a
        // compatible type, such as int[] or object[].
        items.CopyTo(array);
    }

    public void CopyTo(Array array, int arrayIndex)
    {
        items.CopyTo(array, arrayIndex);
    }

    public void CopyRangeTo(int index, Array array, int arrayIndex, int count)
    {
        items.CopyTo(index, array, arrayIndex, count);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is IntList))
        {
            return false;
        }
        IntList other = (IntList)obj;
        // Lists are equal only with the same count and the same values in the same order, so [1,
        // 2] does not equal [2, 1].
        if (other.Count != Count)
        {
            return false;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (this[i] != other[i])
            {
                return false;
            }
        }
        return true;
    }

    public static bool AreEqual(object first, object second)
    {
        // first must not be null, because Equals is called on it.
        return first.Equals(second);
    }

    public override int GetHashCode()
    {
        // Built from the values in order, so lists that Equals calls equal hash alike.
        int hash = items.Count;
        for (int i = 0; i < items.Count; i++)
        {
            hash = hash * 31 + this[i];
        }
        return hash;
    }

    public IEnumerator GetEnumerator()
    {
        return items.GetEnumerator();
    }

    public IEnumerator GetRangeEnumerator(int index, int count)
    {
        return items.GetEnumerator(index, count);
    }

    public IntList GetRange(int index, int count)
    {
        IntList range = new IntList();
        // ArrayList.GetRange returns a view over the same storage. Changes through either list
        // show in the other, and a structural change to this list invalidates the range.
        range.items = items.GetRange(index, count);
        return range;
    }

    public int IndexOf(int value)
    {
        // On an empty list, startIndex 0 is not less than Count, so IndexOf throws
        // ArgumentOutOfRangeException instead of returning -1.
        return IndexOfRange(value, 0, items.Count);
    }

    public int IndexOfFrom(int value, int startIndex)
    {
        // Searches from startIndex to the end. For example, with 5 items and startIndex 2, indexes
        // 2 to 4 are checked.
        return IndexOfRange(value, startIndex, items.Count - startIndex);
    }

    public int IndexOfRange(int value, int startIndex, int count)
    {
        if (startIndex < 0 || startIndex >= items.Count)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }
        // Keeps the window inside the list: startIndex 3 with count 3 on 5 items fails because 6 >
        // 5.
        if (startIndex + count > items.Count)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }
        for (int i = startIndex; i < startIndex + count; i++)
        {
            if (this[i] == value)
            {
                return i;
            }
        }
        return -1;
    }

    public void InsertAt(int index, int value)
    {
        items.Insert(index, value);
    }

    public void Overwrite(int index, IntList values)
    {
        for (int i = 0; i < values.Count; i++)
        {
            // Overwrites in place and never grows the list, so index + values.Count must not
            // exceed Count.
            items[index + i] = values[i];
        }
    }

    public int LastIndexOf(int value)
    {
        // Starts at the last element and counts back across the whole list.
        return LastIndexOfRange(value, items.Count - 1, items.Count);
    }

    public int LastIndexOfFrom(int value, int startIndex)
    {
        // The count of startIndex + 1 makes the search run down to index 0.
        return LastIndexOfRange(value, startIndex, startIndex + 1);
    }

    public int LastIndexOfRange(int value, int startIndex, int count)
    {
        if (startIndex < 0 || startIndex >= items.Count)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }
        // Keeps the window from going below index 0. For example, startIndex 4 with count 3 checks
        // 4, 3 and 2, while count 6 fails because 4 - 6 = -2.
        if (startIndex - count < -1)
        {
            throw new ArgumentOutOfRangeException("startIndex");
        }
        for (int i = startIndex; i > startIndex - count; i--)
        {
            if (this[i] == value)
            {
                return i;
            }
        }
        return -1;
    }

    public void Remove(int value)
    {
        // Removes only the first matching value and silently does nothing when there is none.
        for (int i = 0; i < items.Count; i++)
        {
            if (this[i] == value)
            {
                items.RemoveAt(i);
                return;
            }
        }
    }

    public void RemoveAt(int index)
    {
        items.RemoveAt(index);
    }

    public void RemoveRange(int index, int count)
    {
        items.RemoveRange(index, count);
    }

    public static IntList Repeat(int value, int count)
    {
        IntList list = new IntList();
        // A count of zero or less gives an empty list.
        for (int i = 0; i < count; i++)
        {
            list.Add(value);
        }
        return list;
    }

    public void Reverse()
    {
        items.Reverse();
    }

    public void ReverseRange(int index, int count)
    {
        items.Reverse(index, count);
    }

    public void SetRange(int index, IntList values)
    {
        // Copies the other list's values over this one from index onward. The range must fit
        // within the current count.
        items.SetRange(index, values.items);
    }

    public void Sort()
    {
        // The default comparer orders the boxed ints ascending.
        items.Sort();
    }

    public void SortWith(IComparer comparer)
    {
        items.Sort(comparer);
    }

    public void SortRange(int index, int count, IComparer comparer)
    {
        items.Sort(index, count, comparer);
    }

    public static IntList Synchronized(IntList list)
    {
        IntList result = new IntList();
        // The wrapper shares storage with list. Access through the original list is still
        // unsynchronized.
        result.items = ArrayList.Synchronized(list.items);
        return result;
    }

    public override string ToString()
    {
        // Produces text such as "[1, 2, 3]", or "[]" for an empty list.
        StringBuilder text = new StringBuilder();
        text.Append("[");
        for (int i = 0; i < items.Count; i++)
        {
            text.Append(this[i]);
            if (i < items.Count - 1)
            {
                text.Append(", ");
            }
        }
        text.Append("]");
        return text.ToString();
    }

    public void TrimToSize()
    {
        items.TrimToSize();
    }

    public int Capacity
    {
        get
        {
            return items.Capacity;
        }
    }

    public int Count
    {
        get
        {
            return items.Count;
        }
    }

    public bool IsFixedSize
    {
        get
        {
            return items.IsFixedSize;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            return items.IsReadOnly;
        }
    }

    public bool IsSynchronized
    {
        get
        {
            return items.IsSynchronized;
        }
    }

    public int this[int index]
    {
        get
        {
            // Read-only; writes go through Overwrite or SetRange.
            return (int)items[index];
        }
    }

    public object SyncRoot
    {
        get
        {
            return items.SyncRoot;
        }
    }
}
