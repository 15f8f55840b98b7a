/*
 * Copies one schedule into a new schedule, with a progress dialog. Request checks the parameters
 * and free drive space, then picks a new sequence number inside a transaction. It then runs two
 * tasks: one shows the dialog on the main form's thread, and the other waits until the dialog is
 * visible and calls executeCopy. executeCopy writes the new rows and XML files, maps source ids to
 * copy ids, and raises OnCopyComplete after each step. The transaction is committed only after
 * both tasks finish; otherwise the new schedule folder recorded in newScheduleId is deleted and a
 * failure XML is returned.
 */
using SignageWin.BrowserInterface.Common;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using Schedule = SignageWin.Persistences.Entities.Schedule;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// newScheduleId and both handler fields are instance state. Request sets them up and
    /// executeCopy uses them, so they carry values between the two tasks of one call.
    /// </summary>
    public class CopyScheduleData : IBrowserInterface
    {
        #region member
        /// <summary>　ログ出力                                                                    </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>　DB接続用 factory                                                            </summary>
        private RegContentFactory factory;

        /// <summary>　コピーしたスケジュールのID - タスク中止時の削除に使用                       </summary>
        private int newScheduleId;

        /// <summary>
        /// Signature of the per-step progress notification that the dialog's ProgressChanged
        /// handles.
        /// </summary>
        delegate void CopyCompleteEventHandler(object sender, EventArgs e);

        delegate void TaskCompleteEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Invoked in executeCopy without a null check, so Request must attach the dialog's handler
        /// before the copy task starts.
        /// </summary>
        private CopyCompleteEventHandler OnCopyComplete;

        /// <summary>
        /// Raised at the end of executeCopy, or from the copy task's catch in Request, to close the
        /// dialog.
        /// </summary>
        private TaskCompleteEventHandler OnTaskComplete;

        /// <summary>　容量         の共通チェック機能                                             </summary>
        private CommonRegChecker regChecker = new CommonRegChecker();

        /// <summary>　ファイルOpe   の共通機能                                                     </summary>
        private FileOperator fileOperator = new FileOperator();

        /// <summary>　ディレクトリ名 の共通機能                                                    </summary>
        private FilePathConverter fileConv = new FilePathConverter();
        #endregion

        /// <summary>
        /// パラメータ名
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// Keys looked up in the parsed Parameter; the last three only set up the dialog's text
            /// and are optional.
            /// </summary>
            internal static string BaseScheduleId = "base_schedule_id";
            internal static string NewScheduleName = "new_schedule_name";
            internal static string Title = "title";
            internal static string Caption = "caption";
            internal static string CancelBtnText = "cancel_btn_text";
        }

        /// <summary>
        /// エラーコード
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// Codes carried by SignageWinException into CreateFailXml; the last two are chosen by
            /// Request's generic catch rather than thrown.
            /// </summary>
            internal static string NullBaseScheduleId = "NULL_BASE_SCHEDULE_ID";
            internal static string NullNewtScheduleName = "NULL_NEW_SCHEDULE_NAME";
            internal static string InvalidBaseScheduleId = "INVALID_BASE_SCHEDULE_ID";
            internal static string NotfoundItemInfo = "NOTFOUND_ITEM_INFO";
            internal static string FaildedRegScheduleInfo = "FAILED_REG_SCHEDULE_INFO";
            internal static string EmptySpace = "EMPTY_SPACE";
            internal static string LimitScheduleCount = "LIMIT_SCHEDULE_COUNT";
            internal static string AlreadyExistScheduleName = "ALREADY_EXIST_SCHEDULE_NAME";
            internal static string CancelledCopyScheduleData = "CANCELLED_COPY_SCHEDULE_DATA";
        }

        /// <summary>
        /// インターフェース名
        /// </summary>
        /// <returns></returns>
        public string GetInterfaceName()
        {
            // Name this handler answers to in browser requests.
            return "CopyScheduleDataIF.php";
        }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CopyScheduleData(RegContentFactory factory)
        {
            // The factory supplies every repository, the transaction and the XML parsing used
            // below.
            this.factory = factory;
        }
        /// <summary>
        /// Default construction uses a new RegContentFactory.
        /// </summary>
        public CopyScheduleData()
            : this(new RegContentFactory())
        {
            
        }

        /// <summary>
        /// キャンセル時は新規作成したスケジュールのフォルダのみ(コピー元スケジュールは含まない)を削除する
        /// コピーしたスケジュールIDは private int newScheduleId を使用して判断する事
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="responseXml"></param>
        /// <returns></returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Stays true unless one of the two catch blocks runs.
            var ret = true;
            try
            {

                Parameter p = new Parameter(parameters);

                // The dialog is created before validation, but it is only shown by the first task,
                // so a validation failure never displays it.
                ProgressBarDialog pbd = new ProgressBarDialog();
                // Both handlers are attached before either task starts, which the unchecked event
                // calls in executeCopy rely on.
                this.OnCopyComplete += pbd.ProgressChanged;
                this.OnTaskComplete += pbd.TaskComplete;

                pbd.StartPosition = FormStartPosition.CenterScreen;
                // ダイアログ表示前(Loadで進捗が0に戻る)に完了が届くと閉じられないため、表示を待ってからコピーする
                var shown = new ManualResetEventSlim();
                // Releases shown.Wait() in the copy task once the dialog is on screen.
                pbd.VisibleChanged += (s, e) => { if (pbd.Visible) shown.Set(); };

                // Stays 0 when base_schedule_id is present but empty, because TryParse is then
                // skipped and no error is raised.
                int scheduleId = 0;

                // Missing keys fail at once, with the raw parameter string as the error detail.
                if (!p.ContainsKey(ParameterName.BaseScheduleId))
                    throw new SignageWinException(ErrorCode.NullBaseScheduleId, parameters);
                if (!p.ContainsKey(ParameterName.NewScheduleName))
                    throw new SignageWinException(ErrorCode.NullNewtScheduleName, parameters);
                // Only a non-empty value that is not an Int32 is rejected, e.g. "12a"; "12" sets
                // scheduleId to 12.
                if (!string.IsNullOrEmpty(p[ParameterName.BaseScheduleId])
                    && !Int32.TryParse(p[ParameterName.BaseScheduleId], out scheduleId))
                    throw new SignageWinException(ErrorCode.InvalidBaseScheduleId, parameters);

                //!! 容量チェック !!!
                string rootPath = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, scheduleId.ToString());
                // The source schedule's folder must exist; its path is the error detail.
                if (!System.IO.Directory.Exists(rootPath))
                    throw new SignageWinException(ErrorCode.NotfoundItemInfo, rootPath);

                // The total file size of the source folder is the space the copy needs;
                // CheckDriveSpace receives it as a number and as text.
                long sum = fileOperator.GetDirectoryFileSize(new DirectoryInfo(rootPath));
                regChecker.CheckDriveSpace(sum, sum.ToString());

                var repository = factory.CreateRepository(typeof(Schedule)) as IRepository<Schedule>;
                // Everything executeCopy writes happens inside this transaction, and Commit is
                // reached only when both tasks complete without an exception.
                using (var transaction = factory.BeginTransaction())
                {
                    var sourceSchedule = repository.Find(scheduleId);
                    var scheduleName = p[ParameterName.NewScheduleName];
                    // Uses exact string.Equals, so a name that differs only in case is accepted.
                    if( repository.Any( s => s.Name.Equals(scheduleName ) ) )
                        throw new SignageWinException(ErrorCode.AlreadyExistScheduleName, parameters);
                    var maxSequenceNumber = 0;
                    // Up to 99 schedules are allowed: with 99 existing, the copy is refused.
                    var count = repository.Count();
                    if (count >= 99)
                        throw new SignageWinException(ErrorCode.LimitScheduleCount, parameters);
                    // Max is skipped when the table is empty, since Max throws on an empty
                    // sequence; the first schedule then gets number 1.
                    if (count > 0)
                        maxSequenceNumber = repository.ListAll().Max(s => s.SequenceNumber);
                    // Below 99 the next number is max + 1, e.g. 5 → 6. Once 99 is taken, the
                    // lowest unused number from 1 to 99 is used; First throws if none is free.
                    if (maxSequenceNumber >= 99)
                    {
                        Func<int, bool> multiUseCheck = i =>
                            repository.SingleOrDefault(s => s.SequenceNumber.Equals(i)) == null;
                        maxSequenceNumber = Enumerable.Range(1, 99).First(multiUseCheck);
                    }
                    else
                        maxSequenceNumber += 1;

                    // Each content raises one step (playlists in their own loop), plus one each
                    // for time tables, default setting and environment. With 4 contents, the max
                    // is 4 + 3 = 7.
                    pbd.ProgressBarMax = sourceSchedule.Contents.Count + 3;// 3 = スケジュール + 初期設定 + 環境設定
                    pbd.Title = p[ParameterName.Title];
                    pbd.CaptionMaxLen = 29;
                    // The browser may send the literal strings "null" or "undefined"; these are
                    // treated as absent. "${schedule}" is replaced with the source schedule's
                    // name.
                    if (p.ContainsKey(ParameterName.Caption)
                        && !string.IsNullOrEmpty(p[ParameterName.Caption])
                        && p[ParameterName.Caption] != "null"
                        && p[ParameterName.Caption] != "undefined")
                    {
                        string caption = p[ParameterName.Caption];
                        caption = caption.Replace("${schedule}", sourceSchedule.Name);
                        pbd.Caption = caption;
                    }
                    // Same filtering as the caption; otherwise the dialog keeps its own cancel
                    // text.
                    if (p.ContainsKey(ParameterName.CancelBtnText)
                        && !string.IsNullOrEmpty(p[ParameterName.CancelBtnText])
                        && p[ParameterName.CancelBtnText] != "null"
                        && p[ParameterName.CancelBtnText] != "undefined")
                    {
                        pbd.CancelBtnText = p[ParameterName.CancelBtnText];
                    }

                    // The first task runs ShowDialog on FormMain's UI thread through Invoke and
                    // blocks until the dialog closes. A Cancel result throws
                    // TaskCanceledException, which Invoke passes back, so the task faults.
                    Task<string>[] taskAry = { Task<string>.Factory.StartNew(() =>
                                    {
                                        FormMain.Instance.Invoke(new Action(() =>
                                        {
                                            if (pbd.ShowDialog() == DialogResult.Cancel)
                                            {
                                                throw new TaskCanceledException();
                                            }
                                        }));
                                        return "";
                                    }),
                                               Task<string>.Factory.StartNew(() =>
                                               {
                                                   // Waits for VisibleChanged so that the close sent by
                                                   // OnTaskComplete cannot arrive before the dialog is
                                                   // shown.
                                                   shown.Wait();
                                                   try
                                                   {
                                                       // Its result is the success XML that becomes
                                                       // responseXml.
                                                       return this.executeCopy(scheduleId, scheduleName, count, maxSequenceNumber, sourceSchedule);
                                                   }
                                                   catch
                                                   {
                                                       // Closing the dialog lets ShowDialog return in the
                                                       // first task, so WaitAll can finish; the rethrow
                                                       // faults this task.
                                                       OnTaskComplete(this, System.EventArgs.Empty);   // ダイアログを閉じる
                                                       throw;
                                                   }
                                               })};

                    try
                    {
                        // Exceptions from both tasks arrive wrapped in one AggregateException, so
                        // a SignageWinException thrown during the copy reaches the generic catch,
                        // not the SignageWinException catch.
                        Task.WaitAll(taskAry);
                    }
                    catch (AggregateException e)
                    {
                        // A cancel in either task wins over other failures; the type is matched by
                        // its simple name.
                        bool isTaskCanceled = false;
                        foreach (Exception ie in e.InnerExceptions)
                        {
                            if (ie.GetType().Name == "TaskCanceledException")
                                isTaskCanceled = true;
                        }
                        if (isTaskCanceled)
                        {
                            // Rethrown unwrapped, so the generic catch's type test selects
                            // CANCELLED_COPY_SCHEDULE_DATA.
                            throw new TaskCanceledException();
                        }
                        else
                        {
                            // Any other failure ends in FAILED_REG_SCHEDULE_INFO in the generic
                            // catch.
                            throw e;
                        }
                    }

                    transaction.Commit();
                    // The second task is the copy; its Result is its success XML.
                    responseXml = taskAry[1].Result;
                }


            }
            catch (SignageWinException e)
            {
                // Validation, space, name and count errors return their own codes; nothing has
                // been written yet.
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            catch (Exception e)
            {
                // キャンセル・失敗したコピーの行は戻されるため、フォルダも削除する
                if (newScheduleId > 0)
                {
                    // newScheduleId is positive only after executeCopy has saved the new schedule,
                    // so the folder removed here is that copy's, never the source's.
                    var rootPath = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, newScheduleId.ToString());
                    if (System.IO.Directory.Exists(rootPath))
                        Directory.Delete(rootPath, true);
                }
                ret = false;
                // Cancellation and every other failure are told apart only by the exception type.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e is TaskCanceledException ? ErrorCode.CancelledCopyScheduleData : ErrorCode.FaildedRegScheduleInfo);
            }
            // Logs both success and failure responses.
            logger.Debug(responseXml);
            return ret;
        }

        /// <summary>
        /// コピー実処理
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <param name="scheduleName"></param>
        /// <param name="count"></param>
        /// <param name="maxSequenceNumber"></param>
        /// <param name="sourceSchedule"></param>
        /// <returns></returns>
        string executeCopy(int scheduleId, string scheduleName, int count, int maxSequenceNumber, Schedule sourceSchedule)
        {
            var repository = factory.CreateRepository(typeof(Schedule)) as IRepository<Schedule>;    //  ここで repository を使い回すと Collection was modified エラーになる

            #region スケジュール
            // スケジュール
            Schedule sc = sourceSchedule.Clone() as Schedule;
            // The clone takes the new name and sequence number; its Contents are cleared because
            // each content is copied individually below.
            sc.Name = scheduleName;
            sc.SequenceNumber = maxSequenceNumber;
            sc.Contents = null;
            repository.Add(sc);
            repository.Save(true);
            // Save assigns the new Id, which Request also uses for folder cleanup if a later step
            // fails.
            newScheduleId = sc.Id;

            // フォルダー関連
            var scStorage = new ScheduleStorage(sourceSchedule.Id, null);
            // Copies the content and thumbnail files from the source schedule's folder to the new
            // schedule's folder.
            scStorage.CopyContentsAndThumbnailsTo(newScheduleId);
            #endregion

            // Source id → copy id. Playlist details, time table details and background music are
            // re-pointed through these maps.
            Dictionary<int, int> beforAfterContentId = new Dictionary<int, int>();
            Dictionary<int, int> beforAfterTimeTableId = new Dictionary<int, int>();

            #region content
            // Non-playlist contents go first, so every item a playlist refers to already has a
            // copy id; the empty PlayList branch defers playlists to the next loop.
            foreach (Content content in sourceSchedule.Contents)
            {
                try
                {
                    if (content is Audio)
                    {
                        this.CopyData<Audio>(content, newScheduleId, beforAfterContentId);
                        OnCopyComplete(this, System.EventArgs.Empty);
                    }
                    else if (content is Brightness)
                    {
                        this.CopyData<Brightness>(content, newScheduleId, beforAfterContentId);
                        OnCopyComplete(this, System.EventArgs.Empty);
                    }
                    else if (content is Persistences.Entities.Live)
                    {
                        this.CopyData<Persistences.Entities.Live>(content, newScheduleId, beforAfterContentId);
                        OnCopyComplete(this, System.EventArgs.Empty);
                    }
                    else if (content is Persistences.Entities.PlayList)
                    {
                    }
                    else if (content is Persistences.Entities.Power)
                    {
                        this.CopyData<Persistences.Entities.Power>(content, newScheduleId, beforAfterContentId);
                        OnCopyComplete(this, System.EventArgs.Empty);
                    }
                    else if (content is Still)
                    {
                        this.CopyData<Still>(content, newScheduleId, beforAfterContentId);
                        OnCopyComplete(this, System.EventArgs.Empty);
                    }
                    else if (content is Video)
                    {
                        this.CopyData<Video>(content, newScheduleId, beforAfterContentId);
                        OnCopyComplete(this, System.EventArgs.Empty);
                    }
                }
                catch (Exception e)
                {
                    // Logged, then rethrown so the copy task fails and the dialog is closed.
                    logger.Fatal(e);
                    throw;
                }
            }


            #region playlist
            var playListRep = factory.CreateRepository(typeof(PlayList)) as IRepository<PlayList>;
            var plRep = factory.CreateRepository(typeof(PlayListDetail)) as IRepository<PlayListDetail>;
            // Each playlist's header is saved first to get its new Id, then its details are cloned
            // to point at the copied content and the copied playlist.
            foreach (var playListContent in sourceSchedule.Contents.Where(ct => ct is PlayList))
            {
                PlayList pl = playListRep.Find(playListContent.Id);
                PlayList copyPl = pl.Clone() as PlayList;
                copyPl.PlayListDetails = null;
                copyPl.Id = 0;
                copyPl.Schedule = null;
                copyPl.ScheduleId = newScheduleId;
                playListRep.Add(copyPl);
                playListRep.Save(true);
                foreach (PlayListDetail original in pl.PlayListDetails)
                {
                    PlayListDetail copy = original.Clone() as PlayListDetail;
                    // Throws KeyNotFoundException if a detail refers to content that was not
                    // copied above.
                    copy.ContentId = beforAfterContentId[original.ContentId];
                    copy.Content = null;
                    copy.PlayListId = copyPl.Id;
                    copy.PlayList = null;
                    copy.Id = 0;  
                    copy.PictureEffect = null;
                    // The picture effect is referenced by id only; the copy shares the same effect
                    // row.
                    copy.PictureEffectId = original.PictureEffectId;
                    plRep.Add(copy);
                }
                plRep.Save(true);
                // The playlist's XML is written after its details are saved.
                CreateXml(copyPl, null);
                // Playlist ids also enter the content map, so time table details that refer to a
                // playlist find its copy.
                beforAfterContentId[pl.Id] = copyPl.Id;
                OnCopyComplete(this, System.EventArgs.Empty);
            }
            #endregion
            #endregion


            #region TIMETABLE
            var tableRep = factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
            var tableDetailRep = factory.CreateRepository(typeof(TimeTableDetail)) as IRepository<TimeTableDetail>;
            var shcTblRep = factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;
            // For each time table: clone and save it to get its Id, record the id pair, copy its
            // details, write its XML using the source's sequence number, then copy the schedule
            // links that use it.
            foreach (TimeTable timeTable in sourceSchedule.TimeTables)
            {
                TimeTable ct = timeTable.Clone() as TimeTable;
                ct.ScheduleId = newScheduleId;
                ct.Schedule = null;
                ct.TimeTableDetails = null;
                ct.ScheduleTimeTables = null;
                tableRep.Add(ct);
                tableRep.Save(true);
                beforAfterTimeTableId.Add(timeTable.Id, ct.Id);
                foreach (TimeTableDetail originalDtl in timeTable.TimeTableDetails)
                {
                    TimeTableDetail copyDtl = originalDtl.Clone() as TimeTableDetail;
                    copyDtl.TimeTable = null;
                    copyDtl.TimeTableId = ct.Id;
                    // Details without content keep a null ContentId; the others are re-pointed to
                    // the copied content or playlist.
                    if( originalDtl.ContentId != null ){
                        copyDtl.Content = null;
                    copyDtl.ContentId = beforAfterContentId[(int)originalDtl.ContentId];
                    }
                    copyDtl.PictureEffect = null;
                    copyDtl.ColorSetting = null;
                    tableDetailRep.Add(copyDtl);
                }
                CreateXml(ct, timeTable.SequenceNumber);
                tableDetailRep.Save(true);

                // Only links of the source schedule to this time table are copied, re-pointed to
                // the new schedule and the new time table.
                foreach (var stct in sourceSchedule.ScheduleTimeTables.Where(st => st.TimeTableId.Equals(timeTable.Id)))
                {
                    ScheduleTimeTable stctCopy = stct.Clone() as ScheduleTimeTable;
                    stctCopy.ScheduleId = newScheduleId;
                    stctCopy.TimeTableId = ct.Id;
                    stctCopy.Schedule = null;
                    stctCopy.TimeTable = null;
                    shcTblRep.Add(stctCopy);
                    // Each link gets its own XML file; CreateXml reads the week from its
                    // ScheduleExecute.
                    CreateXml(stctCopy, null);
                }
                shcTblRep.Save(true);
            }
            #endregion
            // One progress step covers all time tables together.
            OnCopyComplete(this, System.EventArgs.Empty);

            #region DefaultSetting
            var dsRep = factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
            // Single throws unless exactly one default setting exists for the source schedule id.
            var ds = dsRep.Single(ds2 => ds2.ScheduleId.Value.Equals(scheduleId));
            // Uses the second CopyData overload, which also writes the XML with sequence "01".
            this.CopyData<DefaultSetting>(ds, sc, beforAfterContentId);
            OnCopyComplete(this, System.EventArgs.Empty);
            #endregion

            #region Environment
            var evRep = factory.CreateRepository(typeof(Persistences.Entities.Environment)) as IRepository<Persistences.Entities.Environment>;
            // Like the default setting, exactly one environment row must exist for the source
            // schedule.
            var sourceEnv = evRep.Single(env => env.ScheduleId.Value.Equals(scheduleId));
            this.CopyData<Persistences.Entities.Environment>(sourceEnv, sc, beforAfterContentId);
            OnCopyComplete(this, System.EventArgs.Empty);
            #endregion

            // return value
            var scheduleIdEl = new XElement("schedule_id", newScheduleId);
            // Closes the dialog after the last step; the first task then returns.
            OnTaskComplete(this, new System.EventArgs());
            return ResponseWebIFXmlFactory.CreateSuccessXml(scheduleIdEl);
        }

        /// <summary>
        /// Content系のコピー処理
        /// </summary>
        /// <param name="sourceContent"></param>
        /// <param name="destinationScheduleId"></param>
        /// <param name="beforAfterContentId"></param>
        private void CopyData<T>(Content sourceContent, int destinationScheduleId, Dictionary<int, int> beforAfterContentId) where T : EntityBase
        {
            // Shared copy for content types: clone, attach to the new schedule, save, record the
            // id pair and write the XML.
            var repository = this.factory.CreateRepository(typeof(T)) as IRepository<T>;
            // dynamic lets the clone's members be set and Add(copy) bind to IRepository<T> at run
            // time.
            dynamic copy = sourceContent.Clone();
            copy.SetScheduleId(destinationScheduleId);
            copy.Schedule = null;
            // Id 0 makes Save create a new row; the new Id is read back into the map just after.
            copy.Id = 0;
            repository.Add(copy);
            repository.Save(true);
            beforAfterContentId[sourceContent.Id] = copy.Id;
            CreateXml(copy, null);

            // Audio and video also have a codec row keyed by the content id. It is found by the
            // source id and saved again under the copy's id.
            if (sourceContent is Audio || sourceContent is Video)
            {
                var codecRepository = factory.CreateRepository(typeof(Codec)) as IRepository<Codec>;
                var codec = codecRepository.Find(sourceContent.Id);
                var copyCodec = codec.Clone() as Codec;
                copyCodec.Id = copy.Id;
                copyCodec.Content = null;
                codecRepository.Add(copyCodec);
                codecRepository.Save(true);
            }
        }

        

        /// <summary>
        /// DefaultSetting、Environment系のコピー処理
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destinationSchedule"></param>
        /// <param name="beforAfterContentId"></param>
        private void CopyData<T>(T source, Schedule destinationSchedule, Dictionary<int, int> beforAfterContentId) where T : EntityBase
        {
            // Copy for single per-schedule settings, whose XML is written with sequence "01"
            // instead of through CreateXml.
            var repository = factory.CreateRepository(typeof(T)) as IRepository<T>;
            dynamic copy = source.Clone();
            copy.SetScheduleId(destinationSchedule.Id);
            // Background music points at a content, so it is re-pointed to the copied content; the
            // effect and colour navigation objects are cleared.
            if (source is DefaultSetting)
            {
                var ds = (copy as DefaultSetting);
                if (ds.BackGroundMusicId != null)
                {
                    ds.BackGroundMusicId = beforAfterContentId[(int)ds.BackGroundMusicId];
                    ds.BackGroundMusic = null;
                }
                ds.PictureEffect = null;
                ds.ColorSetting = null;
            }
            repository.Add(copy);
            repository.Save(true);

            // The XML is built from the saved copy, so it contains the ids assigned by Save.
            string body = XmlStringFactory.CreateXmlString(copy);
            XmlBase xmlBase = factory.CreateXmlBase(new System.IO.StringReader(body));
            var storage = Storage.CreateInstance(xmlBase, destinationSchedule.Id, "01");
            storage.CreateXml(body);
        }

        /// <summary>
        /// XMLファイル作成
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="seqNo"></param>
        void CreateXml(EntityBase entity, string seqNo)
        {
            // Builds the entity's XML body, parses it to choose the storage location, adjusts the
            // file path for some types, then writes the file.
            string body;
            body = XmlStringFactory.CreateXmlString(entity, entity.GetScheduleId());
            XmlBase xmlBase = factory.CreateXmlBase(new System.IO.StringReader(body));
            // The cast below assumes a WeekDay body comes from a ScheduleTimeTable, which is how
            // executeCopy calls it.
            if (xmlBase is WeekDay)
            {
                var dw = xmlBase as WeekDay;
                dw.SetWeekIdFromFileName(((ScheduleTimeTable)entity).ScheduleExecute);
            }
            var storage = Storage.CreateInstance(xmlBase, entity.GetScheduleId(), seqNo);
            // Playlist files go in the "playlist" directory, named after the entity name.
            if (entity is PlayList)
            {
                var fileName = entity.GetName();
                var dirName = fileConv.GetDirectoryName(storage.XmlFileFullPath, "playlist");
                storage.XmlFileFullPath = Path.Combine(dirName, fileName);
            }
            else if (entity is SignageWin.Persistences.Entities.Still && ((Still)entity).IsOriginal)
            {
                // still.png は still.info となる為、ファイル名だけ変更しディレクトリは再作成しない
                var fileName = Path.GetFileNameWithoutExtension(entity.GetName()) + ".info";
                // Only the file name changes here; the directory from the storage path is kept.
                storage.XmlFileFullPath = Path.Combine(Path.GetDirectoryName(storage.XmlFileFullPath), fileName);
            }
            // The file is written to the storage path, changed above for playlists and original
            // stills.
            storage.CreateXml(body);
        }
    }
}
