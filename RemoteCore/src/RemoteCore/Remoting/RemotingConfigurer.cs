/*
 * Sets up .NET Remoting over TCP. A server registers a listening channel, moving to the next port
 * whenever registration fails, and a client registers one outgoing channel. Service types are then
 * published or fetched by URI through RemotingConfiguration and Activator.GetObject, which need
 * the matching channel registered first.
 */
using System;
using System.Collections;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;

using System.Runtime.Remoting.Lifetime;

namespace RemoteCore.Remoting
{
    public class RemotingConfigurer
    {
        private int initialPort;
        /// <summary>
        /// Number of ports tried in total, starting at initialPort; the single-argument constructor
        /// sets it to 1, so only that port is tried.
        /// </summary>
        private int maxRetries;

        public RemotingConfigurer(int port) 
            : this(port, 1)
        { }

        public RemotingConfigurer(int initialPort, int maxRetries)
        {
            this.initialPort = initialPort;
            this.maxRetries = maxRetries;
        }

        public void ConfigureServerEndpoint()
        {
            int port = this.initialPort;
            int retries = 0;
            bool success = false;
            
            // Each pass tries one port; e.g. initialPort 9000 with maxRetries 3 tries 9000, 9001
            // and 9002, and stops at the first that registers.
            while (!success && retries < this.maxRetries)
            {
                try
                {
                    IDictionary props = new Hashtable();
                    props["port"] = port;
                    props["authenticationMode"] = "IdentifyCallers";

                    BinaryServerFormatterSinkProvider serverFormatterSinkProvider = new BinaryServerFormatterSinkProvider();
                    // The Low filter level limits which types the binary formatter deserializes
                    // from incoming calls.
                    serverFormatterSinkProvider.TypeFilterLevel = TypeFilterLevel.Low;
                    ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), serverFormatterSinkProvider), false);
                    Console.WriteLine("Remoting configured using Port {0}", port);
                    success = true;
                }
                catch (Exception ex)
                {
                    // Any failure on the last allowed port ends probing with an exception that
                    // wraps that error; an earlier failure moves on to the next port.
                    if (retries + 1 >= this.maxRetries)
                    {
                        throw new SystemException("no free port found for configuring remoting server", ex);
                    }

                    Console.WriteLine("Port {0} already in use. Probing next...", port);
                }

                ++port;
                ++retries;
            }
        }

        public void ConfigureClientEndpoint()
        {
            IChannel channel = new TcpChannel();
            bool mayBeRegistered = false;
            foreach (IChannel chnl in ChannelServices.RegisteredChannels)
            {
                // Matching by type name means any registered TcpChannel counts, so repeated calls
                // don't register a second one.
                if (chnl.GetType().Name.Equals(channel.GetType().Name))
                {
                    mayBeRegistered = true;
                    break;
                }
            }
            if (!mayBeRegistered)
            { ChannelServices.RegisterChannel(channel, false); }
        }

        public void RegisterWellKnownServiceType<T>(string uri, WellKnownObjectMode objectMode)
        {
            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(T),
                uri,
                objectMode);
        }

        public T GetWellKnownServiceType<T>(string uri)
        {
            return (T)Activator.GetObject(
                typeof(T),
                uri);
        }
    }
}
