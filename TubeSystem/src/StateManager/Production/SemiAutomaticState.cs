/*
 * Production states identify themselves by ProductionStateId; Undefined is the zero default.
 */
namespace TubeSystem.StateManager.Production
{
    public enum ProductionStateId
    {
        Undefined,
        MakeReady,
        InProduction,
        NoWorkflow
    }

    public interface IProductionState : IState<IProductionState>
    {
        ProductionStateId Id { get; }
    }
}
