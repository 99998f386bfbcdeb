/*
 * Names the remote calls; each value is sent on the wire as an int function id.
 */
namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public enum FunctionID
	{
		SERVER__CONNECT,
		SERVER__REMOVE_REF,
		SERVER_GET,
	}
}
