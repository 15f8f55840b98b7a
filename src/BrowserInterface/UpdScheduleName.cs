/*
 * Renames one schedule. Request requires both schedule_id and new_schedule_name, parses the id,
 * loads the schedule through the repository, sets its Name and saves. Each validation failure
 * throws a SignageWinException whose code ends up in a failure XML response, and the response is
 * logged at debug level on both outcomes.
 */
using SignageWin.Exceptions;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System.Reflection;
using log4net;

namespace SignageWin.BrowserInterface
{
    public class UpdScheduleName : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string NewScheduleName = "new_schedule_name";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullNewScheduleName = "NULL_NEW_SCHEDULE_NAME";

            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string NotFoundSchedule = "NOT_FOUND_SCHEDULE";
        }

        /// <summary>
        /// Injected through the first constructor; the parameterless constructor builds a
        /// Repository over SignageContext.
        /// </summary>
        private IRepository<Schedule> repository;

        public UpdScheduleName(IRepository<Schedule> repository)
        {
            this.repository = repository;
        }

        public UpdScheduleName() : this(new Repository<SignageContext, Schedule>()) { }

        public string GetInterfaceName()
        {
            return "UpdScheduleNameIF.php";
        }

        public bool Request(string parameters,out string responseXml)
        {
            bool result = true;

            try
            {
                Parameter param = new Parameter(parameters);
                if (!param.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if (!param.ContainsKey(ParameterName.NewScheduleName))
                {
                    throw new SignageWinException(ErrorCode.NullNewScheduleName, parameters);
                }

                int reqScheduleId;
                // Unlike UpdContent, an empty schedule_id is not treated as 0 here: TryParse fails
                // on it and the request is rejected with INVALID_SCHEDULE_ID.
                if (!int.TryParse(param[ParameterName.ScheduleId], out reqScheduleId))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }
                // An unknown id makes Find return null, which becomes NOT_FOUND_SCHEDULE.
                Schedule sche = this.repository.Find(reqScheduleId);
                if (sche == null)
                {
                    throw new SignageWinException(ErrorCode.NotFoundSchedule, parameters);
                }

                // The new name is stored as given; only the key's presence is checked, so an empty
                // value clears the name.
                sche.Name = param[ParameterName.NewScheduleName];
                this.repository.Save(true);
                
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }

    }
}
