/*
 * A migration gives two ordered lists of strings, Up to apply a change and Down to reverse it.
 */
using System.Collections.Generic;
namespace SignageWin.Persistences.Entities.Migrations
{
	public interface IMigration
	{
		IList<string> Up();
		IList<string> Down();
	}
}
