/*
 * Finds the public methods of Shell that carry ShellMethodAttribute, keeps them in a static cache,
 * and looks them up by name without regard to case. Whichever runs first fills the cache: the
 * GetShellMethods getter or ExposeShellMethods. Once filled, the cache is never rebuilt.
 * ExposeShellMethods also turns each marked method into a CodeDom method declaration with the same
 * name, return type and parameters, and attaches it to a type the caller supplies, so generated
 * code can see the host methods.
 */
using System;
using System.Reflection;
using System.CodeDom;

namespace KidsProgramming
{
	internal class ShellMethodRegistry
	{
		/// <summary>
		/// Null until first filled. Holds MethodInfo objects in the order Type.GetMethods returns
		/// them.
		/// </summary>
		private static System.Collections.ArrayList Methods;
		public static System.Collections.ArrayList /* of MethodInfo */ GetShellMethods
		{
		 get
		 {
		  if ( (Methods == null ) )
		   InitializeMethods();
		  return Methods;
		 }
		}
		
		/// <summary>
		/// Scans every public method of Shell, including inherited and static ones, and keeps those
		/// marked with ShellMethodAttribute directly or through inheritance.
		/// </summary>
		private static void InitializeMethods()
		{
			Methods = new System.Collections.ArrayList();
			
			
			MethodInfo[] methods = typeof( Shell ).GetMethods();

			foreach( MethodInfo m in methods )
			{
				object[] attributes = m.GetCustomAttributes( typeof( ShellMethodAttribute ), true );
				
				if ( attributes.Length != 0 )
				{
					Methods.Add( m );
				}
			}
		}

		/// <summary>
		/// Returns the first cached method whose name matches ignoring case, or null. When a name
		/// has overloads, the first one in cache order always wins. The comparer uses the current
		/// culture.
		/// </summary>
		public static MethodInfo FindShellMethod( string Name )
		{
			System.Collections.CaseInsensitiveComparer NameComparer = new System.Collections.CaseInsensitiveComparer();
			
			foreach( MethodInfo m in GetShellMethods )
			{
				if ( ( NameComparer.Compare( m.Name, Name ) == 0 ) )
				{
					return m;
				}
			}
			return null;
		}

		/// <summary>
		/// Makes the same case-insensitive scan as FindShellMethod but only reports whether a match
		/// exists.
		/// </summary>
		public static bool HasShellMethod( string Name )
		{
			System.Collections.CaseInsensitiveComparer NameComparer = new System.Collections.CaseInsensitiveComparer();
			
			foreach( MethodInfo m in GetShellMethods )
			{
				if ( ( NameComparer.Compare( m.Name, Name ) == 0 ) )
				{
					return true;
				}
			}
			return false;
		}
        
        
        /// <summary>
        /// This function handles creating the CodeDom wrappers for the Shell
        /// <p/>
        /// It uses our CodeTypeDeclaration to store the code we generate
        /// </summary>
        /// <param name="t">An empty class object which we defer and attach our shell methods to</param>
        public static void ExposeShellMethods( CodeTypeDeclaration t )
        {
            ExposeShellMethods( t, typeof(Shell) );
        }
        
        /// <summary>
        /// This function handles creating the CodeDom wrappers for the methods in the supplied Type
        /// </summary>
        private static void ExposeShellMethods( CodeTypeDeclaration t, Type ShellType )
        {
            // If the cache is still empty, this pass fills it too, so a later GetShellMethods call
            // does not scan again. If the cache is already filled, nothing is added to it.
            bool initialize = ( Methods == null );
            
            if (initialize) Methods = new System.Collections.ArrayList();
            
            MethodInfo[] methods = ShellType.GetMethods();
            
            foreach (MethodInfo mi in methods)
            {
                object[] Attributes = mi.GetCustomAttributes(typeof(ShellMethodAttribute), true);
                
                if (Attributes.Length != 0)
                {
                    if (initialize) Methods.Add(mi);
                    
                    // Only the first ShellMethodAttribute is read, and its description becomes the
                    // comment in the wrapper body.
                    ShellMethodAttribute attr = (ShellMethodAttribute) Attributes[0];
                    
                    CodeMemberMethod memberMethod = new CodeMemberMethod();
                    memberMethod.Name = mi.Name;
                    memberMethod.Attributes = MemberAttributes.Public;
                    // The generated attribute uses the short name ShellMethod, which C# resolves
                    // to ShellMethodAttribute.
                    memberMethod.CustomAttributes.Add(new CodeAttributeDeclaration("ShellMethod"));
                    memberMethod.ReturnType = new CodeTypeReference(mi.ReturnType);
                    t.Members.Add(memberMethod);
                    
                    // The wrapper bodies hold nothing but a comment, so they declare signatures
                    // and carry no behaviour.
                    if (attr.Description != null && attr.Description != "")
                        memberMethod.Statements.Add(new CodeCommentStatement(attr.Description));
                    else
                        memberMethod.Statements.Add(new CodeCommentStatement("This method was exposed by the KPL Runtime Host through reflection."));
                    
                    // now add all the parameters
                    ParameterInfo[] parms = mi.GetParameters();
                    foreach (ParameterInfo p in parms)
                    {
                        CodeParameterDeclarationExpression cpde = new CodeParameterDeclarationExpression(p.ParameterType, p.Name);
                        // Out parameters are declared with ref direction in the wrapper.
                        if (p.IsOut)
                            cpde.Direction = FieldDirection.Ref;
                        memberMethod.Parameters.Add(cpde);
                    }
                }
            }
        }
	}
	
	
	/// <summary>
	/// The ShellMethod attributes allows us to determine whether a method has
	/// been exposed by the shell class.
	/// </summary>
	internal class ShellMethodAttribute : System.Attribute
	{
		/// <summary>
		/// Empty by default, so an attribute built with the parameterless constructor gives the
		/// wrapper the default comment.
		/// </summary>
		private string m_Description = "";

		public ShellMethodAttribute()
		{
		}
		
		public ShellMethodAttribute( string Description )
		{
			m_Description = Description;
		}

		
		public string Description
		{
		 get
		 {
		  return m_Description;
		 }
		}
	}
	
}
