/*
 * Kinds of timetable detail entry, valued 0 to 3 in the order Audio, Brightness, Content, Power.
 */
namespace SignageWin.Persistences.Entities
{
	public enum TimeTableDetailTypes
	{
		Audio,
		Brightness,
		Content,
		Power
	}
}
