using System.IO;
using System.ServiceModel;

namespace RemotableObjects.WcfService.Interface
{
    /// <summary>
    /// Machine counters of the running roll.
    /// </summary>
    [ServiceContract]
    public interface IWcfDataService
    {
        [OperationContract]
        Stream GetAllMachineCounters();
    }

    /// <summary>
    /// Index of the live defect file: all entries, or the entries added since the last call.
    /// </summary>
    [ServiceContract]
    public interface IWcfFileService
    {
        [OperationContract]
        Stream GetAllIndexData();

        [OperationContract]
        Stream GetNewIndexData();
    }

    /// <summary>
    /// Lane layout and the static sizes of the inspection.
    /// </summary>
    [ServiceContract]
    public interface IWcfConfigService
    {
        [OperationContract]
        Stream GetLaneInfo();

        [OperationContract]
        Stream GetStaticSizes();
    }

    /// <summary>
    /// All data of the active roll defect history.
    /// </summary>
    [ServiceContract]
    public interface IWcfRollHistoryService
    {
        [OperationContract]
        Stream GetAllRollData();
    }

    /// <summary>
    /// Current job and production state.
    /// </summary>
    [ServiceContract]
    public interface IWcfJobService
    {
        [OperationContract]
        Stream GetAllJobData();
    }

    /// <summary>
    /// Net counter updates sent by a remote workflow station.
    /// </summary>
    [ServiceContract]
    public interface IWcfWorkflowService
    {
        [OperationContract]
        void UpdateNetCounters(Stream data);
    }
}
