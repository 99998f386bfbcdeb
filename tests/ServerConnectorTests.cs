/*
 * Tests ServerConnector by registering a TestServer, connecting a client in the same process and
 * calling Get across the connection. Tests that pass TestBrokers reach the server-side stub and
 * its connection through TestBroker, so they can check reference counts and method dispatch
 * directly. Dispose unregisters after every test, since xUnit builds and disposes a fresh instance
 * for each.
 */
using Ixvera.IFace.Dmmi;
using Ixvera.Proglibs.Ipc2;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

namespace Ixvera.IFace.Dmmiconsumableblacklist.Tests
{
	// Every test shares ServerConnector's one Connector and port, so all are in this one class and run one after another.
	public class ServerConnectorTests : IDisposable
	{
		private readonly TestServer mServer = new TestServer();
		private readonly TestBrokers mBrokers = new TestBrokers();

		public void Dispose()
		{
			ServerConnector.UnregisterServer();
		}

		[Fact]
		public void GetHandsTheClientAReferenceToTheServersObject()
		{
			ServerConnector.RegisterServer(mServer);
			IServer proxy = ServerConnector.Connect();
			IConsumableBlacklistServer first = proxy.Get();
			IConsumableBlacklistServer second = proxy.Get();
			// Both calls reached the server, so the client did not answer the second from a cache,
			// yet the next assertions expect one client-side object for both.
			Assert.Equal(2, mServer.Calls);
			Assert.IsAssignableFrom<IProxy>(first);
			Assert.Same(first, second);

			ServerConnector.Disconnect(proxy);
			Assert.Throws<InvalidOperationException>(() => proxy.Get());
		}

		[Fact]
		public void RemoteServerAndOwnBrokersServeTheClient()
		{
			ServerConnector.RegisterServer(mServer, true);
			IServer proxy = ServerConnector.Connect("localhost");
			Assert.NotNull(proxy.Get());
			ServerConnector.Disconnect(proxy);
			// The registration below listens on the same port, so this server has to be stopped
			// first.
			ServerConnector.UnregisterServer();

			ServerConnector.RegisterServerUsingBrokers(mServer, mBrokers);
			proxy = ServerConnector.ConnectUsingBrokers(mBrokers);
			Assert.NotNull(proxy.Get());
			Assert.Equal(1, mBrokers.Broker.ProxiesMade);
			// The IServer proxy must name the very stub TestBroker made on the server, which shows
			// both ends went through the supplied brokers.
			Assert.Equal(mBrokers.Broker.Stub.Id, ((IProxy)proxy).StubId);
		}

		[Fact]
		public void DroppedProxyReleasesTheServersStub()
		{
			ServerConnector.RegisterServerUsingBrokers(mServer, mBrokers);
			// The proxy is made and dropped inside a non-inlined method, so that no reference in
			// this frame keeps it alive through the collection.
			ConnectAndDrop();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			// DecreaseReferenceCount(0) reads the count without changing it. The test expects 0,
			// meaning the dropped proxy has released the stub.
			Assert.Equal(0, mBrokers.Broker.Stub.DecreaseReferenceCount(0));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ConnectAndDrop()
		{
			ServerConnector.ConnectUsingBrokers(mBrokers);
		}

		[Fact]
		public void UnregisteredServerLosesItsClients()
		{
			ServerConnector.RegisterServer(mServer);
			IServer proxy = ServerConnector.Connect();
			ServerConnector.UnregisterServer();
			var lost = Assert.Throws<InvalidOperationException>(() => proxy.Get());
			Assert.StartsWith("The connection was lost unexpectedly", lost.Message);
			// With the listener stopped, nothing accepts on the port, so a fresh connect fails at
			// the socket.
			Assert.ThrowsAny<SocketException>(() => ServerConnector.Connect());
		}

		[Fact]
		public void StubRefusesAnUnknownMethod()
		{
			ServerConnector.RegisterServerUsingBrokers(mServer, mBrokers);
			ServerConnector.ConnectUsingBrokers(mBrokers);
			// The last four bytes, read as a little-endian Int32, give 99, the method number that
			// the expected message reports.
			ByteStream call = new ByteStream(new MemoryStream(new byte[] { 0, 99, 0, 0, 0 }));
			var refused = Assert.Throws<InvalidOperationException>(() => mBrokers.Broker.Stub.Receive(call, mBrokers.Broker.Connection));
			Assert.Equal("Unsupported method: 99", refused.Message);
		}
	}

	class TestServer : IServer
	{
		private readonly IConsumableBlacklistServer mBlacklist = new TestBlacklist();

		public int Calls;

		public IConsumableBlacklistServer Get()
		{
			Calls++;
			return mBlacklist;
		}
	}

	class TestBlacklist : IConsumableBlacklistServer
	{
	}

	class TestBrokers : IInterfaceBrokers
	{
		/// <summary>
		/// This is fully qualified because, inside this namespace, the bare InterfaceBroker is the
		/// type TestBroker derives from, not the Dmmi one.
		/// </summary>
		public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; } = new Ixvera.IFace.Dmmi.InterfaceBroker();

		public InterfaceBroker Dmmiconsumableblacklist => Broker;

		public TestBroker Broker { get; } = new TestBroker();
	}

	// Records what it makes: the proxies on the client, the last stub and its connection on the server.
	class TestBroker : InterfaceBroker
	{
		public int ProxiesMade;
		public IStub Stub;
		public ConnectionHandler Connection;

		public override IProxy MakeServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			ProxiesMade++;
			return base.MakeServerProxy(id, ch, brokers);
		}

		public override IStub MakeServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
		{
			Connection = ch;
			return Stub = base.MakeServerStub(key, id, ch, brokers, instance);
		}
	}
}
