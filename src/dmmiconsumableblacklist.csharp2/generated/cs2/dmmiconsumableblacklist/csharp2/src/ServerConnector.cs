/*
 * Registers a local IServer so other processes can reach it, or connects to a registered one and
 * returns a proxy for it. The shorter overloads all call RegisterServerUsingBrokers or
 * ConnectUsingBrokers, using false for allowRemote, null for host and a new InterfaceBrokers when
 * these are left out. All calls go through one static Connector. Connecting sends a
 * SERVER__CONNECT request and compares the server's version string with the client's.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using System.Collections.Generic;

namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public class ServerConnector : Connector
	{
		/// <summary>
		/// Registration, connection and disconnection all use this one shared instance.
		/// </summary>
		private static ServerConnector sInstance = new ServerConnector();
        /// <summary>
        /// Compared with the SERVER_VERSION that ServerStub returns when a client connects.
        /// </summary>
        private const string CLIENT_VERSION = "18.0.0";

        public static void RegisterServer(IServer instance)
		{
			RegisterServer(instance, false);
		}

        public static void RegisterServer(IServer instance, bool allowRemote)
        {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }

        public static void RegisterServerUsingBrokers(IServer instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }

        public static void RegisterServerUsingBrokers(IServer instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            sInstance.SetProtocolChksum("1814EAF1D5C8E1DA4E4B67724F94A0B4");
            List<string> dependencies = new List<string>();
            dependencies.Add("dmmiconsumableblacklist");
            dependencies.Add("dmmi");
            dependencies.Add("devicecontrol");
            // Stubs are made later, when the connector calls this lambda with a key, id and
            // handler; every stub wraps the same instance and brokers.
            sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IServer), instance, (key, id, ch) => brokers.Dmmiconsumableblacklist.MakeServerStub(key, id, ch, brokers, instance), dependencies);
        }

        public static void UnregisterServer()
		{
			sInstance.UnregisterServerImpl();
		}

        public static IServer Connect()
        {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }

        public static IServer Connect(string host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        public static IServer ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
        }

        public static IServer ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
        {
            List<string> dependencies = new List<string>();
            dependencies.Add("dmmiconsumableblacklist");
            dependencies.Add("dmmi");
            dependencies.Add("devicecontrol");
            ConnectionHandler ch = sInstance.ConnectImpl(Defines.ModuleName, host, dependencies);
            // Send FunctionID
            ByteStream toSend = ch.Allocate(sizeof(int) + 1 + sizeof(int));
            // Stub id 0 and module id 0 are sent here because the client holds no proxy yet.
            IntMarshaller.Encode(toSend.Writer, 0, ch);                  // StubID
            ByteMarshaller.Encode(toSend.Writer, 0, ch);                 // ModuleID
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER__CONNECT, ch); // FunctionID

            // Receive answer
            ByteStream answer = ch.Send(toSend, true);
            // The reply holds the server's stub id, which becomes a proxy, and then the version
            // string; they must be read in the order ServerStub writes them.
            IServer result = ServerMarshaller.Decode(answer.Reader, ch, brokers);
            string serverVersion = StringMarshaller.Decode(answer.Reader, ch);
            ch.Free(answer);
            Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version (" + serverVersion + " != " + CLIENT_VERSION + ")");
            return result;
        }

		/// <summary>
		/// Takes only proxies returned by Connect; a local IServer makes the cast to ServerProxy
		/// throw.
		/// </summary>
		public static void Disconnect(IServer connectorProxy)
		{
			sInstance.DisconnectImpl(((ServerProxy)connectorProxy).GetConnectionHandler());
		}
	}
}
