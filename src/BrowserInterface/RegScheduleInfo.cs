/*
 * Registers a schedule from a browser request: it parses the query parameters and a schedule XML,
 * then, inside one repository transaction, either reuses the schedule found by id or creates a new
 * one, and links each schedule item's day to a time table. Creating a schedule also claims every
 * row that has no ScheduleId yet: the default setting, the environment, the contents and the time
 * tables. Their files are moved to paths under the new schedule's id, their XML is rewritten
 * there, and initial data is deployed again for slot 0. Each linked day gets a .sch XML file, and
 * its relative path is listed in the success response. A failure becomes a fail XML carrying the
 * SignageWinException error code, or UNKNOWN_ERROR, and Request then returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using Schedule = SignageWin.Persistences.Entities.Schedule;
using SignageWin.Persistences.Xml;
using SignageWin.Repositories;
using SignageWin.BrowserInterface.Common;
using SignageWin.IO;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// スケジュール情報を登録する
    /// </summary>
    public class RegScheduleInfo : IBrowserInterface
    {
        /// <summary>
        /// ログ
        /// </summary>
        private readonly static log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// リポジトリファクトリ
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// 登録チェッカー
        /// </summary>
        private CommonRegChecker regChecker = new CommonRegChecker();

        /// <summary>
        /// ファイル操作クラス
        /// </summary>
        private FileOperator fileOperator = new FileOperator();

        /// <summary>
        /// パラメータ定義クラス
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// スケジュールＩＤを取得するパラメータ名
            /// </summary>
            internal static String ScheduleId = "schedule_id";

            /// <summary>
            /// スケジュール名を取得するパラメータ名
            /// </summary>
            internal static String ScheduleName = "schedule_name";

            /// <summary>
            /// スケジュール情報を取得するパラメータ名
            /// </summary>
            internal static String ScheduleInfo = "schedule_info";
        }

        /// <summary>
        /// エラーコード定義クラス
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// スケジュールＩＤなしエラーを示すエラーコード
            /// </summary>
            internal static String NullScheduleId = "NULL_SCHEDULE_ID";

            /// <summary>
            /// スケジュール名なしエラーを示すエラーコード
            /// </summary>
            internal static String NullScheduleName = "NULL_SCHEDULE_NAME";

            /// <summary>
            /// スケジュール情報なしエラーを示すエラーコード
            /// </summary>
            internal static String NullScheduleInfo = "NULL_SCHEDULE_INFO";

            /// <summary>
            /// スケジュールＩＤ異常エラーを示すエラーコード
            /// </summary>
            internal static String InvalidScheduleId = "INVALID_SCHEDULE_ID";

            /// <summary>
            /// スケジュール情報異常エラーを示すエラーコード
            /// </summary>
            internal static String InvalidScheduleInfo = "INVALID_SCHEDULE_INFO";

            /// <summary>
            /// アイテム情報ファイルなしエラーを示すエラーコード
            /// </summary>
            internal static String NotfoundItemInfo = "NOTFOUND_ITEM_INFO";

            /// <summary>
            /// スケジュール情報登録失敗エラーを示すエラーコード
            /// </summary>
            internal static String FailedRegScheduleInfo = "FAILED_REG_SCHEDULE_INFO";

            /// <summary>
            /// ドライブの空きなし
            /// </summary>
            internal static String EmptySpace = "EMPTY_SPACE";

            /// <summary>
            /// SDカードのパスが不正。
            /// </summary>
            internal static String SdPathInvalid = "SD_PATH_INVALID";

            /// <summary>
            /// スケジュール数限度値以上の要求。
            /// </summary>
            internal static String LimitScheduleCount = "LIMIT_SCHEDULE_COUNT";

            /// <summary>
            /// スケジュール名が重複
            /// </summary>
            internal static String AlreadyExistScheduleName = "ALREADY_EXIST_SCHEDULE_NAME";
        }

        /// <summary>
        /// Request takes every repository, the schedule XML parser and the transaction from this
        /// factory, so the factory decides what storage the whole registration runs against.
        /// </summary>
        public RegScheduleInfo(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Uses a new RegContentFactory for all repository, parser and transaction work.
        /// </summary>
        public RegScheduleInfo() : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// ＩＦ名を取得する。
        /// </summary>
        /// <returns>
        /// ＩＦ名</returns>
        public String GetInterfaceName()
        {
            // Fixed name with a .php suffix, returned unchanged on every call.
            return "RegScheduleInfoIF.php";
        }

        /// <summary>
        /// BrowserInterfaceへのリクエスト処理を実行する。
        /// </summary>
        /// <param name="parameters">
        /// 実行に必要なパラメータ。</param>
        /// <param name="responseXml">
        /// レスポンスXML。
        /// 処理中に異常が発生し、エラーレスポンスを返却する場合は、
        /// エラーレスポンスの内容。
        /// </param>
        /// <returns>
        /// 準備の成功か失敗。
        /// 成功：true
        /// 失敗：false</returns>
        public Boolean Request(String parameters, out String responseXml)
        {
            // Only the two catch blocks set this to false. Every path out of the try assigns
            // responseXml before the method returns.
            var success = true;
            // A HashSet, so when two items resolve to the same day, the resulting .sch path is
            // listed only once in the response.
            var paths = new HashSet<String>();
            try
            {
                // Any exception thrown while parsing that is not a SignageWinException ends in the
                // generic catch as UNKNOWN_ERROR.
                var actualParams = new Parameter(parameters);

                // パラメータのチェック
                var id = 0;
                // Only the presence of the key is checked, so an empty schedule_name or
                // schedule_info value passes this step.
                if (!actualParams.ContainsKey(ParameterName.ScheduleName))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleName, parameters);
                }

                if (!actualParams.ContainsKey(ParameterName.ScheduleInfo))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleInfo, parameters);
                }

                // schedule_id is optional. A missing or empty value, or the literal text "null",
                // leaves id at 0, which later means "create a new schedule". Only a remaining
                // value that Int32.TryParse rejects fails; for example "12" gives id 12, "abc"
                // gives INVALID_SCHEDULE_ID, and "0" parses to 0 and is treated like an absent id.
                if (actualParams.ContainsKey(ParameterName.ScheduleId) &&
                    !String.IsNullOrEmpty(actualParams[ParameterName.ScheduleId]) &&
                    actualParams[ParameterName.ScheduleId] != "null" &&
                    !Int32.TryParse(actualParams[ParameterName.ScheduleId], out id))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // Raw XML text of the schedule; the factory turns it into a RegScheduleInfoXml
                // below.
                var scheduleInfoXmlStr = actualParams[ParameterName.ScheduleInfo];

                // リポジトリインスタンスの取得
                var repository = factory.CreateRepository(typeof (Schedule)) as IRepository<Schedule>;
                var timeTableRepository = factory.CreateRepository(typeof (TimeTable)) as IRepository<TimeTable>;
                var scheduleTimeTableRepository = factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;
                var contentRepository = factory.CreateRepository(typeof (Content)) as IRepository<Content>;

                // パラメータ（スケジュール情報）をパース
                var scheduleInfo = factory.CreateXmlBase(new StringReader(scheduleInfoXmlStr)) as RegScheduleInfoXml;

                // check existence of item_info file.
                if (scheduleInfo.ScheduleItems != null &&
                    scheduleInfo.ScheduleItems.Count > 0)
                {
                    // Only the first schedule item's item_info file is checked, relative to the
                    // storage root. When it is missing, the error carries the full path that was
                    // tried. An empty or null item list skips the check.
                    var itemPath = SignagePath.Combine(
                        Storage.StorageRootPath,
                        Storage.RelativePath,
                        scheduleInfo.ScheduleItems[0].ItemInfo);

                    if (!File.Exists(itemPath))
                    {
                        throw new SignageWinException(ErrorCode.NotfoundItemInfo, itemPath);
                    }
                }

                // These repositories are created before the transaction begins, like the ones
                // above, and are used inside it.
                var defaultSettingRepository = factory.CreateRepository(typeof (DefaultSetting)) as IRepository<DefaultSetting>;
                var environmentRepository = factory.CreateRepository(typeof(Persistences.Entities.Environment)) as IRepository<Persistences.Entities.Environment>;
                var timeTableDetailRepository = factory.CreateRepository(typeof (TimeTableDetail));
                // Repository changes in this block are committed only at transaction.Commit after
                // the item loop. File and Directory calls made in the block are plain file-system
                // operations and are not undone by the transaction.
                using (var transaction = factory.BeginTransaction())
                {
                    Schedule schedule = null;
                    // id指定の場合はひとつだけ取得
                    if (id != 0)
                    {
                        // A schedule is looked up only for a non-zero id. An id that finds no row
                        // falls into the creation branch, so an unknown id creates a new schedule
                        // instead of failing.
                        schedule = repository.Find(id);
                    }

                    if (schedule == null)
                    {
                        // SignageWinExceptions thrown in this branch (duplicate name, drive space,
                        // schedule limit) keep their own codes. Any other exception is logged and
                        // reported as FAILED_REG_SCHEDULE_INFO.
                        try
                        {
                            // Update時以外は指定したスケジュール名の存在チェック
                            var scheduleName = actualParams[ParameterName.ScheduleName];
                            // Exact, case-sensitive comparison against every stored schedule name.
                            // The update branch never reaches this check.
                            if ( repository.Any(s => s.Name.Equals(scheduleName)) )
                            {
                                throw new SignageWinException(ErrorCode.AlreadyExistScheduleName, parameters);
                            }

                            // check available capacity for SD card.
                            // 読み込みの際は別処理で確認される為、書き込みでのみチェックを行う
                            var sdCardRootPath = Path.Combine(
                                                Storage.StorageRootPath,
                                                Storage.RelativePath,
                                                "0");
                            // Total file size under the "0" directory, which holds the content
                            // about to be claimed. It is passed to CheckDriveSpace both as a
                            // number and as text.
                            var diskUsedBytes = fileOperator.GetDirectoryFileSize(new DirectoryInfo(sdCardRootPath));
                            this.regChecker.CheckDriveSpace(diskUsedBytes, diskUsedBytes.ToString());

                            // スケジュール作成上限チェック。
                            var count = repository.Count();
                            // At most 99 schedules. With 99 already stored, the request fails
                            // here, before the new row or any file is written.
                            if ( count >= 99 )
                            {
                                throw new SignageWinException(ErrorCode.LimitScheduleCount, parameters);
                            }

                            // スケジュールを新規に作成
                            var seq = 0;
                            if (count > 0)
                            {
                                // Guarded by count > 0 because Max over an empty sequence throws.
                                // With no schedules, seq stays 0 and becomes 1.
                                seq = repository.ListAll().Max(s => s.SequenceNumber);
                            }

                            // Normally the new number is one above the current maximum, so a
                            // maximum of 5 gives 6. Once the maximum has reached 99, the lowest
                            // free number from 1 to 99 is taken instead; with schedules numbered 3
                            // and 99, that is 1. If no number in the range is free, First throws
                            // and the catch reports FAILED_REG_SCHEDULE_INFO.
                            if (seq >= 99)
                            {
                                seq = Enumerable.Range(1, 99 ).First(i => repository.SingleOrDefault(s => s.SequenceNumber.Equals(i)) == null );
                            }
                            else
                            {
                                seq++;
                            }

                            schedule = new Schedule
                            {
                                SequenceNumber = seq,
                                Name = scheduleName
                            };

                            // schedule.Id is read only after this Save, and from here on it names
                            // the schedule's directory and is written into every claimed row.
                            repository.Add(schedule);
                            repository.Save();

                            // Single is expected to match exactly one default setting with no
                            // schedule. That row is claimed for the new schedule, and its XML is
                            // written again.
                            var ds = defaultSettingRepository.Single (d => d.ScheduleId == null);
                            ds.ScheduleId = schedule.Id;
                            defaultSettingRepository.Save ();
                            Storage.CreateXmlFile (ds);

                            // Same claiming step as the default setting, for the one unassigned
                            // environment row.
                            var env = environmentRepository.Single (e => e.ScheduleId == null);
                            env.ScheduleId = schedule.Id;
                            environmentRepository.Save ();
                            Storage.CreateXmlFile (env);

                            // 作業ディレクトリが存在している場合は削除
                            var destDir = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString());
                            // A directory already named after the new id is removed recursively,
                            // so files left there cannot mix with the content moved in below.
                            if (Directory.Exists(destDir))
                            {
                                Directory.Delete(destDir, true);
                            }

                            // 初期状態（0番ディレクトリ）内の各コンテンツをスケジュールへ移動する
                            var draftContents = contentRepository.FindAll(c => c.ScheduleId == null);
                            foreach (var content in draftContents)
                            {
                                logger.DebugFormat(">>>>> contents Create Start : {0} >>>>>", content.Name);

                                // Source paths must be taken before SetScheduleId, because calling
                                // the same getters after it yields the destination paths.
                                var sourceContent = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, content.GetContentFilePath());
                                logger.DebugFormat("Source Content : {0}", sourceContent);
                                var sourceXml = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, content.GetXmlFilePath());
                                logger.DebugFormat("Source XML : {0}", sourceXml);
                                var sourceThumbnail = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, content.GetThumbnailFilePath());
                                logger.DebugFormat("Source Thumbnail : {0}", sourceThumbnail);

                                // コンテンツのScheduleIdを変更
                                content.SetScheduleId(schedule.Id);

                                var destContent = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, content.GetContentFilePath());
                                logger.DebugFormat("Destination Content : {0}", destContent);
                                var destXml = Path.Combine(Storage.StorageRootPath, Storage.RelativePath,  content.GetXmlFilePath());
                                logger.DebugFormat("Destination XML : {0}", destXml);
                                var destThumbnail = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, content.GetThumbnailFilePath());
                                logger.DebugFormat("Destination Thumbnail : {0}", destThumbnail);

                                // コンテンツの移動先ディレクトリが存在していない場合は作成する。
                                if (!Directory.Exists(Path.GetDirectoryName(destContent)))
                                {
                                    // The content, XML and thumbnail destinations are checked
                                    // separately, since each can sit in a different directory.
                                    Directory.CreateDirectory(Path.GetDirectoryName(destContent));
                                }

                                // XMLファイルの移動先ディレクトリが存在していない場合は作成する。
                                if (!Directory.Exists(Path.GetDirectoryName(destXml)))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destXml));
                                }

                                // サムネイルの移動先ディレクトリが存在していない場合は作成する。
                                if (!Directory.Exists(Path.GetDirectoryName(destThumbnail)))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destThumbnail));
                                }

                                // A move happens only when the source exists and the destination
                                // does not. An existing destination file is kept, and the source
                                // then stays where it is.
                                if (File.Exists(sourceContent) && !File.Exists(destContent))
                                {
                                    // 移動先がDropboxにより削除されていたり、NASの場合は移動できない為、その際にコピーするように変更
                                    FileMoveIfFailedThenCopy(sourceContent, destContent);
                                }

                                if (File.Exists(sourceThumbnail) && !File.Exists(destThumbnail))
                                {
                                    // 移動先がDropboxにより削除されていたり、NASの場合は移動できない為、その際にコピーするように変更
                                    FileMoveIfFailedThenCopy(sourceThumbnail, destThumbnail);
                                }

                                if (content is Audio || content is Video)
                                {
                                    // codecファイルをmove
                                    var codecPath = SignagePath.Combine(
                                                            Storage.StorageRootPath,
                                                            Storage.RelativePath,
                                                            "0",
                                                            "codec",
                                                            content.GetTypeString(),
                                                            Path.GetFileName(content.GetFileName()) + ".cod");
                                    logger.DebugFormat("Source Codec : {0}", codecPath);
                                    var toCodecPath = SignagePath.Combine(
                                                            Storage.StorageRootPath,
                                                            Storage.RelativePath,
                                                            schedule.Id.ToString(),
                                                            "codec",
                                                            content.GetTypeString(),
                                                            Path.GetFileName(content.GetFileName()) + ".cod");
                                    logger.DebugFormat("Destination Codec : {0}", toCodecPath);
                                    // codecファイルの移動先ディレクトリが存在していない場合は作成する。
                                    if (!Directory.Exists(Path.GetDirectoryName(toCodecPath)))
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(toCodecPath));
                                    }

                                    if (File.Exists(codecPath))
                                    {
                                        logger.DebugFormat("Move {0} --> {1}", codecPath, toCodecPath);
                                        FileMoveIfFailedThenCopy(codecPath, toCodecPath);
                                    }
                                }

                                // 移動せず　xml を削除するだけ。
                                if (File.Exists(sourceXml))
                                {
                                    logger.DebugFormat("Delete : {0}", sourceXml);
                                    // The old XML is deleted rather than moved; a fresh XML for
                                    // the content is written at its new location just below.
                                    File.Delete(sourceXml);
                                }

                                // XMLファイル書き込み（プレイリストは項目がすべて移動してから書く）
                                if (!(content is PlayList))
                                {
                                    // The rewritten XML reflects the ScheduleId set earlier in
                                    // this iteration.
                                    Storage.CreateXmlFile(content);
                                }

                                logger.DebugFormat("<<<<< contents Create OK : {0} <<<<<", content.Name);
                            }
                            // This second pass runs after the first loop has finished, so every
                            // content already has its new ScheduleId when a playlist's XML is
                            // written.
                            foreach (var playList in draftContents.OfType<PlayList>())
                            {
                                Storage.CreateXmlFile(playList);
                            }

                            // 未割当の音声コンテンツがない場合は音声サムネイルをコピー
                            if (!contentRepository.Any(c => c is Audio && c.ScheduleId == null))
                            {
                                // thumbnailディレクトリ生成
                                Directory.CreateDirectory(Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(), "thumbnail", "audio"));
                                // thumbnailファイルコピー
                                var source = Path.Combine(Storage.ContentInstallRootPath, "Initial", "thumbnail", "audio", "audio.png");
                                var dest = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(), "thumbnail", "audio", "audio.png");
                                // The source lies under ContentInstallRootPath rather than the
                                // storage root.
                                File.Copy(source, dest);
                            }

                            // 未割当の動画コンテンツがない場合は動画サムネイルをコピー
                            if (!contentRepository.Any(c => c is Video && c.ScheduleId == null))
                            {
                                // thumbnailディレクトリ生成
                                Directory.CreateDirectory(Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(), "thumbnail", "video"));
                                // thumbnailファイルコピー
                                var source = Path.Combine(Storage.ContentInstallRootPath, "Initial", "thumbnail", "video", "video.png");
                                var dest = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(), "thumbnail", "video", "video.png");
                                // Like the audio copy, this fails if video.png already exists at
                                // the destination.
                                File.Copy(source, dest);
                            }

                            // The ScheduleId changes to the contents are saved only here, after
                            // all the file moves and XML writes above.
                            contentRepository.Save(false);

                            // 初期データのXML作成
                            InitialData.Deploy(0);
                            // Both calls use slot 0 and the same factory as the rest of the
                            // request. They run after the contents are saved and before the
                            // unassigned time tables are claimed below.
                            InitialData.Insert(factory, 0);

                            // タイムテーブルを移動
                            foreach (var timeTable in timeTableRepository.FindAll(c => c.ScheduleId == null))
                            {
                                // Each unassigned time table follows the same pattern as the
                                // contents: its old XML is deleted (the stored path is converted
                                // to Windows form first), the ScheduleId is set, and the XML is
                                // written again for the new schedule.
                                if (File.Exists(Path.Combine(Storage.StorageRootPath, Storage.RelativePath, SignagePath.ConvertToWindowsPath(timeTable.GetXmlFilePath()))))
                                {
                                    File.Delete(Path.Combine(Storage.StorageRootPath, Storage.RelativePath, SignagePath.ConvertToWindowsPath(timeTable.GetXmlFilePath())));
                                }

                                timeTable.ScheduleId = schedule.Id;
                                Storage.CreateXmlFile(timeTable);
                            }

                            // Saves the ScheduleId changes of all claimed time tables at once.
                            timeTableRepository.Save(true);
                        }
                        catch (Exception e) when (!(e is SignageWinException))
                        {
                            // Only the log keeps the original exception; the response carries just
                            // FAILED_REG_SCHEDULE_INFO.
                            logger.Warn(e);
                            throw new SignageWinException(ErrorCode.FailedRegScheduleInfo, parameters);
                        }
                    }
                    // update
                    else
                    {
                        // リポジトリに登録
                        schedule.UpdatedAt = "";
                        // For an existing schedule, the only change is blanking UpdatedAt before
                        // Save(true). The schedule_name parameter is not applied, and no files are
                        // moved.
                        repository.Save(true);
                    }

                    // schedule_time_tableの登録とファイル作成
                    foreach (var item in scheduleInfo.ScheduleItems)
                    {
                        // The sequence number comes from the item_info file name: take the last
                        // '/' segment, drop the first four characters (the length of "day_"), then
                        // drop the extension. For example, ".../day_3.xml" gives "3". The Single
                        // call after this is outside the inner try, so a missing or duplicate
                        // match is reported as UNKNOWN_ERROR.
                        var sequenceNo = Path.GetFileNameWithoutExtension(item.ItemInfo.Split('/').Last().Substring("day_".Length));

                        // sequecenumberが合致するタイムテーブルの情報を取得
                        var timeTable = timeTableRepository.Single(tt => tt.SequenceNumber.Equals(sequenceNo) &&
                                                                         tt.ScheduleId.Value.Equals(schedule.Id));

                        // Links are keyed by schedule id and day, so an existing row for that day
                        // is reused rather than duplicated.
                        var scheduleTimeTable = scheduleTimeTableRepository.Find(schedule.Id, item.Day);

                        // 情報がなければ新規登録する
                        if (scheduleTimeTable == null)
                        {
                            // A new link records the day in ScheduleExecute, which later names the
                            // .sch file.
                            scheduleTimeTable = new ScheduleTimeTable
                            {
                                ScheduleId = schedule.Id,
                                TimeTableId = timeTable.Id,
                                ScheduleExecute = item.Day
                            };

                            scheduleTimeTableRepository.Add(scheduleTimeTable);
                        }
                        // 更新 (TimeTable と Schedule の紐付け関係を保つため、 TimeTable のみ更新する)
                        else
                        {
                            // Clears the loaded TimeTable reference and sets the new TimeTableId.
                            // The row's ScheduleId and ScheduleExecute stay unchanged.
                            scheduleTimeTable.TimeTable = null;
                            scheduleTimeTable.TimeTableId = timeTable.Id;
                        }

                        // Each item is saved on its own, then its .sch XML is written. Its
                        // relative path, built from the schedule id, "info", "schedule" and the
                        // day plus ".sch", is added to paths.
                        scheduleTimeTableRepository.Save();

                        // 再生スケジュールXML作成
                        Storage.CreateXmlFile(scheduleTimeTable);

                        // 登録したスケジュールパスを取得
                        paths.Add(SignagePath.Combine(schedule.Id.ToString(), "info", "schedule", scheduleTimeTable.ScheduleExecute + ".sch"));
                    }

                    // トランザクションをコミット
                    transaction.Commit();

                    // Schedule変数は上記のトランザクション内でinsertされているのでNULLにしないこと。

                    // 成功レスポンスの作成
                    var responseDocument = new XDocument(
                                    new XDeclaration("1.0", "utf-8", null),
                                    new XElement("response",
                                        new XElement("result", new XElement("result_cd", true)),
                                        new XElement("schedule_id", schedule.Id),
                                        paths.Select((String path) =>
                                        {
                                            // One schedule_info_path element per distinct path,
                                            // alongside result_cd true and the schedule id.
                                            return new XElement("schedule_info_path", path);
                                        })));
                    // Saving the document to this writer produces the XML text, declaration
                    // included, as a string.
                    var writer = new Utf8StringWriter();
                    responseDocument.Save(writer);
                    responseXml = writer.GetStringBuilder().ToString();
                }
            }
            catch (SignageWinException se)
            {
                // Covers error codes thrown both before and inside the transaction block,
                // including those passed through the creation branch's catch.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
                success = false;
            }
            catch (Exception e)
            {
                // Any other exception, such as a failed Single in the item loop, is logged and
                // reported as UNKNOWN_ERROR.
                logger.Warn(e);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml("UNKNOWN_ERROR");
                success = false;
            }

            // Both success and failure responses are logged at debug level before returning.
            logger.Debug(responseXml);
            return success;
        }

        /// <summary>
        /// Tries a move first. Only an IOException switches to a copy, which leaves the source in
        /// place; any other exception from Move propagates to the caller.
        /// </summary>
        private void FileMoveIfFailedThenCopy(string source, string destination)
        {
            logger.DebugFormat("Move ({0}) -> ({1})", source, destination);
            try {
                File.Move(source, destination);
            } catch (System.IO.IOException e) {
                logger.Info("Move Failed : " + e.Message);
                logger.InfoFormat("Copy ({0}) -> ({1})", source, destination);
                // This File.Copy does not overwrite, so it throws if the destination already
                // exists.
                File.Copy(source, destination);
            }
        }
    }
}
