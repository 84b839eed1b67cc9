/*
 * Six WCF services, each hosted as one shared instance, answer every operation by raising an event
 * that the hosting program handles. A read operation calls its Func<Stream> event, rewinds the
 * returned stream with FromStart so the reply is sent from its first byte, and returns it. The
 * workflow service instead hands the received stream to its Action<Stream> event and returns
 * nothing. The host must attach a handler to each event before that operation is called, since
 * each operation invokes its event directly.
 */
using System;
using System.IO;
using System.ServiceModel;

using RemotableObjects.WcfService.Interface;

namespace RemotableObjects.WcfService.Implementation
{
    /// <summary>
    /// Single keeps one service object for all calls, so the handlers the host attaches to its
    /// events stay in effect for every client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfDataService : WcfServiceBase, IWcfDataService
    {
        /// <summary>
        /// With several handlers attached, only the stream of the last one to run is returned.
        /// </summary>
        public event Func<Stream> GetAllMachineCountersEvt;

        public Stream GetAllMachineCounters()
        {
            return FromStart(GetAllMachineCountersEvt());
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfFileService : WcfServiceBase, IWcfFileService
    {
        public event Func<Stream> GetAllIndexDataEvt;
        public event Func<Stream> GetNewIndexDataEvt;

        public Stream GetAllIndexData()
        {
            return FromStart(GetAllIndexDataEvt());
        }

        public Stream GetNewIndexData()
        {
            return FromStart(GetNewIndexDataEvt());
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfConfigService : WcfServiceBase, IWcfConfigService
    {
        public event Func<Stream> GetLaneInfoEvt;
        public event Func<Stream> GetStaticSizesEvt;

        public Stream GetLaneInfo()
        {
            return FromStart(GetLaneInfoEvt());
        }

        public Stream GetStaticSizes()
        {
            return FromStart(GetStaticSizesEvt());
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfRollHistoryService : WcfServiceBase, IWcfRollHistoryService
    {
        public event Func<Stream> GetAllRollDataEvt;

        public Stream GetAllRollData()
        {
            return FromStart(GetAllRollDataEvt());
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfJobService : WcfServiceBase, IWcfJobService
    {
        public event Func<Stream> GetAllJobDataEvt;

        public Stream GetAllJobData()
        {
            return FromStart(GetAllJobDataEvt());
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfWorkflowService : WcfServiceBase, IWcfWorkflowService
    {
        public event Action<Stream> UpdateNetCountersEvt;

        public void UpdateNetCounters(Stream data)
        {
            UpdateNetCountersEvt(data);
        }
    }
}
