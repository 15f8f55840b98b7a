/*
 * Lists, for each schedule, the devices that received that schedule's latest completed output, as
 * success XML. schedule_id is either a comma-separated list of ids, each of which must parse and
 * exist, or a value that selects every schedule. The query pairs each schedule with its outputs
 * and keeps only outputs with at least one Done detail. It orders them by output id and groups
 * them by schedule. In each group the last output gives the output method, and its Done details
 * give the projector ids and names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using Schedule = SignageWin.Persistences.Entities.Schedule;
using SignageWin.Persistences.Xml;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// 出力済み機器一覧取得
    /// </summary>
    public class GetOutputProjectorList : IBrowserInterface
    {
        /// <summary>
        /// ログ出力
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string NotFoundSchedule = "NOT_FOUND_SCHEDULE";
        }


        private IRepository<Schedule> repository;

        public GetOutputProjectorList(IRepository<Schedule> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// 既定
        /// </summary>
        public GetOutputProjectorList():this(new Repository<SignageContext,Schedule>())
        {
        }

        public string GetInterfaceName()
        {
            return "GetOutputProjectorListIF.php";
        }
        public bool Request(string parameters, out string responseXml)
        {
            var result = true;
            try
            {
                var req = new Parameter(parameters);
                
                //解析結果チェック
                if(!req.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId,parameters);
                }

                //スケジュール情報取得
                IList<Schedule> schedules = null;
                
                // A substring test: any value containing "all" or "undefined", or an empty value,
                // lists every schedule. For example "3,5" loads schedules 3 and 5.
                if(!req[ParameterName.ScheduleId].Contains("all") && !req[ParameterName.ScheduleId].Contains("undefined") && req[ParameterName.ScheduleId].Length>0)
                {
                    schedules = new List<Schedule>();
                    // An empty piece such as the middle of "3,,5" fails the parse and raises
                    // InvalidScheduleId. A repeated id adds the same schedule twice, but grouping
                    // by id still gives it one entry.
                    foreach(string n in req[ParameterName.ScheduleId].Split(','))
                    {
                        var id = 0;
                        if(!int.TryParse(n, out id))
                        {
                            throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                        }

                        var item = repository.Find(id);
                        if(item == null)
                        {
                            // The error carries the id text that was not found, prefixed with
                            // "ScheduleId:".
                            throw new SignageWinException(ErrorCode.NotFoundSchedule, "ScheduleId:" + n);
                        }

                        schedules.Add(item);
                    }
                }
                else
                {
                    schedules = repository.ListAll();
                }

                // Ordering by output id before grouping makes g.Last() the output with the highest
                // id. For example, a schedule with Done outputs 10 and 12 reports output 12.
                // Schedules with no qualifying output get no entry. Groups appear in order of each
                // schedule's lowest qualifying output id.
                var outputProjectorList = new XElement("output_projector_list",
                from hdt in (from history in (from schedule in schedules from history in schedule.Outputs select new { output = history, schedule = schedule })
                             where history.output.OutputDetails.Any(d => d.Status == OutputStatus.Done)
                             orderby history.output.Id
                             select history)
                group hdt.output by hdt.schedule.Id into g
                select new XElement[] {
                        new XElement("output_projector_info"
                  , new XElement("schedule_id", g.Key)
                  , new XElement("last_output", g.Last().OutputMethod)
                  , new XElement("projector_list"
                            , from historyDetail in g.Last().OutputDetails where historyDetail.Status == OutputStatus.Done
                            select new XElement[]{
                                new XElement("projector_info",
                                 new XElement("projector_id",historyDetail.EquipmentId),
                                 new XElement("projector_name",historyDetail.Equipment.DeviceName)
                                )
                            }
                        ))
                });

                // The device list keeps only details of that last output whose status is Done; the
                // devices of earlier outputs are not listed.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(outputProjectorList);
                
            }
            catch(SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }
    }
}
