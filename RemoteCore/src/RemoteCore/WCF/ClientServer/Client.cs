/*
 * Builds client proxies for the six WCF service contracts. Each typed helper forwards to
 * MakeWcfChannel, which reads the contract's address from ServiceTypeDescriptor and lets
 * WcfServiceEndpointConfigurer build the named-pipe or TCP binding, raise size limits and swap in
 * the chosen serializer; it then lengthens the call timeout. The transport, security, transfer and
 * contract-type arguments have to match those the server was started with in Server, or calls to
 * it fail.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

using RemoteCore.WCF.Configuration;
using RemoteCore.WCF.ClientServer;
using RemotableObjects.WcfService.Interface;
using TubeStorage.Binary;

namespace RemoteCore.WCF.ClientServer
{
    public static class Client
    {
        /// <summary>
        /// TChannel must be one of the contract interfaces keyed in
        /// ServiceTypeDescriptor.Descriptors; any other type makes the dictionary lookup throw
        /// KeyNotFoundException. With useTcp false the pipe address is used and tcpSecurityMode and
        /// reliableSessionEnabled have no effect; with it true pipeSecurityMode is ignored.
        /// </summary>
        public static TChannel MakeWcfChannel<TChannel>(WcfDataContractType dataContractType, bool useTcp, 
                                                TransferMode transferMode, SecurityMode tcpSecurityMode, 
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            EndpointAddress endpointAddress = ServiceTypeDescriptor.Descriptors[typeof(TChannel)].GetServerEndpointAddress(useTcp);
            // The mode is always AsNetRemoting, so dataContractType alone picks the serializer;
            // for DataContractSerializer it still installs a stock serializer behavior, but with
            // its object-graph limit raised.
            WcfServiceEndpointConfigurer serviceConfigurer = new WcfServiceEndpointConfigurer(WcfSerializationMode.AsNetRemoting, dataContractType, binaryTypeDef);
            // int.MaxValue becomes every message, buffer, reader-quota and object-graph limit on
            // the client side.
            TChannel proxy = serviceConfigurer.ConfigureClientEndPoint<TChannel>(endpointAddress, useTcp, 
                                                                                 transferMode, tcpSecurityMode, 
                                                                                 reliableSessionEnabled, pipeSecurityMode, 
                                                                                 int.MaxValue);

            // Proxies made by a ChannelFactory implement IContextChannel, which is how the
            // per-call timeout is reached.
            IContextChannel channel = (IContextChannel)proxy;
            // Eight hours, matching the send and receive timeouts the server sets on its binding,
            // so long operations aren't cut off at the client's default of one minute.
            channel.OperationTimeout = new TimeSpan(8, 0, 0);
            
            return proxy;
        }

        /// <summary>
        /// Proxy for IWcfDataService; the other helpers below differ only in the contract they
        /// pass.
        /// </summary>
        public static IWcfDataService MakeWcfDataChannel(WcfDataContractType dataContractType, bool useTcp,
                                                TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            return MakeWcfChannel<IWcfDataService>(dataContractType, useTcp, transferMode, tcpSecurityMode, reliableSessionEnabled, pipeSecurityMode, binaryTypeDef);
        }

        public static IWcfFileService MakeWcfFileChannel(WcfDataContractType dataContractType, bool useTcp,
                                                TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            return MakeWcfChannel<IWcfFileService>(dataContractType, useTcp, transferMode, tcpSecurityMode, reliableSessionEnabled, pipeSecurityMode, binaryTypeDef);
        }

        public static IWcfConfigService MakeWcfConfigChannel(WcfDataContractType dataContractType, bool useTcp,
                                                TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            return MakeWcfChannel<IWcfConfigService>(dataContractType, useTcp, transferMode, tcpSecurityMode, reliableSessionEnabled, pipeSecurityMode, binaryTypeDef);
        }

        public static IWcfRollHistoryService MakeWcfRollHistoryChannel(WcfDataContractType dataContractType, bool useTcp,
                                                TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            return MakeWcfChannel<IWcfRollHistoryService>(dataContractType, useTcp, transferMode, tcpSecurityMode, reliableSessionEnabled, pipeSecurityMode, binaryTypeDef);
        }

        public static IWcfJobService MakeWcfJobChannel(WcfDataContractType dataContractType, bool useTcp,
                                                TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            return MakeWcfChannel<IWcfJobService>(dataContractType, useTcp, transferMode, tcpSecurityMode, reliableSessionEnabled, pipeSecurityMode, binaryTypeDef);
        }

        public static IWcfWorkflowService MakeWcfWorkflowChannel(WcfDataContractType dataContractType, bool useTcp,
                                                TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, BinaryTypeDef binaryTypeDef)
        {
            return MakeWcfChannel<IWcfWorkflowService>(dataContractType, useTcp, transferMode, tcpSecurityMode, reliableSessionEnabled, pipeSecurityMode, binaryTypeDef);
        }
    }
}
