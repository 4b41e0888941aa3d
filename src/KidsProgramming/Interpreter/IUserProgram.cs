/*
 * Entry point of a user's program; running the program means calling Main.
 */
namespace KidsProgramming.Interpreter
{
    /// <summary>
    /// Provides the entry point to user-defined codes.
    /// </summary>
    public interface IUserProgram
    {
        void Main();
    }
}
