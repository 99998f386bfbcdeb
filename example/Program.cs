/*
 * Acts as server or client depending on the first argument. The server registers a Server whose
 * Get returns the one Blacklist it holds, and it stays registered until a console line is read.
 * The client reports the stub id of what Get returned and whether two calls returned the same
 * reference.
 */
using Ixvera.IFace.Dmmi;
using Ixvera.IFace.Dmmiconsumableblacklist;
using Ixvera.Proglibs.Ipc2;
using System;

namespace Example
{
	// "server" serves an IServer until Enter is pressed; "client [host]" connects to it and calls Get() twice.
	class Program
	{
		static void Main(string[] args)
		{
			if (args.Length > 0 && args[0] == "server")
			{
				ServerConnector.RegisterServer(new Server());
				Console.WriteLine("Serving dmmiconsumableblacklist; press Enter to stop.");
				Console.ReadLine();
				ServerConnector.UnregisterServer();
				return;
			}
			// Any other first argument runs the client. The second argument, when present, names
			// the host.
			IServer server = args.Length > 1 ? ServerConnector.Connect(args[1]) : ServerConnector.Connect();
			IConsumableBlacklistServer first = server.Get();
			IConsumableBlacklistServer second = server.Get();
			Console.WriteLine("Get() gave a " + first.GetType().Name + " for stub " + ((IProxy)first).StubId + "; both calls gave the same object: " + ReferenceEquals(first, second));
			ServerConnector.Disconnect(server);
		}
	}

	class Server : IServer
	{
		private readonly IConsumableBlacklistServer mBlacklist = new Blacklist();

		public IConsumableBlacklistServer Get()
		{
			Console.WriteLine("Get() called: handing out the blacklist server");
			return mBlacklist;
		}
	}

	class Blacklist : IConsumableBlacklistServer
	{
	}
}
