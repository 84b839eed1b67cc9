using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using SF = System.ServiceModel.Dispatcher.DataContractSerializerOperationBehavior;

using TubeStorage.Binary;

namespace RemoteCore.WCF.Configuration
{
    public enum WcfDataContractType
    {
        NetDataContractSerializer,
        DataContractSerializer,
        CustomDataContractSerializer
    }

    public enum WcfSerializationMode
    {
        AsNetRemoting,
        Interoperability
    }
}
