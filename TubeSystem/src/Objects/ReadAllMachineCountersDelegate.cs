/*
 * Declares a callback that reports machine state and totals through out parameters, in the order
 * of IDefectsData.GetAllMachineCounters but without the clear counter and position.
 */
using TubeInterop;
using System.Xml.Serialization;
using TubeStorage;
using System.Diagnostics.Eventing;

namespace TubeSystem.Objects
{
    public delegate void ReadAllMachineCountersDelegate(
        out bool machineStopped,
        out TubeSystem.StateManager.Production.ProductionStateId aCurrentProductionState,
        out int aRepeatCounterTotal,
        out int aLabelCounterTotal,
        out int aGoodLabelCounterTotal,
        out int aDefectiveLabelCounterTotal,
        out int aGoodRepeatCounterTotal,
        out int aDefectiveRepeatCounterTotal);
}
