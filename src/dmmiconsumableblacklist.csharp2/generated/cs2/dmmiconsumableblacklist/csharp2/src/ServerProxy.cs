/*
 * Stands in for a remote IServer on the client. Get writes the stub id, module id and function id,
 * sends them, waits for the reply and decodes the returned dmmi object. ReleaseReferences, or the
 * finalizer, sends a SERVER__REMOVE_REF with the proxy's reference count and then removes the
 * proxy from the connection handler.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System;


namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	class ServerProxy : IServer, IProxy
	{
		private bool mDisposed = false;
		/// <summary>
		/// Starts at 1 for the reference that created the proxy; IncreaseReferenceCount raises it,
		/// and the whole count is released in one message.
		/// </summary>
		private int mReferenceCount = 1;
		private ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
		private readonly byte mModuleId;

		public int StubId { get; }

		internal ServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
		{
			StubId = stubId;
			mConnectionHandler = connectionHandler;
			mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("dmmiconsumableblacklist");
		}

		~ServerProxy()
		{
			try
			{
				// Exceptions are swallowed because a throw on the finalizer thread would end the
				// process.
				if (!mDisposed)
				{
					ReleaseReferences();
				}
			}
			catch (Exception)
			{
			}
		}

		public void ReleaseReferences()
		{
			// Set first so the finalizer does not send a second release.
			mDisposed = true;
			if (mConnectionHandler.IsConnected)
			{
				// 13 bytes: the 9-byte header plus the reference count to drop.
				ByteStream toSend = mConnectionHandler.Allocate(sizeof(int) + 1 + sizeof(int) + sizeof(int));
				IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER__REMOVE_REF, mConnectionHandler);
				IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
				ByteStream answer = mConnectionHandler.Send(toSend, true);
				mConnectionHandler.Free(answer);
			}
			// Runs even when disconnected, so the handler no longer maps this stub id to the
			// proxy.
			mConnectionHandler.RemoveProxy(StubId);
		}
		public void IncreaseReferenceCount()
		{
			lock (this)
			{
				mReferenceCount++;
			}
		}
		public ConnectionHandler GetConnectionHandler()
		{
			return mConnectionHandler;
		}


		public Ixvera.IFace.Dmmi.IConsumableBlacklistServer Get()
		{
			ByteStream toSend = mConnectionHandler.Allocate(sizeof(int) + 1 + sizeof(int));
			IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER_GET, mConnectionHandler);

			ByteStream answer = mConnectionHandler.Send(toSend, true);
			Dus.Assert(answer != null, "The connection was lost unexpectedly during method call but 'Server.Get' has a return value or out params!");

			var ret_0 = Ixvera.IFace.Dmmi.ConsumableBlacklistServerMarshaller.Decode(answer.Reader, mConnectionHandler, mBrokers);
			mConnectionHandler.Free(answer);

			// Keeps the proxy reachable until the reply is decoded, so the finalizer cannot
			// release the stub's references during the call.
			GC.KeepAlive(this);
			return ret_0;
		}
	}
}
