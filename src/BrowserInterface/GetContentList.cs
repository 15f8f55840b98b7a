/*
 * Answers the browser's content-list request by reading Content entities from a repository built
 * by the factory. It narrows them by schedule, then by an optional type and an optional search
 * keyword, and returns each one as an item_info_path element tagged with its content type. The
 * filters are chained onto one deferred sequence, so the where-filters run only when the response
 * XML is built. Validation failures throw SignageWinException and become a FAIL response with its
 * code, and the response text is logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using log4net;

namespace SignageWin.BrowserInterface
{
    public class GetContentList : IBrowserInterface
    {
        // 子コンテンツ（コンテンツ）リスト取得I/F
        //  |-request------------------|------------------------response-------------------------|
        //  | 
        //  |--GetContentListIF.php?schedule_id=09（正常） -->
        //                                             <-- REP_RESULT:OK\t
        //                                                 <item_info_list>
        //                                                 <item_info_path type="img"> --|
        //                                                 <item_info_path type="img"> --|
        //                                                 <item_info_path type="img"> --|
        //  |--GetContentListIF.php?schedule_id=無し（異常）-->
        //                                      <-- REP_RESULT:FAIL  \t
        //                                          ERR_CODE:NULL_SCHEDULE_ID -- |
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string Type = "type";
            internal static string Search = "search";
        }
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidType = "INVALID_TYPE";
        }

        /// <summary>
        /// A new Content repository is created on each request; the parameterless constructor
        /// supplies a new RegContentFactory.
        /// </summary>
        private RegContentFactory factory;

        #region IBrowserInterface メンバ
        public string GetInterfaceName()
        {
            return "GetContentListIF.php";
        }
        public GetContentList(RegContentFactory factory)
        {
            this.factory = factory;
        }

        public GetContentList() : this(new RegContentFactory())
        {
        }

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public bool Request(string parameters, out string responseXml)
        {
            bool ret = true;

            try
            {
                // 受信データからパラメータを取り出し
                Parameter param = new Parameter(parameters);
                // schedule_idが設定されていない場合はエラー
                int scheduleId = 0;
                // The key must be present, but its value may be empty or "null"; those values
                // select contents that have no schedule.
                if (param.ContainsKey(ParameterName.ScheduleId) == false)
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                // schedule_idが空・"null"以外で数値でない場合はエラー
                if (!string.IsNullOrEmpty(param[ParameterName.ScheduleId]) &&
                    !param[ParameterName.ScheduleId].Equals("null") &&
                    !int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                {
                    // Example: "09", "null" and "" all pass this check, while "x9" fails with
                    // INVALID_SCHEDULE_ID.
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // 全コンテンツ検索
                var rep = factory.CreateRepository(typeof(Content)) as Repositories.IRepository<Content>;

                IEnumerable<Content> list;
                // The id is parsed again to choose the branch. "09" gives 9 and lists the contents
                // of schedule 9, while "" or "null" fail to parse and select contents whose
                // ScheduleId is null.
                if (int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                {
                    list = rep.FindAll(c => c.ScheduleId.HasValue && c.ScheduleId.Value.Equals(scheduleId));
                }
                else
                {
                    list = rep.FindAll(c => c.ScheduleId == null);
                }

// 種別(type)が指定されていれば、その種別のみに絞り込む
                if (param.ContainsKey(ParameterName.Type) && !String.IsNullOrEmpty(param[ParameterName.Type]))
                {
                	// This is an exact comparison with the content's type string: type=img keeps
                	// only contents whose GetTypeString() returns "img".
                	list = list.Where(c => c.GetTypeString().Equals(param[ParameterName.Type]));
                }

// 検索文字列指定
                if (param.ContainsKey(ParameterName.Search))
                {
	                string keyword = param[ParameterName.Search];
	                // An empty keyword leaves the list unfiltered.
	                if(!String.IsNullOrEmpty(keyword)){
		                //輝度であれば、Label名で検索する
                        if(param.ContainsKey(ParameterName.Type) && !String.IsNullOrEmpty(param[ParameterName.Type]) && param[ParameterName.Type].Equals("brightness"))
                        {
                            // For type=brightness only the Label is searched.
                            list = list.Where(t => t.Label.Contains(keyword));
                        }
                        else
                        {
                            // Other types match the keyword in the Label or in the file-name part
                            // of GetFileName(); for example, "logo" matches a file "a/b/logo.png".
                            list = list.Where(t => t.Label.Contains(keyword) || Path.GetFileName(t.GetFileName()).Contains(keyword));
                        }

	                }
                }
                
                // レスポンスXML作成
                XElement msg = new XElement("item_info_list", list.Select(cn => new XElement[] {
                                                      new XElement("item_info_path", new XAttribute("type", cn.GetTypeString()),
                                                      new XText(SignagePath.Combine
                                                          (cn.GetXmlFilePath())
                                                          ))
                }));
                // An empty filtered list still gives an OK response, with an empty item_info_list.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(msg);
            }
            catch (SignageWinException ex)
            {
                // Only SignageWinException becomes a FAIL response here; other exceptions leave
                // Request before the debug log is written.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
                ret = false;
            }
            logger.Debug(responseXml);
            return ret;

        }

        #endregion
    }
}
