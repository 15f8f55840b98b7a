/*
 * Reports a schedule's id, its name and whether it exists.
 */
using System;
using SignageWin.Persistences.Entities;
namespace SignageWin.BrowserInterface
{
	internal interface IExistsScheduleData
	{
		string GetScheduleId();
		string GetScheduleName();
		bool Exists();
	}
}
