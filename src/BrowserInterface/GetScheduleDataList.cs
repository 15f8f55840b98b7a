/*
 * Serves a browser-facing schedule list request: it reads the sort and search values from a
 * parameter string, queries every schedule through a repository, filters and orders the result,
 * and returns it as success XML. Any SignageWinException raised along the way becomes failure XML
 * carrying its error code instead.
 */
using SignageWin.BrowserInterface.Extensions;
using SignageWin.Exceptions;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System.Linq;
using log4net;
using System.Reflection;
using System;
using System.Xml.Linq;



namespace SignageWin.BrowserInterface {
    public class GetScheduleDataList : IBrowserInterface {

        /// <summary>
        /// Injected through the second constructor so tests can supply their own store. The
        /// parameterless constructor supplies a SignageContext-backed one.
        /// </summary>
        private IRepository<Schedule> repository;
        private class ParameterName {
            internal static string Search = "search";
            internal static string Sort = "sort";
        }

        private class ErrorCode {
            internal static string InvalidSort = "INVALID_SORT";
        }

        public enum SortTypes {
            PrimaryKeyAscending,
            PrimaryKeyDescending,
            NameAscending,
            NameDescending,
            CreateByAscending,
            CreateByDecsending,
            UpdateByAscending,
            UpdateByDecsending
        }

        public GetScheduleDataList()
            : this(new Repository<SignageContext, Schedule>())
        {
        }

        public GetScheduleDataList(IRepository<Schedule> repository)
        {
            this.repository = repository;
        }

        public string GetInterfaceName()
        {
            return "GetScheduleDataListIF.php";
        }
        private static readonly log4net.ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Returns true with success XML, or false with failure XML when a SignageWinException
        /// occurs. Other exception types are not caught and reach the caller.
        /// </summary>
        public bool Request(string parameters, out string responseXml)
        {
            logger.Debug(parameters);
            var result = true;
            try
            {
                var parameter = new Parameter(parameters);
               
                var sort = "0";
                var search = string.Empty;

                var sortNumber = 0;
                // An absent value, an empty value and the literal text "null" all leave the
                // default sort "0", which is PrimaryKeyAscending.
                if (parameter.ContainsKey(ParameterName.Sort) && 
                    !string.IsNullOrEmpty(parameter[ParameterName.Sort]) && 
                    parameter[ParameterName.Sort] != "null" )
                {
                    // A non-integer such as "abc" is rejected with INVALID_SORT, and the raw
                    // parameter string is passed along with it.
                    if (!int.TryParse(parameter[ParameterName.Sort], out sortNumber))
                    {
                        throw new SignageWinException(ErrorCode.InvalidSort, parameters);
                    }

                    sort = sortNumber.ToString();
                }

                // With no search key, the empty default is passed to the filter.
                if (parameter.ContainsKey(ParameterName.Search))
                {
                    search = parameter[ParameterName.Search];                    
                }

                // The number is cast straight to the enum by position. For example, "sort=3" gives
                // 3, which is NameDescending.
                var queryResult = this.repository
                                      .ListAll()
                                      .Contains(search)
                                      .Sort((SortTypes)(int.Parse(sort)));      

                // Each schedule becomes one schedule_info element, and LINQ to XML flattens the
                // one-item arrays into the list.
                var scheduleListElement = new XElement("schedule_list",
                    from sh in queryResult
                    select new[] {
                        new XElement("schedule_info",
                        new XElement("schedule_id", sh.Id),
                        new XElement("schedule_name", sh.Name),
                        new XElement("schedule_create_day", sh.CreatedAt),
                        new XElement("schedule_update_day", sh.UpdatedAt),
                        new XElement("sequence_number",sh.SequenceNumber))                        
                    }
                );

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(scheduleListElement);
            }
            catch (SignageWinException ex)
            {
                // The response records only the error code, while the full exception goes to the
                // log.
                logger.Warn(ex);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, null);
                result = false;
            }

            logger.Debug(responseXml);
            return result;
        }
    }
}
