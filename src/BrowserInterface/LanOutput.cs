/*
 * Sends one schedule to a set of projectors over the LAN. Execute first records an output row with
 * one detail row per projector, checks credentials, frame rates and live projector state, and
 * gathers every media file and rewritten schedule XML into TarContent entries. A modal progress
 * dialog runs on the main form's thread. One background task writes the tar files into a temp
 * folder, and one task per projector waits for them, checks the projector's state again and
 * uploads every tar through multipart HTTP posts. The tasks report back through a lock-guarded
 * list and a shared cancellation token, and OutputDateTime ties the written tar names to the
 * upload file filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;
using SharpCompress.Writers;
using SignageWin.BrowserInterface.Common;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    //OutputするクラスにAbstractOutput継承
    class LanOutput: AbstractOutput
    {
        /// <summary>
        /// One logger for the class, named after the declaring type and shared by every instance
        /// and background task.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read from app settings on every access; a missing key makes long.Parse throw
        /// ArgumentNullException and a non-numeric value throws FormatException.
        /// </summary>
        internal static long TarLimitSize => long.Parse(ConfigurationManager.AppSettings["LimitTarFileSize"]);
        /// <summary>
        /// The same prefix builds the tar names in GetTarFileName and the search pattern in
        /// OutputToLan, so both always look for the same files.
        /// </summary>
        internal static string TarFilePrefix => ConfigurationManager.AppSettings["PrefixTarFileName"];
        /// <summary>
        /// Shared staging folder for the finished tars; the tar task empties it before writing, and
        /// OutputToLan uploads from it.
        /// </summary>
        internal static string TarFileTempOutputPath => System.IO.Path.Combine(Storage.SignageExeRoot, "tmp", "transfer");


        /// <summary>
        /// Fixed when the instance is created, to the second, and used for every tar name, for the
        /// archive split and for the upload filter, so all parts of one run carry the same 14-digit
        /// stamp.
        /// </summary>
        DateTime OutputDateTime = DateTime.Now;
        private List<TarArchive> TarArchives = new List<TarArchive>();
        /// <summary>
        /// Set to None in the constructor and handed to Utf8TarWriter, so the tars are written as
        /// plain, uncompressed archives.
        /// </summary>
        private SharpCompress.Common.CompressionType CompressionInfo;
        /// <summary>
        /// Reassigned by each using block in CreateTarArchive and disposed there, one archive at a
        /// time.
        /// </summary>
        private Stream stream = null;
        public LanOutput(Parameter parameter, RegContentFactory factory) : base(parameter, factory)
        {
            CompressionInfo = SharpCompress.Common.CompressionType.None;
        }

        /// <summary>
        /// The parts are numbered from 1 and padded to two digits, so part 3 of 12 ends in
        /// "_03_12.tar"; a count of 100 or more gets three digits.
        /// </summary>
        private string GetTarFileName(int seq, int totalCount)
        {
            return $"{TarFilePrefix}_all_{OutputDateTime:yyyyMMddHHmmss}_{seq:D2}_{totalCount:D2}.tar";
        }

        /// <summary>
        /// Fails fast before any network work, checking in the order IP address, login id,
        /// password, so a projector missing several values reports only the first. Each exception
        /// carries the ids and names of every projector missing that value, not only the first one
        /// found. An empty sequence passes.
        /// </summary>
        private void PreParameterCheck(Output output, IEnumerable<Equipment> projectors)
        {
            if(projectors.Any(p => string.IsNullOrEmpty(p.IpAddress)))
            {
                var noIpList = projectors.Where(p => string.IsNullOrEmpty(p.IpAddress));
                throw new SignagePreOutputCheckException(OutputScheduleData.ErrorCode.NullProjectorIpAddress, output.Id, noIpList.Select(p => p.Id).ToList(), noIpList.Select(p => p.DeviceName).ToList());
            }
            if (projectors.Any(p => string.IsNullOrEmpty(p.LoginId)))
            {
                var noUsernameList = projectors.Where(p => string.IsNullOrEmpty(p.LoginId));
                throw new SignagePreOutputCheckException(OutputScheduleData.ErrorCode.NullUserName, output.Id, noUsernameList.Select(p => p.Id).ToList(), noUsernameList.Select(p => p.DeviceName).ToList());
            }
            if (projectors.Any(p => string.IsNullOrEmpty(p.Password)))
            {
                var noPasswordList = projectors.Where(p => string.IsNullOrEmpty(p.Password));
                throw new SignagePreOutputCheckException(OutputScheduleData.ErrorCode.NullUserPassword, output.Id, noPasswordList.Select(p => p.Id).ToList(), noPasswordList.Select(p => p.DeviceName).ToList());
            }
        }

        //70万画素コンテンツ判定
        private void ImCompatibleContentsCheck(Output output, IEnumerable<Equipment> projectors)
        {
            // Rejects some projectors when the schedule holds 60 fps video, unless ForceOutput is
            // the exact string "true".
            bool hasVideoAt60Fps = false;
            List<int> imCompatibleProjectorIDs = new List<int>();
            List<string> imCompatibleprojectorNames = new List<string>();
            if (ForceOutput == "true") return;
            // Each file in the schedule's codec/video folder is read as a small XML document with
            // a video_frame_rate element; a missing folder means no video and the check passes.
            string dirPath = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, ScheduleId.ToString(),"codec/video");
            if (System.IO.Directory.Exists(dirPath))
            {
                foreach (var filePath in System.IO.Directory.GetFiles(dirPath))
                {
                    // A file without a video_frame_rate element makes Element return null and
                    // .Value throw, which ends the whole output with that exception.
                    XElement video_info = XElement.Load(SignagePath.ConvertToWindowsPath(filePath));
                    int frameRateMax = 0;
                    // TryParse leaves 0 for any value that is not a plain integer, so "60" matches
                    // while "59.94" or "60.0" do not.
                    int.TryParse(video_info.Element("video_frame_rate").Value, out frameRateMax);
                    // The first 60 fps file is enough, so the scan stops there.
                    if (frameRateMax == 60)
                    {
                        hasVideoAt60Fps = true;
                        break;
                    }
                }
            }
            if (hasVideoAt60Fps)
            {
                // The port rule applies only when every projector has a port; if any one has an
                // empty port, no projector is rejected.
                if (!projectors.Any(p => string.IsNullOrEmpty(p.PortNumber)))
                {
                    // This is an exact string match, so "80" matches but "080" or " 80" do not.
                    // Every matching projector is listed in the one exception.
                    if (projectors.Any(p => p.PortNumber.Equals("80")))
                    {
                        var imCompatProjectors = projectors.Where(p => p.PortNumber.Equals("80"));
                        throw new SignagePreOutputCheckException(OutputScheduleData.ErrorCode.CompatibleFp, output.Id,imCompatProjectors.Select(p => p.Id).ToList(), imCompatProjectors.Select(p => p.DeviceName).ToList());
                    }
                }
            }
        }

        // 機種MKKP /表示中・表示準備中・DMS動作中判定
        private void GetProjectorStatus(Output output, IEnumerable<Equipment> projectors, ref IList<Equipment> nowPlayingProjectors, ref IList<Equipment> oldVersionProjectors)
        {
            //表示中、表示準備中、DMS動作中は送信ＮＧ
            foreach (Equipment p in projectors)
            {
                // Queries each projector in turn and blocks on .Result. A timeout, an HTTP error,
                // unparsable XML or a missing element all become NotFoundProjector for that
                // projector, and later projectors are not queried.
                try
                {
                    var result = RequestWebIFAsync(p.IpAddress, p.PortNumber, p.LoginId, p.Password, "GetProjecterInfoIF.php").Result;
                    var doc = XDocument.Parse(result);
                    string resultCode = doc.XPathSelectElement("/response/result/result_cd").Value;

                    // Any result_cd other than "true" leaves the projector out of both lists, so
                    // it counts as idle and current.
                    if ("true".Equals(resultCode))
                    {
                        string playBackMode = doc.XPathSelectElement("/response/projecter_info/slideshow_mode").Value;
                        string signageMode = doc.XPathSelectElement("/response/projecter_info/signage_mode").Value;
                        string previewMode = doc.XPathSelectElement("/response/projecter_info/preview_mode").Value;
                        var addSignage = doc.XPathSelectElement("/response/projecter_info");
                        // A projecter_info element without a mac_address child marks the projector
                        // as old, and Execute uses that to enforce the tar size limit.
                        if (addSignage.Element("mac_address") == null)
                        {
                            oldVersionProjectors.Add(p);
                        }

                        // A projector counts as busy if slideshow or preview mode is playing or
                        // paused, or signage mode is "true".
                        if ("play".Equals(playBackMode) || "pause".Equals(playBackMode) || "play".Equals(previewMode) || "pause".Equals(previewMode) || "true".Equals(signageMode))
                        {
                            nowPlayingProjectors.Add(p);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                    throw new SignageNetworkException(OutputScheduleData.ErrorCode.NotFoundProjector, output.Id, p.Id, "");
                }
            }
        }

        /// <summary>
        /// Sends the same status request and applies the same busy test as GetProjectorStatus, but
        /// it collects only the busy projectors into a new list and skips the version check.
        /// </summary>
        private IList<Equipment> GetNowPlayingProjectors(Output output, IEnumerable<Equipment> projectors)
        {
            IList<Equipment> nowPlayingProjectors = new List<Equipment>();
            //表示中、表示準備中、DMS動作中は送信ＮＧ
            foreach (Equipment p in projectors)
            {
                try
                {
                    var result = RequestWebIFAsync(p.IpAddress, p.PortNumber, p.LoginId, p.Password, "GetProjecterInfoIF.php").Result;
                    var doc = XDocument.Parse(result);
                    string resultCode = doc.XPathSelectElement("/response/result/result_cd").Value;

                    if ("true".Equals(resultCode))
                    {
                        string playBackMode = doc.XPathSelectElement("/response/projecter_info/slideshow_mode").Value;
                        string signageMode = doc.XPathSelectElement("/response/projecter_info/signage_mode").Value;
                        string previewMode = doc.XPathSelectElement("/response/projecter_info/preview_mode").Value;

                        if ("play".Equals(playBackMode) || "pause".Equals(playBackMode) || "play".Equals(previewMode) || "pause".Equals(previewMode) || "true".Equals(signageMode))
                        {
                            nowPlayingProjectors.Add(p);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex);
                    throw new SignageNetworkException(OutputScheduleData.ErrorCode.NotFoundProjector, output.Id, p.Id, "");
                }
            }
            // An empty list means every projector answered and none was busy; a projector that
            // fails to answer throws instead of being skipped.
            return nowPlayingProjectors;
        }

        internal override void Execute()
        {
            //送信作業テーブル更新用
            var outputRepository = Factory.CreateRepository(typeof(Output)) as IRepository<Output>;
            // Each repository is used from the background tasks only through entities fetched
            // here; detail and equipment changes are saved once, after all tasks finish.
            var detailRepository = Factory.CreateRepository(typeof(OutputDetail)) as IRepository<OutputDetail>;

            var fileOperator = new FileOperator();
           
            //プログレスバーのインスタンスを作成
            var pbd = new ProgressBarDialogLan();
            pbd.StartPosition = FormStartPosition.CenterScreen;
            // OutputComplete events advance the dialog one step; TaskComplete events carry the
            // remaining steps for one projector.
            OnOutputComplete += new OutputCompleteEventHandler(pbd.ProgressChanged);
            OnTaskComplete += new TaskCompleteEventHandler(pbd.TaskComplete);
            // ダイアログ表示前(Loadで進捗が0に戻る)に進捗が届くと完了にならないため、表示を待ってからTarを作成する
            var shown = new ManualResetEventSlim();
            // The event stays set once the dialog has been shown, so the tar task's Wait returns
            // at once after that; if the dialog never appears, only cancellation can release it.
            pbd.VisibleChanged += (s, e) => { if (pbd.Visible) shown.Set(); };

            var equipmentRepository = this.Factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;

            Output output = null; //出力作業テーブルを更新するためクラス変数にする

            //出力対象情報取得
            IEnumerable<Equipment> projectors = ProjectorIds.Select(pId => equipmentRepository.Find(pId));

            // An OutputId of 0 starts a new run: the output row is saved first because the detail
            // rows read output.Id, and each projector gets a detail row with status None. A
            // non-zero id reuses the stored output row and expects its detail rows to exist
            // already.
            if (OutputId == 0)
            {
                // output_historyテーブルに出力履歴を作成            
                output = new Output() { OutputMethod = "LAN", ScheduleId = ScheduleId, EndFlag = true };
                outputRepository.Add(output);
                outputRepository.Save(true);
                //テーブル登録
                foreach (var projectorId in ProjectorIds)
                {
                    detailRepository.Add(new OutputDetail() { EquipmentId = projectorId, OutputId = output.Id, Status = OutputStatus.None });
                }
                detailRepository.Save(true);
            }
            else
            {
                output = outputRepository.Find(OutputId);
            }

            try
            {
                // Equal to 1 only on the first pass of the projector loop, which is when the
                // dialog and tar tasks are started.
                int projectorNo = 1;
                List<int> imCompatibleProjectorIDs = new List<int>();
                List<string> imCompatibleprojectorNames = new List<string>();
                Dictionary<int, string> relativeVideoMap = new Dictionary<int, string>();

                // Credential checks run before the frame-rate check, so a missing password is
                // reported ahead of a 60 fps conflict.
                PreParameterCheck(output, projectors);

                //70万画素コンテンツ判定
                ImCompatibleContentsCheck(output, projectors);

                //スケジュールID指定してXMLファイルにContentのパスを入れる
                var cts = new CancellationTokenSource();
                // The token is shared by the dialog, the tar task, every projector task, the
                // status requests and the final waits; pressing Cancel in the dialog trips it.
                var token = cts.Token;

                // Holds the dialog task and the tar task, plus one task per projector, so that all
                // of them are awaited together.
                var projectorTask = new List<Task>();
                // Each projector task that actually starts adds exactly one report in its finally
                // block. A report with no ErrorCode means success or a silent exit.
                List<threadReport> threadReports = new List<threadReport>();
                // Set only by the tar task after every tar is closed; the projector tasks spin on
                // it before uploading.
                bool compTarCreate = false;
                // Built once, on the calling thread, for all projectors; a failure here throws
                // FailedTar before any dialog or task exists.
                var TarContents = AcquireTarContents(ScheduleId);
                // Each projector contributes three progress steps: one before its status request,
                // one after it, and the rest through TaskComplete. A projector that stops after
                // one step still reports 3 - 1 = 2, so the total is always complete.
                int SendJobCount = 3;
                // Matches the single OutputComplete raised for each content written in
                // CreateTarArchive.
                pbd.ProgressBarMax = TarContents.Count;
                // For example, 4 projectors give 4 × 3 = 12 send steps.
                pbd.SendCount = ProjectorIds.Count() * SendJobCount;

                //送信作業テーブル用

                try
                {
                    for (int i = 0; i < ProjectorIds.Count(); i++)
                    {
                        var projectorId = ProjectorIds[i];

                        //機種情報取得
                        var equipment = equipmentRepository.Find(projectorId);

                        //実機送信作業テーブルを作成
                        var historyDetail = detailRepository.Single(detail => detail.EquipmentId.Equals(projectorId) && detail.OutputId.Equals(output.Id));

                        // These checks apply to the current projector alone and raise the
                        // single-projector SignageNetworkException form, not the list form used by
                        // PreParameterCheck.
                        if (string.IsNullOrEmpty(equipment.IpAddress))
                        {
                            throw new SignageNetworkException(OutputScheduleData.ErrorCode.NullProjectorIpAddress, output.Id, equipment.Id, equipment.DeviceName);
                        }
                        if (string.IsNullOrEmpty(equipment.LoginId))
                        {
                            throw new SignageNetworkException(OutputScheduleData.ErrorCode.NullUserName, output.Id, equipment.Id, equipment.DeviceName);
                        }
                        if (string.IsNullOrEmpty(equipment.Password))
                        {
                            throw new SignageNetworkException(OutputScheduleData.ErrorCode.NullUserPassword, output.Id, equipment.Id, equipment.DeviceName);
                        }

                        pbd.CancelBtnText = ProgressBarCancelBtnText;
                        pbd.Title = ProgressBarTitle;

                        // The caption needs at least three parts after "<br />" becomes a comma,
                        // or captionParts[2] throws. For example, "A<br />B<br />C ${device_name}"
                        // gives "A", "B" and "C {0}". A comma inside the caption text also splits
                        // it.
                        var captionParts = ProgressBarCaption.Replace("<br />", ",").Split(',');
                        // The device-name token is turned into a composite-format placeholder.
                        captionParts[2] = captionParts[2].Replace("${device_name}", "{0}");
                        pbd.InfomationText = captionParts[0];
                        pbd.PreparationText = captionParts[1];
                        pbd.DescriptionText = captionParts[2];

                        //送信可能確認
                        //送信先プロジェクター一覧
                        IList<Equipment> nowPlayingProjectors = new List<Equipment>();
                        // Both lists are new on each pass, so only the results of the current
                        // status round matter.
                        IList<Equipment> oldVersionProjectors = new List<Equipment>();

                        // Every projector in the run is queried again on each pass, so one busy or
                        // unreachable projector stops the whole output, even when some passes have
                        // already started tasks.
                        GetProjectorStatus(output, projectors, ref nowPlayingProjectors, ref oldVersionProjectors);

                        //プロジェクター送信中エラーファイル出力
                        if (nowPlayingProjectors.Count() > 0)
                        {
                            // Thrown before this projector's task is created; it leaves the try
                            // block as a plain exception, and the finally block still removes
                            // tmp/output.
                            throw new SignagePreOutputCheckException(
                                OutputScheduleData.ErrorCode.NowPlaying,
                                output.Id,
                                nowPlayingProjectors.Select(p => p.Id).ToList(),
                                nowPlayingProjectors.Select(p => p.DeviceName).ToList()
                                );
                        }

                        /* 容量確認 */
                        //Tarファイル作成
                        var archives = TarArchiveFactory.CreateArchive(TarFilePrefix, OutputDateTime, TarContents);

                        // These archives are built only to measure their total size;
                        // CreateTarArchive splits the same contents again when it writes them. An
                        // oversized total is rejected only when at least one projector lacks
                        // mac_address, and a set of newer projectors goes ahead with it.
                        if (!CheckArchiveFileSize(archives))
                        {
                            if (oldVersionProjectors.Count() > 0)
                            {
                                throw new SignagePreOutputCheckException(
                                    OutputScheduleData.ErrorCode.TarFileSizeOverTheUpperLimit,
                                    output.Id,
                                    oldVersionProjectors.Select(p => p.Id).ToList(),
                                    oldVersionProjectors.Select(p => p.DeviceName).ToList()
                                    );
                            }
                        }

                        // Changed only in memory; it is stored by detailRepository.Save after
                        // every task has finished.
                        historyDetail.Status = OutputStatus.Preparing;

                        // The first pass also starts the dialog task and the tar task, which all
                        // projector tasks share.
                        if (projectorNo == 1)
                        {
                            //プログレスバー表示非同期実行
                            var tarTask = Task.Run(() => FormMain.Instance.Invoke(new Action(() =>
                            {
                                // ShowDialog runs on the main form's thread through Invoke, so the
                                // pool thread that started it stays blocked until the dialog
                                // closes.
                                var result = pbd.ShowDialog(FormMain.Instance);

                                if (result == DialogResult.Cancel)
                                {
                                    // Cancelling the shared source stops the tar task between
                                    // archives, aborts status requests and ends the waits in
                                    // Execute.
                                    cts.Cancel(false);
                                }
                            })), token);
                            projectorTask.Add(tarTask);
                            //Tar作成非同期実行
                            var exeTask = Task.Run(() =>
                            {
                                // The tar task waits for the dialog to appear, empties the staging
                                // folder, writes every tar and then releases the projector tasks.
                                try
                                {
                                    // If Cancel is pressed before the dialog has been shown, this
                                    // throws OperationCanceledException and no tar is written.
                                    shown.Wait(token);
                                    if (!System.IO.Directory.Exists(TarFileTempOutputPath))
                                    {
                                        System.IO.Directory.CreateDirectory(TarFileTempOutputPath);
                                    }

                                    // Leftover files that are locked or read-only are kept without
                                    // an error; the upload filter matches only this run's
                                    // timestamp, so they are not sent.
                                    foreach (var file in System.IO.Directory.EnumerateFiles(TarFileTempOutputPath))
                                    {
                                        try
                                        {
                                            System.IO.File.Delete(file);
                                        }
                                        catch (IOException)
                                        {
                                        }
                                        catch (UnauthorizedAccessException)
                                        {
                                        }
                                    }

                                    CreateTarArchive(TarContents, TarFileTempOutputPath, cts.Token);

                                    var percentage = new ProgressChangedEventArgs(100, null);

                                    // Set before the 100 percent report and before compTarCreate
                                    // lets the projector tasks continue.
                                    pbd.senddingToLan = true;
                                    OutputComplete(percentage);
                                    // Set last, so no projector task uploads until every tar file
                                    // has been closed.
                                    compTarCreate = true;
                                }
                                catch (Exception calcEx)
                                {
                                    // Setting DialogResult on the open modal dialog closes it. The
                                    // projector tasks see the non-None result in their spin loop
                                    // and return, and the rethrow faults this task, so WaitAll
                                    // throws an AggregateException.
                                    pbd.DialogResult = DialogResult.OK;
                                    throw calcEx;
                                }
                            }, token);
                            projectorTask.Add(exeTask);
                        }
                        // equipment, projectorId and historyDetail are declared inside the loop,
                        // so each task captures its own projector.
                        var compTask = Task.Run(() =>
                        {
                            threadReport treport = new threadReport();
                            int confCount = 0;
                            try
                            {
                                try
                                {
                                    // Busy-waits until the tar task finishes, or leaves early when
                                    // the dialog has been closed by Cancel or by a tar failure.
                                    while (compTarCreate == false)
                                    {
                                        if (pbd.DialogResult != DialogResult.None)
                                        {
                                            logger.Debug("Tarファイル作成失敗による送信処理中断");
                                            // The finally block still runs, so a report with no
                                            // error code is added.
                                            return;
                                        }
                                    }

                                    OutputComplete(null);
                                    confCount++;

                                    //表示中、表示準備中、DMS動作中は送信ＮＧ
                                    var result = RequestWebIFAsync(equipment.IpAddress, equipment.PortNumber, equipment.LoginId, equipment.Password, "GetProjecterInfoIF.php", token);
                                    // .Result wraps a timeout, a connection failure or a
                                    // cancellation in an AggregateException, which the inner catch
                                    // turns into NotFoundProjector.
                                    var doc = XDocument.Parse(result.Result);
                                    string resultCode = doc.XPathSelectElement("/response/result/result_cd").Value;

                                    if ("true".Equals(resultCode))
                                    {
                                        var playBackMode = doc.XPathSelectElement("/response/projecter_info/slideshow_mode").Value;
                                        var signageMode = doc.XPathSelectElement("/response/projecter_info/signage_mode").Value;
                                        var previewMode = doc.XPathSelectElement("/response/projecter_info/preview_mode").Value;

                                        if ("play".Equals(playBackMode) || "pause".Equals(playBackMode) || "play".Equals(previewMode) || "pause".Equals(previewMode) || "true".Equals(signageMode))
                                        {
                                            treport.ErrorCode = OutputScheduleData.ErrorCode.NowPlaying;
                                            treport.OutputID = output.Id;
                                            treport.ProjectorId = equipment.Id;
                                            treport.ProjectorName = equipment.DeviceName;
                                            treport.Message = "Now Playing...";
                                            return;
                                        }
                                    }
                                    else if (resultCode.Equals("false"))
                                    {
                                        var ErrorCode = doc.XPathSelectElement("response/result/error_cd").Value;
                                        treport.ErrorCode = ErrorCode;
                                        treport.OutputID = output.Id;
                                        treport.ProjectorId = equipment.Id;
                                        treport.ProjectorName = equipment.DeviceName;
                                        treport.Message = "projectorId:" + projectorId;
                                        return;
                                    }
                                    OutputComplete(null);
                                    confCount++;
                                }
                                catch (AggregateException aggregateEx)
                                {
                                    // The report has no Message; the finally block still adds it,
                                    // and it reports the remaining steps unless the token was
                                    // cancelled.
                                    treport.ErrorCode = OutputScheduleData.ErrorCode.NotFoundProjector;
                                    treport.OutputID = output.Id;
                                    treport.ProjectorId = equipment.Id;
                                    treport.ProjectorName = equipment.DeviceName;
                                    return;
                                }
                                // The status moves from Preparing to Transfering to Done only in
                                // memory, and a thrown upload error leaves it at Transfering.
                                historyDetail.Status = OutputStatus.Transfering;

                                OutputToLan(ScheduleId, projectorId, output.Id, TarFileTempOutputPath);

                                historyDetail.Status = OutputStatus.Done;
                                // Saved with equipmentRepository after the wait, so the projector
                                // records the schedule it now holds.
                                equipment.ScheduleId = ScheduleId;
                            }
                            catch (AggregateException aggregateEx)
                            {
                                // A TaskCanceledException is rethrown to fault this task; other
                                // aggregate failures return with an empty report, so they add no
                                // error code.
                                foreach (var innerEx in aggregateEx.InnerExceptions)
                                {
                                    //キャンセルボタンを押してこのタスクが異常終了した時の処理
                                    if (innerEx is TaskCanceledException)
                                    {
                                        throw innerEx;
                                    }
                                }
                                return;
                            }
                            catch (SignageWinException ae)
                            {
                                // The wrapped exception's code and message are copied, and the
                                // report is then added by the finally block.
                                treport.ErrorCode = ae.ErrorCode;
                                treport.OutputID = output.Id;
                                treport.ProjectorId = equipment.Id;
                                treport.ProjectorName = equipment.DeviceName;
                                treport.Message = ae.Message;
                                return;
                            }
                            catch (OperationCanceledException ex)
                            {
                            }
                            finally
                            {
                                // The projector tasks run at the same time, so they add to the
                                // shared list under a lock.
                                lock (threadReports)
                                {
                                    threadReports.Add(treport);
                                }
                                if (!token.IsCancellationRequested)
                                {
                                    // The remaining steps for this projector: for example, a
                                    // status failure after the first step gives 3 - 1 = 2. A
                                    // completed upload gives 3 - 2 = 1.
                                    var percentage = new ProgressChangedEventArgs(SendJobCount - confCount, equipment.DeviceName);
                                    TaskComplete(percentage);
                                }
                            }
                        }, token);
                        projectorTask.Add(compTask);
                        projectorNo++;
                    }
                    // Taskの成功完了を待つ
                    Task.WaitAll(projectorTask.ToArray(), -1, token);
                    // Reached only after WaitAll has seen every task finish, including the dialog
                    // task, which ends only when ShowDialog returns. Cancelling during the wait
                    // throws OperationCanceledException instead, and a faulted task throws
                    // AggregateException.
                    detailRepository.Save(true);
                    equipmentRepository.Save(true);
                    // Spins until every projector has reported; a task that never started because
                    // of cancellation never reports, so the cancellation check is the only way out
                    // then.
                    while (threadReports.Count() != ProjectorIds.Count())
                    {
                        token.ThrowIfCancellationRequested();
                    }
                    string exString = string.Empty;
                    foreach (var rpt in threadReports)
                    {
                        if (!string.IsNullOrEmpty(rpt.ErrorCode))
                        {
                            // Each failed projector adds "{code,id,name}", so two failures give
                            // "{c1,5,Hall}{c2,7,Lobby}" and one exception lists both.
                            exString += "{" + rpt.ErrorCode + "," + rpt.ProjectorId + "," + rpt.ProjectorName + "}";
                        }
                    }
                    if (exString != string.Empty)
                    {
                        // Thrown under the fixed code "ERR" with the joined list, after the
                        // statuses and ScheduleIds have already been saved.
                        throw new SignageWinException("ERR", exString);
                    }
                }
                catch (AggregateException aggregateEx)
                {
                    // Faults from WaitAll are ranked. Any cancellation wins and becomes
                    // TaskCanceledException("1"), then a network exception, then a
                    // SignageWinException or pre-output check failure; otherwise the original
                    // AggregateException is rethrown. When several exceptions share a rank, the
                    // last one wins.
                    var isTaskCanceled = false;
                    SignageWinException signageWinException = null;
                    SignageNetworkException networkException = null;
                    foreach (var ex in aggregateEx.InnerExceptions)
                    {
                        // Matching on the type name catches only the exact type, not subclasses,
                        // apart from the pre-output check branch below.
                        if (ex.GetType().Name == "TaskCanceledException")
                        {
                            isTaskCanceled = true;
                        }
                        else if (ex.GetType().Name == "SignageWinException")
                        {
                            signageWinException = ex as SignageWinException;
                        }
                        else if (ex is SignagePreOutputCheckException)
                        {
                            signageWinException = ex as SignagePreOutputCheckException;
                        }
                        if (ex is SignageNetworkException)
                        {
                            networkException = ex as SignageNetworkException;
                        }
                        if (ex is OperationCanceledException)
                        {
                            isTaskCanceled = true;
                        }
                    }
                    if (isTaskCanceled)
                    {
                        throw new TaskCanceledException("1");
                    }
                    else if (networkException != null)
                    {
                        throw networkException;
                    }
                    else if (signageWinException != null)
                    {
                        throw (signageWinException);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (WebException webEx)
                {
                    //Web排他を解除してキャンセルの場合はエラーが発生する
                    //HttpClient内の処理でHttpClientを破棄しているのでそ
                    //の部分のエラーだと思われるので処理を続ける
                    logger.Debug(webEx);
                }
                finally
                {
                    // Removes tmp/output, where CreateTarContent and the playlist and day edits
                    // wrote their XML; it runs on success, on failure and on cancel. The tar
                    // staging folder is kept.
                    var tempPath = SignagePath.Combine(Storage.SignageExeRoot, "tmp", "output");
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                    }
                }
            }
            catch (Exception a)
            {
                throw (a);
            }
        }

        /// <summary>
        /// 実行経過を取得するメソッド
        /// </summary>
        /// <param name="task"></param>
        private async Task<threadReport[]> ExecuteTasks(List<Task<threadReport>> task)
        {
            // Awaits all the tasks and returns their reports in the order of the input list; if
            // any task faulted, awaiting rethrows the first exception.
            return await Task.WhenAll(task);
        }

        /// <summary>
        /// 機種にTarを送信するメソッド
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <param name="projectorId"></param>
        /// <param name="historyId"></param>
        /// <param name="OutputPath"></param>
        private void OutputToLan(int scheduleId, int projectorId, int historyId, string OutputPath)
        {
            try
            {
                // A separate repository instance, so the ScheduleId set below is on this
                // repository's entity, not on the one Execute saves.
                var operationRepository = Factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;
                var equipment = operationRepository.Find(projectorId);

                if (equipment == null)
                {
                    // Thrown as SignageWinException; in the projector task this becomes a report
                    // carrying InvalidProjectorId.
                    throw new SignageWinException(OutputScheduleData.ErrorCode.InvalidProjectorId, "ProjectotId:" + projectorId);
                }

                var uploadTasks = new List<Task<string>>();

                // Matches every part of this run only; for example, prefix P gives
                // "P_all_<stamp>_*", which finds "_01_03.tar" to "_03_03.tar".
                foreach (string tarFile in Directory.EnumerateFiles(OutputPath, $"{TarFilePrefix}_all_{OutputDateTime:yyyyMMddHHmmss}_*"))
                {
                    // All parts are uploaded to the projector at once, one pool task per file;
                    // each lambda gets its own tarFile from the foreach.
                    uploadTasks.Add(Task.Run(() => UploadAsync(equipment.IpAddress, equipment.LoginId, equipment.Password, tarFile, equipment.PortNumber)));
                }
                
                var whenAllTask = Task.WhenAll(uploadTasks);
                int compCount = 0;
                // .Result blocks until every upload ends, so any failed upload turns into an
                // AggregateException and then NotFoundProjector below. Responses are read in the
                // order the uploads were listed.
                foreach (string responseText in whenAllTask.Result)
                {
                    var doc = XDocument.Parse(responseText);
                    var result = doc.XPathSelectElement("/response/result/result_cd");
                    if (result != null)
                    {
                        if (result.Value.Equals("false"))
                        {
                            var errorCode = doc.XPathSelectElement("/response/result/error_cd").Value;
                            // IncompleteUploadFiles is tolerated; any other error_cd stops the
                            // remaining responses from being checked and fails this projector.
                            if (errorCode != OutputScheduleData.ErrorCode.IncompleteUploadFiles)
                            {
                                throw new SignageWinException(errorCode, doc.ToString());
                            }
                        }
                    }
                    else
                    {
                        // A response with no result_cd is treated as not coming from a projector,
                        // and its text is kept as the message.
                        throw new SignageNetworkException(OutputScheduleData.ErrorCode.NotFoundProjector, historyId, projectorId, doc.ToString());
                    }
                    compCount++;
                }
                equipment.ScheduleId = scheduleId;
            }
            catch (AggregateException aggregateEx)
            {
                // Any failure of an upload task, including a timeout, is reported as
                // NotFoundProjector with the aggregate message.
                throw new SignageNetworkException(OutputScheduleData.ErrorCode.NotFoundProjector, historyId, projectorId,aggregateEx.Message);
            }
        }

        /// <summary>
        /// AcquireTarContentsメソッド
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <returns></returns>
        private IList<TarContent> AcquireTarContents(int scheduleId)
        {
            //DB処理
            var repository = Factory.CreateRepository(typeof(Schedule)) as IRepository<Schedule>;

            // Content files and their XML come first, then timetables, schedule timetables, the
            // default setting and the environment, in that order.
            var contents = new List<TarContent>();
            // Any exception inside, including a missing file or a failed Single, is replaced by
            // FailedTar naming the schedule; the original exception is not kept.
            try
            {
                var schedule = repository.Find(scheduleId);
                // A thumbnail shared by several contents is packed only once, while each content's
                // XML still gets its rewritten thumbnail path.
                var thumbnailPaths = new HashSet<string>();
                foreach (var content in schedule.Contents)
                {
                    // The entity is rendered to XML and then parsed back into an XmlBase, so its
                    // paths can be rewritten before CreateTarContent serializes it.
                    var contentXmlString = Persistences.Xml.Contents.ContentsXmlStringFactory.CreateXmlString(content, scheduleId);
                    var contentXmlBase = Factory.CreateXmlBase(new StringReader(contentXmlString));

                    //Audio,Still,Video判定
                    if (content is Audio || content is Still || content is Video)
                    {
                        var value = contentXmlBase as Persistences.Xml.Contents.ContentsBase;

                        // The projector path is worked out from the original Url before the Url is
                        // replaced, and the local file is also found from that original value.
                        var projectorPath = ConvertToProjectorUrl(value.Url);
                        contents.Add(CreateTarContent(new FileInfo(SignagePath.ConvertRelativeToAbsolutePath(value.Url))));
                        if (content is Audio || content is Video)
                        {
                            // The codec file sits beside the media under codec/<type>, named after
                            // the media file with ".cod" added; for example, "clip.mp4" gives
                            // "clip.mp4.cod".
                            var h264Path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, content.ScheduleId.ToString(), "codec", content.GetTypeString(), Path.GetFileName(content.GetFileName()) + ".cod");
                            contents.Add(CreateTarContent(new FileInfo(h264Path)));
                        }

                        // Rewritten after the local files are added, so the serialized XML points
                        // at the projector-side location.
                        value.Url = projectorPath;
                    }
                    else if (content is PlayList)
                    {
                        // Playlists carry no media of their own here, so only their item
                        // references are rewritten.
                        var PlayListXml = contentXmlBase as Persistences.Xml.Contents.PlayList;
                        foreach (var item in PlayListXml.ItemList.Items)
                        {
                            item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                        }
                    }
                    //サムネイル判定
                    if (!(content is PlayList))
                    {
                        if (!thumbnailPaths.Contains(content.Thumbnail))
                        {
                            thumbnailPaths.Add(content.Thumbnail);
                            contents.Add(CreateTarContent(new FileInfo(SignagePath.ConvertRelativeToAbsolutePath(content.Thumbnail))));
                        }

                        // Reflection requires a Thumbnail property on every non-playlist XmlBase;
                        // a missing property or a null value throws and becomes FailedTar.
                        contentXmlBase.GetType().GetProperty("Thumbnail").SetValue(
                            contentXmlBase,
                            ConvertToProjectorUrl(contentXmlBase.GetType().GetProperty("Thumbnail").GetValue(contentXmlBase).ToString())
                            );
                    }

                    //ここでコンテンツxmlを格納する
                    contents.Add(CreateTarContent(contentXmlBase, ConvertToProjectorUrl(content.GetXmlFilePath())));

                    // Edits the playlist XML that CreateTarContent has just written under
                    // tmp/output, at the same projector-relative path, after its TarContent has
                    // been added.
                    if (content is PlayList)
                    {
                        var pListRep = Factory.CreateRepository(typeof(PlayList)) as IRepository<PlayList>;
                        var pList = pListRep.Single(pl => pl.Id.Equals(content.Id));

                        var newXml = new System.Xml.XmlDocument();
                        var newXmlFile = SignagePath.Combine(Storage.SignageExeRoot, "tmp", "output", ConvertToProjectorUrl(content.GetXmlFilePath()));
                        newXml.Load(newXmlFile);
                        if(string.IsNullOrEmpty(newXml.SelectSingleNode("/playlist/id").Value))
                        {
                            var nxRoot = newXml.DocumentElement;
                            nxRoot.RemoveChild(nxRoot.SelectSingleNode("/playlist/id"));
                            newXml.Save(newXmlFile);
                        }

                        // When the stored original XML holds a /playlist/id node, a deep copy of
                        // it is appended as the last child of the regenerated document's root and
                        // saved over the temp file.
                        if (!string.IsNullOrEmpty(pList.OriginalXml))
                        {
                            var oldXml = new System.Xml.XmlDocument();
                            oldXml.LoadXml(pList.OriginalXml);
                            if (oldXml.SelectSingleNode("/playlist/id") != null)
                            {
                                var newImportNode = newXml.ImportNode(oldXml.SelectSingleNode("/playlist/id"), true);
                                newXml.DocumentElement.AppendChild(newImportNode);
                                newXml.Save(newXmlFile);
                            }
                        }
                    }

                }



                // Each day XML has four item lists; "blank" items lose their ItemInfo so nothing
                // is serialized for them, and every other item gets a projector path.
                foreach (var timeTable in schedule.TimeTables)
                {
                    //DB処理
                    var timeTableXmlString = Persistences.Xml.XmlStringFactory.CreateXmlString(timeTable, 0);
                    var timeTableXmlBase = Factory.CreateXmlBase(new StringReader(timeTableXmlString)) as Persistences.Xml.Day;

                    foreach (var item in timeTableXmlBase.AudioList.Items)
                    {
                        if (item.Type.Equals("blank"))
                        {
                            item.ItemInfo = null;
                        }
                        else
                        {
                            item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                        }
                    }

                    foreach (var item in timeTableXmlBase.BrightnessList.Items)
                    {
                        if (item.Type.Equals("blank"))
                        {
                            item.ItemInfo = null;
                        }
                        else
                        {
                            item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                        }
                    }

                    foreach (var item in timeTableXmlBase.ItemList.Items)
                    {
                        if (item.Type.Equals("blank"))
                        {
                            item.ItemInfo = null;
                        }
                        else
                        {
                            item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                        }
                    }

                    foreach (var item in timeTableXmlBase.PowerList.Items)
                    {
                        if (item.Type.Equals("blank"))
                        {
                            item.ItemInfo = null;
                        }
                        else
                        {
                            item.ItemInfo = ConvertToProjectorUrl(item.ItemInfo);
                        }
                    }

                    // Serialized to tmp/output before the multi_manager_list merge below, which
                    // edits that same file afterwards.
                    contents.Add(CreateTarContent(timeTableXmlBase, ConvertToProjectorUrl(timeTable.GetXmlFilePath())));

                    if (timeTable != null)
                    {
                        var tableRep = Factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                        var oTable = tableRep.Single(tt => tt.Id.Equals(timeTable.Id));

                        // If the original XML has a /day/multi_manager_list node, a copy of it is
                        // appended to the regenerated day file; if not, the file stays as written.
                        if (!string.IsNullOrEmpty(oTable.OriginalXml))
                        {
                            var ntXml = new System.Xml.XmlDocument();
                            var ntXmlFile = SignagePath.Combine(Storage.SignageExeRoot, "tmp", "output", ConvertToProjectorUrl(timeTable.GetXmlFilePath()));
                            ntXml.Load(ntXmlFile);
                            var nxRoot = ntXml.DocumentElement;

                            var oldXml = new System.Xml.XmlDocument();
                            oldXml.LoadXml(oTable.OriginalXml);
                            if (oldXml.SelectSingleNode("/day/multi_manager_list") != null)
                            {
                                var newImportNode = ntXml.ImportNode(oldXml.SelectSingleNode("/day/multi_manager_list"), true);
                                ntXml.DocumentElement.AppendChild(newImportNode);
                                ntXml.Save(ntXmlFile);
                            }
                        }
                    }
                }

                foreach (var scheduleTimeTable in schedule.ScheduleTimeTables)
                {
                    //DB処理
                    var scheduleTimeTableString = Persistences.Xml.XmlStringFactory.CreateXmlString(scheduleTimeTable, 0);
                    var scheduleTimeTableXmlBase = Factory.CreateXmlBase(new StringReader(scheduleTimeTableString));

                    // Every schedule timetable XmlBase must expose ItemInfo; the value is read as
                    // text, rewritten and set back by reflection.
                    scheduleTimeTableXmlBase.GetType().GetProperty("ItemInfo").SetValue(
                        scheduleTimeTableXmlBase, ConvertToProjectorUrl(scheduleTimeTableXmlBase.GetType().GetProperty("ItemInfo").GetValue(scheduleTimeTableXmlBase).ToString())
                        );

                    contents.Add(CreateTarContent(scheduleTimeTableXmlBase, ConvertToProjectorUrl(scheduleTimeTable.GetXmlFilePath())));
                }



                var defaultRepository = Factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
                // Exactly one default setting must match the schedule, and a null ScheduleId
                // throws when .Value is read.
                var defaultSetting = defaultRepository.Single(ds => ds.ScheduleId.Value.Equals(scheduleId));

                var defaultXmlString = Persistences.Xml.XmlStringFactory.CreateXmlString(defaultSetting, scheduleId);
                var defaultXmlBase = Factory.CreateXmlBase(new StringReader(defaultXmlString)) as Persistences.Xml.Setup.Default;

                // Background music is optional; only a present entry has its Url rewritten.
                if (defaultXmlBase.BackMiusic != null)
                {
                    defaultXmlBase.BackMiusic.Url = ConvertToProjectorUrl(defaultXmlBase.BackMiusic.Url);
                }

                contents.Add(CreateTarContent(defaultXmlBase, ConvertToProjectorUrl(defaultSetting.GetXmlFilePath())));

                var environmentRepository = Factory.CreateRepository(typeof(Persistences.Entities.Environment)) as IRepository<Persistences.Entities.Environment>;
                // As with the default setting, exactly one environment row must belong to the
                // schedule.
                var envPersistence = environmentRepository.Single(env => env.ScheduleId.Value.Equals(scheduleId));

                var envXmlString = Persistences.Xml.XmlStringFactory.CreateXmlString(envPersistence, scheduleId);
                var envXmlBase = Factory.CreateXmlBase(new StringReader(envXmlString));

                contents.Add(CreateTarContent(envXmlBase, ConvertToProjectorUrl(envPersistence.GetXmlFilePath())));
            }
            catch (Exception ex)
            {
                throw new SignageWinException(OutputScheduleData.ErrorCode.FailedTar, "ScheduleId : " + scheduleId.ToString());
            }
            return contents;
        }

        private void CreateTarArchive(IList<TarContent> TarContents,string OutputPath,CancellationToken token)
        {
            // Rebuilt from the same contents and timestamp as the size check in Execute, so the
            // part count matches the names written here.
            var archives = TarArchiveFactory.CreateArchive(TarFilePrefix, OutputDateTime, TarContents);

            int seq = 0;
            foreach (TarArchive archive in archives)
            {
                // Cancellation is checked only between archives; an archive that has started is
                // written to the end.
                token.ThrowIfCancellationRequested();
                seq++;
                // Parts are numbered from 1, and archives.Count() supplies the total in each name,
                // so the second of three ends in "_02_03".
                using (stream = File.OpenWrite(Path.Combine(TarFileTempOutputPath,GetTarFileName(seq, archives.Count()))))
                {
                    using (var writer = new Utf8TarWriter(stream, CompressionInfo))
                    {
                        foreach (TarContent content in archive.Contents)
                        {
                            writer.Write(content.EntryPath, content.FilePath);
                            // One progress step per content entry, which is what ProgressBarMax
                            // counts.
                            OutputComplete(null);
                        }

                        // Each archive ends with its own backup info, serialized unformatted as
                        // UTF-8 and stored under IMEXPORT/work with the same two-digit number as
                        // its tar.
                        var stringWriter = new Utf8StringWriter();
                        (archive.BackupInfo).Save(stringWriter, SaveOptions.DisableFormatting);
                        var backupInfoBytes = Encoding.UTF8.GetBytes(stringWriter.GetStringBuilder().ToString());
                        var memoryStream = new MemoryStream(backupInfoBytes);

                        writer.Write(SignagePath.Combine(new string[] { "IMEXPORT", "work", $"__backup_info_{seq:D2}.xml" }), memoryStream);
                    }
                }
            }
        }


        /// <summary>
        /// The limit applies to the total of all parts, not to each part: with a limit of 1000 and
        /// parts of 600 and 500, the total is 1100 and the check returns false. A total equal to
        /// the limit passes.
        /// </summary>
        private static bool CheckArchiveFileSize(List<TarArchive> archives)
        {
            var limitFileSize = long.Parse(ConfigurationManager.AppSettings["LimitTarFileSize"]);
            var totalSize = archives.Sum(ar => ar.GetFileSize());
            if (totalSize > limitFileSize)
            {
                logger.InfoFormat("LimitTarFileSize[{0}]", limitFileSize);
                return false;
            }

            return true;
        }

        private TarContent CreateTarContent(FileInfo file)
        {
            // FileInfo.Length throws FileNotFoundException for a missing file, which
            // AcquireTarContents turns into FailedTar.
            return new TarContent()
            {
                FilePath = file.FullName,
                FileSize = file.Length,
            };
        }
        /// <summary>
        /// Serializes the XmlBase, indented and as UTF-8 without a byte order mark, to tmp/output
        /// under its projector-relative path. It then returns a file entry for it, so generated XML
        /// and media are packed the same way.
        /// </summary>
        private TarContent CreateTarContent(Persistences.Xml.Common.XmlBase xmlBase, string entryPath)
        {
            var documentEncording = new UTF8Encoding(false);
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            var tempFile = new FileInfo(SignagePath.Combine(Storage.SignageExeRoot, "tmp", "output", entryPath));
            //　当日同じスケジュール送信時のタイムスタンプ重複回避
            if (tempFile.Exists) { tempFile.Delete();}

            // Creates any missing nested folders taken from entryPath before the file is written.
            if (!tempFile.Directory.Exists)
            {
                tempFile.Directory.Create();
            }
            using (var stream = tempFile.Create())
            {
                using (var writer = new StreamWriter(stream, documentEncording))
                {
                    using (var xmlWriter = System.Xml.XmlWriter.Create(writer, settings))
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(xmlBase.GetType());
                        var emptyNamepsaces = new System.Xml.Serialization.XmlSerializerNamespaces();
                        // An empty prefix bound to an empty namespace keeps the serializer from
                        // adding its default xmlns attributes to the root element.
                        emptyNamepsaces.Add(string.Empty, string.Empty);
                        serializer.Serialize(xmlWriter, xmlBase, emptyNamepsaces);
                    }
                }
            }
            // Refresh makes Length report the size just written, not the state cached when the
            // FileInfo was created.
            tempFile.Refresh();

            return CreateTarContent(tempFile);
        }

        private async Task<string> UploadAsync(string ipAddress, string userId, string password,string tarFile, string PortNumber)
        {
            //Webレスポンスを解析するクラスをインスタンス化、設定値を保持
            logger.Debug("UploadAsync:" + tarFile);
            // Each call builds its own handler and client, with a fixed cookie and the projector's
            // login sent as network credentials.
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.UseCookies = true;
            httpClientHandler.CookieContainer = new CookieContainer();
            httpClientHandler.CookieContainer.Add(new Uri("http://" + ipAddress), new Cookie("jpijjmic", "ebnlgaeclk"));
            httpClientHandler.Credentials = new NetworkCredential(userId, password);

            httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            var httpClient = new HttpClient(httpClientHandler);
            // The 1440-minute timeout allows up to a day for one tar upload.
            httpClient.Timeout = TimeSpan.FromMinutes(1440);
            // With Expect: 100-continue turned off, the body is sent at once instead of waiting
            // for the server's go-ahead.
            httpClient.DefaultRequestHeaders.ExpectContinue = false;
            // The Host header carries the port, and the Referer below points at the device's own
            // settings page.
            httpClient.DefaultRequestHeaders.Host = ipAddress.ToString() + ":" + PortNumber;
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.115 Safari/537.36");
            httpClient.DefaultRequestHeaders.Referrer = new Uri("http://" + ipAddress + ":" + PortNumber + "/signage/PjSignageClient/setting.html");

            //送信情報作成
            var xDoc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("ManageDataUpload",
                        new XElement("setting_info", true)
                    )
                );

            // A small XML body with setting_info set to true, sent as the managedata_upload_info
            // form part.
            var stringWriter = new Utf8StringWriter();
            xDoc.Save(stringWriter, SaveOptions.DisableFormatting);

            using (var content = new MultipartFormDataContent())
            {
                int fileNo = 0;
                // The file stream belongs to the StreamContent, so it is closed when the multipart
                // content is disposed at the end of the using block.
                var streamContent = new StreamContent(File.OpenRead(tarFile));
                // The prefix increment makes the part name "tar1"; each call sends exactly one
                // tar.
                streamContent.Headers.Add("Content-Disposition", String.Format("form-data; name=\"tar{0}\"; filename=\"{1}\"", ++fileNo, tarFile));
                streamContent.Headers.Add("Content-Type", "application/x-tar");
                content.Add(streamContent, String.Format("tar{0}", fileNo), Path.GetFileName(tarFile));

                //<2017年モデル追加対応>デバイス連携機能日付情報送信仕様書.pdfｐ８
                var xmlContent = new ByteArrayContent(Encoding.UTF8.GetBytes(stringWriter.GetStringBuilder().ToString()));
                xmlContent.Headers.Add("Content-Disposition", String.Format("form-data; name=\"{0}\"", "managedata_upload_info"));
                content.Add(xmlContent);

                // Four comma-separated device paths go in the non_delete_path field; the last one
                // ends in a partial file name, not a folder separator.
                var paths = "/mnt/sda1/PRIVATE/MELBETEC_GRP/DORTALOR/DISPLAY/SCHEDULE/info/contents/multi_manager,";
                paths += "/mnt/sda1/PRIVATE/MELBETEC_GRP/DORTALOR/DISPLAY/SCHEDULE/thumbnail/multi_manager,";
                paths += "/mnt/sda1/PRIVATE/MELBETEC_GRP/DORTALOR/DISPLAY/SCHEDULE/info/multiplay,";
                paths += "/mnt/sda1/PRIVATE/MELBETEC_GRP/DORTALOR/DISPLAY/SCHEDULE/info/contents/power/power_";
                content.Add(new StringContent(paths), "non_delete_path");

                // The HTTP status is not checked, so the caller gets any response body and parses
                // it as XML. Blocking on .Result wraps a send failure in an AggregateException.
                var httpResponse = httpClient.PostAsync("http://" + ipAddress.ToString() + ":" + PortNumber + "/signage/PjSignage/ManageDataUploadIF.php", content);
                var resultCode = await httpResponse.Result.Content.ReadAsStringAsync().ConfigureAwait(false);
                return resultCode;
            }
        }

        /// <summary>
        /// Used inside the projector tasks, so Cancel in the dialog can stop a pending status
        /// request; each call has its own client and a 10 second timeout.
        /// </summary>
        private async Task<string> RequestWebIFAsync(string ipAddress, string PortNumber, string userId, string password, string WebIFName,CancellationToken token)
        {
            logger.Debug("RequestWebIFAsync:" + WebIFName);
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.UseCookies = true;
            httpClientHandler.CookieContainer = new CookieContainer();
            httpClientHandler.CookieContainer.Add(new Uri("http://" + ipAddress), new Cookie("jpijjmic", "ebnlgaeclk"));
            httpClientHandler.Credentials = new NetworkCredential(userId, password);

            var httpClient = new HttpClient(httpClientHandler);
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.115 Safari/537.36");
            httpClient.DefaultRequestHeaders.Host = ipAddress.ToString() + ":" + PortNumber;

            // The registration cancels whatever request this client still has open, which makes
            // the awaited call throw TaskCanceledException.
            token.Register(() => {
                if(httpClient != null)
                {
                    httpClient.CancelPendingRequests();
                }
            });
            // GetStringAsync throws HttpRequestException for a non-success status, so only a
            // successful response body is returned.
            var httpResponse = httpClient.GetStringAsync("http://" + ipAddress.ToString() + ":" + PortNumber + "/signage/PjSignage/" + WebIFName);
            var str = await httpResponse.ConfigureAwait(false);
            return str;
        }

        /// <summary>
        /// Used by the checks that run before any task starts; it cannot be cancelled, so each
        /// unreachable projector waits out the full 10 second timeout.
        /// </summary>
        private async Task<string> RequestWebIFAsync(string ipAddress, string PortNumber, string userId, string password, string WebIFName)
        {
            logger.Debug("RequestWebIFAsync:" + WebIFName);
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.UseCookies = true;
            httpClientHandler.CookieContainer = new CookieContainer();
            httpClientHandler.CookieContainer.Add(new Uri("http://" + ipAddress), new Cookie("jpijjmic", "ebnlgaeclk"));
            httpClientHandler.Credentials = new NetworkCredential(userId, password);
            var httpClient = new HttpClient(httpClientHandler);
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.115 Safari/537.36");
            httpClient.DefaultRequestHeaders.Host = ipAddress.ToString() + ":" + PortNumber;

            var httpResponse = httpClient.GetStringAsync("http://" + ipAddress.ToString() + ":" + PortNumber + "/signage/PjSignage/" + WebIFName);
            var str = await httpResponse.ConfigureAwait(false);
            return str;
        }
    }
}
