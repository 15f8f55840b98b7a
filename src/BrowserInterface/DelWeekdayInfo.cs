/*
 * Deletes one weekday time-slot entry. The file named by weekday_info_path must lie inside storage
 * and exist. Its name without extension selects the ScheduleTimeTable row for the schedule. The
 * file is deleted before the row is removed and saved. Results are returned directly without
 * logging, and fail XMLs carry only the error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.IO;
using SignageWin.IO;
using SignageWin.Exceptions;
using SignageWin.Repositories;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;

namespace SignageWin.BrowserInterface
{
    public class DelWeekdayInfo :IBrowserInterface
    {
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string WeekdayInfoPath = "weekday_info_path";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullWeekInfoPath = "NULL_WEEKDAY_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidWeekdayInfoPath = "INVALID_WEEKDAY_INFO_PATH";
            internal static string AlreadyDeleted = "ALREADY_DELETED";
            internal static string NowUsed = "NOW_USED";
            internal static string FailedDeleteInfo = "FAILED_DELETE_INFO";
            internal static string InvalidAccess = "INVALID_ACCESS";

        }

        /// <summary>
        /// ScheduleTimeTable repository; the parameterless constructor creates one over
        /// SignageContext.
        /// </summary>
        private IRepository<ScheduleTimeTable> repository;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DelWeekdayInfo(IRepository<ScheduleTimeTable> repository)
        {
            this.repository = repository;
        }

        public DelWeekdayInfo()
            : this(new Repository<SignageContext, ScheduleTimeTable>())
        {
        }

        /// <summary>
        /// インターフェース名を返す
        /// </summary>
        public string GetInterfaceName()
        {
            return "DayWeekdayInfoIF.php";
        }

        /// <summary>
        /// 時間帯削除IFリクエスト処理
        /// </summary>
        public bool Request(string parameters,out string responseXml)
        {

            try{
                Parameter parameter = new Parameter(parameters);
                int scheduleId = 0;
                if (!parameter.ContainsKey(ParameterName.WeekdayInfoPath))
                {
                    throw new SignageWinException(ErrorCode.NullWeekInfoPath, parameters);
                }
                // schedule_id is optional. A missing key, an empty value or the literal text
                // "null" leaves scheduleId at 0; any other value must parse as an integer.
                if (parameter.ContainsKey(ParameterName.ScheduleId) 
                    && !string.IsNullOrEmpty(parameter[ParameterName.ScheduleId])
                    && parameter[ParameterName.ScheduleId] != "null")
                {
                    if(!int.TryParse(parameter[ParameterName.ScheduleId],out scheduleId)) {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }
                }
               
                // The resolved path must stay inside the storage root, so a value that climbs out
                // with ".." is rejected before any file is touched.
                string path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, parameter[ParameterName.WeekdayInfoPath]);
                if (!IsInStorage(path))
                {
                    throw new SignageWinException(ErrorCode.InvalidWeekdayInfoPath, parameters);
                }
                if (!File.Exists(path))
                {
                    throw new SignageWinException(ErrorCode.AlreadyDeleted, parameter[ParameterName.WeekdayInfoPath] );
                }

                var fileInfo = new FileInfo(path);

                // The extension is stripped from the file name, so "abc.xml" gives "abc". That
                // value must equal ScheduleExecute of exactly one row for the schedule; if none or
                // several match, Single throws and the request yields FAILED_DELETE_INFO.
                string weekday = fileInfo.Name.Remove(fileInfo.Name.Length - fileInfo.Extension.Length);

                ScheduleTimeTable scheduleTimeData =
                
                         repository
                                .Single(
                                    st => st.ScheduleId.Equals(scheduleId) &&
                                         st.ScheduleExecute.Equals(weekday));
                
                // The file goes first, so if Remove or Save then fails, the row stays while the
                // file is gone, and a repeated request answers ALREADY_DELETED.
                fileInfo.Delete();
                repository.Remove(scheduleTimeData);
                
                repository.Save(true);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
                return true;
              }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                return false;
            }
            catch (Exception e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedDeleteInfo, null);
                return false;
            }
        }

        /// <summary>
        /// Accepts only paths whose full form starts with the storage root plus one trailing
        /// separator, ignoring case; an empty root means the current directory.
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
