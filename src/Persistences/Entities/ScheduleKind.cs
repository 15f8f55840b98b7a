/*
 * Fixed numbers for schedule repetition: 0 once, 1 daily, 2 to 8 Sunday through Saturday, each
 * weekday's Sunday-based index plus 2.
 */
namespace SignageWin.Persistences.Entities
{
	/// <summary>
	/// スケジュール種別 (INTEGERで保存される)
	/// </summary>
	public enum ScheduleKind
	{
		OnlyOnce = 0,
		EveryDay = 1,
		Sunday = 2,
		Monday = 3,
		Tuesday = 4,
		Wednesday = 5,
		Thursday = 6,
		Friday = 7,
		Saturday = 8
	}
}
