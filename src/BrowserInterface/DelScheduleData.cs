/*
 * Deletes one or more schedules named in a comma-separated schedule_id list. For each id in order,
 * it removes the Schedule row, deletes that schedule's content file through Storage with sequence
 * "01", and saves. Ids handled before a failure therefore stay deleted. Fail XMLs carry only the
 * error code.
 */
using System;
using System.Reflection;
using log4net;
using SignageWin.Exceptions;
using SignageWin.IO;
using System.Xml.Linq;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using SignageWin.Persistences;
using System.Xml;
using System.Collections.Generic;
namespace SignageWin.BrowserInterface
{
    public class DelScheduleData : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string FailedDeleteInfo = "FAILED_DELETE_INFO";
        }

        /// <summary>
        /// Schedule repository; the parameterless constructor creates one over SignageContext.
        /// </summary>
        private IRepository<Schedule> repository;


        public DelScheduleData(IRepository<Schedule> repository)
        {
            this.repository = repository;
        }

        public DelScheduleData()
            : this(new Repository<SignageContext, Schedule>())
        {
        }

        public string GetInterfaceName()
        {
            return "DelScheduleDataIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var result = true;

            try
            {
                Parameter parameter = new Parameter(parameters);
                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                // For "3,7", ids 3 and 7 are handled in that order. An empty value yields one
                // empty entry, which fails parsing with INVALID_SCHEDULE_ID.
                string[] scheduleIds = parameter[ParameterName.ScheduleId].Split(',');

                int scheduleId;

                foreach (string schedId in scheduleIds)
                {
                    if (!int.TryParse(schedId, out scheduleId))
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }

                    // Whatever Find returns is handed straight to Remove. An exception other than
                    // SignageWinException from these calls, the file deletion or Save ends in
                    // FAILED_DELETE_INFO.
                    Schedule schedule = repository.Find(scheduleId);

                    repository.Remove(schedule);

                    var xml = new Persistences.Xml.Schedule();
                    var storage = Storage.CreateInstance(xml, scheduleId, "01");
                    storage.DeleteContentFile();

                    repository.Save(true);
                   
                }

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                result = false;
            }

            catch (Exception e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedDeleteInfo, null);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }
    }
}
