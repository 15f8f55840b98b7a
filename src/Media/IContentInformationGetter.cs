/*
 * Looks up a named property for a given stream kind and returns its value as a string.
 */
using MediaInfoLib;
using SignageWin.Persistences.Entities;
namespace SignageWin.Media
{
	internal interface IContentInformationGetter
	{
		string GetProperty(string PropertyName, StreamKind kind);
	}
}
