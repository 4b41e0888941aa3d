/*
 * Turns an array creation expression into a .NET array whose indexes start at 1. The size comes
 * from the size expression if there is one, otherwise from the number of initializers, otherwise
 * it is 0. Elements of a type declared in the program are filled with fresh ObjectInstance
 * objects; other element types use the runtime type named in the expression. Initializer values
 * are then converted to and checked against the element type and stored from index 1 upward. The
 * interpreter's current node is set to this expression whether evaluation succeeds or throws.
 */
using System;
using System.CodeDom;
using KidsProgramming;

class ArrayCreateEvaluator : IExpressionEvaluator
{
    public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
    {
        try
        {
            CodeArrayCreateExpression createExpr = (CodeArrayCreateExpression)Expression;
            
            int size = 0;

            if (createExpr.SizeExpression != null)
            {
                // The size must evaluate to a boxed int; any other value type fails when it is
                // unboxed.
                size = (int)Interpreter.EvaluateExpression(createExpr.SizeExpression);
            }
            else if (createExpr.Initializers.Count > 0)
            {
                size = createExpr.Initializers.Count;
            }

            Array array = null;

            CodeTypeDeclaration type = Interpreter.GetTypeDeclaration(createExpr.CreateType.BaseType);
                 
            if (type == null)
            {
                Type elementType = Type.GetType(createExpr.CreateType.BaseType);

                // The lower bound is 1, so a size of 3 gives valid indexes 1 to 3.
                array = Array.CreateInstance(elementType, new int[] { size }, new int[] { 1 }); 
                array.Initialize();
                // String elements start empty, as a String variable does.
                for (int i = 1; elementType == typeof(string) && i <= size; i++)
                {
                    array.SetValue("", i);
                }
            }
            else
            {
                array = Array.CreateInstance(typeof(ObjectInstance), new int[] { size }, new int[] { 1 }); 

                for (int i = array.GetLowerBound(0); i <= array.GetUpperBound(0); i++)
                {
                    array.SetValue(new ObjectInstance(Interpreter, type), i);
                }
            }

            if (createExpr.Initializers.Count > 0)
            {
                int startIndex = array.GetLowerBound(0);
                int endIndex = array.GetUpperBound(0);
                // A single-dimension array with a lower bound of 1 prints as a name like
                // System.Int32[*], so cutting the name at "[" leaves the element type's name.
                Type elementType = ElementType(array.GetType());

                for (int i = 0; i < createExpr.Initializers.Count; i++)
                {
                    CodeExpression expr = createExpr.Initializers[i];
                    object elementValue = Interpreter.EvaluateExpression(expr);
                    // Converted as a variable of the element type would convert it.
                    Variable element = new Variable(elementType, "");
                    element.Value = elementValue;
                    elementValue = element.Value;

                    if (!elementType.IsAssignableFrom(elementValue.GetType()))
                    {
                        string errMsg = Localizer.GetString("Error.InvalidArrayInitializerType", "A value of type {0} cannot be used to initialize an array of type {1}");
                        errMsg = string.Format(errMsg, AppEnvironment.GetTypeDisplayName(elementValue.GetType()), AppEnvironment.GetTypeDisplayName(elementType));
                        throw new Exception(errMsg);
                    }
                    // Initializer i is stored at index i + 1. If the size expression is smaller
                    // than the number of initializers, for example size 2 with three values,
                    // storing the third value at index 3 throws.
                    array.SetValue(elementValue, i + startIndex);
                }
            }

            return array;
        }
        finally
        {
            Interpreter.SetCurrentNode(Expression);
        }
    }

    private Type ElementType(Type type)
    {
        string typeName = type.ToString();
        int index = typeName.IndexOf("[");

        if (index != -1)
        {
            typeName = typeName.Substring(0, index);
        }

        return Type.GetType(typeName);
    }
}
