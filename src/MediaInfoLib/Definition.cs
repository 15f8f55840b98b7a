/*
 * Enumerations of option and status codes used alongside the MediaInfo library.
 */
namespace MediaInfoLib
{
	public enum InfoOptions
	{
		ShowInInform,
		Support,
		ShowInSupported,
		TypeOfValue
	}
	public enum InfoFileOptions
	{
		FileOption_Nothing = 0x00000000,
		FileOption_NoRecursive = 0x00000001,
		FileOption_CloseAll = 0x00000002,
		FileOption_Max = 0x00000004
	}
	/// <summary>
	/// Each value is a distinct bit, so values can be OR-ed together; Accepted | Filled gives 3.
	/// </summary>
	public enum Status
	{
		None = 0x0,
		Accepted = 0x1,
		Filled = 0x2,
		Updated = 0x4,
		Finalized = 0x8
	}
}
