/*
 * Applies one serialization setup to WCF endpoints on both sides, client channel factories and
 * service hosts alike. Per operation, the chosen mode and contract type decide whether the
 * serializer behavior becomes a NetDataContractSerializer, a DataContractSerializer extended with
 * the BinaryTypeDef's registered types, or the stock one. Every binding, reader-quota and
 * object-graph limit is set to the same max value. Client and server should be configured with the
 * same mode and contract type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using SF = System.ServiceModel.Description.DataContractSerializerOperationBehavior;

using TubeStorage.Binary;

namespace RemoteCore.WCF.Configuration
{
    /// <summary>
    /// Selects the serializer; DataContractSerializer keeps WCF's own, and the other two take
    /// effect only in AsNetRemoting mode.
    /// </summary>
    public enum WcfDataContractType
    {
        NetDataContractSerializer,
        DataContractSerializer,
        CustomDataContractSerializer
    }

    /// <summary>
    /// Makes client channels and configures service hosts with the serializer the data-contract type names, and with
    /// message and object-graph limits raised on both sides.
    /// </summary>
    public class WcfServiceEndpointConfigurer
    {
        private readonly WcfSerializationMode serializationMode;
        private readonly WcfDataContractType dataContractType;
        private readonly BinaryTypeDef binaryTypeDef;

        public WcfServiceEndpointConfigurer(WcfSerializationMode serializationMode, WcfDataContractType dataContractType, BinaryTypeDef binaryTypeDef)
        {
            this.serializationMode = serializationMode;
            this.dataContractType = dataContractType;
            this.binaryTypeDef = binaryTypeDef;
        }

        /// <summary>
        /// Builds the same binding Server.MakeWcfService builds for these arguments, so client and
        /// host agree on transport, security and transfer mode.
        /// </summary>
        public TChannel ConfigureClientEndPoint<TChannel>(EndpointAddress address, bool useTcp,
                                                          TransferMode transferMode, SecurityMode tcpSecurityMode,
                                                          bool reliableSessionEnabled, NetNamedPipeSecurityMode pipeSecurityMode, int max)
        {
            Binding binding;
            if (!useTcp)
            {
                NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(pipeSecurityMode);
                pipeBinding.TransferMode = transferMode;
                binding = pipeBinding;
            }
            else
            {
                NetTcpBinding tcpBinding = new NetTcpBinding(tcpSecurityMode, reliableSessionEnabled);
                tcpBinding.TransferMode = transferMode;
                binding = tcpBinding;
            }

            ChannelFactory<TChannel> factory = new ChannelFactory<TChannel>(binding, address);
            // Configuration has to happen on the factory's endpoint before CreateChannel, since
            // the factory opens with the description as it stands then.
            ConfigureEndpoint(factory.Endpoint, max);
            return factory.CreateChannel();
        }

        public void WcfAsNetRemoting(ServiceHost serviceHost, int max)
        {
            foreach (ServiceEndpoint endpoint in serviceHost.Description.Endpoints)
            {
                ConfigureEndpoint(endpoint, max);
            }

            // The service behavior carries its own object-graph limit, so it is raised to max too;
            // it is left alone when the host has none.
            ServiceBehaviorAttribute serviceBehavior = serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (serviceBehavior != null)
            {
                serviceBehavior.MaxItemsInObjectGraph = max;
            }
        }

        private void ConfigureEndpoint(ServiceEndpoint endpoint, int max)
        {
            SetBindingLimits(endpoint.Binding, max);

            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                // Find also matches subclasses, so a behavior this class already installed is
                // found and replaced rather than added twice.
                SF original = operation.Behaviors.Find<SF>();
                SF replacement = CreateOperationBehavior(operation, max);
                if (original != null)
                {
                    // Behaviors is keyed by type, so adding a stock replacement while the original
                    // is present would clash; removing first keeps one serializer behavior per
                    // operation.
                    operation.Behaviors.Remove(original);
                }

                operation.Behaviors.Add(replacement);
            }
        }

        private SF CreateOperationBehavior(OperationDescription operation, int max)
        {
            SF behavior;
            // E.g. AsNetRemoting with CustomDataContractSerializer gives
            // BinaryTypesOperationBehavior; Interoperability, or AsNetRemoting with
            // DataContractSerializer, falls through to the stock behavior.
            if (serializationMode == WcfSerializationMode.AsNetRemoting && dataContractType == WcfDataContractType.NetDataContractSerializer)
            {
                behavior = new NetDataContractOperationBehavior(operation, max);
            }
            else if (serializationMode == WcfSerializationMode.AsNetRemoting && dataContractType == WcfDataContractType.CustomDataContractSerializer)
            {
                behavior = new BinaryTypesOperationBehavior(operation, binaryTypeDef, max);
            }
            else
            {
                behavior = new SF(operation);
            }

            // Set on every choice, so even the stock serializer accepts object graphs of up to max
            // items.
            behavior.MaxItemsInObjectGraph = max;
            return behavior;
        }

        /// <summary>
        /// Only NetTcpBinding and NetNamedPipeBinding are handled; any other binding keeps its
        /// defaults.
        /// </summary>
        private static void SetBindingLimits(Binding binding, int max)
        {
            NetTcpBinding tcpBinding = binding as NetTcpBinding;
            if (tcpBinding != null)
            {
                tcpBinding.MaxReceivedMessageSize = max;
                // Buffered transfer requires MaxBufferSize to equal MaxReceivedMessageSize, and
                // setting both to max keeps them equal.
                tcpBinding.MaxBufferSize = max;
                tcpBinding.MaxBufferPoolSize = max;
                SetReaderQuotas(tcpBinding.ReaderQuotas, max);
            }

            NetNamedPipeBinding pipeBinding = binding as NetNamedPipeBinding;
            if (pipeBinding != null)
            {
                pipeBinding.MaxReceivedMessageSize = max;
                pipeBinding.MaxBufferSize = max;
                pipeBinding.MaxBufferPoolSize = max;
                SetReaderQuotas(pipeBinding.ReaderQuotas, max);
            }
        }

        private static void SetReaderQuotas(XmlDictionaryReaderQuotas quotas, int max)
        {
            // All XML reader quotas go to max, so large arrays, long strings and deep graphs
            // aren't rejected while a message is read.
            quotas.MaxArrayLength = max;
            quotas.MaxBytesPerRead = max;
            quotas.MaxStringContentLength = max;
            quotas.MaxNameTableCharCount = max;
            quotas.MaxDepth = max;
        }

        /// <summary>
        /// Serializes every operation's data with the NetDataContractSerializer, which carries the CLR types as .NET
        /// Remoting does.
        /// </summary>
        private class NetDataContractOperationBehavior : SF
        {
            private readonly int max;

            public NetDataContractOperationBehavior(OperationDescription operation, int max)
                : base(operation)
            {
                this.max = max;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                // The type and known types are ignored, because this serializer writes CLR type
                // names into the XML and resolves them on read, so it needs no known-type list.
                // Simple assembly style leaves assembly versions out of those names.
                return new NetDataContractSerializer(name, ns, new StreamingContext(), max, false, FormatterAssemblyStyle.Simple, null);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new NetDataContractSerializer(name, ns, new StreamingContext(), max, false, FormatterAssemblyStyle.Simple, null);
            }
        }

        /// <summary>
        /// Serializes every operation's data with a DataContractSerializer that knows the types registered on the
        /// BinaryTypeDef.
        /// </summary>
        private class BinaryTypesOperationBehavior : SF
        {
            private readonly BinaryTypeDef binaryTypeDef;
            private readonly int max;

            public BinaryTypesOperationBehavior(OperationDescription operation, BinaryTypeDef binaryTypeDef, int max)
                : base(operation)
            {
                this.binaryTypeDef = binaryTypeDef;
                this.max = max;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                // max is the object-graph item limit; the two false arguments keep extension data
                // and leave object references unpreserved, and no surrogate is used.
                return new DataContractSerializer(type, name, ns, KnownTypes(knownTypes), max, false, false, null);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, KnownTypes(knownTypes), max, false, false, null);
            }

            private IEnumerable<Type> KnownTypes(IList<Type> knownTypes)
            {
                // Operation known types come first, followed by every type the BinaryTypeDef
                // registered.
                return knownTypes.Concat(binaryTypeDef.RegisteredTypes);
            }
        }
    }

    /// <summary>
    /// AsNetRemoting enables the non-default serializers; Interoperability always gets the stock
    /// serializer behavior.
    /// </summary>
    public enum WcfSerializationMode
    {
        AsNetRemoting,
        Interoperability
    }
}
