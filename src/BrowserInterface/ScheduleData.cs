/*
 * Imports a schedule from an extracted folder tree into the repositories and the content storage
 * folder. LoadFromFolder either takes the existing schedule that the subclass returns from
 * GetUpdateScheduleData, clearing its linked rows and content files first, or creates a new
 * schedule with a free sequence number. It then copies the content, thumbnail and codec folders,
 * and registers records in this order: timetables, schedule links, contents, codecs, playlists
 * with their details, timetable details, the default setting and the environment. The order
 * matters because each step saves right away and later steps look up the Ids that earlier steps
 * saved. ResolveScheduleFile keeps item paths inside the schedule's storage folder, and
 * GetSequenceNumber takes the number out of a day file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Persistences.Xml.Setup;
using SignageWin.Repositories;
using SignageWin.Data;

using ContentsBase = SignageWin.Persistences.Xml.Contents.ContentsBase;
using Environment = SignageWin.Persistences.Entities.Environment;
using Brightness = SignageWin.Persistences.Entities.Brightness;
using Duration = SignageWin.Data.Duration;
using SignageWin.IO.Extensions;
using SignageWin.IO;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// リストア・アップロードの共通部分のデータ取得処理を定義する
    /// </summary>
    internal abstract class ScheduleData
    {
        /// <summary>
        /// スケジュールデータをアップロードする
        /// </summary>
        internal abstract void Upload();

        /// <summary>
        /// スケジュール更新時に使用するスケジュールデータを取得する
        /// </summary>
        /// <returns>Schedule</returns>
        internal abstract Schedule GetUpdateScheduleData(DirectoryInfo Root);

        /// <summary>
        /// Set once by the constructor and held for subclasses. LoadFromFolder never reads it.
        /// </summary>
        protected Parameter parameter;
        /// <summary>
        /// Creates repositories, XML objects parsed from streams, and entities built from those XML
        /// objects. LoadFromFolder uses this field for all of that.
        /// </summary>
        protected RegContentFactory factory;
        /// <summary>
        /// Stays null until LoadFromFolder assigns it, either from GetUpdateScheduleData or as a
        /// newly created schedule. Every later step there reads schedule.Id.
        /// </summary>
        protected Schedule schedule;

        /// <summary>
        /// Stores the collaborators only. Nothing is read from disk or from the repositories until
        /// LoadFromFolder runs.
        /// </summary>
        public ScheduleData(Parameter parameter, RegContentFactory factory)
        {
            this.factory = factory;
            this.parameter = parameter;
        }

        /// <summary>
        /// 初期データ配置
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="scheduleId"></param>
        internal virtual void InitialDataDeploy(RegContentFactory factory, int scheduleId)
        {
        }

        /// <summary>
        /// Root is the extracted folder. It must contain info/contents, setup/DefaultInfo.xml and
        /// setup/EnvironmentInfo.xml, or a SignageWinException is thrown. The folders contents,
        /// thumbnail, codec, info/day, info/schedule and info/playlist are optional. scheduleName
        /// matters only when a new schedule is created; if it is null or empty, the name becomes
        /// "リストア" plus the current time.
        /// </summary>
        protected virtual void LoadFromFolder(DirectoryInfo Root, string scheduleName = null)
        {
            #region Preparation of management information
            // Each repository is obtained through an as cast, so the factory must return the
            // matching IRepository of T for each entity type.
            var scheduleRepository = factory.CreateRepository(typeof(Schedule)) as SignageWin.Repositories.IRepository<Schedule>;
            var timetableRepository = factory.CreateRepository(typeof(TimeTable)) as SignageWin.Repositories.IRepository<TimeTable>;
            var contentRepository = factory.CreateRepository(typeof(Content)) as IRepository<Content>;
            var ttdRepository = factory.CreateRepository(typeof(TimeTableDetail)) as IRepository<TimeTableDetail>;
            var defaultSettingRepository = factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
            var environmentRepository = factory.CreateRepository(typeof(Environment)) as IRepository<Environment>;
            // Stays 0 for a new schedule until it is copied from schedule.Id after the save. All
            // lookups further down therefore filter on the real schedule Id.
            int scheduleId = 0;
            #endregion

            // A non-null result means the existing schedule is overwritten in place and keeps its
            // Id. Null means a new schedule is created.
            schedule = GetUpdateScheduleData(Root);
            if (schedule == null)
            {
                // スケジュール名重複チェック
                if (scheduleRepository.Any(s => s.Name.Equals(scheduleName)))
                {
                    throw new SignageWinException(UploadScheduleData.ErrorCode.AlreadyExistScheduleName, "ScheduleName:" + scheduleName);
                }

                // スケジュール登録番号を取得
                int seqNumber = 0;
                // Counted before the new schedule is added, so this is the number of schedules
                // that already exist.
                int cnt = scheduleRepository.Count();
                // スケジュール名が指定されている場合は、スケジュール名でスケジュールの存在チェックを行い、
                // 存在しない場合はそのままリストア
                if (!string.IsNullOrEmpty(scheduleName))
                {
                    if (scheduleRepository.Any(s => s.Name.Equals(scheduleName)))
                    {
                        throw new SignageWinException(UploadScheduleData.ErrorCode.AlreadyExistScheduleName, scheduleName);
                    }
                }
                // スケジュール数が上限超えている場合はアップロード不可（登録可能、スケジュール一覧上の登録上限）
                if (cnt >= 99)
                {
                    throw new SignageWinException(UploadScheduleData.ErrorCode.LimitScheduleCount, Root.FullName);
                }
                // 0件じゃない場合最大をとる
                if (cnt > 0)
                {
                    // Skipped when the repository is empty, so seqNumber stays 0 and the increment
                    // below makes it 1.
                    seqNumber = scheduleRepository.ListAll().Max(s => s.SequenceNumber);
                }
                // 99まで登録されている場合は（最大の９９である場合、また何らかの理由で登録−１と実際は違う）
                // 上記最大件数チェックに引っ掛からない限り、１から最大までの空いているスケジュール登録番号を
                // 最初の登録対象とする
                if (seqNumber >= 99)
                {
                    seqNumber = Enumerable.Range(1, 99).First(i => scheduleRepository.SingleOrDefault(s => s.SequenceNumber.Equals(i)) == null);
                }
                else
                {
                    // For example, a highest existing number of 5 gives 6.
                    seqNumber++;
                }
                // スケジュール情報作成
                this.schedule = new Schedule()
                {
                    SequenceNumber = seqNumber,
                    Name = !string.IsNullOrEmpty(scheduleName) ? scheduleName : "リストア" + DateTime.Now.ToString(),
                };
                // Saved together with the existing-schedule branch after the if, so schedule.Id is
                // filled in before it is used for storage paths.
                scheduleRepository.Add(this.schedule);
            }
            else
            {
                // 既存のスケジュールの場合、そのIDを使って登録を行う
                scheduleId = schedule.Id;
                // 紐づくコンテンツ情報を削除
                contentRepository.Remove(c => c.ScheduleId.Value.Equals(scheduleId));
                // Each Remove is saved before the next type is removed. Content, timetable,
                // default setting and environment rows are cleared in this order.
                contentRepository.Save(true); // 通常コンテンツはEFを使うためここでsave
                // 紐づくタイムテーブル情報を削除
                timetableRepository.Remove(tt => tt.ScheduleId.Value.Equals(scheduleId));
                timetableRepository.Save(true);
                // 紐づくデフォルト設定、環境情報情報を削除
                defaultSettingRepository.Remove(ds => ds.ScheduleId.Value.Equals(scheduleId));
                defaultSettingRepository.Save(true);
                environmentRepository.Remove(env => env.ScheduleId.Value.Equals(scheduleId));
                environmentRepository.Save(true);

                // コンテンツファイル削除
                ScheduleStorage scheduleStorage = new ScheduleStorage(scheduleId, "");
                // Deletes the schedule's existing content files before the new folders are copied
                // over, so files from the previous import do not remain.
                scheduleStorage.DeleteContentFile();

            }
            // Persists the new schedule. In the existing-schedule branch, the removals were
            // already saved.
            scheduleRepository.Save(true);

            #region ファイルのコピー
            // From here on, the new and the existing schedule follow the same path. Files go to
            // StorageRootPath/RelativePath/{Id}, and every lookup filters on this Id.
            scheduleId = schedule.Id;
            var contentFolderInfo = new DirectoryInfo(Path.Combine(Root.FullName, "contents"));
            var thumbnailFolderInfo = new DirectoryInfo(Path.Combine(Root.FullName, "thumbnail"));
            var codecFolderInfo = new DirectoryInfo(Path.Combine(Root.FullName, "codec"));

            // Each of the three source folders is copied only if it exists. A missing folder is
            // not an error here.
            if (contentFolderInfo.Exists)
            {
                contentFolderInfo.CopyTo(
                Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(),
                "contents"));
            }
            if (thumbnailFolderInfo.Exists)
            {
                thumbnailFolderInfo.CopyTo(
                Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(),
                "thumbnail"));
            }
            if (codecFolderInfo.Exists)
            {
                codecFolderInfo.CopyTo(
                Path.Combine(Storage.StorageRootPath, Storage.RelativePath, schedule.Id.ToString(),
                "codec"));
            }
            #endregion
            #region day Registration of file contents
            // Read twice: first here to create the TimeTable rows, and later to add their details
            // once contents and playlists are registered.
            var dayFolder = new DirectoryInfo(Path.Combine(Root.FullName, "info", "day"));
            //key is timetable original file name , value is timetable id
            var timetableRelation = new Dictionary<string, int>();
            // Each day file becomes one TimeTable row, saved at once so its Id can go into
            // timetableRelation for the schedule links below.
            if (dayFolder.Exists)
            {
                foreach (var dayFile in dayFolder.EnumerateFiles())
                {
                    using (var stream = new StreamReader(dayFile.FullName))
                    {
                        // A second reader on the same file captures the raw text for OriginalXml,
                        // because parsing consumes the first reader.
                        using (var copyStream = new StreamReader(dayFile.FullName))
                        {
                            var xmlBase = factory.CreateXmlBase(stream) as SignageWin.Persistences.Xml.Day;

                            var dayTimeTable = new TimeTable()
                            {
                                Name = xmlBase.Name,
                                ScheduleId = schedule.Id,
                                SequenceNumber = GetSequenceNumber(dayFile.Name),
                                OriginalXml = copyStream.ReadToEnd()
                            };

                            timetableRepository.Add(dayTimeTable);
                            timetableRepository.Save(true);

                            // Keyed by the day file name. If two files had the same name, the
                            // later Id would replace the earlier one.
                            timetableRelation[dayFile.Name] = dayTimeTable.Id;
                        }
                    }
                }

                //register schedule timetable relation
                var scheduleFolder = new DirectoryInfo(Path.Combine(Root.FullName, "info", "schedule"));
                // Schedule links are read only when day files exist, because each link refers to a
                // timetable through timetableRelation.
                if (scheduleFolder.Exists)
                {
                    var scheduleTimeTableRepository = factory.CreateRepository(typeof(ScheduleTimeTable)) as SignageWin.Repositories.IRepository<SignageWin.Persistences.Entities.ScheduleTimeTable>;
                    foreach (var scheduleFile in scheduleFolder.EnumerateFiles())
                    {
                        using (var stream = new StreamReader(scheduleFile.FullName))
                        {
                            var xmlBase = factory.CreateXmlBase(stream);

                            ScheduleTimeTable scheduleTimeTableInfo = null;

                            // A Schedule XML becomes a one-time entry that runs on day.Day. The
                            // file name of ItemInfo must be a key in timetableRelation, or a
                            // KeyNotFoundException stops the import.
                            if (xmlBase is SignageWin.Persistences.Xml.Schedule)
                            {
                                var day = xmlBase as SignageWin.Persistences.Xml.Schedule;

                                int timetableId = timetableRelation[Path.GetFileName(day.ItemInfo)];
                                var timetable = timetableRepository.Find(timetableId);

                                scheduleTimeTableInfo = new ScheduleTimeTable()
                                {
                                    ScheduleId = schedule.Id,
                                    TimeTableId = timetableId,
                                    ScheduleExecute = day.Day,
                                    ScheduleType = ScheduleKind.OnlyOnce,
                                };
                            }
                            else if (xmlBase is SignageWin.Persistences.Xml.WeekDay)
                            {
                                var weekday = xmlBase as SignageWin.Persistences.Xml.WeekDay;
                                // The week id comes from the schedule file name. ScheduleType is
                                // WeekId plus 2, so WeekId "0" gives ScheduleKind value 2.
                                // int.Parse throws if the id is not numeric.
                                weekday.SetWeekIdFromFileName(Path.GetFileNameWithoutExtension(scheduleFile.FullName));

                                int timetableId = timetableRelation[Path.GetFileName(weekday.ItemInfo)];
                                var timetable = timetableRepository.Find(timetableId);

                                scheduleTimeTableInfo = new ScheduleTimeTable()
                                {
                                    ScheduleId = schedule.Id,
                                    TimeTableId = timetableId,
                                    ScheduleExecute = Path.GetFileNameWithoutExtension(scheduleFile.FullName),
                                    ScheduleType = (ScheduleKind)(int.Parse(weekday.WeekId) + 2),
                                };
                            }
                            scheduleTimeTableRepository.Add(scheduleTimeTableInfo);
                            // Writes a management XML file for each link as it is added. The links
                            // are all saved together after the loop.
                            Storage.CreateXmlFile(scheduleTimeTableInfo);
                        }
                    }
                    scheduleTimeTableRepository.Save(true);
                }
            }
            #endregion
            //コンテンツをバラす
            #region コンテンツファイルの登録
            var contentFolder = new DirectoryInfo(Path.Combine(Root.FullName, "info", "contents"));
            //コンテンツフォルダが無い時は異常終了
            if (!contentFolder.Exists)
            {
                // Unlike the optional folders, a missing info/contents folder aborts the import,
                // after the schedule rows and copied files have already been written.
                throw new SignageWinException(UploadScheduleData.ErrorCode.NotfoundContentsFolder, "Path:" + SignagePath.Combine("info", "contents"));
            }
            //register contents
            foreach (var typeDir in contentFolder.EnumerateDirectories())
            {
                foreach (var contentFile in typeDir.EnumerateFiles())
                {
                    //multi_manager ファイルは deploy しない。
                    if (contentFile.FullName.IndexOf("multi_manager") > 0)
                    {
                        continue;
                    }

                    //power フォルダ内は power.info 以外をデプロイしない。
                    if (typeDir.Name.Equals("power") && Path.GetFileName(contentFile.FullName) != "power.info")
                    {
                        continue;
                    }

                    using (var stream = new StreamReader(contentFile.FullName))
                    {
                        var xmlBase = factory.CreateXmlBase(stream);
                        // The entity type comes from the parsed XML, and the branches below fill
                        // in the fields that depend on the type. Types not listed get no
                        // repository entry, but they still get an XML file.
                        var content = factory.CreateEntity(xmlBase, Root.FullName, schedule.Id);

                        if (content is Audio)
                        {
                            var audio = content as Audio;
                            // For audio, still and video, FileSize is read from the copied file on
                            // disk. The content file must therefore already exist under storage,
                            // or FileInfo.Length throws FileNotFoundException. CreatedAt and
                            // UpdatedAt both take the XML UpdateTime.
                            audio.Thumbnail = audio.GetThumbnailFilePath();
                            audio.FileName = audio.GetContentFilePath();
                            audio.FileSize = new FileInfo(SignagePath.ConvertRelativeToAbsolutePath(audio.FileName)).Length;
                            audio.CreatedAt = ((ContentsBase)xmlBase).UpdateTime;
                            audio.UpdatedAt = audio.CreatedAt;
                            contentRepository.Add(audio);
                        }
                        else if (content is Brightness)
                        {
                            var brightness = content as Brightness;
                            brightness.Thumbnail = brightness.GetThumbnailFilePath();
                            contentRepository.Add(brightness);
                        }
                        else if (content is Live)
                        {
                            var live = content as Live;
                            live.Thumbnail = live.GetThumbnailFilePath();
                            // Live content is registered with Original set to true. Later lookups
                            // expect exactly one Live per schedule.
                            live.Original = true;
                            contentRepository.Add(live);
                        }
                        else if (content is PlayList)
                        {
                            // なにもしない
                            // PlayList コンテンツ情報はここでは保存されないため。
                        }
                        else if (content is Power)
                        {
                            var power = content as Power;
                            power.Thumbnail = power.GetThumbnailFilePath();
                            contentRepository.Add(power);
                        }
                        else if (content is Still)
                        {
                            var still = content as Still;
                            // Unlike the other types, the still thumbnail path is formed by
                            // putting the schedule Id in front of the value that came from the
                            // XML.
                            still.Thumbnail = SignagePath.Combine(schedule.Id.ToString(), still.Thumbnail);
                            still.FileName = still.GetContentFilePath();
                            still.FileSize = new FileInfo(SignagePath.ConvertRelativeToAbsolutePath(still.FileName)).Length;
                            still.CreatedAt = ((ContentsBase)xmlBase).UpdateTime;
                            still.UpdatedAt = still.CreatedAt;
                            contentRepository.Add(still);
                        }
                        else if (content is Video)
                        {
                            var video = content as Video;
                            video.Thumbnail = video.GetThumbnailFilePath();
                            video.FileName = video.GetContentFilePath();
                            video.FileSize = new FileInfo(SignagePath.ConvertRelativeToAbsolutePath(video.FileName)).Length;
                            video.CreatedAt = ((ContentsBase)xmlBase).UpdateTime;
                            video.UpdatedAt = video.CreatedAt;
                            contentRepository.Add(video);
                        }
                        //専用コンテンツファイルの作製
                        Storage.CreateXmlFile(content);
                    }
                }
            }
            // コンテンツ情報登録
            contentRepository.Save(true);
            #endregion
            #region codec info files register
            //register codec info files
            {
                // Codecs attach to contents that were just saved, so this block must stay after
                // the content save.
                if (codecFolderInfo.Exists)
                {
                    //codec は親となるコンテンツが登録済みである前提
                    var codecRepository = factory.CreateRepository(typeof(Codec)) as IRepository<Codec>;
                    //フォルダ直下のみスキャン
                    foreach (var codecContentsFolder in codecFolderInfo.EnumerateDirectories())
                    {
                        foreach (var codecFile in codecContentsFolder.EnumerateFiles())
                        {
                            using (var stream = new StreamReader(codecFile.FullName))
                            {
                                // The codec file name without extension names its parent content,
                                // so "clip01.xml" attaches to the content named "clip01".
                                var contentName = Path.GetFileNameWithoutExtension(codecFile.Name);
                                var codecXml = factory.CreateXmlBase(stream) as SignageWin.Persistences.Xml.Codec.Codec;
                                var codec = factory.CreateEntity(codecXml, Root.FullName, schedule.Id) as Codec;

                                // A codec with no matching content in this schedule is skipped.
                                // SingleOrDefault throws if two contents share the name.
                                var content = contentRepository.SingleOrDefault(c => c.ScheduleId.Value.Equals(schedule.Id) && c.Name.Equals(contentName));

                                if (content != null)
                                {
                                    // The codec takes its content's Id, which makes the two
                                    // one-to-one by key.
                                    codec.Id = content.Id;
                                    codecRepository.Add(codec);
                                    //コンテンツファイルの作製
                                    Storage.CreateXmlFile(codec);
                                }
                            }
                        }
                    }
                    codecRepository.Save(true);
                }
            }
            #endregion
            #region playlist file register
            // Both repositories serve the playlist details below and the timetable details after
            // them.
            var picRepository = factory.CreateRepository(typeof(PictureEffect)) as IRepository<PictureEffect>;
            var colorSettingRepository = factory.CreateRepository(typeof(ColorSetting)) as IRepository<ColorSetting>;
            {
                var playListFolder = new DirectoryInfo(Path.Combine(Root.FullName, "info", "playlist"));
                if (playListFolder.Exists)
                {
                    var playListDetailRepository = factory.CreateRepository(typeof(PlayListDetail)) as SignageWin.Repositories.IRepository<SignageWin.Persistences.Entities.PlayListDetail>;
                    var stillRep = factory.CreateRepository(typeof(Still)) as SignageWin.Repositories.IRepository<SignageWin.Persistences.Entities.Still>;
                    var videoRep = factory.CreateRepository(typeof(Video)) as SignageWin.Repositories.IRepository<SignageWin.Persistences.Entities.Video>;
                    // Every file in info/playlist becomes one PlayList content with its own
                    // ordered detail rows.
                    foreach (var plFile in playListFolder.GetFiles())
                    {
                        using (var stream = new StreamReader(plFile.FullName))
                        using (var copyStream = new StreamReader(plFile.FullName))
                        {
                            var plxml = factory.CreateXmlBase(stream) as SignageWin.Persistences.Xml.Contents.PlayList;
                            var plEntity = factory.CreateEntity(plxml, Root.FullName, schedule.Id) as PlayList;
                            // The file name without extension must be a 14-digit timestamp in
                            // yyyyMMddHHmmss form. ParseExact throws FormatException for any other
                            // name, which aborts the import.
                            DateTime logicalOrder = DateTime.ParseExact(Path.GetFileNameWithoutExtension(plFile.Name), "yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo);

                            // The name keeps its extension. Timetable items later find the
                            // playlist by comparing against Path.GetFileName of their ItemInfo.
                            plEntity.Name = Path.GetFileName(plFile.FullName);
                            // Details are not attached through the navigation property. They are
                            // added separately below with the saved plEntity.Id.
                            plEntity.PlayListDetails = null;
                            plEntity.UpdatedAt = plxml.UpdateTime;
                            plEntity.OriginalXml = copyStream.ReadToEnd();

                            contentRepository.Add(plEntity);
                            // Saved at once so plEntity.Id exists before the detail rows refer to
                            // it.
                            contentRepository.Save(true);
                            #region playlist detail register
                            // Play order starts at 1 and follows the order of the items in the
                            // XML.
                            int playOrder = 0;
                            foreach (var div in plxml.ItemList.Items)
                            {
                                var detail = new PlayListDetail();
                                detail.PlayListId = plEntity.Id;
                                if (!string.IsNullOrEmpty(div.BeforeEffect))
                                {
                                    // The effect name must match exactly one PictureEffect, or
                                    // Single throws.
                                    detail.PictureEffectId = picRepository.Single(pe => pe.Name.Equals(div.BeforeEffect)).Id;
                                }
                                detail.Duration = new Duration(div.Duration).ToInt();
                                detail.PlayOrder = ++playOrder;

                                if (div.Type.Equals("live"))
                                {
                                    // The item path is resolved under this schedule's storage
                                    // folder, so the referenced info file must have been copied
                                    // there.
                                    string liveInfoFile = ResolveScheduleFile(schedule.Id, div.ItemInfo);
                                    using (var infoStream = new StreamReader(liveInfoFile))
                                    {
                                        factory.CreateXmlBase(infoStream);
                                        // The live lookup does not depend on the info file. It
                                        // takes the schedule's single Live content, and Single
                                        // throws if there are none or several.
                                        var content = contentRepository.Single(c => c is Live && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId)));
                                        detail.ContentId = content.Id;
                                    }
                                }
                                else
                                {
                                    string infoFile = ResolveScheduleFile(schedule.Id, div.ItemInfo);
                                    using (var infoStream = new StreamReader(infoFile))
                                    {
                                        var xf = factory.CreateXmlBase(infoStream) as ContentsBase;

                                        if (div.Type.Equals("still"))
                                        {
                                            // Matched by a FileName equal to the info file's Url.
                                            // Single throws unless exactly one Still has that
                                            // FileName.
                                            var still = stillRep.Single(s => s.FileName.Equals(xf.Url));
                                            detail.ContentId = still.Id;
                                        }
                                        else
                                        {
                                            // Any item type other than live or still is looked up
                                            // as a video.
                                            var video = videoRep.Single(v => v.FileName.Equals(xf.Url));
                                            detail.ContentId = video.Id;
                                        }
                                    }
                                }
                                playListDetailRepository.Add(detail);
                            }
                            // The details of each playlist are saved before the next file is read.
                            playListDetailRepository.Save(true);
                            #endregion

                            // Written after the details are saved, so the management file is
                            // created once the playlist's rows exist.
                            Storage.CreateXmlFile(plEntity);
                        }
                    }
                }
            }
            #endregion
            var audioRepository = factory.CreateRepository(typeof(Audio)) as IRepository<Audio>;

            #region timetable regist
            // Second pass over the day files. The TimeTable rows and all the contents they refer
            // to are saved by now.
            if (dayFolder.Exists)
            {
                foreach (var dayFile in dayFolder.EnumerateFiles())
                {
                    //タイムテーブルファイル名から登録番号を取得して処理を行う
                    using (var stream = new StreamReader(dayFile.FullName))
                    {
                        var dayXml = factory.CreateXmlBase(stream) as SignageWin.Persistences.Xml.Day;

                        // The same digits used when the row was created, so each day file finds
                        // its own TimeTable.
                        string seqNo = GetSequenceNumber(dayFile.Name);
                        // Single throws if two timetables in the schedule share a sequence number,
                        // which happens when two day file names yield the same digits.
                        var ttmaster = timetableRepository.Single(tt => (scheduleId.Equals(0) ? !tt.ScheduleId.HasValue : tt.ScheduleId.Value.Equals(scheduleId)) && tt.SequenceNumber.Equals(seqNo));

                        #region Timetable
                        // Display items become Content-type details with start and end times
                        // converted by Duration.
                        foreach (var div in dayXml.ItemList.Items)
                        {
                            var detail = new TimeTableDetail();
                            detail.TimeTableId = ttmaster.Id;
                            detail.StartTime = new Duration(div.StartTime).ToInt();
                            detail.EndTime = new Duration(div.EndTime).ToInt();
                            detail.TimeTableDetailType = TimeTableDetailTypes.Content;

                            //表示コンテンツのタイプがblankの場合、内容がないのでbefore何ちゃらも処理しない
                            if (div.Type.Equals("blank"))
                            {
                                ttdRepository.Add(detail);
                                continue;
                            }
                            else
                            {
                                #region before processing
                                if (!string.IsNullOrEmpty(div.Color))
                                {
                                    // Color holds a ColorSetting Id. int.Parse throws on a
                                    // non-numeric value, and Single throws if no setting has that
                                    // Id.
                                    var colorId = int.Parse(div.Color);
                                    detail.ColorSettingId = colorSettingRepository.Single(cs => cs.Id.Equals(colorId)).Id;
                                }
                                if (!string.IsNullOrEmpty(div.BeforeEffect))
                                {
                                    detail.PictureEffectId = picRepository.Single(pe => pe.Name.Equals(div.BeforeEffect)).Id;
                                }
                                #endregion

                                // Here scheduleId equals schedule.Id, so this resolves under the
                                // same folder as the playlist pass.
                                var infoFile = ResolveScheduleFile(scheduleId, div.ItemInfo);
                                using (var infoStream = new StreamReader(infoFile))
                                {
                                    var xf = factory.CreateXmlBase(infoStream);

                                    #region Load individual content information

                                    // xf が Live かどうか。
                                    if (xf is SignageWin.Persistences.Xml.Contents.Live)
                                    {
                                        // As with playlists, a live item maps to the one Live
                                        // content of the schedule.
                                        var content = contentRepository.Single(c => c is Live && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId)));
                                        detail.ContentId = content.Id;
                                    }
                                    // xf が PlayList かどうか。
                                    else if (xf is SignageWin.Persistences.Xml.Contents.PlayList)
                                    {
                                        var fileName = Path.GetFileName(div.ItemInfo);
                                        // The name test sits in the false branch of the
                                        // conditional, so it applies only when scheduleId is
                                        // non-zero.
                                        var content = contentRepository.Single(c => c is PlayList && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Name.Equals(fileName)));

                                        detail.ContentId = content.Id;
                                    }
                                    else
                                    {
                                        // Everything other than live and playlist is read as
                                        // ContentsBase. Url is the starting value for the lookup
                                        // name.
                                        var xb = xf as ContentsBase;

                                        var fileName = xb.Url;

                                        if (xb.Type.Equals("audio"))
                                        {
                                            // Audio in the display list is matched by a Name equal
                                            // to the Url exactly as it stands.
                                            var content = contentRepository.Single(c => c is Audio && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Name.Equals(fileName)));
                                            detail.ContentId = content.Id;
                                        }
                                        else if (xb.Type.Equals("brightness"))
                                        {
                                            // Brightness is matched by Label here, whereas the
                                            // brightness list further down matches by Name.
                                            var content = contentRepository.Single(c => c is Brightness && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Label.Equals(xb.Label)));
                                            detail.ContentId = content.Id;
                                        }
                                        else if (xb.Type.Equals("still"))
                                        {
                                            // オリジナル画像の場合は拡張子なしのファイル名で検索する
                                            if (xb.Original.Equals("true"))
                                            {
                                                fileName = Path.GetFileNameWithoutExtension(fileName);
                                            }
                                            else
                                            {
                                                fileName = Path.GetFileName(fileName);
                                            }
                                            var content = contentRepository.Single(c => c is Still && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Name.Equals(fileName)));
                                            detail.ContentId = content.Id;
                                        }
                                        else if (xb.Type.Equals("power"))
                                        {
                                            // Power is matched by type and schedule only, so a
                                            // schedule is expected to hold one Power content.
                                            var content = contentRepository.Single(c => c is Power && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId)));
                                            detail.ContentId = content.Id;
                                        }
                                        else if (xb.Type.Equals("video"))
                                        {
                                            // Videos are matched by file name with extension, for
                                            // example "contents/video/a.mp4" gives "a.mp4".
                                            fileName = Path.GetFileName(fileName);
                                            var content = contentRepository.Single(c => c is Video && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Name.Equals(fileName)));
                                            detail.ContentId = content.Id;
                                        }
                                    }

                                    #endregion
                                }
                                // An item whose type matches none of the branches is saved without
                                // a ContentId.
                                ttdRepository.Add(detail);
                            }
                        }
                        #endregion

                        #region Load audio information

                        // Audio slots become Audio-type details. A non-blank slot needs an Audio
                        // content whose Name is the ItemInfo file name without extension.
                        foreach (var div in dayXml.AudioList.Items)
                        {
                            var detail = new TimeTableDetail();
                            detail.TimeTableId = ttmaster.Id;
                            detail.StartTime = new Duration(div.StartTime).ToInt();
                            detail.EndTime = new Duration(div.EndTime).ToInt();
                            detail.TimeTableDetailType = TimeTableDetailTypes.Audio;

                            //タイプがblankの場合はコンテンツを紐づけない
                            if (!div.Type.Equals("blank"))
                            {
                                var fileName = Path.GetFileNameWithoutExtension(div.ItemInfo);
                                var content = contentRepository.Single(c => c is Audio && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Name.Equals(fileName)));

                                detail.ContentId = content.Id;
                            }
                            ttdRepository.Add(detail);
                        }

                        #endregion

                        #region Load Brightness information

                        // Brightness slots become Brightness-type details. A non-blank slot is
                        // matched by Name, taken from the ItemInfo file name without extension.
                        foreach (var div in dayXml.BrightnessList.Items)
                        {
                            var detail = new TimeTableDetail();
                            detail.TimeTableId = ttmaster.Id;
                            detail.StartTime = new Duration(div.StartTime).ToInt();
                            detail.EndTime = new Duration(div.EndTime).ToInt();
                            detail.TimeTableDetailType = TimeTableDetailTypes.Brightness;

                            //タイプがblankの場合はコンテンツを紐づけない
                            if (!div.Type.Equals("blank"))
                            {
                                var fileName = Path.GetFileNameWithoutExtension(div.ItemInfo);
                                var content = contentRepository.Single(c => c is Brightness && (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId) && c.Name.Equals(fileName)));

                                detail.ContentId = content.Id;
                            }
                            ttdRepository.Add(detail);
                        }
                        #endregion

                        #region Load power information
                        // Power slots become Power-type details. Every non-blank slot points to
                        // the schedule's single Power content.
                        foreach (var div in dayXml.PowerList.Items)
                        {
                            var detail = new TimeTableDetail();
                            detail.TimeTableId = ttmaster.Id;
                            detail.StartTime = new Duration(div.StartTime).ToInt();
                            detail.EndTime = new Duration(div.EndTime).ToInt();
                            detail.TimeTableDetailType = TimeTableDetailTypes.Power;

                            //タイプがblankの場合はコンテンツを紐づけない
                            if (!div.Type.Equals("blank"))
                            {
                                var content = contentRepository.Single(c => c is Power && c.ScheduleId.Value.Equals(scheduleId));
                                detail.ContentId = content.Id;
                            }
                            ttdRepository.Add(detail);
                        }
                        #endregion

                        // The details of each day file are saved before its management XML is
                        // written.
                        ttdRepository.Save(true);

                        //create a management file
                        Storage.CreateXmlFile(ttmaster);
                    }
                }
            }
            #endregion
            #region default setting register
            {
                // The default settings are required. A missing file aborts after all the earlier
                // registrations have been saved.
                var inputPath = Path.Combine(Root.FullName, "setup", "DefaultInfo.xml");
                if (!File.Exists(inputPath))
                {
                    //Default info load failed
                    throw new SignageWinException(UploadScheduleData.ErrorCode.FailedGetDefaultSettingInfo, "Path:" + SignagePath.Combine("setup", "DefaultInfo.xml"));
                }
                //decision
                using (var reader = new System.IO.StreamReader(inputPath))
                {
                    var defaultXml = factory.CreateXmlBase(reader) as Default;
                    // Unlike contents, this entity is built from the XML and the schedule Id
                    // alone, without the root folder.
                    var def = factory.CreateEntity(defaultXml, schedule.Id) as DefaultSetting;
                    defaultSettingRepository.Add(def);
                    // Saved at once so the entity is stored before its management file is written.
                    defaultSettingRepository.Save(true);
                    Storage.CreateXmlFile(def);
                }
            }
            #endregion
            #region environment setting register
            //environment setting information load
            {
                // The environment settings are required in the same way, and are registered last
                // before the hook.
                var inputPath = Path.Combine(Root.FullName, "setup", "EnvironmentInfo.xml");
                if (!File.Exists(inputPath))
                {
                    //Environment info load failed
                    throw new SignageWinException(UploadScheduleData.ErrorCode.FailedGetEnvironmentInfo, "Path:" + SignagePath.Combine("setup", "EnvironmentInfo.xml"));
                }
                //decision
                using (StreamReader reader = new System.IO.StreamReader(inputPath))
                {
                    var environmentXml = factory.CreateXmlBase(reader) as SignageWin.Persistences.Xml.Setup.Environment;
                    var env = factory.CreateEntity(environmentXml, schedule.Id);
                    environmentRepository.Add(env);
                    environmentRepository.Save(true);
                    Storage.CreateXmlFile(env);
                }
            }
            #endregion

            // Runs after every record and file is in place, with the final schedule Id. The base
            // implementation does nothing; subclasses can add data here.
            InitialDataDeploy(factory, schedule.Id);
        }

        /// <summary>
        /// Builds the absolute path of an item under the schedule's storage folder, and rejects any
        /// path that leaves it. For schedule 12, "../13/x.xml" resolves outside the folder and
        /// throws InvalidDataException.
        /// </summary>
        private static string ResolveScheduleFile(int scheduleId, string itemInfo)
        {
            // The trailing separator keeps a sibling folder such as "123" from passing the prefix
            // test for "12".
            string baseDir = Path.GetFullPath(SignagePath.ConvertRelativeToAbsolutePath(scheduleId.ToString()))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(SignagePath.ConvertRelativeToAbsolutePath(SignagePath.Combine(scheduleId.ToString(), itemInfo)));
            // Both paths are normalised by GetFullPath first, so ".." segments are already
            // resolved. The comparison ignores case.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ItemInfo:" + itemInfo);
            }
            return fullPath;
        }

        private string GetSequenceNumber(string TimeTableFileName)
        {
            // The unescaped dot matches any character, so "day_12.list" and "day_12_list" both
            // give "12". Leading zeros are kept, so "day_07.list" gives "07".
            Regex r = new Regex("day_(\\d+).list");
            Match m = r.Match(TimeTableFileName);
            // If nothing matches, the group value is an empty string, and every such file gets the
            // same sequence number.
            return m.Groups[1].Value;
        }
    }
}
