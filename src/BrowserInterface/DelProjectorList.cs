/*
 * Deletes the equipment records named in a comma-separated projector_id list and reports the
 * outcome as XML. The parameterless constructor uses a Repository over SignageContext, while the
 * other accepts any IRepository of Equipment. Each id is parsed, looked up and removed in turn,
 * and Save is called once after the loop.
 */
using System;
using System.Reflection;
using SignageWin.Repositories;
using SignageWin.Persistences.Entities;
using SignageWin.Exceptions;
using log4net;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    public class DelProjectorList : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// parameters key
        /// </summary>
        private class ParameterName
        {
            internal static string ProjectorId = "projector_id";
        }

        private class ErrorCode
        {
            internal static string NullProjectorId = "NULL_PROJECTOR_ID";
            internal static string InvalidProjectorId = "INVALID_PROJECTOR_ID";
            internal static string AlreadyDeleted = "ALREADY_DELETED";
        }

        private IRepository<Equipment> repository;

        public DelProjectorList() :
            this(new Repository<SignageContext, Equipment>())
        { }

        public DelProjectorList(IRepository<Equipment> repository)
        {
            this.repository = repository;
        }

        public string GetInterfaceName()
        {
            return "DelProjectorListIF";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;
            try
            {
                Parameter p = new Parameter(parameters);
                if (p.ContainsKey(ParameterName.ProjectorId) == false || string.IsNullOrEmpty(p[ParameterName.ProjectorId]) == true)
                {
                    throw new SignageWinException(ErrorCode.NullProjectorId, parameters);
                }
                string projIdStrs = p[ParameterName.ProjectorId];
                // Split keeps empty parts, so "1,,2" fails on the empty token. int.TryParse
                // accepts surrounding spaces, so "1, 2" passes.
                foreach (var projIdStr in projIdStrs.Split(','))
                {
                    int projId;
                    if (int.TryParse(projIdStr, out projId) == false)
                    {
                        throw new SignageWinException(ErrorCode.InvalidProjectorId, parameters);
                    }

                    Equipment projector = this.repository.Find(projId);
                    if (projector == null)
                    {
                        // An id with no record stops the loop with ALREADY_DELETED. The throw
                        // comes before Save, so Save is not called for ids removed earlier in the
                        // same request.
                        throw new SignageWinException(ErrorCode.AlreadyDeleted, "ProjectorId:" + projId);
                    }

                    this.repository.Remove(projector);
                }
                this.repository.Save(true);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException ex)
            {
                // Failures are logged at Warn level and returned as failure XML; other exception
                // types propagate to the caller.
                logger.Warn(ex);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, null);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }
    }
}
