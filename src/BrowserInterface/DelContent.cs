/*
 * Deletes one registered content item on a browser request and answers with a success or failure
 * XML document. Request first checks the schedule id and item-info path parameters and reads the
 * item's metadata XML. It then finds the matching content row by schedule, type and name, and
 * refuses the deletion if a timetable, a playlist or a background-music setting still refers to
 * that row. Otherwise it deletes any codec XML for audio or video, removes the row, and then
 * deletes the content file, the thumbnail and finally the metadata XML. Every failure becomes an
 * error code in the response XML, and the method returns false.
 */
using log4net;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using Brightness = SignageWin.Persistences.Entities.Brightness;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Persistences.Xml.Contents;
using SignageWin.Repositories;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    public class DelContent : IBrowserInterface
    {
        /// <summary>
        /// Query-string keys read by Request.
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ItemInfoPath = "item_info_path";
        }

        /// <summary>
        /// Codes placed in the failure XML so the caller can tell why the deletion was refused.
        /// </summary>
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullItemInfoPath = "NULL_ITEM_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidItemInfoPath = "INVALID_ITEM_INFO";
            internal static string AlreadyDeleted = "ALREADY_DELETED";
            internal static string NowUsed = "NOW_USED";
            internal static string ProhibitDelete = "PROHIBIT_DELETE";
            internal static string FailedDeleteInfo = "FAILED_DELETE_INFO";
            internal static string InvalidAccess = "INVALID_ACCESS";

            /// <summary>
            /// 　背景音楽で使用されているので、削除できません。
            /// </summary>
            internal static string UsingBackMusic = "USING_BACK_MUSIC";
        }

        /// <summary>
        /// Shared by all instances; both catch blocks log every failure here as a warning before
        /// turning it into response XML.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of the XML parsers, entities and repositories used by Request, so a different
        /// factory changes where data is read from and written to.
        /// </summary>
        private RegContentFactory factory;

        public DelContent(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Uses a default RegContentFactory.
        /// </summary>
        public DelContent()
            : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// Fixed endpoint name by which this handler identifies itself.
        /// </summary>
        public string GetInterfaceName()
        {
            return "DelContentIF.php";
        }

        /// <summary>
        /// Always sets responseXml and returns true only when every step, including the file
        /// deletions, finished without an exception.
        /// </summary>
        public bool Request(string parameters, out string responseXml)
        {
            Parameter aParams = new Parameter(parameters);

            try
            {
                // PHPと同じフォーマットを守る。

                int scheduleId = 0;

                // The key must be present even though its value may be empty; an empty value
                // leaves scheduleId at 0.
                if (!aParams.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                if (!aParams.ContainsKey(ParameterName.ItemInfoPath) || string.IsNullOrEmpty(aParams[ParameterName.ItemInfoPath]))
                {
                    throw new SignageWinException(ErrorCode.NullItemInfoPath, parameters);
                }

                // A non-empty value that is not an integer is rejected, for example "abc" gives
                // INVALID_SCHEDULE_ID.
                if (!string.IsNullOrEmpty(aParams[ParameterName.ScheduleId]) && !int.TryParse(aParams[ParameterName.ScheduleId], out scheduleId))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // Keeps the supplied path inside the storage root before it is combined into an
                // absolute path.
                if (!IsStorageRelativePath(aParams[ParameterName.ItemInfoPath]))
                {
                    throw new SignageWinException(ErrorCode.InvalidItemInfoPath, parameters);
                }

                #region XMLファイル存在チェック
                string itemInfoPath = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, aParams[ParameterName.ItemInfoPath]);
                // A missing metadata file is reported as already deleted rather than as a general
                // failure.
                if (!System.IO.File.Exists(itemInfoPath))
                {
                    throw new SignageWinException(ErrorCode.AlreadyDeleted, itemInfoPath);
                }
                #endregion

                #region Xmlファイル情報を読み込む
                // Xmlファイルに書かれた情報を使いやすい形に変換する
                XmlBase xml;
                // The reader is closed as soon as the XML has been parsed, before any file is
                // deleted.
                using (System.IO.StreamReader readStream = System.IO.File.OpenText(itemInfoPath))
                {
                    xml = this.factory.CreateXmlBase(readStream);
                }
                EntityBase entity = this.factory.CreateEntity(xml, 0);
                // Storage is built from the same XML and later deletes the content file and the
                // metadata XML.
                Storage storage = Storage.CreateInstance(xml, scheduleId, "01");
                IRepository<Content> contentModel = this.factory.CreateRepository(typeof(Content)) as IRepository<Content>;
                #endregion

                #region 削除可能判定チェック :  削除対象のメディアファイルが[非]背景音楽に使われているかチェックする
                // Kept so the thumbnail path in the XML can be used after the database row is
                // gone.
                ContentsBase cont = xml as ContentsBase;

                int? scheduleIdOrNull = null;
                // A schedule id of 0 or less is turned into null, so the lookup below matches on a
                // missing schedule id instead of on the number.
                if (scheduleId > 0)
                {
                    scheduleIdOrNull = scheduleId;
                }
                Content content = null;
                // Linear scan of every content row that stops at the first row whose schedule,
                // type string and name all match the entity.
                foreach (var obj in (this.factory.CreateRepository(typeof(Content)) as IRepository<Content>).ListAll())
                {
                    if (scheduleIdOrNull.Equals(obj.ScheduleId) && obj.GetTypeString().Equals(entity.GetTypeString()))
                    {
                        string comparison = "";
                        if (entity is Brightness)
                        {
                            int value = ((Brightness)entity).Percentage;
                            // Brightness rows are named from the percentage padded to three
                            // digits, e.g. 50 becomes "brightness_050".
                            comparison = string.Format("brightness_{0:D3}", value);
                        }
                        else
                        {
                            comparison = entity.GetName();
                        }

                        if (obj.Name.Equals(comparison))
                        {
                            content = obj;
                            break;
                        }
                    }
                }

                // 自分のDBからタイムテーブルを検索
                IRepository<TimeTable> timeTableModel = this.factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                IRepository<TimeTableDetail> timeTableDetModel = this.factory.CreateRepository(typeof(TimeTableDetail)) as IRepository<TimeTableDetail>;
                IRepository<Content> contentsModel = this.factory.CreateRepository(typeof(Content)) as IRepository<Content>;
                IRepository<PlayListDetail> playListModel = this.factory.CreateRepository(typeof(PlayListDetail)) as IRepository<PlayListDetail>;

                string tttDispData = "";
                // Every timetable detail that points at this content adds the owning timetable's
                // sequence number followed by ", ".
                foreach (var timetableDetail in timeTableDetModel.ListAll())
                {
                    if ((timetableDetail.ContentId != null) && (timetableDetail.ContentId.Value.Equals(content.Id)))
                    {
                        TimeTable tt = timeTableModel.Single(timet => timet.Id.Equals(timetableDetail.TimeTableId));
                        tttDispData = tttDispData + tt.SequenceNumber + ", ";
                    }
                }

                // プレイリストを検索
                string plDispData = "";
                // Playlists are themselves content rows, so the detail's PlayListId is looked up
                // among contents to get a label to show.
                foreach (var playlist in playListModel.ListAll())
                {
                    if (playlist.ContentId.Equals(content.Id))
                    {
                        Content ct = contentsModel.Single(c => c.Id.Equals(playlist.PlayListId));
                        plDispData = plDispData + ct.Label + ", ";
                    }
                }

                string dispData = "";
                if (tttDispData != "")
                {
                    dispData = "TimeTable - " + tttDispData;
                }
                if (plDispData != "")
                {
                    dispData = dispData + "PlayList - " + plDispData;
                }

                // The trailing ", " is cut off, e.g. timetables 3 and 7 and playlist "Morning"
                // give "TimeTable - 3, 7, PlayList - Morning".
                if (dispData != "")
                {
                    dispData = dispData.Substring(0, dispData.Length - 2);
                    throw new SignageWinException(ErrorCode.NowUsed, dispData);
                }

                if (content.GetTypeString().Equals("audio"))
                {
                    // Default Settingテーブルの背景音楽Indexで使用を確認する。
                    // 背景音楽に使っているのなら。削除するのは、許されない。
                    IRepository<DefaultSetting> defaultSettingContentModel = this.factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;

                    // With scheduleId 0 only settings with no schedule are checked; otherwise only
                    // settings with that schedule id are checked.
                    foreach (var defaultSettig in defaultSettingContentModel.FindAll(d => scheduleId.Equals(0) ? !d.ScheduleId.HasValue : d.ScheduleId.Value.Equals(scheduleId)))
                    {
                        if (defaultSettig.BackGroundMusicId.HasValue)
                        {
                            if (defaultSettig.BackGroundMusicId.Value.Equals(content.Id))
                            {
                                throw new SignageWinException(ErrorCode.UsingBackMusic, parameters);
                            }
                        }
                    }
                }
                #endregion

                #region 削除ファイルがオーディオ、ビデオならばコンテントの登録作業中 or コンテントストレージにて生成されたファイルを削除
                if (content.GetTypeString().Equals("audio") || content.GetTypeString().Equals("video"))
                {
                    IRepository<Codec> codecModel = this.factory.CreateRepository(typeof(Codec)) as IRepository<Codec>;

                    // The codec row is looked up by the content's id, and its XML path is resolved
                    // under the same storage root.
                    Codec codec = codecModel.Find(content.Id);

                    string absolutePath = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, codec.GetXmlFilePath());
                    if (System.IO.File.Exists(absolutePath))
                    {
                        System.IO.File.Delete(absolutePath);
                    }
                }
                #endregion

                // DBからの削除
                contentModel.Remove(content);
                // The row is saved as removed before any content file is touched, so a failing
                // save leaves the files in place.
                contentModel.Save();

                // Brightness items have no content file, so only their metadata XML is deleted.
                if (!(entity is Brightness))
                {
                    storage.DeleteContentFile();

                    // オーディオ、ビデオ以外の場合はサムネイルファイルを削除;
                    if (!(entity is Audio) && !(entity is Video))
                    {
                        // The thumbnail path comes from the XML and passes the same relative-path
                        // check as the request parameter before it is deleted.
                        if (!string.IsNullOrEmpty(cont.Thumbnail) && IsStorageRelativePath(cont.Thumbnail))
                        {
                            string absolutePathThumbnail = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, cont.Thumbnail);
                            if (System.IO.File.Exists(absolutePathThumbnail))
                            {
                                System.IO.File.Delete(absolutePathThumbnail);
                            }
                        }
                    }
                }
                // メタ情報のファイルを削除
                storage.DeleteXmlFile();

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException exc)
            {
                // Errors raised above already carry one of the ErrorCode values, which is passed
                // back unchanged.
                logger.Warn(exc);

                // 失敗したときはXml形式でエラー情報を返す
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(exc.ErrorCode, exc.Message);
                return false;
            }
            catch (Exception exc)
            {
                // Any other exception, such as a failed lookup or file error, is reported as
                // FAILED_DELETE_INFO with its message.
                logger.Warn(exc);

                // 失敗したときはXml形式でエラー情報を返す
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedDeleteInfo, exc.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects any colon (drive letters), a leading "\\" or "//" (network paths) and any ".."
        /// segment once trimmed, splitting on both slash kinds; "img/a.png" passes while "img/../x"
        /// and "C:\x" fail.
        /// </summary>
        private static bool IsStorageRelativePath(string relativePath)
        {
            if (relativePath.IndexOf(':') >= 0 || relativePath.StartsWith("\\\\") || relativePath.StartsWith("//"))
            {
                return false;
            }
            return !relativePath.Split('/', '\\').Any(segment => segment.Trim() == "..");
        }
    }
}
