/*
 * Lists playlist files for a schedule. After checking schedule_id, it queries PlayList rows that
 * either have no schedule or belong to the given schedule. It can then keep only rows whose Label
 * contains the search text, and it returns each file name as a playlist_info_path element.
 * Validation errors return their own code, other exceptions become FAILED_GET_FILELIST, and the
 * response is logged at debug level.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SignageWin.Persistences.Entities;
using SignageWin.Exceptions;
using SignageWin.Repositories;
using log4net;

namespace SignageWin.BrowserInterface
{
    public class GetPlayListList : IBrowserInterface
    {
        // プレイリスト一覧取得I/F
        //  |-request-------------|----------------------response-------------------------|
        //  |
        //  |----GetPlayListListIF.php?schedule_id=09（正常）--->
        //                                               <-- REP_RESULT:OK\t
        //                                                   <playlist_info_list>
        //                                                   <playlist_info_path>【09_xxxx.lstファイル】 --|
        //                                                   <playlist_info_path>【09_xxxx.lstファイル】 --|
        //  |----GetPlayListListIF.php?schedule_id=無し（異常）--->
        //                                                 <-- REP_RESULT:FAIL\t
        //                                                     ERR_CODE:NULL_SCHEDULE_ID --|
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string Search = "search";
        }
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string FaildGetFilelist = "FAILED_GET_FILELIST";
        }

        /// <summary>
        /// Supplied by the caller or, with the parameterless constructor, a new
        /// Repository&lt;SignageContext, PlayList&gt;.
        /// </summary>
        private IRepository<PlayList> repository;

        public GetPlayListList(IRepository<PlayList> repository) {
            this.repository = repository;
        }

        public GetPlayListList() : this(new Repository<SignageContext, PlayList>()) {
        }

        #region IBrowserInterface member
        public string GetInterfaceName()
        {
            return "GetPlayListListIF.php";
        }

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public bool Request(string parameters, out string responseXml)
        {
            bool ret = true;

            try
            {

                // 受信データからスケジュールIDを取り出し
                Parameter param = new Parameter(parameters);

                //schedule_idが設定されていないならエラー
                if (param.ContainsKey(ParameterName.ScheduleId) == false)
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                var list = repository.ListAll().AsEnumerable();

                //schedule_idが空・"null"以外で数値でないならエラー
                int scheduleId = 0;
                // scheduleId stays 0 for empty or "null" values, which the query below reads as
                // "no schedule".
                if (!string.IsNullOrEmpty(param[ParameterName.ScheduleId]) && param[ParameterName.ScheduleId] != "null" &&
                    !int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // Example: "09" gives 9 and rows with ScheduleId 9, while "", "null" and also "0"
                // give 0 and rows whose ScheduleId is null.
                list = repository.FindAll(pl => scheduleId.Equals(0) ? pl.ScheduleId == null : pl.ScheduleId.Value.Equals(scheduleId));

                if (param.ContainsKey(ParameterName.Search) && !string.IsNullOrEmpty(param[ParameterName.Search]))
                {
                    // string.Contains is case-sensitive here, so the search "News" does not match
                    // a label "news".
                    list = list.Where(pl => pl.Label.Contains(param[ParameterName.Search]));
                }

                // レスポンスXML作成
                XElement msg = new XElement("playlist_info_list", list.Select(pl =>
                    new XElement("playlist_info_path", pl.GetFileName())
                ));
                // Each playlist contributes its GetFileName() text; when no rows match, the
                // response is OK with an empty playlist_info_list.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(msg);
            }
            catch (SignageWinException ex)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
                ret = false;
            }
            catch (Exception)
            {
                // Failures other than validation, including repository errors, map to
                // FAILED_GET_FILELIST.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FaildGetFilelist);
                ret = false;
            }
            logger.Debug(responseXml);
            return ret;
        }

        #endregion
    }
}
