/*
 * A single check that answers yes or no on whether the file at a path may be registered.
 */
using System.Windows.Forms;
using SignageWin.Persistences.Entities;
using MediaInfoLib;
namespace SignageWin.Media
{
	public interface IContentChecker
	{
		bool CanRegist(string filePath);
	}
}
