/*
 * Returns an item-info XML file from storage to the browser, adding an incompatible flag to video
 * items based on the clip's frame rate. Request requires schedule_id and item_info_path. It parses
 * schedule_id unless the value is empty or "null", then resolves the item path under the storage
 * root and rejects paths that fall outside it or do not exist. For a video it takes the content id
 * and, if needed, the schedule folder from the item's url, loads the matching codec file, and sets
 * the flag when the frame rate reads 60.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// GetContent
    /// 
    /// focus等の動画情報の取得
    /// </summary>
    public class GetContent : IBrowserInterface
    {
        /// <summary>
        /// ログ出力
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string GetInterfaceName()
        {
            return "GetContentIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var result = true;
            try
            {

                var req = new Parameter(parameters);
		        var scheduleId = 0;

                if(!req.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if(!req.ContainsKey(ParameterName.ItemInfoPath))
                {
                    throw new SignageWinException(ErrorCode.NullItemInfoPath, parameters);
                }
                // An empty value or the literal "null" leaves scheduleId at 0. Any other value
                // must parse as an int, so "abc" raises InvalidScheduleId.
                if (!string.IsNullOrEmpty(req[ParameterName.ScheduleId]) && req[ParameterName.ScheduleId] !="null" && (!int.TryParse(req[ParameterName.ScheduleId], out scheduleId)))
		        {
			        throw new SignageWinException(ErrorCode.InvalidScheduleId,parameters);
		        }
        
                var path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, req[ParameterName.ItemInfoPath]);
                // Rejects a client path such as "../../x.xml" that resolves outside the storage
                // directory, as well as a file that is missing.
                if(!IsInsideStorage(path) || !File.Exists(path))
                {
                    throw new SignageWinException(ErrorCode.InvalidItemInfoPath, req[ParameterName.ItemInfoPath]);
                }

                // A malformed file makes Load throw an XML exception, which the catch block does
                // not handle.
                var itemInfo = XElement.Load(SignagePath.ConvertToWindowsPath(path));
                // Only a root element named item whose type attribute is "video" gets the
                // incompatible element; every other item is returned unchanged.
                if(itemInfo.Name == "item" && itemInfo.Attribute("type").Value == "video")
                {
                    var incompatible = "false";

                    //focus端末のエラー回避
                    //フレームレートが59.9Hz（ネイティブ60Hz）だとFocusが起動しない。
                    var url = itemInfo.Element("url").Value;
                    // The content id is the url text after the last slash; for example "12/345"
                    // gives "345".
                    var contentID = url.Substring(url.LastIndexOf(@"/") + 1);

                    //IF(scheduleID=nullの時はコンテンツIDで判定する。
                    var scheduleIDText = scheduleId.ToString();
                    // A schedule id of 0 means none was given, so the schedule folder comes from
                    // the url before the first slash: "12/345" gives "12".
                    if (scheduleIDText == "0")
                    {
                        scheduleIDText = url.Substring(0, url.IndexOf(@"/"));//連携しコンテンツ判定
                    }
        
                    //動画情報（codecフォルダよりコーデック情報をロード）
                    var codecInfoPath = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, scheduleIDText, "codec/video", contentID + ".cod");
                    // The codec file for the example above is
                    // <storage>/<relative>/12/codec/video/345.cod.
                    var codecInfo = XElement.Load(SignagePath.ConvertToWindowsPath(codecInfoPath));
        
                    //映像のフレームレートを取得
                    var frameRate = 0;
                    // A value that does not parse leaves frameRate at 0, so the item is reported
                    // as compatible.
                    int.TryParse(codecInfo.Element("video_frame_rate").Value, out frameRate);

                    if (frameRate == 60)
                    {
                        incompatible = "true";
                    }

                    var incompatibleList = new XElement("incompatible", incompatible);
                    // The flag is inserted after the item's last child node, making it the final
                    // child of the response item.
                    itemInfo.LastNode.AddAfterSelf(incompatibleList);

                }

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(itemInfo);
            }
            catch(SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            logger.Debug(responseXml);
            return result;
        }

        /// <summary>
        /// Resolves both the storage directory and the path to absolute form before comparing
        /// prefixes, ignoring case. An empty base directory falls back to the current directory.
        /// </summary>
        private static bool IsInsideStorage(string path)
        {
            var baseDir = SignagePath.ConvertToWindowsPath(SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath));
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling directory such as "storage2" from passing as
            // inside "storage".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(SignagePath.ConvertToWindowsPath(path));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ItemInfoPath = "item_info_path";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullItemInfoPath = "NULL_ITEM_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidItemInfoPath = "INVALID_ITEM_INFO_PATH";
        }

    }
}
