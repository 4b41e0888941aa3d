/*
 * Wraps one reflected method so it can be invoked on a target with any number of arguments, and
 * exposes its MethodInfo.
 */
using System.Reflection;

namespace KidsProgramming
{
    /// <summary>
    /// IDynamicMethod is similar to MethodInfo.
    /// </summary>
    public interface IDynamicMethod
    {
        MethodInfo MethodInfo
        {
            get;
        }
        object Invoke(object Target, params object[] Parameters);
    }
}
