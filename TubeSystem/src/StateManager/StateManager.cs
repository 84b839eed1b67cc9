using System;

namespace TubeSystem.StateManager
{
    /// <summary>
    /// One shared state machine per manager type: Current moves along the states' Next chain, each
    /// change is reported through StateChanged.
    /// </summary>
    public class StateManager<TManager, TState>
        where TManager : StateManager<TManager, TState>, new()
        where TState : class, IState<TState>
    {
        private static readonly TManager instance = new TManager();
        private readonly object stateLock = new object();
        private TState current;

        public static TManager Instance
        {
            get { return instance; }
        }

        public event Action<TState> StateChanged;

        public TState Current
        {
            get { return current; }
        }

        /// <summary>
        /// Moves to the current state's Next when the current state allows it; false when there is
        /// no current or next state or the change is not allowed.
        /// </summary>
        public bool ChangeState()
        {
            TState next;
            lock (stateLock)
            {
                if (current == null || !current.CanChange || current.Next == null)
                    return false;
                next = current = current.Next;
            }
            StateChanged?.Invoke(next);
            return true;
        }

        /// <summary>
        /// Sets the given state directly, whatever the current one is.
        /// </summary>
        public void Reset(TState state)
        {
            lock (stateLock)
            {
                current = state;
            }
            StateChanged?.Invoke(state);
        }
    }
}
