/*
 * Registers one day's schedule that arrives as a request string. The request holds a schedule id
 * and a day XML. If the XML's id matches a stored two-digit sequence number, that time table is
 * updated; otherwise a new time table is created with the next free number. Inside one transaction
 * the time table's detail rows are replaced with rows built from the XML's item, audio, brightness
 * and power lists, and each entry is resolved through an info file under storage to an existing
 * database row of the same schedule. The time table's XML file is then written, the transaction is
 * committed, and the caller gets a success XML naming that file's path. A SignageWinException at
 * any step becomes a fail XML with its error code and a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SignageWin.Data;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// Handles one browser interface request; the factory supplies the XML parser, the transaction
    /// and the repositories used for all database work.
    /// </summary>
    public class RegDayInfo : IBrowserInterface
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of XML parsing, the transaction and every repository; set once by the constructor
        /// and shared by all requests on this instance.
        /// </summary>
        private RegContentFactory factory;
        public RegDayInfo(RegContentFactory factory)
        {
            this.factory = factory;
        }
        /// <summary>
        /// Default constructor; builds its own RegContentFactory so callers need not supply one.
        /// </summary>
        public RegDayInfo()
            : this(new RegContentFactory())
        {
        }

        #region namespace
        /// <summary>
        /// Keys read from the request parameters.
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// スケジュールID
            /// </summary>
            internal static string ScheduleId = "schedule_id";

            /// <summary>
            /// スケジュール情報
            /// </summary>
            internal static string DayInfo = "day_info";
        }

        /// <summary>
        /// Codes put into the fail response when a SignageWinException is raised; only the code,
        /// not the message, reaches the caller.
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// スケジュールIDが指定されていない
            /// </summary>
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";

            /// <summary>
            /// スケジュール情報が指定されていない
            /// </summary>
            internal static string NullDayInfo = "NULL_DAY_INFO";

            /// <summary>
            /// スケジュールIDがINT型以外
            /// </summary>
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";

            /// <summary>
            /// スケジュール情報がXML構造以外
            /// </summary>
            internal static string InvalidDayInfo = "INVALID_DAY_INFO";

            /// <summary>
            /// 登録できるスケジュール連番がない
            /// </summary>
            internal static string NoEmptyId = "NO_EMPTY_ID";

            /// <summary>
            /// スケジュール情報の登録に失敗
            /// </summary>
            internal static string FailedRegDayInfo = "FAILED_REG_DAY_INFO";

            /// <summary>
            /// 途中にアイテムのない空白領域がある
            /// </summary>
            internal static string EmptySpace = "EMPTY_SPACE";

            /// <summary>
            /// スケジュール情報内分類項目タイプが指定されたものではない
            /// </summary>
            internal static string InvalidItemItemType = "INVALID_ITEM_ITEM_TYPE";
            internal static string InvalidAudioItemType = "INVALID_AUDIO_ITEM_TYPE";
            internal static string InvalidBrightnessItemType = "INVALID_BRIGHTNESS_ITEM_TYPE";
            internal static string InvalidPowerItemType = "INVALID_POWER_ITEM_TYPE";

            /// <summary>
            /// スケジュール情報内アイテム情報未設定
            /// </summary>
            internal static string NullItemInfo = "NULL_ITEM_INFO";

            /// <summary>
            /// スケジュール情報内のアイテム情報ファイルの参照先にコンテンツIDが見付からない
            /// </summary>
            internal static string NotfoundItemInfo = "NOTFOUND_ITEM_INFO";

            /// <summary>
            /// スケジュール情報内開始時間未設定
            /// </summary>
            internal static string NullStartTime = "NULL_START_TIME";

            /// <summary>
            /// スケジュール情報内開始時間形式不正
            /// </summary>
            internal static string InvalidStartTime = "INVALID_START_TIME";

            /// <summary>
            /// スケジュール情報内終了時間未設定
            /// </summary>
            internal static string NullEndTime = "NULL_END_TIME";

            /// <summary>
            /// スケジュール情報内終了時間形式不正
            /// </summary>
            internal static string InvalidEndTime = "INVALID_END_TIME";

            /// <summary>
            /// 開始時間より後にならない終了時間
            /// </summary>
            internal static string AfterStartTime = "AFTER_START_TIME";

            /// <summary>
            /// スケジュール情報内分類項目の再生時間が不正
            /// </summary>
            internal static string InvalidDuration = "INVALID_DURATION";

            internal static string SdRootInvalid = "SD_ROOT_INVALID";

            /// <summary>
            /// スケジュール情報にスケジュール名が設定されていない
            /// </summary>
            internal static string NoDayName = "NO_DAY_NAME";

            /// <summary>
            /// XMLの形式が不正
            /// </summary>
            internal static string InvalidXmlFormat = "INVALID_XML_FORMAT";
        }
        #endregion namespace

        #region Implementation of IBrowserInterface
        /// <summary>
        /// Fixed name reported for this interface.
        /// </summary>
        public string GetInterfaceName()
        {
            return "RegDayInfoIF.php";
        }

        /// <summary>
        /// Returns true with a success XML, or false with a fail XML when a SignageWinException
        /// occurs. Other exception types are not caught here and leave the method.
        /// </summary>
        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;
            try
            {
                // Both keys must be present, even if empty; a missing key fails before any
                // database work.
                Parameter param = new Parameter(parameters);
                if (!param.ContainsKey(ParameterName.ScheduleId))
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                if (!param.ContainsKey(ParameterName.DayInfo))
                    throw new SignageWinException(ErrorCode.NullDayInfo, parameters);

                int scheduleId;
                // Only a non-empty schedule id is validated, so "12x" fails with InvalidScheduleId
                // while an empty value passes.
                if (!string.IsNullOrEmpty(param[ParameterName.ScheduleId]))
                {
                    if (!int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // This parse sets scheduleId: a valid number becomes its value, and an empty value
                // fails to parse and leaves 0. Zero means the time table belongs to no schedule,
                // and every lookup below then matches rows whose ScheduleId is null instead of
                // rows equal to 0.
                int.TryParse(param[ParameterName.ScheduleId], out scheduleId);
                // The day XML text is parsed before the transaction starts, and the result is cast
                // to Day.
                SignageWin.Persistences.Xml.Day day = factory.CreateXmlBase(new StringReader(param[ParameterName.DayInfo])) as SignageWin.Persistences.Xml.Day;
                // All repository changes happen in this transaction; Commit is reached only after
                // every list has been stored and the XML file written.
                using (var trans = factory.BeginTransaction())
                {
                    var repDays = factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                    var repDetails = factory.CreateRepository(typeof(TimeTableDetail)) as IRepository<TimeTableDetail>;
                    var repAudio = factory.CreateRepository(typeof(Audio)) as IRepository<Audio>;
                    var repBrightness = factory.CreateRepository(typeof(Brightness)) as IRepository<Brightness>;
                    var repPower = factory.CreateRepository(typeof(Power)) as IRepository<Power>;
                    var repStill = factory.CreateRepository(typeof(Still)) as IRepository<Still>;
                    var repVideo = factory.CreateRepository(typeof(Video)) as IRepository<Video>;
                    var repLive = factory.CreateRepository(typeof(Live)) as IRepository<Live>;
                    var repColor = factory.CreateRepository(typeof(ColorSetting)) as IRepository<ColorSetting>;
                    var repPEffect = factory.CreateRepository(typeof(PictureEffect)) as IRepository<PictureEffect>;
                    var repPlayList = factory.CreateRepository(typeof(PlayList)) as IRepository<PlayList>;

                    // setSeqNum defaults to "01", the number used when the schedule has no time
                    // tables yet.
                    TimeTable timeTable = null;
                    int timeTableId = 0;
                    string setSeqNum = "01";

                    // XMLのID整合性チェック＋更新対象時間帯XML取得
                    int id;
                    // A numeric day id selects the update path; anything else selects the create
                    // path.
                    if (int.TryParse(day.Id, out id))
                    {
                        // Sequence numbers are stored as two-digit strings, so id 5 is looked up
                        // as "05". An id of 123 becomes "123" and can only match a stored value of
                        // that form.
                        var idString = string.Format("{0:D2}", id);
                        if (repDays.Any(tt => (scheduleId.Equals(0) ? !tt.ScheduleId.HasValue : tt.ScheduleId.Value.Equals(scheduleId)) && tt.SequenceNumber == idString))
                        {
                            // スケジュール連番が見つかった場合（更新対象時間帯）

                            timeTable = repDays.Single(tt => (scheduleId.Equals(0) ? !tt.ScheduleId.HasValue : tt.ScheduleId.Value.Equals(scheduleId)) && tt.SequenceNumber == idString);
                            // Only the name is taken from the XML; the sequence number and the
                            // schedule stay as stored.
                            timeTable.Name = day.Name;
                            repDays.Save(true);
                            
                            // Every existing detail row of this time table is removed and saved
                            // before new ones are added, so the lists in the XML replace the old
                            // rows instead of adding to them.
                            timeTable.TimeTableDetails = null;
                            foreach (var d in repDetails.FindAll(d => d.TimeTableId.Equals(timeTable.Id)))
                            {
                                repDetails.Remove(d);
                            }
                            repDetails.Save(true);

                            // Both the id and the existing sequence number are kept for the detail
                            // rows and the file written at the end.
                            timeTableId = timeTable.Id;
                            setSeqNum = timeTable.SequenceNumber;
                        }
                        else
                            // スケジュール連番が見つからない場合
                            throw new SignageWinException(ErrorCode.NotfoundItemInfo, parameters);
                    }
                    else
                    {
                        // XMLの連番が指定されていない場合、スケジュールを元に必要な処理を行う
                        var days = repDays.FindAll(tt => scheduleId.Equals(0) ? !tt.ScheduleId.HasValue : tt.ScheduleId.Value.Equals(scheduleId));
                        // Materialised once because the list is scanned several times below.
                        var timeTables = days.ToList();
                        if (timeTables.Count > 0)
                        {
                            // 次の値を取得する。
                            var maxSequenceNumber = int.Parse(timeTables.Max(tt => tt.SequenceNumber));
                            // Max compares the strings, which gives the numeric maximum because
                            // every number has two digits. With "03" and "07" stored, the maximum
                            // is 7 and the new number is "08".
                            if (maxSequenceNumber < 99)
                            {
                                // 使用されていない最大値取得
                                setSeqNum = string.Format("{0:D2}", maxSequenceNumber + 1);
                            }
                            else
                            {
                                // 99まで使用されている時だけ、「使用可能なシーケンスの検索」を行う。
                                var number = 0;
                                // Once "99" is taken, numbers 1 to 98 are scanned for the first
                                // gap. If "01" and "02" are used but "03" is free, 3 is chosen. If
                                // all 98 are used, number stays 0 and NoEmptyId is raised.
                                for (var i = 1; i < 99; i++)
                                {
                                    var iStr = string.Format("{0:D2}", i);
                                    // 使用されていないid発見したら、終了。
                                    if (!timeTables.Any(tt => tt.SequenceNumber.Equals(iStr)))
                                    {
                                        number = i;
                                        break;
                                    }
                                }

                                if (number > 0)     // シーケンス番号を決定した時
                                {
                                    setSeqNum = string.Format("{0:D2}", number);
                                }
                                else
                                {
                                    // 使用できるシーケンスが見つからない場合、エラー
                                    throw new SignageWinException(ErrorCode.NoEmptyId, parameters);
                                }
                            }
                        }

                        // 新しいスケジュールとして扱う
                        timeTable = new TimeTable()
                        {
                            TimeTableDetails = new List<TimeTableDetail>(),
                            Name = day.Name,
                            ScheduleId = scheduleId.Equals(0) ? (int?)null : scheduleId,
                            SequenceNumber = setSeqNum,
                        };
                        // The new row is saved before the details are built. Its Id is then copied
                        // into the XML's day id and kept as timeTableId.
                        repDays.Add(timeTable);
                        repDays.Save(true);
                        day.Id = timeTable.Id.ToString();
                        timeTableId = timeTable.Id;
                    }

                    // スケジュール情報XMLを元にTimeTableDetiailデータをDBに登録していく
                    foreach (var item in day.ItemList.Items)
                    {
                        // Each entry of the item list becomes one Content detail row of this time
                        // table, with times taken from its start and end strings.
                        var detail = new TimeTableDetail()
                        {
                            TimeTableDetailType = TimeTableDetailTypes.Content,
                            TimeTableId = timeTable.Id,
                        };
                        detail.StartTime = new Duration(item.StartTime).ToInt();
                        detail.EndTime = new Duration(item.EndTime).ToInt();
                        // Checked per entry, so one bad range stops the whole request before the
                        // detail rows are saved.
                        this.CompareTime(detail.StartTime, detail.EndTime);
                        // A "blank" entry is stored with its times only, with no content, colour
                        // or effect.
                        if (!item.Type.Equals("blank"))
                        {
                            // The colour value is parsed as an integer; when no ColorSetting has
                            // that id, the detail is stored without one. A non-numeric value
                            // throws from int.Parse, which the catch below does not handle.
                            id = int.Parse(item.Color);
                            if (repColor.Any(cs => cs.Id.Equals(id)))
                            {
                                id = int.Parse(item.Color);
                                var colorSetting = repColor.Single(cs => cs.Id.Equals(id));
                                detail.ColorSettingId = colorSetting.Id;
                                detail.ColorSetting = colorSetting;
                            }

                            // The effect is matched by name; if nothing matches, the detail is
                            // stored without an effect.
                            if (repPEffect.Any(pe => pe.Name.Equals(item.BeforeEffect)))
                            {
                                var effect = repPEffect.Single(pe => pe.Name.Equals(item.BeforeEffect));
                                detail.PictureEffectId = effect.Id;
                                detail.PictureEffect = effect;
                            }

                            // The info file path in the XML is taken relative to the storage
                            // folder, then checked to stay inside it before it is opened.
                            string fileName = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, item.ItemInfo);
                            if (!IsUnderStorage(fileName))
                                throw new SignageWinException(ErrorCode.NotfoundItemInfo, parameters);
                            using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8))
                            {
                                var fileItem = factory.CreateXmlBase(sr);
                                var fi = new FileInfo(item.ItemInfo); // info file
                                // The content id is the info file's name without its extension;
                                // for example, "clip1.info" gives "clip1".
                                var contentId = fi.Name.Substring(0, fi.Name.Length - ".info".Length);
                                // The parsed info file decides which repository is searched: a
                                // still or video content, a live source, or a play list.
                                if (fileItem is SignageWin.Persistences.Xml.Contents.ContentsBase)
                                {
                                    var content = fileItem as SignageWin.Persistences.Xml.Contents.ContentsBase;
                                    if (content.Type.Equals("still"))
                                    {
                                        // A still is found by the file URL named in its info file.
                                        // The search is limited to rows of the same schedule, or
                                        // to rows with no schedule when scheduleId is 0.
                                        var still = repStill.Single(s => s is Still && s.FileName.Equals(content.Url) &&
                                                                         ((scheduleId == 0 && !s.ScheduleId.HasValue) ||
                                                                          (s.ScheduleId.HasValue && s.ScheduleId.Value.Equals(scheduleId))));
                                        detail.ContentId = still.Id;
                                        detail.Content = still;
                                    }
                                    else if (content.Type.Equals("video"))
                                    {
                                        // Same lookup as for a still, made against the video rows.
                                        var video = repVideo.Single(v => v is Video && v.FileName.Equals(content.Url) &&
                                                                        ((scheduleId == 0 && !v.ScheduleId.HasValue) ||
                                                                         (v.ScheduleId.HasValue && v.ScheduleId.Value.Equals(scheduleId))));
                                        detail.ContentId = video.Id;
                                        detail.Content = video;
                                    }
                                    else
                                        throw new NotImplementedException(content.Type);
                                }
                                else if (fileItem is SignageWin.Persistences.Xml.Contents.Live)
                                {
                                    // A live source is picked by schedule scope alone, not by
                                    // anything in the info file.
                                    var live = repLive.Single(l => l is Live &&
                                                                    (scheduleId.Equals(0) ? !l.ScheduleId.HasValue :
                                                                     (l.ScheduleId.HasValue && l.ScheduleId.Value.Equals(scheduleId))));
                                    detail.ContentId = live.Id;
                                    detail.Content = live;
                                }
                                else if (fileItem is SignageWin.Persistences.Xml.Contents.PlayList)
                                {
                                    // Play lists are matched by the info file's own name,
                                    // extension included, rather than by anything read from inside
                                    // it.
                                    var playListFileName = Path.GetFileName(item.ItemInfo);
                                    var plist = repPlayList.Single(p => p is PlayList && p.Name.Equals(playListFileName) &&
                                                                    ((scheduleId == 0 && !p.ScheduleId.HasValue) ||
                                                                     (p.ScheduleId.HasValue && p.ScheduleId.Value.Equals(scheduleId))));
                                    detail.ContentId = plist.Id;
                                    detail.Content = plist;
                                }
                                else
                                {
                                    // Any other info file type ends the request with
                                    // NotImplementedException, outside the SignageWinException
                                    // handling.
                                    throw new NotImplementedException(fileItem.GetType().ToString());
                                }
                            }
                        }
                        // Details are only added here; the Save after all four lists writes them
                        // together.
                        repDetails.Add(detail);
                    }

                    // 音声情報
                    foreach (var item in day.AudioList.Items)
                    {
                        // Audio entries become Audio detail rows; unlike the item list, they carry
                        // no colour or effect.
                        var detail = new TimeTableDetail()
                        {
                            TimeTableDetailType = TimeTableDetailTypes.Audio,
                            TimeTableId = timeTable.Id,
                        };
                        detail.StartTime = new Duration(item.StartTime).ToInt();
                        detail.EndTime = new Duration(item.EndTime).ToInt();
                        this.CompareTime(detail.StartTime, detail.EndTime);
                        if (!item.Type.Equals("blank"))
                        {
                            // Here the info path is resolved by
                            // SignagePath.ConvertRelativeToAbsolutePath rather than by combining
                            // the storage paths, but it must pass the same IsUnderStorage check.
                            string fileName = SignagePath.ConvertRelativeToAbsolutePath(item.ItemInfo);
                            if (!IsUnderStorage(fileName))
                                throw new SignageWinException(ErrorCode.NotfoundItemInfo, parameters);
                            using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8))
                            {
                                var fileItem = factory.CreateXmlBase(sr);
                                var fi = new FileInfo(item.ItemInfo); // info file
                                var contentId = fi.Name.Substring(0, fi.Name.Length - ".info".Length);
                                if (fileItem is SignageWin.Persistences.Xml.Contents.ContentsBase)
                                {
                                    var content = fileItem as SignageWin.Persistences.Xml.Contents.ContentsBase;
                                    if (content.Type.Equals("audio"))
                                    {
                                        // Only the Id is set for audio, found by file URL within
                                        // the schedule scope; any content type other than audio is
                                        // rejected.
                                        detail.ContentId = repAudio.Single(a => a is Audio && a.FileName.Equals(content.Url) &&
                                                                                ((scheduleId == 0 && !a.ScheduleId.HasValue) ||
                                                                                 (a.ScheduleId.HasValue && a.ScheduleId.Value.Equals(scheduleId)))).Id;
                                    }
                                    else
                                    {
                                        throw new NotImplementedException(content.Type);
                                    }
                                }
                                else
                                {
                                    throw new NotImplementedException(fileItem.GetType().ToString());
                                }
                            }
                        }
                        repDetails.Add(detail);
                    }

                    // 輝度コントロール
                    foreach (var item in day.BrightnessList.Items)
                    {
                        // Brightness entries become Brightness detail rows; the info file must
                        // parse as a Brightness object.
                        var detail = new TimeTableDetail()
                        {
                            TimeTableDetailType = TimeTableDetailTypes.Brightness,
                            TimeTableId = timeTable.Id,
                        };
                        detail.StartTime = new Duration(item.StartTime).ToInt();
                        detail.EndTime = new Duration(item.EndTime).ToInt();
                        this.CompareTime(detail.StartTime, detail.EndTime);
                        if (!item.Type.Equals("blank"))
                        {
                            string fileName = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, item.ItemInfo);
                            if (!IsUnderStorage(fileName))
                                throw new SignageWinException(ErrorCode.NotfoundItemInfo, parameters);
                            using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8))
                            {
                                var fileItem = factory.CreateXmlBase(sr);
                                var fi = new FileInfo(item.ItemInfo); // info file
                                var contentId = fi.Name.Substring(0, fi.Name.Length - ".info".Length);
                                if (fileItem is SignageWin.Persistences.Xml.Contents.Brightness)
                                {
                                    var content = fileItem as SignageWin.Persistences.Xml.Contents.Brightness;
                                    // Brightness rows are matched by the label stored in the info
                                    // file plus the schedule scope.
                                    var brightness = repBrightness.Single(b => b is Brightness && b.Label.Equals(content.Label) &&
                                                                                (scheduleId.Equals(0) ? !b.ScheduleId.HasValue :
                                                                                (b.ScheduleId.HasValue && b.ScheduleId.Value.Equals(scheduleId))));
                                    detail.ContentId = brightness.Id;
                                    detail.Content = brightness;
                                }
                                else
                                {
                                    throw new NotImplementedException(fileItem.GetType().ToString());
                                }
                            }
                        }
                        repDetails.Add(detail);
                    }

                    // 電源コントロール
                    foreach (var item in day.PowerList.Items)
                    {
                        // Power entries become Power detail rows.
                        var detail = new TimeTableDetail()
                        {
                            TimeTableDetailType = TimeTableDetailTypes.Power,
                            TimeTableId = timeTable.Id,
                        };
                        detail.StartTime = new Duration(item.StartTime).ToInt();
                        detail.EndTime = new Duration(item.EndTime).ToInt();
                        this.CompareTime(detail.StartTime, detail.EndTime);
                        if (!item.Type.Equals("blank"))
                        {
                            string fileName = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, item.ItemInfo);
                            if (!IsUnderStorage(fileName))
                                throw new SignageWinException(ErrorCode.NotfoundItemInfo, parameters);
                            using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8))
                            {
                                var fileItem = factory.CreateXmlBase(sr);
                                var fi = new FileInfo(item.ItemInfo); // info file
                                var contentId = fi.Name.Substring(0, fi.Name.Length - ".info".Length);
                                if (fileItem is SignageWin.Persistences.Xml.Contents.Power)
                                {
                                    // The power row is chosen by schedule scope alone; the info
                                    // file only has to parse as a Power object.
                                    var power = repPower.Single(p => p is Power &&
                                                                     ((scheduleId == 0 && !p.ScheduleId.HasValue) ||
                                                                      (p.ScheduleId.HasValue && p.ScheduleId.Value.Equals(scheduleId))));
                                    detail.ContentId = power.Id;
                                    detail.Content = power;
                                }
                                else
                                {
                                    throw new NotImplementedException(fileItem.GetType().ToString());
                                }
                            }
                        }
                        repDetails.Add(detail);
                    }

                    // Writes every detail row added by the four loops in one call.
                    repDetails.Save(true);

                    // The time table is read back by id after the details are saved, and
                    // CreateXmlFile writes out this row.
                    var savedTimeTable = repDays.Single(tt => tt.Id.Equals(timeTableId));

                    var dir = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, scheduleId.ToString(), "info", "day");
                    // The path returned to the caller is taken from timeTable, while the file
                    // itself is written from the row read back above.
                    string day_info_filename = timeTable.GetXmlFilePath();
                    Storage.CreateXmlFile(savedTimeTable);
                    var dayInfoPathElement = new XElement("day_info_path", day_info_filename);

                    // Commit comes after the file is written, so a failure while writing it leaves
                    // the transaction uncommitted.
                    trans.Commit();

                    responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(dayInfoPathElement);
                }
            }
            catch (SignageWinException e)
            {
                // Only the error code is returned; the message stays in the exception. The
                // response is logged for both outcomes.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }
        #endregion

        #region Private
        /// <summary>
        /// Raises AfterStartTime, with the end time as its text, when the start is later than the
        /// end; for example, start 600 and end 540 fail, while equal values pass.
        /// </summary>
        private void CompareTime(int startTime, int endTime)
        {
            if (startTime > endTime)
                throw new SignageWinException(ErrorCode.AfterStartTime, endTime.ToString());
        }

        /// <summary>
        /// Tells whether a path, once resolved to a full path, lies inside the storage folder.
        /// GetFullPath folds ".." segments, so a path such as "a\..\..\x.info" is judged by where
        /// it really points. An empty storage path stands for the current directory.
        /// </summary>
        internal static bool IsUnderStorage(string fileName)
        {
            var basePath = Path.Combine(Storage.StorageRootPath, Storage.RelativePath);
            var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            // The trailing separator stops a sibling such as "store2" from passing as a path under
            // "store".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // The prefix comparison ignores case.
            return Path.GetFullPath(fileName).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
