/*
 * Four output states, with None as 0 and Preparing, Transfering and Done as 1 to 3.
 */
namespace SignageWin.Persistences.Entities
{
	public enum OutputStatus
	{
		None,
		Preparing,
		Transfering,
		Done
	}
}
