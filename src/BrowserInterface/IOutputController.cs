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
	internal delegate void TaskCompleteEventHandler(object sender, EventArgs e);
	internal delegate void OutputCompleteEventHandler(object sender, EventArgs e);
}
