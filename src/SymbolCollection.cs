/*
 * A typed list of Symbol objects over an ArrayList. Every change increments a version counter that
 * callers can compare to detect changes. Enumeration and copying pass straight through to the
 * inner list.
 */
using System;
using System.Collections;

internal class SymbolCollection : ICollection
{
    private ArrayList items;
    /// <summary>
    /// Incremented by Add, Remove, RemoveAt, Insert and Clear. Clone copies
    /// it, so a clone starts with the same value as its source.
    /// </summary>
    private int version;

    internal SymbolCollection()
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

    public virtual Symbol this[int index]
    {
        get
        {
            return (Symbol)items[index];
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

    public virtual int Add(Symbol value)
    {
        IncrementVersion();
        return items.Add(value);
    }

    public virtual void Remove(Symbol value)
    {
        IncrementVersion();
        // Removes the first element equal to value and does nothing when there is none.
        items.Remove(value);
    }

    public virtual void RemoveAt(int index)
    {
        IncrementVersion();
        items.RemoveAt(index);
    }

    public virtual void Insert(int index, Symbol value)
    {
        IncrementVersion();
        items.Insert(index, value);
    }

    public virtual bool Contains(Symbol value)
    {
        return items.Contains(value);
    }

    public virtual void Clear()
    {
        IncrementVersion();
        items.Clear();
    }

    public virtual SymbolCollection Clone()
    {
        SymbolCollection copy = new SymbolCollection();
        // A shallow copy: the new list holds the same Symbol objects.
        copy.items = (ArrayList)items.Clone();
        copy.version = version;
        return copy;
    }
}
