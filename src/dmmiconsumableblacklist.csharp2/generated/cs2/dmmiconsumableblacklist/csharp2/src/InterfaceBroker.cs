/*
 * Makes the proxies and stubs for IServer, and gets the local instance back from a stub. The
 * connector and marshaller call these methods, and since they are virtual a subclass can return
 * its own proxy or stub types.
 */
namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public class InterfaceBroker
	{
		public virtual Ixvera.Proglibs.Ipc2.IProxy MakeServerProxy(int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			return new ServerProxy(id, ch, brokers);
		}

		public virtual Ixvera.Proglibs.Ipc2.IStub MakeServerStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
		{
			return new ServerStub(key, id, ch, brokers, instance);
		}

		public virtual IServer GetServerInstance(Ixvera.Proglibs.Ipc2.IStub stub)
		{
			// Only stubs made by MakeServerStub work here; any other stub makes the cast yield
			// null and the property read throw.
			return (stub as ServerStub).Instance;
		}
	}
}
