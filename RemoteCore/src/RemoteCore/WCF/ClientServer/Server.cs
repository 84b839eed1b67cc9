/*
 * Hosts one of the six WCF service contracts over a named pipe or TCP. MakeWcfService builds the
 * binding, looks up the contract's address and implementation type in ServiceTypeDescriptor, and
 * creates and parameterizes a single service instance. It then adds the endpoint, raises limits
 * and swaps the serializer unless plain DataContractSerializer is asked for, and opens the host.
 * The typed helpers only fix the contract; the caller owns the returned open host and must close
 * it to stop serving.
 */
using System; 
using System.ServiceModel; 
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using RemotableObjects.WcfService.Implementation;
using RemotableObjects.WcfService.Interface;
using RemoteCore.WCF.Configuration;
using TubeStorage.Binary;

namespace RemoteCore.WCF.ClientServer
{
    public static class Server
    {
        /// <summary>
        /// parms goes unchanged to the service's SetupParameters; the config, roll history, job and
        /// workflow helpers pass none, so their services receive an empty array.
        /// </summary>
        public static ServiceHost MakeWcfService<TChannel>(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef, 
                                                           TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                           bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, params object[] parms)
        {
            Binding netBinding;
            if (!useTcp)
            {
                NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(pipeSecurityMode);
                pipeBinding.TransferMode = transferMode;
                netBinding = pipeBinding;
            }
            else
            {
                NetTcpBinding tcpBinding = new NetTcpBinding(tcpSecurityMode, reliableSessionEnabled);
                tcpBinding.TransferMode = transferMode;
                netBinding = tcpBinding;
            }

            // Eight-hour timeouts, matching the client's operation timeout, let long calls and
            // idle sessions run without the binding closing them.
            netBinding.ReceiveTimeout = new TimeSpan(8, 0, 0);
            netBinding.SendTimeout = new TimeSpan(8, 0, 0);

            ServiceTypeDescriptor descriptor = ServiceTypeDescriptor.Descriptors[typeof(TChannel)];
            Uri baseAddress = descriptor.GeClientBindingAddress(useTcp);
            // The implementation type needs a public parameterless constructor and must implement
            // IBaseWcfService, or creation or the cast throws.
            IBaseWcfService wcfService = (IBaseWcfService)Activator.CreateInstance(descriptor.serviceImplementationType);
            wcfService.SetupParameters(parms);

            // Passing an instance makes the host serve that one object for every call, which WCF
            // allows only when the service type is marked InstanceContextMode.Single; otherwise
            // opening the host throws.
            ServiceHost serviceHost = new ServiceHost(wcfService, baseAddress);
            serviceHost.AddServiceEndpoint(typeof(TChannel), netBinding, baseAddress);

            // With DataContractSerializer the host keeps WCF's stock serializer and default
            // message and quota limits; only the other two contract types get the raised limits.
            if (dataContractType != WcfDataContractType.DataContractSerializer)
            {
                WcfServiceEndpointConfigurer serviceConfigurer = new WcfServiceEndpointConfigurer(WcfSerializationMode.AsNetRemoting, dataContractType, binaryTypeDef);
                // Must run after the endpoint is added, since only endpoints already in the
                // description are configured, and before Open, after which description changes no
                // longer take effect.
                serviceConfigurer.WcfAsNetRemoting(serviceHost, int.MaxValue);
            }

            // Open throws if the address is already in use, for example when the same service is
            // hosted twice on one machine.
            serviceHost.Open();
            return serviceHost;
        }

        public static ServiceHost MakeWcfDataService(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef,
                                                     TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                     bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, params object[] parms)
        {
            // The data and file services are the only ones here that take setup parameters.
            return MakeWcfService<IWcfDataService>(dataContractType, useTcp, binaryTypeDef, transferMode, tcpSecurityMode, reliableSessionEnabled, 
                                                   pipeSecurityMode, parms);
        }

        public static ServiceHost MakeWcfFileService(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef,
                                                     TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                     bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, params object[] parms)
        {
            return MakeWcfService<IWcfFileService>(dataContractType, useTcp, binaryTypeDef, transferMode, tcpSecurityMode, reliableSessionEnabled, 
                                                   pipeSecurityMode, parms);
        }

        public static ServiceHost MakeWcfConfigService(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef,
                                                       TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                       bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode)
        {
            return MakeWcfService<IWcfConfigService>(dataContractType, useTcp, binaryTypeDef, transferMode, tcpSecurityMode, reliableSessionEnabled, 
                                                   pipeSecurityMode);
        }

        public static ServiceHost MakeWcfRollHistoryService(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef,
                                                      TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                      bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode)
        {
            return MakeWcfService<IWcfRollHistoryService>(dataContractType, useTcp, binaryTypeDef, transferMode, tcpSecurityMode, reliableSessionEnabled, 
                                                   pipeSecurityMode);
        }

        public static ServiceHost MakeWcfJobService(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef,
                                                    TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                    bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode)
        {
            return MakeWcfService<IWcfJobService>(dataContractType, useTcp, binaryTypeDef, transferMode, tcpSecurityMode, reliableSessionEnabled, 
                                                   pipeSecurityMode);
        }

        public static ServiceHost MakeWcfWorkflowService(WcfDataContractType dataContractType, bool useTcp, BinaryTypeDef binaryTypeDef,
                                                         TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                         bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode)
        {
            return MakeWcfService<IWcfWorkflowService>(dataContractType, useTcp, binaryTypeDef, transferMode, tcpSecurityMode, reliableSessionEnabled, 
                                                       pipeSecurityMode);
        }
    }
}
