/*
 * Handles the browser request that deletes one schedule. It checks schedule_id and
 * schedule_info_path and resolves the path inside the storage area. It then reads an eight-digit
 * date from the file name and removes the matching ScheduleTimeTable row through a repository
 * built by the factory. After saving the repository it deletes the file. Each validation failure
 * throws SignageWinException, which Request turns into a FAIL response carrying its error code,
 * while success returns an OK response.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using log4net;
using System.Linq.Expressions;

namespace SignageWin.BrowserInterface
{
    public class DelScheduleInfo : IBrowserInterface
    {
        // スケジュール情報削除I/F
        //  |-DelScheduleInfoIF.php?schedule_id=01&schedule_info_path=20151101_0101.sch-->|
        //          ファイルが見つからない場合
        //          <-- REP_RESULT:FAIL  ERR_CODE:ALREADY_DELETED -- |
        //          ファイル名から日付が取得できない場合
        //          <-- REP_RESULT:FAIL  ERR_CODE:INVALID_SCHEDULE_INFO_PATH -- |
        //          成功の場合
        //          <-- REP_RESULT:OK -- |


        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ScheduleInfoPath = "schedule_info_path";
        }
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullScheduleInfoPath = "NULL_SCHEDULE_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidScheduleInfoPath = "INVALID_SCHEDULE_INFO_PATH";
            internal static string AlreadyDeleted = "ALREADY_DELETED";
            internal static string FailedDeleteInfo = "FAILED_DELETE_INFO";
        }

        /// <summary>
        /// Source of the ScheduleTimeTable repository; the parameterless constructor supplies a new
        /// RegContentFactory.
        /// </summary>
        private RegContentFactory factory;

        public DelScheduleInfo(RegContentFactory factory)
        {
            this.factory = factory;
        }

        public DelScheduleInfo() :this(new RegContentFactory()){
        }

        #region IBrowserInterface member
        public string GetInterfaceName()
        {
            return "DelScheduleInfoIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool ret = true;

            try
            {
                // 受信データからパラメータを取り出し
                Parameter param = new Parameter(parameters);
                //schedule_id無し
                if (param.ContainsKey(ParameterName.ScheduleId) == false)
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                //schedule_info_path無し
                if (param.ContainsKey(ParameterName.ScheduleInfoPath) == false)
                {
                    throw new SignageWinException(ErrorCode.NullScheduleInfoPath, parameters);
                }
                //schedule_id数値以外
                int scheduleId; 
                // int.TryParse rejects empty, non-numeric and out-of-range values, so "abc" or
                // "99999999999" both give INVALID_SCHEDULE_ID.
                if(!int.TryParse(param[ParameterName.ScheduleId], out scheduleId)){
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // スケジュール情報ファイルパスの組み立て
                var path = SignageWin.IO.SignagePath.Combine(Persistences.Storage.StorageRootPath, Persistences.Storage.RelativePath,
                    param[ParameterName.ScheduleInfoPath]);
                // The combined path must still lie under storage; a value that resolves elsewhere
                // is rejected before the file system is checked.
                if (!RegDayInfo.IsUnderStorage(path))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleInfoPath, parameters);
                }

                // ファイル存在チェック
                if (File.Exists(path) == false)
                {
                    // A missing file is reported as ALREADY_DELETED, so repeating the same delete
                    // yields FAIL rather than OK.
                    throw new SignageWinException(ErrorCode.AlreadyDeleted, param[ParameterName.ScheduleInfoPath]);
                }

                var file = new FileInfo(path);

                int date;
                // ファイル名先頭8桁から日付を解析
                if (file.Name.Length < 8 || !int.TryParse(file.Name.Substring(0, 8), out date))
                {
                    // Example: "20151101_0101.sch" yields date 20151101; a name shorter than eight
                    // characters, or with a non-digit in its first eight, fails here.
                    throw new SignageWinException(ErrorCode.InvalidScheduleInfoPath, parameters);
                }
                
                // スケジュールIDと日付で対象スケジュールを検索
                var schedules = factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;
                // Matches on both the id and the date text, e.g. id 1 with "20151101".
                // SingleOrDefault returns null when nothing matches and throws when several rows
                // match, and that exception is not caught in this method.
                var st = schedules.SingleOrDefault(sd => sd.ScheduleId == scheduleId 
                                                && sd.ScheduleExecute == date.ToString());
                // Without a matching row nothing is removed and the file stays on disk; the
                // request reports FAILED_DELETE_INFO.
                if (st == null)
                {
                    throw new SignageWinException(ErrorCode.FailedDeleteInfo, parameters);
                }

                //指定されたscheduleを削除する
                schedules.Remove(st);

                // The row is removed and saved before the file is deleted, so if saving throws,
                // the file remains.
                schedules.Save(true);
                //schedule時刻ファイルを削除
                File.Delete(file.FullName);

                // レスポンスXML作成
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml();
            }

            catch (SignageWinException ex)
            {
                // Only SignageWinException is turned into a FAIL response; any other exception
                // leaves Request.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
                ret = false;
            }
            return ret;
        }
        #endregion
    }
}
