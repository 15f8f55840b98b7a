/*
 * A handler whose Request method returns a success flag and passes its reply back as an XML string
 * through the out parameter.
 */
using System;
namespace SignageWin.BrowserInterface
{
	public interface IBrowserInterface
	{
		[Obsolete]
		string GetInterfaceName();
		bool Request(string parameters, out string responseXml);
	}
}
