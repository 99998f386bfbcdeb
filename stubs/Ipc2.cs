// Stand-in for the maker's IPC library Ixvera.Proglibs.Ipc2, which cannot be had: only the members that the
// generated module calls, over TCP on the loopback address (every address when allowRemote), at the port in
// the environment variable IPC2_PORT (47110 when it is unset). One length-prefixed frame a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
	public interface IProxy
	{
		int StubId { get; }
		void IncreaseReferenceCount();
	}

	public interface IStub
	{
		int Id { get; }
		object Key { get; }
		ByteStream Receive(ByteStream data, ConnectionHandler ch);
		void IncreaseReferenceCount();
		int DecreaseReferenceCount(int amount);
	}

	public class ByteStream
	{
		private readonly MemoryStream mStream;

		public ByteStream(MemoryStream stream)
		{
			mStream = stream;
			Writer = new BinaryWriter(stream);
			Reader = new BinaryReader(stream);
		}

		public BinaryWriter Writer { get; }

		public BinaryReader Reader { get; }

		internal byte[] ToArray()
		{
			return mStream.ToArray();
		}
	}

	public static class IntMarshaller
	{
		public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}

		public static int Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadInt32();
		}
	}

	public static class ByteMarshaller
	{
		public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}

		public static byte Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadByte();
		}
	}

	public static class StringMarshaller
	{
		public static int SizeOf(string value)
		{
			return sizeof(int) + Encoding.UTF8.GetByteCount(value);
		}

		public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			toSend.Write(bytes.Length);
			toSend.Write(bytes);
		}

		public static string Decode(BinaryReader data, ConnectionHandler ch)
		{
			return Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
		}
	}

	public class ConnectionHandler
	{
		private readonly TcpClient mClient;
		private readonly BinaryReader mIn;
		private readonly BinaryWriter mOut;
		private readonly List<string> mDependencies;
		private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
		private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
		private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
		private int mNextStubId = 1;

		internal ConnectionHandler(TcpClient client, bool isServer, List<string> dependencies)
		{
			mClient = client;
			mIn = new BinaryReader(client.GetStream());
			mOut = new BinaryWriter(client.GetStream());
			IsServer = isServer;
			mDependencies = dependencies;
		}

		public bool IsServer { get; }

		public bool IsConnected { get; private set; } = true;

		public ByteStream Allocate(int size)
		{
			return new ByteStream(new MemoryStream(size));
		}

		// Buffers are not pooled here: there is nothing to give back.
		public void Free(ByteStream data)
		{
		}

		public byte GetModuleId(string module)
		{
			return (byte)mDependencies.IndexOf(module);
		}

		// Returns the answer when waitForAnswer, else null; null too when the connection is lost.
		public ByteStream Send(ByteStream data, bool waitForAnswer)
		{
			lock (mOut)
			{
				try
				{
					WriteFrame(data);
					return waitForAnswer ? ReadFrame() : null;
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					Close();
					return null;
				}
			}
		}

		public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
		{
			lock (mStubs)
			{
				if (mStubsByKey.TryGetValue((key, type), out IStub stub))
				{
					stub.IncreaseReferenceCount();
					return stub;
				}
				stub = factory(key, mNextStubId++, this);
				mStubs[stub.Id] = stub;
				mStubsByKey[(key, type)] = stub;
				return stub;
			}
		}

		public IStub GetStub(int id)
		{
			lock (mStubs)
			{
				return mStubs.GetValueOrDefault(id);
			}
		}

		public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
		{
			lock (mStubs)
			{
				if (stub.DecreaseReferenceCount(amount) == 0)
				{
					mStubs.Remove(stub.Id);
					mStubsByKey.Remove((stub.Key, type));
				}
			}
		}

		// Proxies are held weakly, so that one that its caller drops is finalized and releases its stub.
		public IProxy GetOrCreateProxy(int id, Func<int, ConnectionHandler, IProxy> factory)
		{
			lock (mProxies)
			{
				if (mProxies.TryGetValue(id, out var reference) && reference.TryGetTarget(out IProxy proxy))
				{
					proxy.IncreaseReferenceCount();
					return proxy;
				}
				proxy = factory(id, this);
				mProxies[id] = new WeakReference<IProxy>(proxy);
				return proxy;
			}
		}

		public void RemoveProxy(int id)
		{
			lock (mProxies)
			{
				mProxies.Remove(id);
			}
		}

		// Server side: answers each message with what the stub that it names returns; stub 0 answers the connect call.
		internal void Serve(IStub connectStub)
		{
			mStubs[0] = connectStub;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						ByteStream data = ReadFrame();
						ByteStream answer = GetStub(data.Reader.ReadInt32()).Receive(data, this);
						lock (mOut)
						{
							WriteFrame(answer);
						}
					}
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					Close();
				}
			}) { IsBackground = true }.Start();
		}

		internal void Close()
		{
			IsConnected = false;
			mClient.Close();
		}

		private void WriteFrame(ByteStream data)
		{
			byte[] bytes = data.ToArray();
			mOut.Write(bytes.Length);
			mOut.Write(bytes);
			mOut.Flush();
		}

		private ByteStream ReadFrame()
		{
			byte[] bytes = new byte[mIn.ReadInt32()];
			mIn.BaseStream.ReadExactly(bytes);
			return new ByteStream(new MemoryStream(bytes));
		}
	}

	public class Connector
	{
		private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();
		private volatile TcpListener mListener;

		private static int Port
		{
			get { return int.Parse(Environment.GetEnvironmentVariable("IPC2_PORT") ?? "47110"); }
		}

		// A client sets no checksum to compare with, so the stand-in makes no checksum handshake.
		public void SetProtocolChksum(string chksum)
		{
		}

		public void RegisterServerImpl(string moduleName, bool allowRemote, Type type, object instance, Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> dependencies)
		{
			TcpListener listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
			listener.Start();
			mListener = listener;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						ConnectionHandler ch = new ConnectionHandler(listener.AcceptTcpClient(), true, dependencies);
						Keep(ch);
						ch.Serve(stubFactory(instance, 0, ch));
					}
				}
				catch (Exception) when (mListener != listener)
				{
					// The listener was stopped by UnregisterServerImpl.
				}
			}) { IsBackground = true }.Start();
		}

		public void UnregisterServerImpl()
		{
			TcpListener listener = mListener;
			mListener = null;
			listener?.Stop();
			lock (mConnections)
			{
				foreach (ConnectionHandler ch in mConnections.FindAll(c => c.IsServer))
				{
					DisconnectImpl(ch);
				}
			}
		}

		public ConnectionHandler ConnectImpl(string moduleName, string host, List<string> dependencies)
		{
			ConnectionHandler ch = new ConnectionHandler(new TcpClient(host ?? "localhost", Port), false, dependencies);
			Keep(ch);
			return ch;
		}

		public void DisconnectImpl(ConnectionHandler ch)
		{
			ch.Close();
			lock (mConnections)
			{
				mConnections.Remove(ch);
			}
		}

		private void Keep(ConnectionHandler ch)
		{
			lock (mConnections)
			{
				mConnections.Add(ch);
			}
		}
	}
}
