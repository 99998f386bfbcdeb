/*
 * Adds this module's broker to the broker sets of the dmmi and devicecontrol modules.
 */
namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public interface IInterfaceBrokers : Ixvera.IFace.Dmmi.IInterfaceBrokers, Ixvera.IFace.Devicecontrol.IInterfaceBrokers
	{
		InterfaceBroker Dmmiconsumableblacklist { get; }
	}
}
