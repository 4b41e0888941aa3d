/*
 * Holds one instance of a user-declared structure: a name and a collection of field variables. The
 * public constructor creates a field for each CodeMemberField in the declaration and sets it to
 * the interpreter's value of that field's initializer. The internal constructor starts empty, for
 * callers such as Clone and file reading that add the fields themselves.
 */
using System;
using System.CodeDom;

namespace KidsProgramming
{
	/// <summary>
	/// This class describes a structure.
	/// </summary>
	internal class ObjectInstance : IDisposable
	{
		private VariableCollection m_Fields;
		private string m_Name;
		
		internal ObjectInstance()
		{	
			m_Fields = new VariableCollection();
			m_Name = "";
		}
		
		public ObjectInstance( Interpreter2 Interpreter, CodeTypeDeclaration TypeDeclaration )
		{
			m_Fields = new VariableCollection();
			m_Name = TypeDeclaration.Name;
            
		    // Automatically adds fields in the structure
		    foreach ( CodeTypeMember m in TypeDeclaration.Members )
		    {
		        if ( m is CodeMemberField )	// Fields insertion
		        {
		        	CodeMemberField Field = (CodeMemberField)m;
		            Variable Variable = new Variable(Field);
		            Variable.Value  = Interpreter.EvaluateExpression(Field.InitExpression);
		            m_Fields.Add(Variable);
		        }
		    }
            
		}
		
		
		public string Name
		{
		 get
		 {
		  return m_Name;
		 }
		}
		
		
		// Property used to add, get, or insert a variable in this instance
		public VariableCollection /* of Variable */ Fields
		{
			get
			{
				return m_Fields;
			}
		}
		
		/// <summary>
		/// The field collection is cloned shallowly, so the copy shares its Variable objects with
		/// this instance. A field assigned through one is seen through the other.
		/// </summary>
		public ObjectInstance Clone()
		{
		    ObjectInstance ret = new ObjectInstance();
		
		    ret.m_Fields = m_Fields.Clone();
		    ret.m_Name = m_Name;
		
		    return ret;
		}

		
		/// <summary>
		/// Disposes every field and drops the collection. Later calls do nothing, and Fields
		/// returns null afterwards.
		/// </summary>
		public void Dispose()
		{
			if ( m_Fields != null )
			{
				m_Fields.Dispose();
				m_Fields = null;
			}
		}
	}

}
