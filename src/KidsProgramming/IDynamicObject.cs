/*
 * Finds methods by name and invokes them on a target, either directly or through the
 * IDynamicMethod that GetMethod returns.
 */
namespace KidsProgramming
{
    /// <summary>
    /// Dynamic objects allow invoking methods using only the method's name.
    /// </summary>
    public interface IDynamicObject
    {
        IDynamicMethod GetMethod(string MethodName);
        object Invoke(object Target, string MethodName, params object[] Parameters);
    }
}
