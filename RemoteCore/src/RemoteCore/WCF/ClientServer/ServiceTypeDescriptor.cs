/*
 * Maps each WCF service contract interface to the port, endpoint name and implementation class
 * used to address and host it. It turns those into net.pipe or net.tcp addresses for both Client
 * and Server. The map is built once in the static constructor and read through Descriptors by
 * contract type.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using RemotableObjects.WcfService.Interface;
using RemotableObjects.WcfService.Implementation;

namespace RemoteCore.WCF.ClientServer
{
    public class ServiceTypeDescriptor
    {
        protected internal int UriPort;
        protected internal string UriName;
        protected internal Type serviceImplementationType;

        /// <summary>
        /// Keyed by contract interface; looking up any unlisted type throws KeyNotFoundException in
        /// the callers' indexer.
        /// </summary>
        public static readonly Dictionary<Type, ServiceTypeDescriptor> Descriptors;

        /// <summary>
        /// Host of the net.tcp addresses: this machine by its loopback name, or by its network name where the
        /// services are served to other machines.
        /// </summary>
        public static string TcpHost = "localhost";

        static ServiceTypeDescriptor()
        {
            Descriptors = InitilaizeDescriptors();
        }

        private string GetBaseUriAddress(bool useTcp)
        {
            if (!useTcp)
            {
                return String.Format(string.Format("net.pipe://localhost/{0}", UriName));
            }

            return String.Format(string.Format("net.tcp://{2}:{0}/{1}", UriPort, UriName, TcpHost));
        }

        public Uri GeClientBindingAddress(bool useTcp)
        {
            return new Uri(GetBaseUriAddress(useTcp));
        }

        public EndpointAddress GetServerEndpointAddress(bool useTcp)
        {
            return new EndpointAddress(GetBaseUriAddress(useTcp));
        }

        protected internal ServiceTypeDescriptor(int aUriPort, string aUriName, Type aServiceImplementationType)
        {
            UriPort = aUriPort;
            UriName = aUriName;
            serviceImplementationType = aServiceImplementationType;
        }

        private static Dictionary<Type, ServiceTypeDescriptor> InitilaizeDescriptors()
        {
            // Each contract gets its own port, from 8000 to 8005, so all six can be hosted over
            // TCP side by side.
            return new Dictionary<Type, ServiceTypeDescriptor>()
            {
                { typeof(IWcfDataService),
                    new ServiceTypeDescriptor(8000, "WcfDataServer", typeof(WcfDataService)) },
                { typeof(IWcfFileService),
                    new ServiceTypeDescriptor(8001, "WcfFileServer", typeof(WcfFileService)) },
                { typeof(IWcfConfigService),
                    new ServiceTypeDescriptor(8002, "WcfConfigServer", typeof(WcfConfigService)) },
                { typeof(IWcfRollHistoryService),
                    new ServiceTypeDescriptor(8003, "WcfRollHistoryServer", typeof(WcfRollHistoryService)) },
                { typeof(IWcfJobService),
                    new ServiceTypeDescriptor(8004, "WcfJobServer", typeof(WcfJobService)) },
                { typeof(IWcfWorkflowService),
                    new ServiceTypeDescriptor(8005, "WcfWorkflowServer", typeof(WcfWorkflowService)) }
            };
        }
    }
}
