// Stand-in for the maker's interface module devicecontrol, which cannot be had: its brokers, of which nothing is called.
namespace Ixvera.IFace.Devicecontrol
{
	public interface IInterfaceBrokers
	{
	}
}
