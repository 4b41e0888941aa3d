/*
 * Keeps an ordered list of project files, plus a version counter that goes up on every add,
 * insert, remove and clear. A holder can tell whether the list changed by comparing the counter it
 * saw before with the current one. Clone copies both the list and the counter, so the copy starts
 * out equal to its source.
 */
using System;
using System.Collections;

class ProjectItemCollection : ICollection
{
    private ArrayList list;
    private int version;

    public ProjectItemCollection()
    {
        list = new ArrayList();
        version = 0;
    }

    internal int Version
	{
		get{return version;}
	}

	public virtual int Count
	{
		get{return this.list.Count;}
	}
	public virtual bool IsSynchronized
	{
		get{return this.list.IsSynchronized;}
	}
	public virtual object SyncRoot
	{
		get{return this.list.SyncRoot;}
	}

	internal ProjectItem this[int index]
	{
		get{return(ProjectItem)this.list[index];}
	}


    private void Updated()
    {
        version++;
    }

    public virtual IEnumerator GetEnumerator()
    {
        return list.GetEnumerator();
    }

	public virtual void CopyTo (Array array, int index)
	{
		this.list.CopyTo(array,index);
	}


    internal int Add(ProjectItem value)
    {
        // The counter is raised before the change and on every call, even when Remove finds
        // nothing to take out.
        Updated();
        return list.Add(value);
    }


    internal void Remove(ProjectItem value)
    {
        Updated();
        list.Remove(value);
    }

    internal void RemoveAt(int index)
    {
        // Removes the entry at index itself, even when the same object was also added at an
        // earlier position.
        Updated();
        list.RemoveAt(index);
    }

    internal void Insert(int index, ProjectItem value)
    {
        Updated();
        list.Insert(index, value);
    }

    internal bool ContainsFileName(string s)
    {
        foreach (ProjectItem item in list)
        {
            // The comparison ignores case, so "Main.txt" and "main.txt" count as the same file.
            if (item.FileName.ToLower() == s.ToLower())
            {
                return true;
            }
        }

        return false;
    }

    internal void Clear()
    {
        Updated();
        list.Clear();
    }

    internal ProjectItemCollection Clone()
    {
        ProjectItemCollection clone = new ProjectItemCollection();
        // ArrayList.Clone is shallow: the new list holds the same ProjectItem objects as the old
        // one.
        clone.list = (ArrayList)list.Clone();
        clone.version = version;

        return clone;
    }
}
