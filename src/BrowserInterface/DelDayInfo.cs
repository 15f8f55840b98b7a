/*
 * Deletes one day-info time table. It checks the schedule id and a file path relative to storage,
 * and reads the time table's sequence number from the file name. It refuses with NOW_USED while
 * any in-window one-off or non-daily schedule entry still refers to that time table. Otherwise it
 * removes the database row and then deletes the file. Every failure becomes a fail XML and a false
 * result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using System.IO;
using SignageWin.IO;
using SignageWin.Exceptions;
using System.Reflection;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using System.Linq.Expressions;
using System.Data.Entity.Infrastructure;
using SignageWin.Repositories;
using System.Globalization;

namespace SignageWin.BrowserInterface
{
    public class DelDayInfo :IBrowserInterface
    {

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the TimeTable and ScheduleTimeTable repositories; the parameterless constructor
        /// creates a new RegContentFactory.
        /// </summary>
        private RegContentFactory factory;

        public DelDayInfo(RegContentFactory factory)
        {
            this.factory = factory;
        }

        public DelDayInfo()
            : this(new RegContentFactory())
        {
        }

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string DayInfoPath = "day_info_path";
        }

        /// <summary>
        /// Codes returned in the fail XML, with the exception message as the detail.
        /// </summary>
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullDayInfoPath = "NULL_DAY_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidDayInfoPath = "INVALID_DAY_INFO_PATH";
            internal static string AlreadyDeleted = "ALREADY_DELETED";
            internal static string NowUsed = "NOW_USED";
            internal static string FailedDeleteInfo = "FAILED_DELETE_INFO";
        }

        public string GetInterfaceName()
        {
            return "DelDayInfoIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;

            try
            {
                Parameter parameter = new Parameter(parameters);
                int scheduleId = 0;
                // The schedule_id key must be present but its value may be empty; scheduleId then
                // stays 0, which below selects time tables that have no schedule.
                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                if (!parameter.ContainsKey(ParameterName.DayInfoPath)
                    || string.IsNullOrEmpty(parameter[ParameterName.DayInfoPath]))
                {
                    throw new SignageWinException(ErrorCode.NullDayInfoPath, parameters);
                }

                if (!string.IsNullOrEmpty(parameter[ParameterName.ScheduleId]))
                {
                    if (!int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }
                }

                // The path is resolved under the storage root and must stay inside it, so a value
                // such as "..\..\x" that climbs out is rejected before any file is touched.
                string path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, parameter[ParameterName.DayInfoPath]);

                if (!IsInStorage(path))
                {
                    throw new SignageWinException(ErrorCode.InvalidDayInfoPath, parameters);
                }

                if (!File.Exists(path))
                {
                    throw new SignageWinException(ErrorCode.AlreadyDeleted, path);
                }

                FileInfo fileInfo = new FileInfo(path);

                int seqNo = 0;
                // Characters 4 and 5 of the file name hold the sequence number: a name whose fifth
                // and sixth characters are "07" gives seqNo 7, padded back to "07" to match
                // TimeTable.SequenceNumber. A name shorter than six characters makes Substring
                // throw, which ends in FAILED_DELETE_INFO through the general catch.
                if (!(int.TryParse(fileInfo.Name.Substring(4,2), out seqNo)))
                {
                    throw new SignageWinException(ErrorCode.FailedDeleteInfo, parameters);
                }
                string seqNoStr = string.Format("{0:D2}", seqNo);


                var timeTableRep = this.factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                var scheduleTimeTableRep = this.factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;

                // Exactly one time table must match the schedule and the sequence number; for id 0
                // it must have no schedule. If none or several match, Single throws and the
                // request fails with FAILED_DELETE_INFO.
                TimeTable timeTable = timeTableRep
                                        .Single(st => (scheduleId == 0 ? !st.ScheduleId.HasValue : st.ScheduleId.Value.Equals(scheduleId))
                                         && (st.SequenceNumber.Equals(seqNoStr)));

                // The window bounds are formatted as strings and compared to ScheduleExecute with
                // CompareTo, so the window test is a string comparison in
                // ScheduleExecuteDateFormat.
                var fromDate = ScheduleTimeTable.GetBeginDisplayDate().ToString(ScheduleTimeTable.ScheduleExecuteDateFormat);
                var toDate = ScheduleTimeTable.GetEndDisplayDate().ToString(ScheduleTimeTable.ScheduleExecuteDateFormat);



                IEnumerable<ScheduleTimeTable> scheduleTimeTables = scheduleTimeTableRep
                                                                    .Where(st=>st.ScheduleId.Equals(scheduleId) && st.TimeTableId.Equals(timeTable.Id));

                var onlyOnceScheduleList = from st in scheduleTimeTables
                                           where (st.ScheduleType.Equals(ScheduleKind.OnlyOnce) &&
                                              (fromDate.CompareTo(st.ScheduleExecute) <= 0) &&
                                                (st.ScheduleExecute.CompareTo(toDate) <= 0))
                                           select st;
                string scheduleDate = "";

                // Each in-window one-off entry is parsed again with the ja-JP culture and added as
                // yyyy/MM/dd; an entry that does not parse aborts with FAILED_DELETE_INFO.
                foreach (var st in onlyOnceScheduleList)
                {
                    DateTime onceDate = new DateTime();
                    if (!DateTime.TryParseExact(st.ScheduleExecute, ScheduleTimeTable.ScheduleExecuteDateFormat, new CultureInfo("ja-JP"), System.Globalization.DateTimeStyles.None, out onceDate))
                    {
                        throw new SignageWinException(ErrorCode.FailedDeleteInfo, parameters);
                    }
                    scheduleDate += onceDate.ToString("yyyy/MM/dd") + ", ";

                }

                // Entries that are neither EveryDay nor OnlyOnce are listed by their raw
                // ScheduleExecute value; EveryDay entries never block the delete.
                var otherScheduleList = from st in scheduleTimeTables
                                        where (st.ScheduleType.Equals(ScheduleKind.EveryDay) == false &&
                                            st.ScheduleType.Equals(ScheduleKind.OnlyOnce) == false)
                                        select st;
                foreach (var st in otherScheduleList)
                {
                    scheduleDate += st.ScheduleExecute + ", ";
                }



                string usageScheduleDatel = "";
                // Any collected usage blocks the delete; the trailing ", " is cut, so "a, b, "
                // becomes "a, b" as the NOW_USED detail.
                if (scheduleDate != "")
                {
                    usageScheduleDatel = scheduleDate.Substring(0, scheduleDate.Length - 2);
                    throw new SignageWinException(ErrorCode.NowUsed, usageScheduleDatel);
                }

                /******データベースからスケジュールを削除********/
                timeTableRep.Remove(timeTable);

                // The removal is saved before the file is deleted, so a failed save leaves the
                // file in place and the request can be sent again.
                timeTableRep.Save(true);
                /******スケジュールファイルを削除********/
                File.Delete(fileInfo.FullName);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
              }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, e.Message);
                result = false;
            }
            catch (DbUpdateException e)
            {
                // A failed save is logged as a warning and reported with the database message as
                // detail.
                logger.Warn(e);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedDeleteInfo, e.Message);
                result = false;
            }
            catch (Exception e)
            {
                // Any other exception, such as one from Single or Substring, is reported with the
                // raw parameters as detail.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedDeleteInfo, parameters);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }

        /// <summary>
        /// Checks, ignoring case, that a path resolves inside the storage root; an empty root means
        /// the current directory. The root gets exactly one trailing separator, so with root
        /// C:\data the path C:\data\a.xml passes, while C:\database\a.xml and C:\data itself do
        /// not.
        /// </summary>
        private static bool IsInStorage(string path)
        {
            string root = Storage.StorageRootPath;
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
    }
}
