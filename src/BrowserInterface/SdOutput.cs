/*
 * Exports one schedule to a writable folder, usually an SD card, for each selected projector,
 * while a modal progress dialog runs. The constructor checks the output path and decides whether
 * it is a removable drive root; if so, files go straight under it, otherwise into one subfolder
 * per device name. Execute runs inside one repository transaction: it records an output and its
 * per-projector details, checks path lengths, then for each projector starts two tasks (the dialog
 * on the UI thread, and the copy and serialization work) and waits for both. The worker waits
 * until the dialog is visible, and cancelling the dialog cancels a shared token that CopyFile
 * checks after each buffer. The transaction is committed only after every projector has finished.
 */
using log4net;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Reflection;
using System.Configuration;
using System.Windows.Forms;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using Schedule = SignageWin.Persistences.Entities.Schedule;
using SignageWin.Persistences.Xml.Contents;
using SignageWin.Persistences.Xml;
using SignageWin.Repositories;
using SignageWin.Persistences.Xml.Common;
using System.Threading.Tasks;
using SignageWin.Exceptions;
using System.Threading;
using System.Linq;
using System.Text;
using SignageWin.BrowserInterface.Common;
using SignageWin.Persistences.Xml.Setup;
using SignageWin.Utilities;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// SDカード出力処理を行います。
    /// </summary>
    class SdOutput : AbstractOutput
    {
        /// <summary>
        /// Logger for the class; CopyFile uses it to log each copy and any cancelled copy.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Base output folder taken from the OutputPath parameter; each projector's destination is
        /// built under it.
        /// </summary>
        private string destinationRoot;
        /// <summary>
        /// True only when the output path is itself the root of a removable logical drive; then
        /// every projector's files go straight under that root instead of a per-device subfolder.
        /// </summary>
        private Boolean SelectedRemovableDiskRoot;
        
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="parameter">出力条件を保持するParameterオブジェクトです。</param>
        /// <param name="factory">リポジトリのファクトリーオブジェクトです。</param>
        public SdOutput(Parameter parameter, RegContentFactory factory) : base(parameter, factory)
        {
            // The output path must be present and must already exist as a directory; otherwise
            // construction fails with InvalidOutputPath and the raw parameter value.
            if (!parameter.ContainsKey(OutputScheduleData.ParameterName.OutputPath) || !Directory.Exists(parameter[OutputScheduleData.ParameterName.OutputPath]))
            {
                throw new SignageWinException(OutputScheduleData.ErrorCode.InvalidOutputPath, parameter.OriginalValue);
            }

            // GetLogicalDrives returns root strings such as "E:\", so only an exact root string
            // matches. For example "E:\" on a removable drive sets the flag, while "E:\export" or
            // "E:" does not.
            String[] drives = Directory.GetLogicalDrives();
            if(drives.Any(d => d.Equals(parameter[OutputScheduleData.ParameterName.OutputPath]) && new DriveInfo(parameter[OutputScheduleData.ParameterName.OutputPath]).DriveType == DriveType.Removable))
            { 
                SelectedRemovableDiskRoot = true;
            }
            
            destinationRoot = parameter[OutputScheduleData.ParameterName.OutputPath];
        }

        /// <summary>
        /// 出力処理を実行します。
        /// </summary>
        internal override void Execute()
        {
            // Subscribes the dialog's ProgressChanged and TaskComplete handlers to this output's
            // completion events before any work starts.
            var fileOperator = new FileOperator();
            var pbd = new ProgressBarDialog();
            pbd.StartPosition = FormStartPosition.CenterScreen;
            OnOutputComplete += new OutputCompleteEventHandler(pbd.ProgressChanged);
            OnTaskComplete += new TaskCompleteEventHandler(pbd.TaskComplete);
            // Everything below uses repositories from this transaction. Commit is reached only
            // after the loop ends without an exception, so a cancel or an error leaves the using
            // block without committing.
            using (var transaction = Factory.BeginTransaction())
            {
                var outputRepos = Factory.CreateRepository(typeof(Output)) as IRepository<Output>;
                var outputDetailRepos = Factory.CreateRepository(typeof(OutputDetail)) as IRepository<OutputDetail>;
                var equipmentRepos = Factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;
                var scheduleRepos = Factory.CreateRepository(typeof(Schedule)) as IRepository<Schedule>;

                Output output = null;
                // Reuses the most recent output whose EndFlag is false. A new "SD" output row is
                // saved only when none is open, so the detail rows below always point to an
                // unfinished output.
                if (outputRepos.Any(o => !o.EndFlag))
                {
                    output = outputRepos.Last(o => !o.EndFlag);
                }
                else
                {
                    output = new Output { OutputMethod = "SD", ScheduleId = ScheduleId };
                    outputRepos.Add(output);
                    outputRepos.Save(true);
                }

                // Adds one detail row per projector with status None. Duplicate projector ids give
                // duplicate rows.
                foreach (int eid in ProjectorIds)
                {
                    outputDetailRepos.Add(new OutputDetail { EquipmentId = eid, OutputId = output.Id, Status = OutputStatus.None });
                }
                outputDetailRepos.Save(true);

                int outputNo = 0;
                // If the start number is not a valid integer, TryParse leaves outputNo at 0. For
                // example "1" with an overall count of "3" produces "(1/3)" for the first
                // projector, then "(2/3)".
                int.TryParse(ProgressBarOutputStartNo, out outputNo);

                var schedule = scheduleRepos.Find(ScheduleId);

                //プロジェクタの数だけ出力先パスの確認
                if (SelectedRemovableDiskRoot)
                {
                    CheckOutputFilePathLength(schedule, destinationRoot);
                }
                else
                {
                    foreach (int eid in ProjectorIds)
                    {
                        var equipment = equipmentRepos.Find(eid);
                        String outputPath = Path.Combine(destinationRoot, equipment.DeviceName);
                        CheckOutputFilePathLength(schedule, outputPath);
                    }                    
                }

                //キャンセルのイベント
                var tokenSource = new CancellationTokenSource();
                // One token is shared by every projector's dialog and worker. After a cancel, the
                // waits below throw at once.
                var token = tokenSource.Token;
                // ダイアログ表示前に完了・エラー通知が届くとShowDialogが閉じなくなるため、表示を待ってから出力する
                var shown = new ManualResetEventSlim();
                // The handler stays attached for the whole loop, and each projector resets the
                // event, so each dialog shown sets it again.
                pbd.VisibleChanged += (s, e) => { if (pbd.Visible) shown.Set(); };
                for (var i = 0; i < ProjectorIds.Count(); i++)
                {
                    var projectorId = ProjectorIds[i];
                    var equipment = equipmentRepos.Find(projectorId);
                    string destinationPath;

                    //出力状態を出力中に変更
                    var outputDetail = outputDetailRepos.Last(detail => detail.EquipmentId.Equals(projectorId) && !detail.Output.EndFlag);
                    outputDetail.Status = OutputStatus.Transfering;
                    outputDetailRepos.Save(true);

                    // The maximum is the content count plus 5 because the worker reports progress
                    // once after clearing the destination, once per content, and once each after
                    // time tables, schedule time tables, the default setting and the environment.
                    // For example, 4 contents give a maximum of 9.
                    pbd.ProgressBarMax = schedule.Contents.Count + 5; //テンポラリファイルコピー、Schedule.xml、Advertisement.xml、DefaultSetting.xml、Environment.xmlの分を足し合わせておく
                    pbd.Title = ProgressBarTitle;

                    // ProgressBarCaption must contain "${proceeding}". The text before it becomes
                    // the caption, with line-break tags turned into newlines and the device name
                    // filled in; the rest becomes the counter text.
                    int index = ProgressBarCaption.IndexOf("${proceeding}");
                    string caption = ProgressBarCaption.Substring(0, index);
                    string proceedingText = ProgressBarCaption.Substring(index);
                    caption = caption.Replace("<br />", "\n");
                    caption = caption.Replace("${device_name}", equipment.DeviceName);
                    proceedingText = proceedingText.Replace("${proceeding}", "(" + outputNo.ToString() + "/" + ProgressBarAllOutputCnt + ")");
                    outputNo++;
                    pbd.Caption = caption;
                    pbd.ProceedingText = proceedingText;
                    pbd.CancelBtnText = ProgressBarCancelBtnText;

                    Action progressBar = () =>
                    {
                        // ShowDialog runs on the main form's thread through Invoke, so this task
                        // stays blocked until the dialog closes. A Cancel result cancels the
                        // shared token, which stops the worker's waits and copies.
                        FormMain.Instance.Invoke((Action)(() =>
                        {
                            if (pbd.ShowDialog(FormMain.Instance).Equals(DialogResult.Cancel))
                            {
                                //キャンセルのイベントを伝達
                                tokenSource.Cancel();
                            }
                        }));
                    };

                    try
                    {
                        // The write check runs before any task starts. Its error code depends on
                        // whether the target is a removable root, and an over-long path is
                        // reported as TooLongOutputFilePath.
                        if (!DirectoryUtil.CanWrite(destinationRoot))
                        {
                            if (SelectedRemovableDiskRoot)
                            {
                                throw new SignageWinException(OutputScheduleData.ErrorCode.PermissionDeniedRemovableMedia, destinationRoot);
                            }
                            else
                            {
                                throw new SignageWinException(OutputScheduleData.ErrorCode.PermissionDenied, destinationRoot);
                            }
                        }
                    }
                    catch (PathTooLongException e)
                    {
                        throw new SignageWinException(OutputScheduleData.ErrorCode.TooLongOutputFilePath, e.Message);
                    }

                    // Clears the signal from the previous projector's dialog so this worker waits
                    // for the new dialog to appear.
                    shown.Reset();
                    // The first task shows the dialog and the second does the export. Both are
                    // started with the shared token, and the worker also waits on it.
                    var tasks = new[] { 
                        // ProgressBar ダイアログ表示
                        Task.Factory.StartNew(progressBar),
                        // 出力処理
                        Task.Factory.StartNew(() =>
                        {
                            // Blocks until the dialog is visible, so completion or error notices
                            // cannot reach the dialog before ShowDialog is running.
                            shown.Wait(token);
                            try
                            {
                                // 出力先パスを決定
                                if (SelectedRemovableDiskRoot)
                                {
                                    destinationPath = Path.Combine(destinationRoot, Storage.RelativePath);
                                }
                                else
                                {
                                    destinationPath = Path.Combine(destinationRoot, equipment.DeviceName, Storage.RelativePath);
                                }

                                //空き容量確認、上書き
                                try
                                {
                                    // Any earlier export in the destination is deleted with all
                                    // its contents before the space check. Any failure here is
                                    // reported as FaildDelOutputPath.
                                    if (Directory.Exists(destinationPath))
                                    {
                                        Directory.Delete(destinationPath, true);
                                    }
                                    OutputComplete(null);
                                }
                                catch (Exception e)
                                {
                                    throw new SignageWinException(OutputScheduleData.ErrorCode.FaildDelOutputPath, e.Message);
                                }
                                
                                string sourcePath = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, ScheduleId.ToString());

                                // Compares the free space with the size of this schedule's storage
                                // folder, after the old export has been removed.
                                CheckDriveSpace(sourcePath, destinationPath, destinationPath);

                                InitialData.Deploy(destinationPath);

                                //SchedulerId のファイルをtmpフォルダに出力
                                string schedulerIdPath = SignagePath.Combine(destinationPath, ConfigurationManager.AppSettings["ExportScheduleInfoFilePath"]);
                                var schedulerDirectoryPath = Path.GetDirectoryName(schedulerIdPath);
                                if (!Directory.Exists(schedulerDirectoryPath))
                                {
                                    Directory.CreateDirectory(schedulerDirectoryPath);
                                }
                                File.WriteAllText(schedulerIdPath, ScheduleId.ToString());

                                // Each content is turned into an XML string and parsed back into
                                // its XML object. Its file references are rewritten with
                                // ConvertToProjectorUrl, and the object is serialized under the
                                // destination, with one progress step per content.
                                foreach (var content in schedule.Contents)
                                {
                                    string xmlString = ContentsXmlStringFactory.CreateXmlString(content, ScheduleId);

                                    // シリアライズに耐えうるか確認
                                    var xmlBase = Factory.CreateXmlBase(new StringReader(xmlString));

                                    // ファイルを出力
                                    if (content is Persistences.Entities.Audio || content is Persistences.Entities.Still || content is Persistences.Entities.Video)
                                    {
                                        // Audio, Still and Video contents copy their media file to
                                        // the converted URL under the destination, creating the
                                        // folder first. Each copy waits on the token, so a cancel
                                        // stops the loop.
                                        ContentsBase cb = xmlBase as ContentsBase;

                                        // ファイルをコピー
                                        string filePath = SignagePath.Combine(destinationPath, ConvertToProjectorUrl(cb.Url));

                                        // 出力パスが存在しない場合作成する
                                        if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                                        }

                                        CopyFile(SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, cb.Url), filePath, token).Wait(token);

                                        // Stills also copy their thumbnail file. Audio and video
                                        // also copy a ".cod" file from the schedule's codec/type
                                        // folder into codec/type under the destination.
                                        if (content is Persistences.Entities.Still)
                                        {
                                            CopyFile(SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, cb.Thumbnail), SignagePath.Combine(destinationPath, ConvertToProjectorUrl(cb.Thumbnail)), token).Wait(token);
                                        }
                                        // codecフォルダにファイルをコピー
                                        if (content is Persistences.Entities.Audio || content is Persistences.Entities.Video)
                                        {
                                            var codecPath = SignagePath.Combine(destinationPath, "codec", content.GetTypeString());

                                            // 出力パスが存在しない場合作成する
                                            if (!Directory.Exists(codecPath))
                                            {
                                                Directory.CreateDirectory(codecPath);
                                            }
                                            CopyFile(SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, content.ScheduleId.ToString(), "codec", content.GetTypeString(), Path.GetFileName(content.GetFileName()) + ".cod") // original
                                                    , SignagePath.Combine(codecPath, Path.GetFileName(content.GetFileName()) + ".cod"), token).Wait(token); // export
                                        }

                                        // URLs are converted only after the copies, because the
                                        // copies still need the original storage-relative URLs to
                                        // find the source files.
                                        cb.Url = ConvertToProjectorUrl(cb.Url);
                                        cb.Thumbnail = ConvertToProjectorUrl(cb.Thumbnail);
                                    }
                                    else if (content is Persistences.Entities.Brightness)
                                    {
                                        Persistences.Xml.Contents.Brightness b = xmlBase as Persistences.Xml.Contents.Brightness;
                                        b.Thumbnail = ConvertToProjectorUrl(b.Thumbnail);
                                    }
                                    else if (content is Persistences.Entities.Live)
                                    {
                                        Persistences.Xml.Contents.Live l = xmlBase as Persistences.Xml.Contents.Live;
                                        l.Thumbnail = ConvertToProjectorUrl(l.Thumbnail);
                                    }
                                    else if (content is Persistences.Entities.PlayList)
                                    {
                                        var playList = xmlBase as Persistences.Xml.Contents.PlayList;
                                        // Each playlist item's ItemInfo is rewritten to a
                                        // projector URL; the referenced files are not copied here.
                                        foreach (Item item in playList.ItemList.Items)
                                        {
                                            item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                                        }
                                    }
                                    else if (content is Persistences.Entities.Power)
                                    {
                                        Persistences.Xml.Contents.Power power = xmlBase as Persistences.Xml.Contents.Power;
                                        power.Thumbnail = ConvertToProjectorUrl(power.Thumbnail);
                                    }

                                    Serialize(destinationPath, content, xmlBase);
                                    // After a playlist is serialized, its XML file is reloaded
                                    // from the destination. The serialized id node is dropped when
                                    // its Value is null or empty, and if the playlist's stored
                                    // original XML has a /playlist/id node, that node is imported
                                    // and appended, then the file is saved again.
                                    if (content is Persistences.Entities.PlayList)
                                    {
                                        // export xml for Id attr.
                                        var repos = Factory.CreateRepository(typeof(Persistences.Entities.PlayList)) as IRepository<Persistences.Entities.PlayList>;
                                        var playlist = repos.Single(pl => pl.Id.Equals(content.Id));
                                        var xdoc = new XmlDocument();
                                        var xmlPath = SignagePath.Combine(destinationPath, ConvertToProjectorUrl(content.GetXmlFilePath()));
                                        xdoc.Load(xmlPath);
                                        // This line reads the serialized file and expects a
                                        // /playlist/id node in it.
                                        if (string.IsNullOrEmpty(xdoc.SelectSingleNode("/playlist/id").Value))
                                        {
                                            var element = xdoc.DocumentElement;
                                            element.RemoveChild(element.SelectSingleNode("/playlist/id"));
                                            xdoc.Save(xmlPath);
                                        }

                                        if (!string.IsNullOrEmpty(playlist.OriginalXml))
                                        {
                                            var originalXmlDoc = new XmlDocument();
                                            originalXmlDoc.LoadXml(playlist.OriginalXml);
                                            if (originalXmlDoc.SelectSingleNode("/playlist/id") != null)
                                            {
                                                var node = xdoc.ImportNode(originalXmlDoc.SelectSingleNode("/playlist/id"), true);
                                                xdoc.DocumentElement.AppendChild(node);
                                                xdoc.Save(xmlPath);
                                            }
                                        }
                                    }
                                    OutputComplete(null);
                                }

                                // Builds each time table's day XML with id 0. Blank items get a
                                // null ItemInfo, and all others get a projector URL, in the audio,
                                // brightness, item and power lists.
                                foreach (var timeTable in schedule.TimeTables)
                                {
                                    // 曜日毎のエンティティを取得し、Xmlを作成する
                                    var timeTableXmlString = XmlStringFactory.CreateXmlString(timeTable, 0);

                                    // シリアライズに耐えうるか確認
                                    var day = Factory.CreateXmlBase(new StringReader(timeTableXmlString)) as Persistences.Xml.Day;

                                    foreach (DayItem item in day.AudioList.Items)
                                    {
                                        if (item.Type.Equals("blank"))
                                        {
                                            item.ItemInfo = null;
                                            continue;
                                        }
                                        item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                                    }
                                    foreach (DayItem item in day.BrightnessList.Items)
                                    {
                                        if (item.Type.Equals("blank"))
                                        {
                                            item.ItemInfo = null;
                                            continue;
                                        }
                                        item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                                    }
                                    foreach (DayItem item in day.ItemList.Items)
                                    {
                                        if (item.Type.Equals("blank"))
                                        {
                                            item.ItemInfo = null;
                                            continue;
                                        }
                                        item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                                    }
                                    foreach (DayItem item in day.PowerList.Items)
                                    {
                                        if (item.Type.Equals("blank"))
                                        {
                                            item.ItemInfo = null;
                                            continue;
                                        }
                                        item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                                    }
                                    Serialize(destinationPath, timeTable, day);

                                    var repos = Factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                                    var ttable = repos.Single(tt => tt.Id.Equals(timeTable.Id));
                                    // When the stored time table has original XML containing
                                    // /day/multi_manager_list, that node is copied into the day
                                    // file just written and the file is saved again.
                                    if (!string.IsNullOrEmpty(ttable.OriginalXml))
                                    {
                                        var originalXmlDoc = new XmlDocument();
                                        var day_xmlpath = SignagePath.Combine(destinationPath, ConvertToProjectorUrl(timeTable.GetXmlFilePath()));
                                        originalXmlDoc.Load(day_xmlpath);
                                        var xdoc = new XmlDocument();
                                        xdoc.LoadXml(ttable.OriginalXml);
                                        if (xdoc.SelectSingleNode("/day/multi_manager_list") != null)
                                        {
                                            var node = originalXmlDoc.ImportNode(xdoc.SelectSingleNode("/day/multi_manager_list"), true);
                                            originalXmlDoc.DocumentElement.AppendChild(node);
                                            originalXmlDoc.Save(day_xmlpath);
                                        }
                                    }

                                }
                                // One progress step covers all time tables together, matching one
                                // of the five extra steps counted in ProgressBarMax.
                                OutputComplete(null);

                                foreach (ScheduleTimeTable st in schedule.ScheduleTimeTables)
                                {
                                    // 曜日毎のエンティティを取得し、Xmlを作成する
                                    var scheduleTimeTableXmlString = XmlStringFactory.CreateXmlString(st, 0);

                                    // シリアライズに耐えうるか確認
                                    dynamic day = Factory.CreateXmlBase(new StringReader(scheduleTimeTableXmlString));
                                    day.ItemInfo = ConvertToProjectorUrl(day.ItemInfo);

                                    Serialize(destinationPath, st, day);
                                }
                                OutputComplete(null);

                                var defaultRepository = Factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
                                // Single requires exactly one default setting for this schedule,
                                // and ScheduleId.Value throws for rows whose ScheduleId is null.
                                var defaultSetting = defaultRepository.Single(ds => ds.ScheduleId.Value.Equals(ScheduleId));
                                var defaultXmlString = XmlStringFactory.CreateXmlString(defaultSetting, ScheduleId);
                                var defaultEntity = Factory.CreateXmlBase(new StringReader(defaultXmlString)) as Default;
                                // Background music is optional, so its URL is converted only when
                                // it is present.
                                if (defaultEntity.BackMiusic != null)
                                {
                                    defaultEntity.BackMiusic.Url = ConvertToProjectorUrl(defaultEntity.BackMiusic.Url);
                                }

                                Serialize(destinationPath, defaultSetting, defaultEntity);
                                OutputComplete(null);

                                var environmentRepository = Factory.CreateRepository(typeof(Persistences.Entities.Environment)) as IRepository<Persistences.Entities.Environment>;
                                var environment = environmentRepository.Single(env => env.ScheduleId.Value.Equals(ScheduleId));
                                var environmentXmlString = XmlStringFactory.CreateXmlString(environment, ScheduleId);
                                var environmentEntity = Factory.CreateXmlBase(new StringReader(environmentXmlString));

                                Serialize(destinationPath, environment, environmentEntity);
                                OutputComplete(null);

                                // Reports completion for this projector, after all five extra
                                // progress steps.
                                TaskComplete(null);
                            }
                            catch (Exception e) when (!(e is OperationCanceledException))
                            {
                                FormMain.Instance.Invoke((Action)(() =>
                                {
                                    // ダイアログを閉じる
                                    pbd.TaskComplete(this, EventArgs.Empty);
                                }));
                                if (e is SignageWinException) throw;
                                throw new SignageWinException(OutputScheduleData.ErrorCode.NotFoundItemFile, e.Message);
                            }
                        }, token)                     
                    };

                    //終了通知
                    try
                    {
                        // Waits for both the dialog task and the worker. If the token is cancelled
                        // during the wait, an OperationCanceledException is thrown instead of an
                        // AggregateException.
                        Task.WaitAll(tasks, token);
                    }
                    catch (AggregateException ae)
                    {
                        bool isTaskCanceled = false;
                        // A SignageWinException from either task is rethrown as is. Otherwise, any
                        // inner TaskCanceledException, matched by type name, becomes a
                        // TaskCanceledException carrying the projector id, and any other failure
                        // rethrows the aggregate.
                        foreach (var e in ae.InnerExceptions)
                        {
                            //キャンセルされたら
                            if (e.GetType().Name == "TaskCanceledException")
                            {
                                isTaskCanceled = true;
                            }
                            //SignageWinExceptionが出たらメッセージ表示
                            if (e is SignageWinException)
                            {
                                throw e;
                            }
                        }
                        if (isTaskCanceled) { throw new TaskCanceledException(projectorId.ToString()); }
                        throw ae;
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancel seen by WaitAll itself is reported the same way, with the
                        // projector id as the message.
                        throw new TaskCanceledException(projectorId.ToString());
                    }

                    // 出力状態を出力完了に変更
                    outputDetail.Status = OutputStatus.Done;
                    outputDetailRepos.Save(true);

                    // SD出力完了した以下のProjectorをScheduleと関連付ける
                    equipment.ScheduleId = ScheduleId;
                    equipmentRepos.Save(true);
                }

                //出力完了後、テンプファイル削除
                string tmpDirectory = SignagePath.Combine(Storage.SignageExeRoot, "tmp", "output");
                if (Directory.Exists(tmpDirectory))
                {
                    Directory.Delete(tmpDirectory, true);
                }
                transaction.Commit();
            }            
        }
    
        /// <summary>
        /// エンティティを引数で指定したパスにシリアライズします。
        /// </summary>
        /// <param name="destinationRoot">シリアライズ先のベースパス</param>
        /// <param name="entity">エンティティ</param>
        /// <param name="xmlBase">XmlBaseオブジェクト</param>
        private void Serialize(string destinationRoot, EntityBase entity, XmlBase xmlBase)
        {
            // Writes UTF-8 without a byte order mark, with indentation.
            var encode = new UTF8Encoding(false);
            var settings = new XmlWriterSettings();
            settings.Indent = true;

            // The target path comes from the entity's own XML file path converted to a projector
            // URL, under the given base folder. The parent directory is created when needed.
            var xmlPath = ConvertToProjectorUrl(entity.GetXmlFilePath());
            var destinationPath = SignagePath.Combine(destinationRoot, xmlPath);

            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            }

            // The file is created or overwritten. Disposing the writers in this order flushes the
            // XML writer into the stream before the stream closes.
            using (StreamWriter stream = new StreamWriter(destinationPath, false, encode))
            using (XmlWriter xw = XmlWriter.Create(stream, settings))
            {
                //XMLシリアライザを作成する
                XmlSerializer xs = new XmlSerializer(xmlBase.GetType());
                // Adding an empty prefix and namespace stops the serializer from writing the
                // default xsi and xsd namespace declarations on the root element.
                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                xsn.Add(string.Empty, string.Empty);
                ////XMLファイルに書き込む
                ////書き込むファイルを開く（UTF-8 BOM無し）
                ////シリアル化し、XMLファイルに保存する
                xs.Serialize(xw, xmlBase, xsn);
            }
        }

        /// <summary>
        /// 出力先ドライブの空き容量を確認します。
        /// </summary>
        /// <param name="sourceDirPath">出力元フォルダのパス</param>
        /// <param name="destDirPath">出力先フォルダのパス</param>
        /// <param name="errorMessage">容量不足時のエラーメッセージ</param>
        private void CheckDriveSpace(string sourceDirPath, string destDirPath, string errorMessage)
        {
            FileOperator fileOperator = new FileOperator();
            // The source size is the total of files under the schedule's storage folder.
            long sourceSize = fileOperator.GetDirectoryFileSize(new DirectoryInfo(sourceDirPath));
            DirectoryInfo destDir = new DirectoryInfo(destDirPath);
            DriveInfo driveInf = new DriveInfo(destDir.Root.ToString());
            long destDriveSize;

            if (driveInf.IsReady)
            {
                // Free space must be strictly greater than the source size plus 98304 bytes. For
                // example, a 1,000,000 byte source needs more than 1,098,304 bytes free.
                destDriveSize = driveInf.TotalFreeSpace;
                if (destDriveSize <= (sourceSize + 98304L))
                {
                    throw new SignageWinException(OutputScheduleData.ErrorCode.ShortOfSpace, errorMessage);
                }
            }
            else
            {
                // A drive that is not ready is reported as ShortOfSpace, with the same message as
                // a real shortage.
                throw new SignageWinException(OutputScheduleData.ErrorCode.ShortOfSpace, errorMessage);
            }
        }


        /// <summary>
        /// 出力先のパスが長すぎないかをチェックします。
        /// 1件でも長すぎる場合は例外を送出します。
        /// </summary>
        /// <param name="schedule">チェック対象のスケジュール</param>
        /// <param name="destinationRoot">出力先のベースパス</param>
        private void CheckOutputFilePathLength(Schedule schedule, string destinationRoot)
        {
            // Each content's information XML path is combined with the base and
            // Storage.RelativePath and compared with 247 characters. The first content over the
            // limit is named in the error message.
            if (schedule.Contents.Any(c => SignagePath.Combine(destinationRoot, Storage.RelativePath, c.GetInformationXmlPath()).Length > 247))
            {
                throw new SignageWinException(OutputScheduleData.ErrorCode.TooLongOutputFilePath, "長すぎるパス:" + 
                                               Path.Combine(destinationRoot, Storage.RelativePath, schedule.Contents.First(c => SignagePath.Combine(destinationRoot, Storage.RelativePath, c.GetInformationXmlPath()).Length > 247).GetInformationXmlPath()));
            }            
        }

        /// <summary>
        /// 指定したファイルをコピーします。
        /// </summary>
        /// <param name="Source">コピー元のパス</param>
        /// <param name="Destination">コピー先のパス</param>
        /// <param name="token">キャンセル通知用のトークン</param>
        /// <param name="PreserveTimestamp">タイムスタンプを引き継ぐかどうか</param>
        /// <param name="Overwrite">上書きするかどうか</param>
        async Task CopyFile(String Source, String Destination, CancellationToken token, bool PreserveTimestamp = true, bool Overwrite = true)
        {
            // 1fileはFileCopyStreamBufferSize毎にcopyされる。
            logger.DebugFormat("Copy {0} -> {1}", Source, Destination);

            // These values are used only when PreserveTimestamp is true; they are read from the
            // source before it is opened.
            var createdAt = DateTime.MinValue;
            var modifiedAt = DateTime.MinValue;
            var accessedAt = DateTime.MinValue;
            if (PreserveTimestamp)
            {
                createdAt = System.IO.File.GetCreationTime(Source);
                modifiedAt = System.IO.File.GetLastWriteTime(Source);
                accessedAt = System.IO.File.GetLastAccessTime(Source);
            }

            using (var src = new FileStream(Source, FileMode.Open, FileAccess.Read))
            {
                // FileMode.Create truncates an existing destination, so a copy always overwrites.
                // The Overwrite parameter is not read in this method.
                using (var dst = new FileStream(Destination, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true))
                {
                    // The buffer size comes from the FileCopyStreamBufferSize app setting; a
                    // missing or non-numeric value makes int.Parse throw.
                    var bufferSize = int.Parse(ConfigurationManager.AppSettings["FileCopyStreamBufferSize"]);
                    var buffer = new byte[bufferSize];
                    int readCount;
                    while ((readCount = await src.ReadAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        await dst.WriteAsync(buffer, 0, readCount);
                        // Cancellation is checked only after each buffer is written, so a cancel
                        // takes effect at the next buffer boundary and can leave a partly written
                        // destination file.
                        if (token.IsCancellationRequested)
                        {
                            logger.Info("Copy canceled. : " + Source);
                            throw new TaskCanceledException();
                        }
                    }
                }

                // Timestamps are applied after the destination stream has been disposed, so its
                // final flush and close cannot change the restored write time.
                if (PreserveTimestamp)
                {
                    System.IO.File.SetCreationTime(Destination, createdAt);
                    System.IO.File.SetLastWriteTime(Destination, modifiedAt);
                    System.IO.File.SetLastAccessTime(Destination, accessedAt);
                }
            }
        }
    }
}
