/*
 * Keeps variables both in insertion order and in a hash table keyed by name, so they can be
 * enumerated in declaration order and also found by name. Every change to the contents increases a
 * version counter. Disposing the collection disposes each variable it holds.
 */
using System;
using System.CodeDom;
using System.Collections;

namespace KidsProgramming
{
	/// <summary>
	/// As we normally like with collections of objects, they are encapsulated in a
	/// collection class that may contain method specific to collections of variables
	/// </summary>
	internal class VariableCollection : System.Collections.ICollection, System.IDisposable
	{
		private System.Collections.ArrayList m_Vector;
		private System.Collections.Hashtable m_Table;
		/// <summary>
		/// Increased on every Add, Remove, Insert and Clear, and copied by Clone.
		/// </summary>
		private int iVersion;

		public VariableCollection() 
		{
			// construct ordered vector and quick lookup hashtable
			m_Vector = new System.Collections.ArrayList();
			m_Table = new System.Collections.Hashtable();
			iVersion = 0;
		}
		
		internal int Version
		{
			get
			{
				return iVersion;
			}
		}

		public virtual int Count 
		{
			get 
			{
				return m_Vector.Count;
			}
		}

		public virtual bool IsSynchronized 
		{
			get 
			{
				return m_Vector.IsSynchronized;
			}
		}

		public virtual object SyncRoot 
		{
			get 
			{
				return m_Vector.SyncRoot;
			}
		}

		public virtual Variable this[int index]
		{
			get 
			{
				return (Variable) m_Vector[index];
			}
		}

		public virtual Variable this[string Name]
		{
			get 
			{
				// Returns null when no variable has that name. The Hashtable's default key
				// comparison is case-sensitive.
				return (Variable) m_Table[Name];
			}
		}

		private void UpdateVersion()
		{
			iVersion++;
		}
   
		// IEnumerable
		public virtual System.Collections.IEnumerator GetEnumerator()
		{
			return m_Vector.GetEnumerator(); 
		}

		// ICollection
		public virtual void CopyTo(System.Array array, int index)
		{
			m_Vector.CopyTo(array, index);
		}
   
		/// <summary>
		/// Add a variable to the collection
		/// </summary>
		/// <returns>The index where the variable has been added</returns>
		public virtual int Add( Variable value )
		{
			// Hashtable.Add throws ArgumentException if a variable with the same name is already
			// present, before the list or the version change.
			m_Table.Add( value.Name, value );
			UpdateVersion();
			return m_Vector.Add( value );
		}
		
		/// <summary>
		/// Remove a variable from the collection
		/// </summary>
		public virtual void Remove( Variable value )
		{
			UpdateVersion();
			m_Vector.Remove( value );
			m_Table.Remove( value.Name );
		}

        /// <summary>
        /// RemoveAt goes through Remove, so the version rises once per call.
        /// </summary>
        public virtual void RemoveAt(int index) 
		{
			Remove((Variable) m_Vector[index]);
		}
   
		public virtual void Insert(int index, Variable value) 
		{
			m_Table.Add( value.Name, value );
			UpdateVersion();
			m_Vector.Insert(index, value);
		}
		
		public virtual bool Contains(Variable value) 
		{
			return m_Table.ContainsKey(value.Name);
		}
		/// <summary>
		/// Cleans the vector, eliminate all the  Variables
		/// </summary>
		public virtual void Clear() 
		{
			UpdateVersion();
			m_Vector.Clear();
			m_Table.Clear();
		}
		/// <summary>
		/// Make a clone of this object.
		/// </summary>
		public virtual VariableCollection Clone() 
		{ 
			// Both containers are copied shallowly, so the clone holds the same Variable objects
			// as this collection.
			VariableCollection clone = new VariableCollection();
			clone.m_Vector = (System.Collections.ArrayList)m_Vector.Clone();
			clone.m_Table = (System.Collections.Hashtable)m_Table.Clone();
			clone.iVersion = iVersion;     
			return clone;
		}
		public void Dispose()
		{
			if ( m_Vector != null )
			{
				// Variables shared with a clone are disposed here as well.
				foreach (Variable v in m_Vector)
				{
					v.Dispose();
				}
				m_Vector.Clear();
                m_Vector = null;
			}
			if ( m_Table != null )
			{
				m_Table.Clear();
				m_Table = null;
			}
		}
	}
}
