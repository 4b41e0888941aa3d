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
		/// Copies every field into a new Variable; nested structures and arrays are copied too, so
		/// a field assigned through the copy is not seen through this instance.
		/// </summary>
		public ObjectInstance Clone()
		{
		    ObjectInstance ret = new ObjectInstance();
		
		    foreach ( Variable Field in m_Fields )
		    {
		        Variable Copy = new Variable( Field.VariableType, Field.Name );
		        object Value = Field.Value;
		        if ( Value is ObjectInstance )
		            Value = ((ObjectInstance)Value).Clone();
		        else if ( Value is Array )
		            Value = ((Array)Value).Clone();
		        Copy.Value = Value;
		        ret.m_Fields.Add( Copy );
		    }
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
