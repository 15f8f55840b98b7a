/*
 * Handles a per-weekday schedule archive. It loads the archive the same way as a whole-archive
 * upload, then links the schedule's first timetable to the weekday named in the upload path. That
 * link is stored through the repository and written out as an XML file. The weekday is resolved in
 * the constructor, but the link can only be built after the base load has filled schedule.
 */
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System;
using System.IO;
using System.Linq;

namespace SignageWin.BrowserInterface
{
    internal class UploadScheduleDataTarWeek : UploadScheduleDataTar
    {
        string scheduleExecute;
        ScheduleKind scheduleKind;

        public UploadScheduleDataTarWeek(Parameter parameter, RegContentFactory factory)
            : base(parameter, factory)
        {
            // Takes the second '_'-separated segment of the file name. That segment must equal
            // exactly one ScheduleKind name, case-sensitively; if none matches, Single throws and
            // the handler is never created.
            scheduleExecute = Path.GetFileName(parameter[UploadScheduleData.ParameterName.UploadFilePath]).Split('_')[1];
            ScheduleKind[] scheduleKinds = Enum.GetValues(typeof(ScheduleKind)) as ScheduleKind[];
            scheduleKind = scheduleKinds.Single(sk => sk.ToString().Equals(scheduleExecute));
        }

        protected override void LoadFromFolder(DirectoryInfo Root, string scheduleName = null)
        {
            // Must run first, because it fills schedule, whose Id and first timetable the link
            // below needs. A schedule with no timetables makes First throw.
            base.LoadFromFolder(Root,scheduleName);
            var repoScheduleTimeTable = factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;
            var timeTable = schedule.TimeTables.First();
            var scheduleTimeTable = new ScheduleTimeTable
            {
                ScheduleId = schedule.Id,
                TimeTableId = timeTable.Id,
                ScheduleType = scheduleKind,
                ScheduleExecute = scheduleExecute
            };
            repoScheduleTimeTable.Add(scheduleTimeTable);
            repoScheduleTimeTable.Save(true);
            Persistences.Storage.CreateXmlFile(scheduleTimeTable);
        }

        /// <summary>
        /// Replaces the base deployment step: the initial data is inserted for the given schedule
        /// id first, and only then deployed.
        /// </summary>
        internal override void InitialDataDeploy(RegContentFactory factory,int scheduleId)
        {
            InitialData.Insert(factory,scheduleId);
            InitialData.Deploy(scheduleId);
        }
    }
}
