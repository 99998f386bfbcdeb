/*
 * Its one remote call, Get, returns a consumable blacklist server from the dmmi module.
 */
namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public interface IServer
	{
		Ixvera.IFace.Dmmi.IConsumableBlacklistServer Get();
	}
}
