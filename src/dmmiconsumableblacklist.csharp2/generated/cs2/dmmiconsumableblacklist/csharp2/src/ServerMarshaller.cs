/*
 * Turns an IServer into its 4-byte stub id for the wire and back. The connection's side picks the
 * mapping. A client writes its proxy's stub id and turns incoming ids into proxies. A server
 * writes the id of a stub found or made for the instance and turns incoming ids back into the
 * local instance.
 */
using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public static class ServerMarshaller
	{
		public static int SizeOf(IServer value)
		{
			return sizeof(int);
		}

		public static void Encode(BinaryWriter toSend, IServer server, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			if (!ch.IsServer)
			{
				IProxy proxy = server as IProxy;
				// On a client the value must be a proxy; a local object here has no stub id to
				// send.
				toSend.Write(proxy.StubId);
			}
			else
			{
				IStub stub = ch.GetOrCreateStub(server, typeof(IServer), (key, id, handler) => brokers.Dmmiconsumableblacklist.MakeServerStub(key, id, handler, brokers, server));
				toSend.Write(stub.Id);
			}
		}

		public static IServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			IServer result = null;
			int stubId = data.ReadInt32();
			if (!ch.IsServer)
			{
				// If the handler already has a proxy for this id it may return that one, so the
				// lambda only runs for new ids.
				result = ch.GetOrCreateProxy(stubId, (stubId2, handler) => brokers.Dmmiconsumableblacklist.MakeServerProxy(stubId2, handler, brokers)) as IServer;
			}
			else
			{
				IStub stub = ch.GetStub(stubId);
				result = brokers.Dmmiconsumableblacklist.GetServerInstance(stub);
			}
			return result;
		}
	}
}
