/*
 * Maps an interface name sent from the embedded browser to a newly created handler that implements
 * IBrowserInterface. The caller passes the requested name to CreateInstance and then runs the
 * returned handler itself. The factory keeps no state and caches nothing, so every call yields a
 * separate object. Several names share one handler class. Any name without a matching case ends in
 * an exception, never a null result.
 */
using log4net;
using System;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// インタフェースクラスの生成を行う
    /// </summary>
    public class BrowserInterfaceFactory : IBrowserInterfaceFactory
    {
        /// <summary>
        /// BrowserInterfaceFactoryクラスのコンストラクタ
        /// </summary>
        public BrowserInterfaceFactory()
        {

        }

        /// <summary>
        /// インタフェースクラスの生成を行う
        /// </summary>
        /// <param name="interfaceName">クラス名</param>
        /// <returns>インタフェースクラスのインスタンス</returns>
        public IBrowserInterface CreateInstance(string interfaceName)
        {
            // The match is exact and case-sensitive on the whole string, so a key must be spelled
            // exactly as the browser sends it. ClearTempData's GetInterfaceName, for example,
            // returns the same text as its key below, so a name a handler reports about itself
            // should stay in step with its entry here.
            switch (interfaceName)
            {
                case "GetProjectorListIF.php":
                    return new GetProjectorList();
                case "RegProjectorListIF.php":
                    return new RegProjectorList();
                case "DelProjectorListIF.php":
                    return new DelProjectorList();
                case "GetScheduleDataListIF.php":
                    return new GetScheduleDataList();
                case "CanRegContentIF.php":
                    return new CanRegContent();
                case "GetEnvironmentIF.php":
                    return new GetEnvironment();
                case "GetDefaultIF.php":
                    return new GetDefault();
                // This key differs from GetOutputProjectorListIF.php further down only in the case
                // of its last letter. Both spellings create the same handler class, so either form
                // of the request is served.
                case "GetOutputProjectorListIf.php":
                    return new GetOutputProjectorList();
                case "GetContentListIF.php":
                    return new GetContentList();
                case "GetDayListIF.php":
                    return new GetDayList();
                case "GetPlayListListIF.php":
                    return new GetPlayListList();
                case "RegContentIF.php":
                    return new RegContent();
                case "OpenFolderSelectDialogIF.php":
                    return new OpenFolderSelectDialog();
                case "OpenFileSelectDialogIF.php":
                    return new OpenFileSelectDialog();
                case "GetWeekdayListIF.php":
                    return new GetWeekdayList();
                case "GetScheduleListIF.php":
                    return new GetScheduleList();
                case "GetContentIF.php":
                    return new GetContent();
                case "GetOutputProjectorListIF.php":
                    return new GetOutputProjectorList();
                case "DelContentIF.php":
                    return new DelContent();
                case "RegDayInfoIF.php":
                    return new RegDayInfo();
                case "GetDayInfoIF.php":
                    return new GetDayInfo();
                case "UpdEnvironmentIF.php":
                    return new UpdEnvironment();
                case "UpdDefaultIF.php":
                    return new UpdDefault();
                case "RegPlayListIF.php":
                    return new RegPlayList();
                case "RegScheduleInfoIF.php":
                    return new RegScheduleInfo();
                case "GetWeekdayInfoIF.php":
                    return new GetWeekdayInfo();
                case "GetProjectorDataIF.php":
                    return new GetProjectorData();
                // RegProjectorIF.php and RegProjectorListIF.php both resolve to RegProjectorList,
                // so the single-projector and list requests run through one handler. A change to
                // that class changes both calls.
                case "RegProjectorIF.php":
                    return new RegProjectorList();
                // As with registration, DelProjectorIF.php and DelProjectorListIF.php share
                // DelProjectorList.
                case "DelProjectorIF.php":
                    return new DelProjectorList();
                case "OutputScheduleDataIF.php":
                    return new OutputScheduleData();
                case "GetScheduleInfoIF.php":
                    return new GetScheduleInfo();
                case "DelDayInfoIF.php":
                    return new DelDayInfo();
                case "GetOutputScheduleProgressIF.php":
                    return new GetOutputScheduleProgress();
                case "GetTimetableByDateIF.php":
                    return new GetTimetableByDate();
                case "OutputSystemDataIF.php":
                    return new OutputSystemData();
                case "UploadSystemDataIF.php":
                    return new UploadSystemData();
                case "DelScheduleDataIF.php":
                    return new DelScheduleData();
                case "UpdContentIF.php":
                    return new UpdContent();
                case "DelScheduleInfoIF.php":
                    return new DelScheduleInfo();
                case "CopyScheduleDataIF.php":
                    return new CopyScheduleData();
                case "DelPlayListIF.php":
                    return new DelPlayList();
                case "RegOutputProjectorIF.php":
                    return new RegOutputProjector();
                case "UploadScheduleDataIF.php":
                    return new UploadScheduleData();
                // CloseApplication is created like any other handler. Nothing beyond construction
                // happens here; its work runs only when the caller invokes it.
                case "CloseApplicationIF.php":
                    return new CloseApplication();
                case "UpdScheduleNameIF.php":
                    return new UpdScheduleName();
                // The handler that resets the unsaved draft to defaults.
                case "ClearTempDataIF.php":
                    return new ClearTempData();
                case "RegDefaultProjectorIF.php":
                    return new RegDefaultProjector();
                case "SetValueIF.php":
                    return new SetValue();
                case "GetValueIF.php":
                    return new GetValue();
                case "ValidateBackupFilesIF.php":
                    return new ValidateBackupFiles();
                case "ExistsScheduleDataIF.php":
                    return new ExistsScheduleData();
                case "MakeThumbnailIF.php":
                    return new MakeThumbnail();
                case "RegOutputScheduleHistoryIF.php":
                    return new RegOutputScheduleHistory();
                case "RegWeekdayInfoIF.php":
                    return new RegWeekdayInfo();
                case "DelWeekdayInfoIF.php":
                    return new DelWeekdayInfo();
                case "PreviewContentIF.php":
                    return new PreviewContent();                    
                // An unknown name throws NotImplementedException, and its message carries the
                // requested name so the log shows which interface was asked for.
                default:
                    throw new NotImplementedException(interfaceName + "は未実装");
            }
        }
    }
}
