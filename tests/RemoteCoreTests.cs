/*
 * Runs the RemoteCore WCF and .NET Remoting setup against real localhost endpoints. Each WCF test
 * uses TestPort to point a contract's descriptor at a test port. It then builds a host and a
 * client channel from the Server and Client factories, wires the host's singleton event to answer,
 * and checks that the data crosses whole. Hosts are closed in finally blocks before each TestPort
 * is disposed, so ports and descriptors are restored even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.ServiceModel;
using RemotableObjects.WcfService.Implementation;
using RemotableObjects.WcfService.Interface;
using RemoteCore.Remoting;
using RemoteCore.WCF.ClientServer;
using RemoteCore.WCF.Configuration;
using TubeStorage.Binary;
using Xunit;

namespace Tests
{
  public class RemoteCoreTests
  {
    // Moves a contract from the program's port (8000-8005) to a test port on localhost for one test.
    class TestPort : ServiceTypeDescriptor, IDisposable
    {
      readonly Type contract;
      readonly ServiceTypeDescriptor original;

      /// <summary>
      /// Replacing the entry in Descriptors makes each factory that looks up this contract use the
      /// test port until Dispose puts the saved descriptor back.
      /// </summary>
      TestPort(Type contract, int port, Type service) : base(port, "RemoteCoreTests" + port, service)
      {
        this.contract = contract;
        original = Descriptors[contract];
        Descriptors[contract] = this;
      }

      public static TestPort Use<TContract, TService>(int port) => new TestPort(typeof(TContract), port, typeof(TService));

      public void Dispose() => Descriptors[contract] = original;
    }

    public interface IUnknownService { }

    /// <summary>
    /// Deriving from MarshalByRefObject makes remoting clients get a proxy whose calls run on the
    /// server's instance.
    /// </summary>
    public class Echo : MarshalByRefObject
    {
      public string Hello(string name) => "hello " + name;
    }

    static ServiceHost HostConfig(WcfDataContractType type) =>
      Server.MakeWcfConfigService(type, true, BinaryTypeDef.Instance, TransferMode.Buffered, SecurityMode.None, false, NetNamedPipeSecurityMode.None);

    static byte[] ReadAll(Stream stream)
    {
      var copy = new MemoryStream();
      stream.CopyTo(copy);
      return copy.ToArray();
    }

    // The host's handlers answer with a stream positioned at its end, as the program's server handlers do.
    static Stream Written(byte[] data)
    {
      var stream = new MemoryStream();
      // The writer is not disposed, because disposing a BinaryWriter also closes the stream it
      // writes to.
      new BinaryWriter(stream).Write(data);
      return stream;
    }

    [Theory]
    [InlineData(WcfDataContractType.NetDataContractSerializer, 47311)]
    [InlineData(WcfDataContractType.DataContractSerializer, 47312)]
    public void HostedServiceAnswersThroughItsEventWithTheWholeStream(WcfDataContractType type, int port)
    {
      // 200000 random bytes, seeded by the port so each case repeats, check that a large answer
      // arrives whole through a buffered channel.
      var data = new byte[200000];
      new Random(port).NextBytes(data);
      using (TestPort.Use<IWcfConfigService, WcfConfigService>(port))
      {
        ServiceHost host = HostConfig(type);
        try
        {
          ((WcfConfigService)host.SingletonInstance).GetLaneInfoEvt += () => Written(data);
          // The channel is made after the handler is attached, so the first call already has an
          // answer.
          IWcfConfigService channel = Client.MakeWcfConfigChannel(type, true, TransferMode.Buffered, SecurityMode.None, false, NetNamedPipeSecurityMode.None, BinaryTypeDef.Instance);
          Assert.Equal(data, ReadAll(channel.GetLaneInfo()));
          ((IClientChannel)channel).Close();
        }
        finally
        {
          host.Close();
        }
      }
    }

    [Fact]
    public void SecondServiceRunsOnItsOwnPortAndUnknownContractsAreRefused()
    {
      var type = WcfDataContractType.NetDataContractSerializer;
      using (TestPort.Use<IWcfConfigService, WcfConfigService>(47313))
      using (TestPort.Use<IWcfWorkflowService, WcfWorkflowService>(47314))
      {
        ServiceHost config = HostConfig(type);
        ServiceHost workflow = Server.MakeWcfWorkflowService(type, true, BinaryTypeDef.Instance, TransferMode.Buffered, SecurityMode.None, false, NetNamedPipeSecurityMode.None);
        try
        {
          byte[] received = null;
          ((WcfConfigService)config.SingletonInstance).GetStaticSizesEvt += () => Written(new byte[] { 4 });
          ((WcfWorkflowService)workflow.SingletonInstance).UpdateNetCountersEvt += data => received = ReadAll(data);

          IWcfWorkflowService workflowChannel = Client.MakeWcfWorkflowChannel(type, true, TransferMode.Buffered, SecurityMode.None, false, NetNamedPipeSecurityMode.None, BinaryTypeDef.Instance);
          workflowChannel.UpdateNetCounters(new MemoryStream(new byte[] { 9, 8, 7 }));
          IWcfConfigService configChannel = Client.MakeWcfConfigChannel(type, true, TransferMode.Buffered, SecurityMode.None, false, NetNamedPipeSecurityMode.None, BinaryTypeDef.Instance);

          // The workflow call passed its stream to UpdateNetCountersEvt, which read it into
          // received.
          Assert.Equal(new byte[] { 9, 8, 7 }, received);
          Assert.Equal(new byte[] { 4 }, ReadAll(configChannel.GetStaticSizes()));
          ((IClientChannel)workflowChannel).Close();
          ((IClientChannel)configChannel).Close();
        }
        finally
        {
          workflow.Close();
          config.Close();
        }

        // A contract with no descriptor is refused with KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => Server.MakeWcfService<IUnknownService>(type, true, BinaryTypeDef.Instance, TransferMode.Buffered, SecurityMode.None, false, NetNamedPipeSecurityMode.None));
      }
    }

    [Fact]
    public void RemotingServerMovesPastABusyPortAndServesAWellKnownType()
    {
      // The listener holds port 47315, so the server endpoint must move to 47316, the port the
      // client URL names.
      var busy = new TcpListener(IPAddress.Loopback, 47315);
      busy.Start();
      // Registered channels are process-wide, so those added here are found by comparing with this
      // snapshot and unregistered afterwards.
      var before = new List<IChannel>(ChannelServices.RegisteredChannels);
      var configurer = new RemotingConfigurer(47315, 2);
      try
      {
        configurer.ConfigureServerEndpoint();
        configurer.RegisterWellKnownServiceType<Echo>("RemoteCoreTestsEcho", WellKnownObjectMode.Singleton);
        Echo echo = configurer.GetWellKnownServiceType<Echo>("tcp://127.0.0.1:47316/RemoteCoreTestsEcho");

        // A transparent proxy shows the call went through the remoting channel rather than to a
        // local Echo.
        Assert.True(RemotingServices.IsTransparentProxy(echo));
        Assert.Equal("hello tube", echo.Hello("tube"));
      }
      finally
      {
        foreach (IChannel channel in ChannelServices.RegisteredChannels)
          if (!before.Contains(channel))
            ChannelServices.UnregisterChannel(channel);
        busy.Stop();
      }
    }
  }
}
