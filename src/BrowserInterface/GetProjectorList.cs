/*
 * Answers the projector list request with equipment records as XML. It takes either every record
 * or those matching projector_id, optionally narrows them by a device-name substring, and
 * optionally orders them by one of four numeric sort codes. It then writes each record's fields
 * into a projector_info element. An invalid id or sort value produces failure XML instead of a
 * list.
 */
using System;
using System.Linq;
using SignageWin.Repositories;
using System.Xml.Linq;
using log4net;
using System.Reflection;
using SignageWin.Persistences.Entities;
using SignageWin.Exceptions;

namespace SignageWin.BrowserInterface
{
    public class GetProjectorList : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Numeric values of the sort parameter: 0 and 1 order by Id, 2 and 3 order by Name,
        /// ascending then descending.
        /// </summary>
        private const int SortIdAsc = 0;
        private const int SortIdDesc = 1;
        private const int SortNameAsc = 2;
        private const int SortNameDesc = 3;

        /// <summary>
        /// parameters key
        /// </summary>
        private class ParameterName
        {
            internal static string ProjectorId = "projector_id";
            internal static string Search = "search";
            internal static string Sort = "sort";
        }

        private class ErrorCode
        {
            internal static string InvalidProjectorId = "INVALID_PROJECTOR_ID";
            internal static string InvalidSort = "INVALID_SORT";
        }

        private IRepository<Equipment> equipmentRepository;

        public GetProjectorList()
            : this(new Repository<SignageContext, Equipment>())
        { }

        public GetProjectorList(IRepository<Equipment> equipmentRepository)
        {
            this.equipmentRepository = equipmentRepository;
        }

        public string GetInterfaceName()
        {
            return "GetProjectorListIF";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;
            try
            {
                Parameter p = new Parameter(parameters);
                int projectorId = 0;
                bool all = false;
                // Empty, "null" and "all" are accepted without parsing; any other value must parse
                // as an int, so "12" passes and "abc" fails.
                if (p.ContainsKey(ParameterName.ProjectorId))
                {
                    if (string.IsNullOrEmpty(p[ParameterName.ProjectorId]) == false && p[ParameterName.ProjectorId] != "null" && p[ParameterName.ProjectorId] != "all" && int.TryParse(p[ParameterName.ProjectorId], out projectorId) == false)
                    {
                        throw new SignageWinException(ErrorCode.InvalidProjectorId, parameters);
                    }
                    if (p[ParameterName.ProjectorId] == "all")
                    {
                        all = true;
                    }
                }

                var equipments = this.equipmentRepository.ListAll().AsEnumerable();
                // Unless the value is exactly "all", records are filtered by projectorId, which
                // stays 0 when projector_id is absent, empty or "null".
                if (all == false)
                {
                    equipments = this.equipmentRepository.FindAll(eq => eq.Id.Equals(projectorId));
                }
                if (p.ContainsKey(ParameterName.Search) && string.IsNullOrEmpty(p[ParameterName.Search]) == false)
                {
                    // The filter is a case-sensitive substring test on DeviceName. The lambda
                    // reads the search value from p and runs lazily when the XML is built.
                    equipments = equipments.Where(eq => eq.DeviceName.Contains(p[ParameterName.Search]));
                }
                if (p.ContainsKey(ParameterName.Sort) && string.IsNullOrEmpty(p[ParameterName.Sort]) == false)
                {
                    int sort;
                    if (int.TryParse(p[ParameterName.Sort], out sort) == false)
                    {
                        throw new SignageWinException(ErrorCode.InvalidSort, p[ParameterName.Sort]);
                    }

                    // Any integer other than the four codes also fails with INVALID_SORT, as with
                    // sort=5.
                    switch (sort)
                    {
                        case SortIdAsc: equipments = equipments.OrderBy(eq => eq.Id); break;
                        case SortIdDesc: equipments = equipments.OrderByDescending(eq => eq.Id); break;
                        case SortNameAsc: equipments = equipments.OrderBy(eq => eq.Name); break;
                        case SortNameDesc: equipments = equipments.OrderByDescending(eq => eq.Name); break;
                        default: throw new SignageWinException(ErrorCode.InvalidSort, p[ParameterName.Sort]);
                    }
                }

                // Building the XElement enumerates the query, so filtering and ordering run here.
                // Any exception they raise other than SignageWinException leaves this method.
                var responseData =
                    new XElement("projector_info_list",
                        equipments.Select(
                            eq => new XElement("projector_info", new XElement[]
                                {
                                    new XElement("projector_id", eq.Id.ToString()),
                                    new XElement("projector_device",eq.DeviceName),
                                    new XElement("projector_name", eq.Name),
                                    new XElement("network_id",eq.NetworkId),
                                    new XElement("mac_address",eq.MacAddress),
                                    new XElement("projector_ip_address",eq.IpAddress),
                                    new XElement("user_name", eq.LoginId),
                                    new XElement("user_password", eq.Password),
                                    new XElement("schedule_id",eq.ScheduleId),
                                    new XElement("schedule_name",eq.ScheduleId.HasValue?eq.Schedule.Name:null),
                                    new XElement("original",eq.Original),
                                    new XElement("port_number",eq.PortNumber)
                                })));

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(responseData);
            }
            catch (SignageWinException ex)
            {
                logger.Warn(ex);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, null);
                result = false;
            }
            // On success only a short message is logged rather than the full list XML.
            logger.Debug(result ? "projector list returned" : responseXml);
            return result;
        }
    }
}
