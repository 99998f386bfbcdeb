/*
 * Default broker set, with one broker for the dmmi module and one for this module. ServerConnector
 * creates a new set whenever the caller gives none.
 */
namespace Ixvera.IFace.Dmmiconsumableblacklist
{
	public class InterfaceBrokers : Ixvera.IFace.Dmmiconsumableblacklist.IInterfaceBrokers, Ixvera.IFace.Dmmi.IInterfaceBrokers, Ixvera.IFace.Devicecontrol.IInterfaceBrokers
	{
		public InterfaceBrokers()
		{
			Dmmi = new Ixvera.IFace.Dmmi.InterfaceBroker();
			Dmmiconsumableblacklist = new InterfaceBroker();
		}

		public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; }

		public InterfaceBroker Dmmiconsumableblacklist { get; }
	}
}
