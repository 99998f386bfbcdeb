// Stand-in for the maker's interface module dmmi, which cannot be had: IConsumableBlacklistServer, of which no
// member is called, passed across the connection as a reference to a stub on the server.
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Dmmi
{
	public interface IConsumableBlacklistServer
	{
	}

	public interface IInterfaceBrokers
	{
		InterfaceBroker Dmmi { get; }
	}

	public class InterfaceBroker
	{
	}

	public static class ConsumableBlacklistServerMarshaller
	{
		public static int SizeOf(IConsumableBlacklistServer value)
		{
			return sizeof(int);
		}

		public static void Encode(BinaryWriter toSend, IConsumableBlacklistServer value, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			IStub stub = ch.GetOrCreateStub(value, typeof(IConsumableBlacklistServer), (key, id, handler) => new ConsumableBlacklistServerStub(key, id));
			toSend.Write(stub.Id);
		}

		public static IConsumableBlacklistServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return ch.GetOrCreateProxy(data.ReadInt32(), (id, handler) => new ConsumableBlacklistServerProxy(id)) as IConsumableBlacklistServer;
		}
	}

	// Client side. It never releases its stub, and so keeps no count.
	class ConsumableBlacklistServerProxy : IConsumableBlacklistServer, IProxy
	{
		internal ConsumableBlacklistServerProxy(int stubId)
		{
			StubId = stubId;
		}

		public int StubId { get; }

		public void IncreaseReferenceCount()
		{
		}
	}

	// Server side. The interface has no methods, so any call is unsupported.
	class ConsumableBlacklistServerStub : IStub
	{
		private int mReferenceCount = 1;

		internal ConsumableBlacklistServerStub(object key, int id)
		{
			Key = key;
			Id = id;
		}

		public int Id { get; }

		public object Key { get; }

		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			Dus.Fatal("Unsupported method on IConsumableBlacklistServer");
			return null;
		}

		public void IncreaseReferenceCount()
		{
			mReferenceCount++;
		}

		public int DecreaseReferenceCount(int amount)
		{
			mReferenceCount -= amount;
			return mReferenceCount;
		}
	}
}
