/*
 * Adds constants to a program's type declaration. The static Color properties become int constants
 * numbered 0, 1, 2 and so on, and the matching Color values are kept in ConstantValues in the same
 * order, so a constant's number indexes its colour. True, False, On and Off are added as bool
 * constants.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;

internal class ConstantExporter
{
	/// <summary>
	/// Each call to AddColorConstants replaces this list. Its positions match the numbers given to
	/// the colour constants.
	/// </summary>
	public static ArrayList ConstantValues;
	public static void AddColorConstants(CodeTypeDeclaration declaration)
	{
		ConstantExporter.ConstantValues = ConstantExporter.ExportProperties(declaration, typeof(Color), Color.Black);
		declaration.Members.Add(ConstantExporter.CreateConstant("True", true));
		declaration.Members.Add(ConstantExporter.CreateConstant("False", false));
		declaration.Members.Add(ConstantExporter.CreateConstant("On", true));
		declaration.Members.Add(ConstantExporter.CreateConstant("Off", false));
	}
	/// <summary>
	/// Walks the type's public properties in the order GetProperties returns them. Properties
	/// marked Browsable(false) are skipped. A property is exported only when reading it on the
	/// instance gives a value of the type itself. For Color this keeps the named colours and drops
	/// members such as R or IsEmpty. The first exported colour gets 0 and is stored at
	/// ConstantValues[0].
	/// </summary>
	private static ArrayList ExportProperties(CodeTypeDeclaration declaration, Type type, object instance)
	{
		ArrayList values = new ArrayList();
		int number = 0;
		PropertyInfo[] properties = type.GetProperties();
		for (int i = 0; i < properties.Length; i++)
		{
			PropertyInfo propertyInfo = properties[i];
			if (!propertyInfo.IsSpecialName)
			{
				object[] customAttributes = propertyInfo.GetCustomAttributes(typeof(BrowsableAttribute), false);
				if (customAttributes.Length <= 0 || ((BrowsableAttribute)customAttributes[0]).Browsable)
				{
					object value = propertyInfo.GetValue(instance, null);
					if (value != null && value.GetType().IsAssignableFrom(type))
					{
						values.Add(value);
						// The constant's value is the running counter, not the colour itself, so
						// the program works with small ints that map back through ConstantValues.
						CodeMemberField codeMemberField = ConstantExporter.CreateConstant(propertyInfo.Name, typeof(int), number++);
						codeMemberField.Attributes = (MemberAttributes.Public | MemberAttributes.Const);
						codeMemberField.Comments.Add(new CodeCommentStatement("This constant value was exposed by " + type.ToString() + " through reflection."));
						declaration.Members.Add(codeMemberField);
					}
				}
			}
		}
		return values;
	}
	/// <summary>
	/// Takes the constant's type from the value's runtime type, so true gives a bool constant.
	/// </summary>
	private static CodeMemberField CreateConstant(string name, object value)
	{
		return ConstantExporter.CreateConstant(name, value.GetType(), value);
	}
	private static CodeMemberField CreateConstant(string name, Type type, object value)
	{
		CodeMemberField codeMemberField = new CodeMemberField(type, name);
		codeMemberField.Attributes = (MemberAttributes.Public | MemberAttributes.Const);
		codeMemberField.InitExpression = new CodePrimitiveExpression(value);
		return codeMemberField;
	}
}
