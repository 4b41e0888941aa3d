/*
 * A typed list of DfaState objects over an ArrayList. Every change increments a version counter
 * that callers can compare to detect changes. Enumeration and copying pass straight through to the
 * inner list.
 */
using System;
using System.Collections;

internal class DfaStateCollection : ICollection
{
    private ArrayList items;
    /// <summary>
    /// Incremented by Add, Remove, Insert and Clear, and RemoveAt goes through Remove. Clone copies
    /// it, so a clone starts with the same value as its source.
    /// </summary>
    private int version;

    internal DfaStateCollection()
    {
        items = new ArrayList();
        version = 0;
    }

    internal int Version
    {
        get
        {
            return version;
        }
    }

    public virtual int Count
    {
        get
        {
            return items.Count;
        }
    }

    public virtual bool IsSynchronized
    {
        get
        {
            return items.IsSynchronized;
        }
    }

    public virtual object SyncRoot
    {
        get
        {
            return items.SyncRoot;
        }
    }

    public virtual DfaState this[int index]
    {
        get
        {
            return (DfaState)items[index];
        }
    }

    private void IncrementVersion()
    {
        version++;
    }

    public virtual IEnumerator GetEnumerator()
    {
        // The ArrayList enumerator throws InvalidOperationException when the list changes during
        // enumeration.
        return items.GetEnumerator();
    }

    public virtual void CopyTo(Array array, int index)
    {
        items.CopyTo(array, index);
    }

    public virtual int Add(DfaState value)
    {
        IncrementVersion();
        return items.Add(value);
    }

    public virtual void Remove(DfaState value)
    {
        IncrementVersion();
        // Removes the first element equal to value and does nothing when there is none.
        items.Remove(value);
    }

    public virtual void RemoveAt(int index)
    {
        // Removal goes by value, not by position. If one state object sits at both index 0 and
        // index 3, RemoveAt(3) removes the element at index 0.
        Remove((DfaState)items[index]);
    }

    public virtual void Insert(int index, DfaState value)
    {
        IncrementVersion();
        items.Insert(index, value);
    }

    public virtual bool Contains(DfaState value)
    {
        return items.Contains(value);
    }

    public virtual void Clear()
    {
        IncrementVersion();
        items.Clear();
    }

    public virtual DfaStateCollection Clone()
    {
        DfaStateCollection copy = new DfaStateCollection();
        // A shallow copy: the new list holds the same DfaState objects.
        copy.items = (ArrayList)items.Clone();
        copy.version = version;
        return copy;
    }
}
