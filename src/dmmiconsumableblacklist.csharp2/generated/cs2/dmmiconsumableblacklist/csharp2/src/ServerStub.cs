/*
 * The server side for one IServer instance: it reads requests and writes replies. Receive reads
 * the module id and function id. It then answers a connect with the instance's stub id and the
 * server version, drops references, or calls Instance.Get and encodes the result. Every case frees
 * the incoming stream once it has read what it needs.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmiconsumableblacklist
{
    class ServerStub : IStub
	{
		/// <summary>
		/// Starts at 1 when the stub is created; each SERVER__REMOVE_REF lowers it by the amount
		/// the proxy sends.
		/// </summary>
		private int mReferenceCount = 1;
		private readonly byte mModuleId;
		private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        private const string SERVER_VERSION = "18.0.0";

        internal ServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
		{
            mModuleId = ch.GetModuleId("dmmiconsumableblacklist");
            this.Key = key;
            this.Id = id;
            this.mConnection = ch;
            this.mBrokers = brokers;
            this.Instance = instance;
        }

		internal IServer Instance { get; }
     
        public int Id { get; }

		public object Key { get; }

		public bool LogCall(int methodId)
		{
			return true;
		}

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
			ByteStream result = null;
			// The module id is read and thrown away to reach the function id.
			ByteMarshaller.Decode(data.Reader, ch);
			int functionID = IntMarshaller.Decode(data.Reader, ch);
			switch ((FunctionID)functionID)
			{
				// Connect
				case FunctionID.SERVER__CONNECT:
				{
					// 4 bytes for the stub id plus the encoded size of the version string.
					int dataSize = 0;
					dataSize += ServerMarshaller.SizeOf(Instance);
					dataSize += StringMarshaller.SizeOf(SERVER_VERSION);
					result = ch.Allocate(dataSize);
					ch.Free(data);
					ServerMarshaller.Encode(result.Writer, Instance, ch, mBrokers);
					StringMarshaller.Encode(result.Writer, SERVER_VERSION, ch);
					break;
				}
				// RemoveRef
				case FunctionID.SERVER__REMOVE_REF:
				{
					// Must be read before the stream is freed.
					int amount = IntMarshaller.Decode(data.Reader, ch);
					DecreaseReferenceCountLocked(amount);
					// An empty reply still goes back, because the proxy waits for an answer.
					result = ch.Allocate(0);
					ch.Free(data);
					break;
				}
				// Get
				case FunctionID.SERVER_GET: {
					// Freed before the call, since Get takes no arguments from the stream.
					ch.Free(data);
					var ret_0 = Instance.Get();
					
					int funcRetSize = 0;
					funcRetSize += Ixvera.IFace.Dmmi.ConsumableBlacklistServerMarshaller.SizeOf(ret_0);
					result = ch.Allocate(funcRetSize);
					Ixvera.IFace.Dmmi.ConsumableBlacklistServerMarshaller.Encode(result.Writer, ret_0, ch, mBrokers);
					break;
				}
				default:
					// Any int outside the three enum values ends up here.
					Dus.Fatal("Unsupported method: " + functionID);
					break;
			}
			return result;
		}

		public void IncreaseReferenceCount()
		{
			mReferenceCount++;
		}

		public int DecreaseReferenceCount(int amount)
		{
			mReferenceCount -= amount;
			// Releasing more references than were counted makes the count negative and fails this
			// check.
			Dus.Assert(mReferenceCount >= 0, "Negative reference count");
			return mReferenceCount;
		}

		private void DecreaseReferenceCountLocked(int amount)
		{
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServer));
		}
	}
}
