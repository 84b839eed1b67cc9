/*
 * States expose a name, a Next state of the same kind, and CanChange.
 */
namespace TubeSystem.StateManager
{
    public interface IState<T> where T : class
    {
        string Name { get; }

        T Next { get; }

        bool CanChange { get; }
    }
}
