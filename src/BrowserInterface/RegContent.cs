/*
 * Handles one content-registration request. It reads a schedule id and an item_info XML document
 * from the request parameters, checks the item by its type, and builds an entity through the
 * factory. Inside one transaction it replaces any same-named item of that kind and schedule,
 * prepares a thumbnail, and saves the entity; for audio and video it also saves a Codec record
 * built from MediaInfo properties. After the commit the source file is copied into storage, an
 * item XML is written, and the caller gets a success XML naming that item's XML path. Every
 * failure becomes a fail XML carrying an error code, and Request then returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using log4net;
using MediaInfoLib;
using SignageWin.Exceptions;
using SignageWin.Media;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Repositories;
using SignageWin.Utilities;
using SignageWin.BrowserInterface.Common;
using System.Data.Entity.Infrastructure;
using SignageWin.IO;
using XmlContents = SignageWin.Persistences.Xml.Contents;

namespace SignageWin.BrowserInterface
{
    public class RegContent : IBrowserInterface
    {
        /// <summary>
        /// Item type names accepted in item_info, and Request rejects any other value. Audio, still
        /// and video are registered as files, brightness is stored without a file, and live and
        /// power are refused with UNABLE_REG.
        /// </summary>
        private const string TypeAudio = "audio";
        private const string TypeStill = "still";
        private const string TypeVideo = "video";
        private const string TypeLive = "live";
        private const string TypeBrightness = "brightness";
        private const string TypePower = "power";

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the transaction, the item_info parser, the entity and the repositories that
        /// Request uses, so swapping it changes all persistence at once.
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// 接続処理オブジェクト生成.
        /// </summary>
        /// <param name="factory">ファクトリ.</param>
        public RegContent(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Uses a default factory; the other constructor lets the caller supply the factory.
        /// </summary>
        public RegContent()
            : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// Keys read from the parsed request parameters. Both must be present, though schedule_id
        /// may be empty.
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ItemInfo = "item_info";
        }

        /// <summary>
        /// Codes placed in the fail response. Request and CheckContentFormat throw them inside
        /// SignageWinException, and Request's general catch uses UploadFailedContent for any other
        /// exception.
        /// </summary>
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullItemInfo = "NULL_ITEM_INFO";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string ContentsIsBig = "CONTETS_IS_BIG";
            internal static string FilesizeOverContent = "FILESIZE_OVER_CONTENT";
            internal static string InvalidItemInfo = "INVALID_ITEM_INFO";
            internal static string InvalidType = "INVALID_TYPE";
            internal static string InvalidContent = "INVALID_CONTENT";
            internal static string NullLabel = "NULL_LABEL";
            internal static string NullUrl = "NULL_URL";
            internal static string SdPathInvalid = "SD_PATH_INVALID";
            internal static string UploadFailedContent = "UPLOAD_FAILED_CONTENT";
            internal static string InvalidDuration = "INVALID_DURATION";
            internal static string InvalidBrightness = "INVALID_BRIGHTNESS";
            internal static string UnableReg = "UNABLE_REG";
            internal static string NullThumbnail = "NULL_THUMBNAIL";
            internal static string InvalidSize = "INVALID_SIZE";
            internal static string InvalidColor = "INVALID_COLOR";
            internal static string InvalidOriginal = "INVALID_ORIGINAL";
        }

        /// <summary>
        /// I/Fの処理名を取得する.
        /// </summary>
        /// <returns>I/F名.</returns>
        public string GetInterfaceName()
        {
            return "RegContentIF.php";
        }

        /// <summary>
        /// I/F処理.
        /// </summary>
        /// <param name="parameters">パラメータ.</param>
        /// <param name="responseXml">レスポンスXML.</param>
        /// <returns>処理結果.</returns>
        public bool Request(string parameters, out string responseXml)
        {
            // One checker serves the whole request: it runs the free-space check here and, through
            // CheckContentFormat, the item-count check.
            CommonRegChecker regChecker = new CommonRegChecker();

            bool returnValue = true;

            try
            {
                Parameter param = new Parameter(parameters);

                // Both keys are checked before the transaction is opened, so a missing key fails
                // with NULL_SCHEDULE_ID or NULL_ITEM_INFO and nothing is touched.
                if (!param.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                if (!param.ContainsKey(ParameterName.ItemInfo))
                {
                    throw new SignageWinException(ErrorCode.NullItemInfo, parameters);
                }

                var xml = param[ParameterName.ItemInfo];
                // All database work runs in this transaction. It is committed only after the save
                // step, so every throw before that leaves the using block without reaching Commit.
                using (var transaction = factory.BeginTransaction())
                {
                    XmlBase xmlBase = null;
                    try
                    {
                        // Malformed XML maps to INVALID_ITEM_INFO, and a NotImplementedException
                        // from the factory maps to INVALID_TYPE.
                        xmlBase = factory.CreateXmlBase(new StringReader(xml));
                    }
                    catch (XmlException)
                    {
                        throw new SignageWinException(ErrorCode.InvalidItemInfo, xml);
                    }
                    catch (NotImplementedException)
                    {
                        throw new SignageWinException(ErrorCode.InvalidType, xml);
                    }

                    // contentsに属するか否か
                    XmlBase safeBase = null;

                    string type = "";
                    // Only these four kinds have their Type read. Any other XmlBase leaves
                    // safeBase null, skips all the checks below and goes straight to CreateEntity.
                    if (xmlBase is XmlContents.ContentsBase)
                    {
                        XmlContents.ContentsBase safeXmlBase = xmlBase as XmlContents.ContentsBase;
                        safeBase = safeXmlBase;
                        type = safeXmlBase.Type;
                    }
                    else if (xmlBase is XmlContents.Live)
                    {
                        XmlContents.Live safeXmlBase = xmlBase as XmlContents.Live;
                        safeBase = safeXmlBase;
                        type = safeXmlBase.Type;
                    }
                    else if (xmlBase is XmlContents.Brightness)
                    {
                        XmlContents.Brightness safeXmlBase = xmlBase as XmlContents.Brightness;
                        safeBase = safeXmlBase;
                        type = safeXmlBase.Type;
                    }
                    else if (xmlBase is XmlContents.Power)
                    {
                        XmlContents.Power safeXmlBase = xmlBase as XmlContents.Power;
                        safeBase = safeXmlBase;
                        type = safeXmlBase.Type;
                    }

                    if (safeBase != null)
                    {
                        // A known kind whose Type text is not one of the six names, compared
                        // case-sensitively, fails with INVALID_TYPE.
                        if (type != TypeAudio
                            && type != TypeStill
                            && type != TypeVideo
                            && type != TypeLive
                            && type != TypeBrightness
                            && type != TypePower)
                        {
                            throw new SignageWinException(ErrorCode.InvalidType, xml);
                        }

                        if (type == TypeAudio || type == TypeStill || type == TypeVideo)
                        {
                            XmlContents.ContentsBase xmlContent = safeBase as XmlContents.ContentsBase;

                            // Audio, still and video need a non-empty label and URL, failing with
                            // NULL_LABEL or NULL_URL.
                            if (xmlContent.Label == "")
                            {
                                throw new SignageWinException(ErrorCode.NullLabel, xml);
                            }

                            if (xmlContent.Url == "")
                            {
                                throw new SignageWinException(ErrorCode.NullUrl, xml);
                            }
                        }

                        if (type == TypeBrightness)
                        {
                            XmlContents.Brightness xmlContent = safeBase as XmlContents.Brightness;

                            if (xmlContent.Label == "")
                            {
                                throw new SignageWinException(ErrorCode.NullLabel, xml);
                            }

                            if (xmlContent.Thumbnail == "")
                            {
                                throw new SignageWinException(ErrorCode.NullThumbnail, xml);
                            }

                            // This path is later resolved to an absolute path and its directory is
                            // created, so a path with a '..' segment is refused with
                            // INVALID_ITEM_INFO; see HasParentSegment.
                            if (HasParentSegment(xmlContent.Thumbnail))
                            {
                                throw new SignageWinException(ErrorCode.InvalidItemInfo, xml);
                            }

                            // An unparsable level becomes -1 so that it fails the inclusive 0 to
                            // 100 range check. For example "abc" and "101" both give
                            // INVALID_BRIGHTNESS, while "0" and "100" pass.
                            int level = 0;
                            if (!int.TryParse(xmlContent.BrightnessLevel, out level))
                            {
                                level = -1;
                            }
                            if (level < 0 || level > 100)
                            {
                                throw new SignageWinException(ErrorCode.InvalidBrightness, xml);
                            }
                            // Original must be exactly the lowercase text true or false; anything
                            // else, including an empty value, gives INVALID_ORIGINAL.
                            if (xmlContent.Original == "" || (xmlContent.Original != "true" && xmlContent.Original != "false"))
                            {
                                throw new SignageWinException(ErrorCode.InvalidOriginal, xml);
                            }

                        }
                    }

                    // オブジェクトに割り振る
                    Content content = factory.CreateEntity(xmlBase, 0) as Content;

                    // An empty schedule_id leaves scheduleId at 0 and content.ScheduleId unset. In
                    // the duplicate queries below, 0 matches only entries whose ScheduleId has no
                    // value. Non-numeric text fails with INVALID_SCHEDULE_ID.
                    int scheduleId = 0;
                    if (!string.IsNullOrEmpty(param[ParameterName.ScheduleId]))
                    {
                        if (!int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                        {
                            throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                        }
                        content.ScheduleId = scheduleId;
                    }

                    // The storage object's source name feeds the MediaInfo reading, and its
                    // destination name feeds the stored file name; it also performs the copy and
                    // XML write after the commit.
                    var storage = Storage.CreateInstance(xmlBase, scheduleId, "01");
                    // Cuts the storage root, the relative path and two separators off the front of
                    // the destination name. With a root of length 7 and a relative path of length
                    // 2, the first 7 + 1 + 2 + 1 = 11 characters are dropped. Backslashes then
                    // become forward slashes, and the result is stored as FileName; its last
                    // segment is the name used for duplicate matching.
                    string destFile = storage.DestinationFileName.Substring(
                        Storage.StorageRootPath.Length
                        + Path.DirectorySeparatorChar.ToString().Length
                        + Storage.RelativePath.Length
                        + Path.DirectorySeparatorChar.ToString().Length);
                    destFile = destFile.Replace("\\", "/");
                    var repository = factory.CreateRepository(typeof(Content)) as IRepository<Content>;
                    // Properties are read from the source file before it is copied. FileSize and
                    // Duration come back as text and are parsed per type below.
                    IContentInformationGetter getter = new MediaInfoContentInformationGetter(storage.SourceFileName);
                    Codec codec = null;
                    string fileSize = getter.GetProperty("FileSize", StreamKind.General);
                    string duration = getter.GetProperty("Duration", StreamKind.General);

                    int fileSizeValue = 0;
                    // The free-space check runs only when FileSize parses as an int; otherwise it
                    // is skipped without error.
                    if (int.TryParse(fileSize, out fileSizeValue))
                    {
                        // ストレージ残量　チェック
                        regChecker.CheckDriveSpace(fileSizeValue, fileSizeValue.ToString());
                    }

                    // Stays true unless a brightness entry with the same percentage and schedule
                    // already exists. When false, nothing is added, saved, committed or copied,
                    // yet the success response is still returned.
                    bool isChangeThumb = true;
                    string thumbPath;
                    // A brightness item uses the thumbnail path given in item_info (already
                    // checked for '..'), and every other kind uses the path its entity derives.
                    // Either way the directory is created first so the thumbnail writes below have
                    // a target.
                    if (safeBase is XmlContents.Brightness)
                    {
                        thumbPath = ((XmlContents.Brightness)safeBase).Thumbnail;
                    }
                    else
                    {
                        thumbPath = content.GetThumbnailFilePath();
                    }
                    string absoPath = SignagePath.ConvertRelativeToAbsolutePath(thumbPath);
                    string thumbDir = Path.GetDirectoryName(absoPath);

                    content.Thumbnail = thumbPath;
                    if (!Directory.Exists(thumbDir))
                    {
                        Directory.CreateDirectory(thumbDir);
                    }

                    // Audio, still and video share one pattern. First the format and count limits
                    // are checked, then a stored item of the same kind, schedule and file name is
                    // removed so a re-upload replaces it. Finally the thumbnail is prepared and
                    // the file fields are filled.
                    if (content is Audio)
                    {
                        CheckContentFormat(scheduleId,
                            content.GetTypeString(), content.GetFileName(), xml, regChecker);

                        string Filename = Path.GetFileName(destFile);
                        // The schedule test follows scheduleId: 0 matches only rows with no
                        // ScheduleId, and any other value matches only rows with that ScheduleId.
                        Content existingContent = repository.SingleOrDefault(
                            c => c is Audio
                            && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId))
                            && c.Name.Equals(Filename));
                        if (existingContent != null)
                        {
                            repository.Remove(existingContent);
                        }

                        // サムネイル作成
                        if (!File.Exists(absoPath))
                        {
                            // The default audio image from Initial under SignageExeRoot is copied
                            // only when no thumbnail exists yet, so an existing thumbnail file is
                            // kept.
                            File.Copy(Path.Combine(Storage.SignageExeRoot, "Initial\\thumbnail\\audio\\audio.png"), absoPath);
                        }

                        ((Audio)content).FileName = destFile;
                        ((Audio)content).FileSize = int.Parse(fileSize);
                        // MediaInfo reports Duration in milliseconds, and integer division gives
                        // whole seconds; for example 65432 becomes 65. These int.Parse calls throw
                        // on non-numeric text, which Request reports as UPLOAD_FAILED_CONTENT.
                        content.Duration = int.Parse(duration) / 1000;
                        // For audio the Codec gets only general fields and an audio media type.
                        codec = CreateCodec(getter, false);
                    }
                    else if (content is Still)
                    {
                        CheckContentFormat(scheduleId,
                            content.GetTypeString(), content.GetFileName(), xml, regChecker);

                        string Filename = Path.GetFileName(destFile);
                        Content existingContent = repository.SingleOrDefault(
                            c => c is Still
                            && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId))
                            && c.Name.Equals(Filename));
                        if (existingContent != null)
                        {
                            repository.Remove(existingContent);
                        }

                        // サムネイル作成
                        ThumbnailCreater.createThumbnail(storage.SourceFileName, thumbDir, ErrorCode.NullUrl);

                        ((Still)content).FileName = destFile;
                        ((Still)content).FileSize = int.Parse(fileSize);
                    }
                    else if (content is Video)
                    {
                        CheckContentFormat(scheduleId,
                            content.GetTypeString(), content.GetFileName(), xml, regChecker);

                        string Filename = Path.GetFileName(destFile);
                        Content existingContent = repository.SingleOrDefault(
                            c => c is Video
                            && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId))
                            && c.Name.Equals(Filename));
                        if (existingContent != null)
                        {
                            repository.Remove(existingContent);
                        }

                        // サムネイル作成
                        if (!File.Exists(absoPath))
                        {
                            // Video gets the default video image only when no thumbnail is
                            // present. Its stream details go into the Codec built with isVideo
                            // true below.
                            File.Copy(Path.Combine(Storage.SignageExeRoot, "Initial\\thumbnail\\video\\video.png"), absoPath);
                        }

                        ((Video)content).FileName = destFile;
                        ((Video)content).FileSize = int.Parse(fileSize);
                        content.Duration = int.Parse(duration) / 1000;
                        codec = CreateCodec(getter, true);
                    }
                    else if (content is Brightness)
                    {
                        Brightness brightness = content as Brightness;

                        int percentage = brightness.Percentage;

                        // 同じ明るさが登録されていないかを確認する
                        var repBri = factory.CreateRepository(typeof(Brightness)) as IRepository<Brightness>;
                        // A match means this percentage is already stored for the schedule, so
                        // isChangeThumb turns false and the item is not saved again.
                        var count = repBri.Count(b => b is Brightness
                                && (scheduleId.Equals(0) ? !b.ScheduleId.HasValue : b.ScheduleId.Value.Equals(scheduleId))
                                && b.Percentage.Equals(percentage));

                        // Pads the percentage to three digits: 7 gives brightness_007 and 100
                        // gives brightness_100.
                        content.Name = String.Format("brightness_{0:D3}", percentage);
                        // 登録されていない場合のみ追加する
                        if (count > 0)
                        {
                            isChangeThumb = false;
                        }
                    }
                    else if (content is Live)
                    {
                        // Live and power items pass the checks above but cannot be registered
                        // here; throwing leaves the transaction uncommitted.
                        throw new SignageWinException(ErrorCode.UnableReg, xml);
                    }
                    else if (content is Power)
                    {
                        throw new SignageWinException(ErrorCode.UnableReg, xml);
                    }

                    // 作成/更新したオブジェクトの xml 文字列を再作成する
                    xml = XmlStringFactory.CreateXmlString(content, 0);

                    // Content is saved before the codec because the codec takes content.Id after
                    // that save, so the codec row shares the content's key and refers back to it.
                    if (isChangeThumb)
                    {
                        try
                        {
                            repository.Add(content);
                            // 保存する
                            repository.Save(true);

                            // コーデック情報を保存する
                            if (codec != null)
                            {
                                var codecRep = factory.CreateRepository(typeof(Codec)) as IRepository<Codec>;
                                codec.Id = content.Id;
                                codec.Content = content;
                                codecRep.Add(codec);
                                codecRep.Save(true);
                                Storage.CreateXmlFile(codec);
                            }
                            // Commit is reached only after the content and the codec have both
                            // been saved; a DbUpdateException from either skips it.
                            transaction.Commit();
                        }
                        catch (DbUpdateException dbue)
                        {
                            Exception target;
                            // Walks to the innermost exception and puts its message into the
                            // thrown SignageWinException, while the whole chain is logged.
                            for (target = dbue; target.InnerException != null; target = target.InnerException) ;
                            logger.Warn(dbue);
                            throw new SignageWinException(ErrorCode.UploadFailedContent, target.Message);

                        }

                        // Files are copied and the item XML is written only after the commit
                        // succeeds, so a failed save copies nothing. This XML is built with the
                        // real schedule id rather than 0.
                        storage.CopyContent();
                        storage.CreateXml(XmlStringFactory.CreateXmlString(content, scheduleId));
                    }
                    // The success response names the content's XML file path, including when a
                    // duplicate brightness skipped the save.
                    XElement element = new XElement("item_info_path", content.GetXmlFilePath());
                    responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(element);
                }
            }
            catch (SignageWinException e)
            {
                // Known failures keep their own code, and no detail argument is passed for the
                // response.
                logger.Warn(e);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                returnValue = false;
            }
            catch (Exception e)
            {
                // Any other exception, such as an unlisted extension in CreateCodec or a failed
                // file copy, is reported as UPLOAD_FAILED_CONTENT.
                logger.Warn(e);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.UploadFailedContent, null);
                returnValue = false;
            }

            logger.Debug(responseXml);
            return returnValue;
        }

        /// <summary>
        /// True when any segment, split on either separator and trimmed, is exactly "..". For
        /// example "a/../b" and "a\ .. \b" are true, while "a/..b" and null are false.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            return path != null
                && path.Split('/', '\\').Any(segment => segment.Trim() == "..");
        }

        private string GetPath(XmlBase xmlBase)
        {
            if (xmlBase is XmlContents.ContentsBase)
            {
                return ((XmlContents.ContentsBase)xmlBase).Url;
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs the type-specific format check on the URL and, when it passes, the quantity limit
        /// for that schedule's contents folder of this type. scheduleId 0 uses a folder named 0.
        /// </summary>
        private void CheckContentFormat(int scheduleId, string type, string url, string xml, CommonRegChecker regChecker)
        {

            try
            {
                // コンテンツ登録可能のチェックを行う
                IContentChecker contentChecker = CreateContentChecker(type);
                // A file the checker rejects fails with INVALID_CONTENT.
                if (contentChecker.CanRegist(url))
                {
                    // マウントしたSDカードのデータ領域
                    string sdcardDir = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, scheduleId.ToString());
                    // 登録したコンテンツのデータ領域
                    string contentDir = Path.Combine(sdcardDir, "info", "contents", type.ToString());

                    // コンテンツの数が上限を超えていないか
                    regChecker.CheckContentsQuantity(contentDir, url);
                }
                else
                {
                    throw new SignageWinException(ErrorCode.InvalidContent, xml);
                }
            }
            catch (MediaInfoCheckException e)
            {
                // The oversize code from the media check is translated to FILESIZE_OVER_CONTENT.
                // Any other MediaInfoCheckException is rethrown unchanged, keeping its stack.
                if (e.ErrorCode == ErrorCode.ContentsIsBig)
                {
                    throw new SignageWinException(ErrorCode.FilesizeOverContent, xml);
                }
                throw;
            }
        }

        /// <summary>
        /// Maps only audio, still and video to checkers; any other type throws INVALID_TYPE.
        /// </summary>
        private IContentChecker CreateContentChecker(string type)
        {
            switch (type)
            {
                case TypeAudio:
                    return new AudioContentChecker();
                case TypeStill:
                    return new StillContentChecker();
                case TypeVideo:
                    return new VideoContentChecker();
            }

            throw new SignageWinException(ErrorCode.InvalidType, type);
        }

        /// <summary>
        /// Builds a Codec from MediaInfo text properties. Each numeric field is set only when its
        /// text parses, so absent properties keep the Codec's defaults. The extension lookup and
        /// the date parse, however, throw on unexpected values.
        /// </summary>
        private Codec CreateCodec(IContentInformationGetter getter, bool isVideo)
        {
            var result = new Codec();

            int temp;
            // Media type codes keyed by lowercase extension; mpg and mpeg share a code, as do mp4
            // and mov.
            Dictionary<string, int> movieMediaType = new Dictionary<string, int> { 
                    { "mpg", 0x40044 }
                    , { "avi", 0x80000 }
                    , { "mp4", 0x100000 }
                    , { "wmv", 0xA0000 }
                    , { "mov", 0x100000 }
                    , { "mpeg", 0x40044 }
                };
            Dictionary<string, int> audioMediaType = new Dictionary<string, int> { 
                    { "aac", 7 }
                    , { "mp3", 4 }
                    , { "wma", 16 }
                };
            string extension = getter.GetProperty("FileExtension", StreamKind.General);
            // The modification time text is parsed with the current culture.
            DateTime modifiedDate = DateTime.Parse(getter.GetProperty("File_Modified_Date_Local", StreamKind.General));
            // Day and month names are forced to English, and the rest is right-aligned in 16
            // characters. A single-digit day gives a 15-character part, so it gains one leading
            // space.
            result.TimeStamp = string.Format("{0} {1,16}", modifiedDate.ToString("ddd MMM", new System.Globalization.CultureInfo("en-US")),
                modifiedDate.ToString("d HH:mm:ss yyyy"));

            if (int.TryParse(getter.GetProperty("FileSize", StreamKind.General), out temp))
            {
                result.FileSize = temp;
            }
            if (int.TryParse(getter.GetProperty("Duration", StreamKind.General), out temp))
            {
                // Stored in whole seconds, as for the content itself.
                result.Duration = temp / 1000;
            }

            if (isVideo)
            {
                // Lowercasing lets MP4 and mp4 both match; an extension missing from the table
                // throws KeyNotFoundException.
                result.MediaType = movieMediaType[extension.ToLower()];

                if (int.TryParse(getter.GetProperty("Channels", StreamKind.Audio), out temp))
                {
                    result.AudioChannels = temp;
                }
                if (int.TryParse(getter.GetProperty("ID", StreamKind.Audio), out temp))
                {
                    result.AudioId = temp;
                }
                string sampliongRateStr = getter.GetProperty("SamplingRate", StreamKind.Audio);
                if (!String.IsNullOrEmpty(sampliongRateStr))
                {
                    // Keeps only the leading digits, so text such as "48000 / 24000" yields 48000.
                    Regex reg = new Regex(@"^([0-9]+)");
                    Match match = reg.Match(sampliongRateStr);
                    result.AudioSamplingRate = int.Parse(match.Groups[1].Value);
                }
                string audioSubId = getter.GetProperty("ID_String", StreamKind.Audio);
                if (!String.IsNullOrEmpty(audioSubId))
                {
                    // Takes the digits between a hyphen and the following space, so text
                    // containing "-17 " gives AudioSubId 17. Text without that pattern leaves it
                    // unset.
                    Regex reg = new Regex(@"-(\d+) ");
                    if (reg.IsMatch(audioSubId))
                    {
                        Match match = reg.Match(audioSubId);
                        result.AudioSubId = int.Parse(match.Groups[1].Value);
                    }
                }

                // Audio formats treated as supported; a Format value not in this list, compared
                // exactly, marks the audio unsupported.
                List<string> lib = new List<string>()
                {
                    "MPEG Audio"
                    , "Windows Media"
                    , "AAC"
                    , "AC-3"
                    , "ALS"
                    , "Atrac3"
                    , "WMA"
                    , "ADPCM","PCM"
                };

                int? aStreamCount = null;
                int? aBitRate = null;
                string aFormat = getter.GetProperty("Format", StreamKind.Audio);
                if (int.TryParse(getter.GetProperty("StreamCount", StreamKind.Audio), out temp))
                {
                    aStreamCount = temp;
                }
                if (int.TryParse(getter.GetProperty("BitRate", StreamKind.Audio), out temp))
                {
                    aBitRate = temp;
                }
                // AudioUnsupported becomes 1 on any of four conditions: more than one audio
                // stream, an unlisted format, a bit rate above 384000, or a given sampling rate
                // above 48000. An unparsable stream count or bit rate counts as acceptable.
                if ((aStreamCount.HasValue && 1 < aStreamCount.Value) ||
                    !lib.Contains(aFormat) ||
                    (aBitRate.HasValue && 384000 < aBitRate.Value) ||
                    (!String.IsNullOrEmpty(sampliongRateStr) && 48000 < result.AudioSamplingRate))
                {
                    result.AudioUnsupported = 1;
                }

                double fv;
                if (double.TryParse(getter.GetProperty("FrameRate", StreamKind.Video), out fv))
                {
                    // Rounded up, so 29.97 becomes 30 and 25 stays 25.
                    result.VideoFrameRate = (int)Math.Ceiling(fv);
                }
                if (int.TryParse(getter.GetProperty("ID", StreamKind.Video), out temp))
                {
                    result.VideoId = temp;
                }
                string videoSubId = getter.GetProperty("ID_String", StreamKind.Video);
                if (!String.IsNullOrEmpty(videoSubId))
                {
                    Regex reg = new Regex(@"-(\d+) ");
                    if (reg.IsMatch(videoSubId))
                    {
                        Match match = reg.Match(videoSubId);
                        result.VideoSubId = int.Parse(match.Groups[1].Value);
                    }
                }
                // The Org sizes start from the displayed size and are replaced by the _Original
                // values when MediaInfo provides them.
                if (int.TryParse(getter.GetProperty("Width", StreamKind.Video), out temp))
                {
                    result.Width = temp;
                    result.OrgWidth = temp;
                }
                if (int.TryParse(getter.GetProperty("Width_Original", StreamKind.Video), out temp))
                {
                    result.OrgWidth = temp;
                }
                if (int.TryParse(getter.GetProperty("Height", StreamKind.Video), out temp))
                {
                    result.Height = temp;
                    result.OrgHeight = temp;
                }
                if (int.TryParse(getter.GetProperty("Height_Original", StreamKind.Video), out temp))
                {
                    result.OrgHeight = temp;
                }

                // Scales the size to fit a 1280 by 800 box using the larger of the two ratios,
                // keeping the aspect ratio and truncating. 1920 x 1080 gives ratios 1.5 and 1.35,
                // so it becomes 1280 x 720. 640 x 480 gives 0.5 and 0.6, so it is enlarged to 1066
                // x 800. If either dimension is missing, the size is left as read.
                if (0 < result.Width && 0 < result.Height)
                {
                    double wrat = result.Width / (double)1280;
                    double hrat = result.Height / (double)800;
                    
                    double ratio;
                    if (wrat == hrat)
                    {
                        ratio = wrat;
                    }
                    else
                    {
                        ratio = wrat > hrat ? wrat : hrat;
                    }
                    result.Height = (int)(result.Height / ratio);
                    result.Width = (int)(result.Width / ratio);
                }
            }
            else
            {
                // Audio files get only a media type from this table, and an unlisted extension
                // throws.
                result.MediaType = audioMediaType[extension.ToLower()];
            }

            return result;
        }
    }
}
