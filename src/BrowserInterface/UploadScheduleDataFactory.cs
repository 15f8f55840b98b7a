/*
 * Picks the handler for an uploaded schedule package from the request parameters. A "folder"
 * upload goes to the card-folder handler. For a "file" upload, the second '_'-separated segment of
 * the file name decides: "all" means a whole archive, an integer means a per-day archive, and
 * anything else means a per-weekday archive. A missing schedule name, or any other upload type,
 * raises a SignageWinException carrying the raw parameters.
 */
using SignageWin.Exceptions;
using SignageWin.Persistences;
using System;
using System.IO;

namespace SignageWin.BrowserInterface
{
    internal class UploadScheduleDataFactory
    {
        internal static ScheduleData Create(Parameter parameter, RegContentFactory factory)
        {
            // Only the key's presence is checked, so an empty schedule name passes here.
            if (!parameter.ContainsKey(UploadScheduleData.ParameterName.ScheduleName))
            {
                throw new SignageWinException(UploadScheduleData.ErrorCode.NullScheduleName, parameter.OriginalValue);
            }
            string uploadType = parameter[UploadScheduleData.ParameterName.Upload];
            if (uploadType.Equals("file"))
            {
                string tarFileName = Path.GetFileName(parameter[UploadScheduleData.ParameterName.UploadFilePath]);
                // Example: "x_3_y.tar" gives "3", which parses as an integer, so the per-day
                // handler is chosen. A name with no '_' makes the index throw before any handler
                // is built.
                string[] tarFileNameSplit = tarFileName.Split('_');
                int tarFileNameDay = 0;
                if (tarFileNameSplit[1].Equals("all"))
                {
                    return new UploadScheduleDataTar(parameter, factory);
                }
                else if (int.TryParse(tarFileNameSplit[1],out tarFileNameDay))
                {
                    return new UploadScheduleDataTarDay(parameter, factory);
                }
                else
                {
                    return new UploadScheduleDataTarWeek(parameter, factory);
                }
            }
            else if (uploadType.Equals("folder"))
            {
                return new UploadScheduleDataSd(parameter, factory);
            }
            throw new SignageWinException(UploadScheduleData.ErrorCode.InvalidUpload, parameter.OriginalValue);
        }

    }
}
