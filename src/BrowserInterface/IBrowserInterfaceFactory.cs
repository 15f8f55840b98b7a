/*
 * Builds an IBrowserInterface instance chosen by the interface name it is given.
 */
namespace SignageWin.BrowserInterface
{
	public interface IBrowserInterfaceFactory
	{
		IBrowserInterface CreateInstance(string interfaceName);
	}
}
