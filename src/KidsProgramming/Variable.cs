/*
 * Models a named, typed storage slot used for locals, parameters, constants and structure fields,
 * plus a view onto one element of an array. The declared type is resolved from a CodeDom type
 * reference at construction. Every later assignment goes through the Value setter, which converts
 * numbers and strings to the declared type, adopts the value's type when none is declared, and
 * checks the element types of arrays. ArrayElementVariable overrides Value so that it reads and
 * writes the array directly.
 */
using System;
using System.CodeDom;

namespace KidsProgramming
{
	/// <summary>
	/// A variable holds a value that may be changed during execution of the program. A variable
	/// also has a type. This is different for all different (local) invocations of a
	/// function.
	/// </summary>
	internal class Variable : IDisposable
	{
		/// <summary>
		/// Null when the type name could not be resolved, and object after a null assignment.
		/// </summary>
		protected System.Type declaredType;
		protected string variableName;
		protected object storedValue;
		protected bool constant;
		
		/// <summary>
		/// Constructor used by derived classes.
		/// </summary>
		protected Variable(){}
		
		internal Variable( System.Type VariableType, string VariableName )
		{
			declaredType = VariableType;
			variableName = VariableName;
    		constant = false;
			storedValue = null;
		}
		
		/// <summary>
		/// Convenience function to create the variable directly from a CodeDom member field object
		/// </summary>
		/// <param name="Field">The object which represents a field in a structure and has the initial value assigned to it</param>
		public Variable( CodeMemberField Field )
		{
			variableName = Field.Name;
			// Type.GetType returns null for a name it cannot resolve, such as a structure name.
			// Such a variable takes on the type of the first value assigned to it.
			declaredType = ResolveCodeTypeReference(Field.Type); // has to be before the init expression
			// Only the Const flag makes the variable read-only, and the assignment evaluator is
			// where IsConstant is checked.
			if ( ( Field.Attributes & MemberAttributes.Const ) == MemberAttributes.Const )
			{
				constant = true;
			}
			else
				constant = false;
			
			// Only a primitive initializer is stored here, and it is stored unconverted. Any other
			// initializer leaves the value null for the caller to set.
			if ( Field.InitExpression is CodePrimitiveExpression )
        		storedValue = ((CodePrimitiveExpression)Field.InitExpression).Value;
			else
				storedValue = null;
		}
		/// <summary>
		/// Convenience function to create the variable directly from a CodeDom statement variable declaration object
		/// </summary>
		/// <param name="LocalDeclaration">A CodeDom object which was a statement in the form "KPLVAR x"</param>
		public Variable( CodeVariableDeclarationStatement LocalDeclaration )
		{
			variableName = LocalDeclaration.Name;
			declaredType = ResolveCodeTypeReference(LocalDeclaration.Type); // has to be before the init expression
    		constant = false;
			
			if ( LocalDeclaration.InitExpression is CodePrimitiveExpression )
        		storedValue = ((CodePrimitiveExpression)LocalDeclaration.InitExpression).Value;
			else
				storedValue = null;
		}
		
		public Variable( CodeParameterDeclarationExpression Parameter )
		{
			variableName = Parameter.Name;
			declaredType = ResolveCodeTypeReference(Parameter.Type); // has to be before the init expression
			storedValue = null;
    		constant = false;
		}
		
		/// <summary>
		/// The type of this variable.
		/// </summary>
		public virtual System.Type VariableType
		{
		 get
		 {
		  return declaredType;
		 }
		}
		
		/// <summary>
		/// The name of this variable.
		/// </summary>
		public virtual string Name
		{
		 get
		 {
		  return variableName;
		 }
		}
        
		/// <summary>
		/// The IsConstant property gets whether or not this variable can have its value changed
		/// </summary>
		public virtual bool IsConstant
		{
		 get
		 {
		  return constant;
		 }
		}
		
		/// <summary>
		/// The value of this variable can change during the execution of a program (hence
		/// 'variable'). The value must always be of the specified type VariableType.
		/// </summary>
		public virtual object Value
		{
			get
			{
				return storedValue;
			}
			set
			{
				try
				{
					// A null value resets the type of the variable
					if (value == null)
					{
						// Assigning null also widens the declared type to object, so later
						// assignments are stored without conversion.
						declaredType = typeof(object);
						storedValue = null;
						return;
					}
					
					// ex : x = 5 (this is assignment of variable x)
					if ( null == declaredType ) declaredType = value.GetType();
					
					// we need to check at runtime if we are dealing with an array
					else if (declaredType.IsArray)
					{
						// Element types are found by cutting the brackets off the type names, so
						// System.Int32[] becomes System.Int32.
						Type ValueType = ResolveElementType(value.GetType());
						Type DestType = ResolveElementType(declaredType);
						
                        string ErrorMsg = Localizer.GetString("Error.CannotAssignTypeToArray","Cannot assign a value of type {0} to the the variable {1}");
                        ErrorMsg = String.Format(ErrorMsg,AppEnvironment.GetTypeDisplayName(ValueType)+"[]",Name);
						
                        // A value that is not an array throws. The message names the value's
                        // element type followed by [].
                        if (!(value is Array))
							throw new Exception(ErrorMsg);
						
						Array ArrayValue = (Array)value;
						// now make sure we're assiging all data in array is of the
						// same type array was declared of
						
						if (!(DestType.IsAssignableFrom(ValueType)))
						{
						    ErrorMsg = Localizer.GetString("Error.CannotAssignTypeToArray","Cannot assign a value of type {0} to the the variable {1}");
                            ErrorMsg = String.Format(ErrorMsg,AppEnvironment.GetTypeDisplayName(ValueType)+"[]",Name);
							throw new Exception(ErrorMsg);
						}
						// The check passes when the value's element type can be assigned to the
						// declared one. The declared type then becomes the value's actual array
						// type, which makes the two types equal, so the conversions below are
						// skipped.
						declaredType = value.GetType();
					}
					
					// We need to check if first if declaredType is defined because on the method invoke it can occur
					// that declaredType is not defined because the variable is passed as an argument:
					// ex :: declaredType would be nil if we called RandomInteger(i) where i is a variable by reference
					if ( (null != declaredType) && (typeof(object) != declaredType) && (!(declaredType.Equals(value.GetType()))) )
					{
					    
						// Basic types we check the format of the value like : int no decimal coordinates etc...
						if (declaredType == typeof(int))
						{
							try
							{
								// Convert.ToInt32 rounds to the nearest integer with halves going
								// to the even number, so 3.7 stores 4 and 2.5 stores 2. Text that
								// is not a number throws the localized INT error.
								value = System.Convert.ToInt32(value);
							}
							catch( Exception )
							{
								throw new Exception( String.Format( 
                                    Localizer.GetString("Error.InvalidFormatINT",
                                                            "{0} does not appear to be a valid INT"), 
                                    value ) ) ;
							}
						}
						else if (  (declaredType == typeof(decimal) ) 
								|| (declaredType == typeof(float) ) 
								|| (declaredType == typeof(double) ) )
						{
							try
							{
								// DECIMAL, float and double declarations all end up holding a
								// double, so the int 5 stored in a DECIMAL becomes 5.0.
								value = System.Convert.ToDouble(value);
							}
							catch( Exception )
							{
								throw new Exception( String.Format( 
                                    Localizer.GetString("Error.InvalidFormatDECIMAL", 
                                                            "{0} does not appear to be a valid DECIMAL"), 
                                    value ) );
							}
						}
						else if (declaredType == typeof(string))
						{
							// Any value converts to its string form. Declared types other than
							// int, the decimal types and string keep the value unchanged.
							value = System.Convert.ToString(value);
						}
					}
					
					
					storedValue = value;
				}
				catch(Exception e)
				{
					throw e;
				}
			}
		}	// Value Property End
	
		/// <summary>
		/// Cuts the type's name at the first [ and resolves the rest, so System.String[] gives
		/// System.String. A name that Type.GetType cannot resolve gives null.
		/// </summary>
		private Type ResolveElementType( Type ArrayType )
		{
			string CorrectedArrayType = ArrayType.ToString();
			int BracketIndex = CorrectedArrayType.IndexOf("[");
			if ( BracketIndex != -1 )
				CorrectedArrayType = CorrectedArrayType.Substring(0, BracketIndex);
			
			return System.Type.GetType(CorrectedArrayType);
		}
		/// <summary>
		/// A reference with an element type becomes a one-dimensional array of the base type name,
		/// so System.Int32 gives System.Int32[].
		/// </summary>
		private Type ResolveCodeTypeReference( CodeTypeReference TypeRef )
		{
			if ( TypeRef.ArrayElementType == null )
				return System.Type.GetType( TypeRef.BaseType );
			return System.Type.GetType( TypeRef.BaseType + "[]" );
		}
		
		
		/// <summary>
		/// Does nothing if the value is already null, and then the name stays too. Otherwise it
		/// clears the name and the value, disposing the value first if it is IDisposable, such as a
		/// structure instance.
		/// </summary>
		public void Dispose()
		{
			if ( storedValue != null )
			{
				variableName = "";
				if ( storedValue is IDisposable )
				{
					IDisposable disposable = (IDisposable)storedValue;
					storedValue = null;
					disposable.Dispose();
				}
				else
				    storedValue = null;
			}
		}
	}
	
	/// <summary>
	/// An element of a (one-dimensional) array of values.
	/// </summary>
	internal class ArrayElementVariable : Variable
	{
		protected int index;
		protected System.Array array;
		
		/// <summary>
		/// Create an array element
		/// </summary>
		public ArrayElementVariable( System.Array ArrayVariable, int Index )
		{
			// A raw array has no variable name, so the label uses Unknown.
			variableName = "Unknown" + "[" + Index + "]";
			array = ArrayVariable;
			index = Index;
		}
		
		/// <summary>
		/// Create an array element
		/// </summary>
		public ArrayElementVariable( Variable ArrayVariable, int Index )
		{
			if ( !ArrayVariable.VariableType.IsArray )
            {
			    throw new System.Exception(String.Format(Localizer.GetString("Error.VariableIsNotAnArray", "Variable '{0}' is not an array"), ArrayVariable.Name) );
            }
			
			variableName = ArrayVariable.Name + "[" + Index + "]";
			// The element keeps a reference to the array the variable held when the element was
			// created. If a new array is later assigned to the variable, the element still points
			// at the old one.
			array = (System.Array)ArrayVariable.Value;
			index = Index;
		}
        
		
		/// <summary>
		/// Gets or sets the element at the index in the array.
		/// </summary>
		public override object Value
		{
			// Reads and writes go straight to the array and skip the conversions of the base
			// setter. The index is used as given, so for the 1-based arrays used elsewhere in this
			// code it runs from 1 to the length.
			get
			{
				return array.GetValue(index);
			}
			set
			{
				array.SetValue(value, index);
			}
		}
	}
}
