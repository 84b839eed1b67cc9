/*
 * QLinkPress states carry an Id of Undefined, Online or Offline, and Next yields another
 * IQLinkPressState.
 */
namespace TubeSystem.StateManager.QLinkPress
{
    public enum QLinkPressStateId
    {
        Undefined,
        Online,
        Offline
    }

    public interface IQLinkPressState : IState<IQLinkPressState>
    {
        QLinkPressStateId Id { get; }
    }
}
