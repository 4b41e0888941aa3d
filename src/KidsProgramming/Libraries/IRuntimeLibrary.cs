/*
 * A runtime library with a public name, a description and a settable shell object.
 */
namespace KidsProgramming.Libraries
{
    public interface IRuntimeLibrary
    {
        string PublicName { get; }
        string Description { get; }
        object RuntimeShell { get; set; }
    }
}
