/*
 * Reports how far the most recent schedule export has got, as a whole-number percentage. It reads
 * every Output record, takes the last one, and divides that record's Done device details by its
 * device count. A LAN export counts one extra step, which is done once any device has left the
 * Preparing state. With no outputs the progress is 0, and any failure becomes a fail XML; either
 * response is logged at debug level.
 */
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// 書き出し進捗取得IF
    /// </summary>
    public class GetOutputScheduleProgress : IBrowserInterface
    {
        #region Private Field

        private readonly static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private RegContentFactory factory;

        #endregion

        #region Constructor, Destructor and Finalizer

        public GetOutputScheduleProgress(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Parameterless entry point that builds its own RegContentFactory.
        /// </summary>
        public GetOutputScheduleProgress()
            :this(new RegContentFactory())
        {
        }

        #endregion
       
        #region Public Methods

        public string GetInterfaceName()
        {
            return "GetOutputScheduleProgressIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var result = true;
            var repo = factory.CreateRepository(typeof(Output)) as IRepository<Output>;
            try
            {
                var outputs = repo.ListAll();
                var progress = 0;
                if (outputs.Count > 0)
                {
                    // The last record in the order ListAll returns them.
                    Output output = outputs.Last();
                    int totalDevice = output.OutputDetails.Count();
                    int doneDevice = output.OutputDetails.Count(d => d.Status == OutputStatus.Done);

                    // For LAN exports, one extra step is added to the total. It counts as done as
                    // soon as any device detail has a status other than Preparing.
                    if (output.OutputMethod.Equals("LAN"))
                    {
                        //準備中でない端末があるかをチェック
                        if (output.OutputDetails.Any(d => d.Status != OutputStatus.Preparing))
                        {
                            doneDevice++;
                        }
                        totalDevice++;
                    }

                    // Integer division truncates. Example: a LAN export with 4 details, 2 Done and
                    // one past Preparing gives 100 * 3 / 5 = 60. A non-LAN export with no details
                    // divides by zero, and the general catch below turns that into a failure
                    // response.
                    var percentage = 100 * doneDevice / totalDevice;
                    progress = percentage;
                }

                var output_progress = new XElement("output_progress", progress);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(output_progress);
            }
            catch (SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }catch(Exception){
                result=false;
                // Failures other than SignageWinException carry an empty error code together with
                // the raw request parameters.
                responseXml=ResponseWebIFXmlFactory.CreateFailXml("",parameters);
            }
            #region Logger Start
            logger.Debug(responseXml);
            #endregion

            return result;
        }
        #endregion
    }
}
