/*
 * Keeps sprites in an ArrayList with index access, a case-insensitive name lookup and depth
 * sorting. It counts membership changes in Version so callers can tell whether the set of sprites
 * has changed.
 */
using System;
using System.Collections;

internal class SpriteCollection: ICollection {
	private ArrayList items;
	/// <summary>
	/// Raised by Add, Remove, RemoveAt, Insert and Clear, but not by Sort, which changes only the
	/// order.
	/// </summary>
	private int version;
	public SpriteCollection() {
		//Constructor
		items = new ArrayList();
		version = 0;
	}

	internal int Version {
		get {
			//Returns the version of the collection
			return version;
		}
	}

	public virtual int Count { get { return items.Count; } }
	public virtual bool IsSynchronized { get { return items.IsSynchronized; } }
	public virtual object SyncRoot { get { return items.SyncRoot; } }
	public virtual Sprite this[int index] { get { return (Sprite)items[index]; } }
	public virtual Sprite this[string Key] {
		get {
			//Returns the first sprite that has a name equal to Key. If none has, returns null
			Key = Key.ToLower();
			// Both sides are lowercased, so "Ball" finds a sprite named "ball". Only the first
			// match is returned, and a sprite with a null Name makes the lookup throw.
			foreach(Sprite sprite in items)if(sprite.Name.ToLower() == Key)return sprite;
			return null;
		}
	}

	private void IncrementVersion() {
		//Changes the collection version
		version++;
	}
	
	
	public virtual IEnumerator GetEnumerator() {
		//Used for enumerations (foreach)
		return items.GetEnumerator();
	}

	public virtual void CopyTo(Array array, int index) {
		//Copies the collection to an array
		items.CopyTo(array, index);
	}
	
	public virtual int Add(Sprite value) {
		//Adds an sprite to the collection
		this.IncrementVersion();
		return items.Add(value);
	}
	
	/// <summary>
	/// Uses Sprite.CompareTo, so sprites with lower Depth come first and are drawn first.
	/// </summary>
	public virtual void Sort() {
		//Sorts the collection by the Depth property (lower values are drawn first)
		items.Sort();
	}
	
	public virtual void Remove(Sprite value) {
		//Removes an sprite from the collection
		this.IncrementVersion();
		// Removes only the first occurrence. A sprite not in the list is ignored, but the version
		// still changes.
		items.Remove(value);
	}

	public virtual void RemoveAt(int index) {
		//Removes an sprite from the collection
		this.IncrementVersion();
		// Drops the entry at index itself, even where the same sprite is listed earlier too.
		items.RemoveAt(index);
	}
	public virtual void Insert(int index, Sprite value) {
		//Insert an sprite in the specified position
		this.IncrementVersion();
		items.Insert(index, value);
	}
	public virtual bool Contains(Sprite value) {
		//Returns true if the sprite is in the collection, false if not
		return items.Contains(value);
	}
	
	public virtual void Clear() {
		//Clear all the collection
		this.IncrementVersion();
		items.Clear();
	}
	
	public virtual SpriteCollection Clone() {
		//Duplicate the collection
		SpriteCollection copy = new SpriteCollection();
		// Shallow copy: both collections refer to the same Sprite objects.
		copy.items = (ArrayList)items.Clone();
		copy.version = this.version;
		return copy;
	}

	public virtual void Dispose() {
		// Disposes every sprite, so they are unusable even where a clone still lists them. The
		// collection itself is unusable afterwards.
		for(int i = 0; i < items.Count; i++) {
			((Sprite)items[i]).Dispose();
			items[i] = null;
		}
		items = null;
	}
}
