/*
 * Holds one progress report for an output job: the progress of the current SD card copy, the
 * output and projector IDs, an error code, the projector name and a message. Its string fields
 * default to empty rather than null.
 */
namespace SignageWin.BrowserInterface
{
    public class threadReport
    {
        //進捗状況　現在のSDカードコピーの進捗
        public int ProgressValue;
        public int OutputID;
        public int ProjectorId;

        public string ErrorCode = string.Empty;
        public string ProjectorName = string.Empty;
        public string Message = string.Empty;
    }
}
