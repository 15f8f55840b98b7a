/*
 * Sets up the default data for one schedule scope, either scope 0 or a real schedule ID, and
 * writes an XML file next to the records it creates. Scope 0 stands for the root scope: its
 * records get a null ScheduleId, and every lookup here tests for null instead of comparing
 * numbers. Insert adds the default contents, one DefaultSetting and one Environment, and skips
 * anything that already exists. CreateXml rewrites the XML files from the stored records. The
 * Deploy overloads build the storage folder tree and copy the initial files out of the install
 * location.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using SignageWin.Persistences.Entities;
using SignageWin.Properties;
using SignageWin.Repositories;
using SignageWin.Utilities;
using Environment = SignageWin.Persistences.Entities.Environment;

namespace SignageWin.Persistences
{
    /// <summary>
    /// Stateless static helpers. Each call asks the factory for new repositories, so the methods
    /// share nothing except the database and the files on disk.
    /// </summary>
    public class InitialData
    {
        #region publics

        /// <summary>
        /// Returns early for nothing. Every default item is added only when its scope has no record
        /// with the same Name, so a second call adds nothing new. File paths always start with the
        /// ScheduleId number, even when it is 0, so the root scope's files sit under "0/...".
        /// </summary>
        public static void Insert(RegContentFactory factory, int ScheduleId)
        {
            //新規にコンテンツ登録する際にはScheduleIdをセットして構格呼ぶこと

            //Add Content
            var cRepo = factory.CreateRepository(typeof(Content)) as IRepository<Content>;
            var contents = new List<Content>();

            // The Power entry. Its Name, like every Name here, is the key that the duplicate check
            // matches on.
            contents.Add(new Power()
            {
                Name = "POWER",
                Label = Resources.Power,
                Duration = 3600,
                Original = true,
                ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                Thumbnail = string.Format(@"{0}/thumbnail/power/power.png", ScheduleId),
            });

            // The Name "live_HTMI" is the stored key that the duplicate check matches on. Renaming
            // it would make existing databases get a second HDMI entry on the next Insert.
            contents.Add(new Live()
            {
                Name = "live_HTMI",
                Label = "HDMI",
                LiveType = "hdmi",
                Duration = 3600,
                Original = true,
                ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                Thumbnail = string.Format(@"{0}/thumbnail/live/live_HDMI.png", ScheduleId),
            });


            // Default still image, whose file path points into the contents\still folder that
            // CopyContents fills from the install's Initial folder.
            contents.Add(new Still()
            {
                Name = "circular_light_1",
                Label = Resources.DefaultStill1Name,
                Duration = 120,
                FileName = string.Format(@"{0}/contents/still/circular_light_1.bmp", ScheduleId),
                Original = true,
                ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                Thumbnail = string.Format(@"{0}/thumbnail/still/circular_light_1.jpg", ScheduleId),
            });

            contents.Add(new Still()
            {
                Name = "circular_light_2",
                Label = Resources.DefaultStill2Name,
                Duration = 120,
                FileName = string.Format(@"{0}/contents/still/circular_light_2.bmp", ScheduleId),
                Original = true,
                ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                Thumbnail = string.Format(@"{0}/thumbnail/still/circular_light_2.jpg", ScheduleId),
            });

            // Range(0, 101) gives 0..100, and the filter keeps the multiples of 10, so this makes
            // 11 brightness entries: 0, 10, ..., 100.
            foreach (var i in Enumerable.Range(0, 101).Where(x => x % 10 == 0))
            {
            // Example for i = 50: Name "brightness_050", Label "50%", Percentage 50, thumbnail
            // "{ScheduleId}/thumbnail/brightness/brightness_050.png". D3 pads to three digits, so
            // the names sort in numeric order.
            contents.Add(new Brightness() {
                Name = string.Format("brightness_{0:D3}",i),
                Label = string.Format("{0}%", i),
                Duration = 3600,
                Original = true,
                Percentage = i,
                ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                Thumbnail = string.Format(@"{0}/thumbnail/brightness/brightness_{1:D3}.png", ScheduleId, i),
            });
            }

            //重複を防ぐためにメモリ上でFindByRootに相当する処理を行ってからレポジトリに追加
            foreach (var content in contents)
            {
                // The in-memory version of a FindByRoot lookup. In scope 0 it matches records
                // whose ScheduleId is null. Otherwise it matches records whose ScheduleId equals
                // the given one. The Name must also match.
                if (!cRepo.Any(c => (ScheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.HasValue && c.ScheduleId.Value.Equals(ScheduleId)) && c.Name.Equals(content.Name)))
                {
                    cRepo.Add(content);
                    // XML is written only for contents added in this call. Contents that already
                    // existed keep whatever XML file they had.
                    Storage.CreateXmlFile(content);
                }
            }
            // A single save after the loop commits every newly added content together.
            cRepo.Save(true);


            //DefaultSetting
            var dRepo = factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
            var peRepo = factory.CreateRepository(typeof(PictureEffect)) as IRepository<PictureEffect>;
            // Insert needs a PictureEffect named "off" to be stored already, because its Id
            // becomes the default setting's effect.
            int defaultpeId = peRepo.Single(pe => pe.Name.Equals("off")).Id;

            // Keeps at most one DefaultSetting per scope. CreateXml relies on this when it looks
            // up the setting with Single.
            if (!dRepo.Any(d => ScheduleId.Equals(0) ? !d.ScheduleId.HasValue : d.ScheduleId.HasValue && d.ScheduleId.Value.Equals(ScheduleId)))
            {
                // Fixed default values for a new scope. Background music and the picture effect
                // start switched on, using the "off" effect found above.
                var setting = new DefaultSetting()
                {
                    ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                    Brightness = 100,
                    BrightnessPlayTime = 14400,
                    PicturePlayTime = 120,
                    ExternalInputPlayTime = 10800,
                    PowerPlayTime = 28800,
                    PictureEffectId = defaultpeId,
                    EnableBackGroundMusic = true,
                    EnablePictureEffect = true,
                };

                dRepo.Add(setting);
                // The setting is saved before its XML file is written. Content XML, by contrast,
                // is written before the repository save.
                dRepo.Save(true);
                Storage.CreateXmlFile(setting);
            }


            //Environment
            var eRepo = factory.CreateRepository(typeof(Environment)) as IRepository<Environment>;
            // Same scope test as for DefaultSetting, so each scope gets at most one Environment.
            if(!eRepo.Any(env=> ScheduleId.Equals(0) ? !env.ScheduleId.HasValue : env.ScheduleId.HasValue && env.ScheduleId.Value.Equals(ScheduleId)))
            {
                // Fixed default environment values: date change time 0, start day of week 0, and
                // the start and end times given below.
                var environment = new Environment()
                {
                    ScheduleId = ScheduleId == 0 ? (int?)null : ScheduleId,
                    FixableLoadingTime = true,
                    DateChangeTime = 0,
                    StartDayOfWeek = 0,
                    StartTime = 28800,
                    EndTime = 72000,
                };
                eRepo.Add(environment);
                eRepo.Save(true);

                // XML is written only when the environment was created in this call.
                Storage.CreateXmlFile(environment);
            }

        }

        /// <summary>
        /// 起動オプションにxmlと渡されたらこちらのメソッドを使ってDBに保存されているコンテンツを元にしたXMLを生成。
        /// OptionHandler.Run（）から呼ばれています。
        /// 
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="ScheduleId"></param>
        public static void CreateXml(RegContentFactory factory, int ScheduleId)
        {
            // Unlike Insert, this writes XML for every content in the scope, including ones users
            // added, not only the defaults.
            var cRepo = factory.CreateRepository(typeof(Content)) as IRepository<Content>;
            // Same scope rule as in Insert: a null ScheduleId for scope 0, otherwise an exact
            // match.
            foreach (var content in cRepo.FindAll(c => ScheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.HasValue && c.ScheduleId.Value.Equals(ScheduleId)))
            {
                Storage.CreateXmlFile(content);
            }

            var dRepo = factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
            // Expects exactly one DefaultSetting in the scope. That holds after Insert has run for
            // this scope.
            var setting = dRepo.Single(ds => ScheduleId.Equals(0) ? !ds.ScheduleId.HasValue : ds.ScheduleId.HasValue && ds.ScheduleId.Value.Equals(ScheduleId));
            Storage.CreateXmlFile(setting);

            var eRepo = factory.CreateRepository(typeof(Environment)) as IRepository<Environment>;
            // Expects exactly one Environment in the scope, for the same reason.
            var env = eRepo.Single(e => ScheduleId.Equals(0) ? !e.ScheduleId.HasValue : e.ScheduleId.HasValue && e.ScheduleId.Value.Equals(ScheduleId));
            Storage.CreateXmlFile(env);
        }

        /// <summary>
        /// Builds the folder tree for one schedule under StorageRootPath\RelativePath\{ScheduleId}
        /// and fills its default folders. It does not touch the database, so Insert and CreateXml
        /// are separate calls.
        /// </summary>
        public static void Deploy(int ScheduleId)
        {
            # region sample
            // project_folder/Storage/ScheduleId
            //                            └  codec
            //                               └ audio
            //                                  └ デフォルト.m4a        
            //                                  └ volume.xml            => 新規作成
            //                               └ video
            //                            └  contents
            //                               └ audio
            //                               └ brightness
            //                               └ live
            //                               └ power
            //                               └ still
            //                                  └ circular_light1.bnp
            //                                  └ circular_light2.bnp
            //                               └ video
            //                            └  info
            //                               └ contents
            //                                  └ audio                 -> new Content(Audio)
            //                                  └ brightness            -> new Content(Brightness)
            //                                  └ live                  -> new Content(Live)
            //                                  └ power                 -> new Content(Power)
            //                                  └ still                 -> new Content(Still)
            //                                  └ video                 -> new Content(Video)
            //                               └ day
            //                               └ playlist
            //                               └ schedule
            //                            └  setup
            //                               └ setting       
            //                                  └ sound     
            //                                  └ wallpaper
            //                                  └ environment.xml        -> new Enviroment
            //                                  └ settings.xml           -> new DefaultSetting
            //                            └  thumbnail
            //                               └ audio
            //                               └ brightness
            //                               └ live
            //                               └ power                     -> 作成するけど中身なし
            //                               └ still                     -> デフォルトコンテンツをコピー
            //                               └ video
            #endregion

            var root = new DirectoryInfo(Path.Combine(Storage.StorageRootPath, Storage.RelativePath, ScheduleId.ToString()));
            // DirectoryInfo.Create also makes any missing parent folders and does nothing if the
            // folder already exists, so running Deploy again is harmless here.
            root.Create();

            // From here on, both overloads share the same layout and copy rules.
            CopyContents(root);
        }

        /// <param name="destitionDir">Installerのインストール先ディレクトリ名</param>
        public static void Deploy(string destitionDir)
        {
            # region sample
            // project_folder/CMW
            //      └  codec
            //         └ audio
            //            └ デフォルト.m4a        
            //            └ volume.xml            =>  新規作成
            //         └ video
            //      └  contents
            //         └ audio
            //         └ brightness
            //         └ live
            //         └ power
            //         └ still
            //            └ circular_light1.bnp
            //            └ circular_light2.bnp
            //         └ video
            //      └  info
            //         └ contents
            //            └ audio                 =>  new Content(Audio)
            //            └ brightness            =>  new Content(Brightness)
            //            └ live                  =>  new Content(Live)
            //            └ power                 =>  new Content(Power)
            //            └ still                 =>  new Content(Still)
            //            └ video                 =>  new Content(Video)
            //         └ day
            //         └ playlist
            //         └ schedule
            //     └  setup
            //        └ setting       
            //           └ sound     
            //           └ wallpaper
            //           └ environment.xml        =>  new Enviroment
            //           └ settings.xml           =>  new DefaultSetting
            //      └  thumbnail
            //         └ audio
            //         └ brightness
            //         └ live
            //         └ power                     =>  作成するけど中身なし
            //         └ still                     =>  デフォルトコンテンツをコピー
            //         └ video
            #endregion

            var root = new DirectoryInfo(destitionDir);
            // The installer's target folder is created with any missing parents, the same way as
            // in the schedule overload.
            root.Create();

            CopyContents(root);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Creates every listed subfolder below di. Only the entries flagged true get files copied
        /// from ContentInstallRootPath\Initial\&lt;same relative path&gt;.
        /// </summary>
        private static void CopyContents(DirectoryInfo di)
        {
            // Each tuple is a relative folder path plus a flag for whether it gets default files.
            // Eight entries are flagged: contents\still, setup and the six thumbnail folders.
            var directories =
                new List<Tuple<string, bool>>
                {
                    // sourcePath, DefaultContents? 
                    new Tuple<string, bool>(@"codec\audio", false),
                    new Tuple<string, bool>(@"codec\video", false),
                    new Tuple<string, bool>(@"contents\audio", false),
                    new Tuple<string, bool>(@"contents\brightness", false),
                    new Tuple<string, bool>(@"contents\live", false),
                    new Tuple<string, bool>(@"contents\power", false),
                    new Tuple<string, bool>(@"contents\still", true),
                    new Tuple<string, bool>(@"contents\video", false),
                    new Tuple<string, bool>(@"info\contents\audio", false),
                    new Tuple<string, bool>(@"info\contents\brightness", false),
                    new Tuple<string, bool>(@"info\contents\live", false),
                    new Tuple<string, bool>(@"info\contents\power", false),
                    new Tuple<string, bool>(@"info\contents\still", false),
                    new Tuple<string, bool>(@"info\contents\video", false),
                    new Tuple<string, bool>(@"info\day", false),
                    new Tuple<string, bool>(@"info\playlist", false),
                    new Tuple<string, bool>(@"info\schedule", false),
                    new Tuple<string, bool>(@"setup", true),
                    new Tuple<string, bool>(@"thumbnail\audio", true),
                    new Tuple<string, bool>(@"thumbnail\brightness", true),
                    new Tuple<string, bool>(@"thumbnail\live", true),
                    new Tuple<string, bool>(@"thumbnail\power", true),
                    new Tuple<string, bool>(@"thumbnail\still", true),
                    new Tuple<string, bool>(@"thumbnail\video", true),
                };

            foreach (var d in directories)
            {
                // CreateSubdirectory also creates the missing middle folders, so
                // "info\contents\audio" makes info and info\contents as well. It returns the
                // deepest folder. The paths use backslashes.
                var targetdir = di.CreateSubdirectory(d.Item1);

                // Example: for "thumbnail\still" the source is
                // ContentInstallRootPath\Initial\thumbnail\still, copied into di\thumbnail\still
                // with overwrite set to false.
                if (d.Item2)
                {
                    // Installerの固定パスが入ってるのがちょっとイヤ。
                    CopyAllFiles(Path.Combine(Storage.ContentInstallRootPath, "Initial", d.Item1), targetdir.FullName, false);
                }
            }
        }

        /// <summary>
        /// Overwrite defaults to true here, but CopyContents always passes false.
        /// </summary>
        private static void CopyAllFiles(string sourceDir, string destinationDir, bool overwrite = true)
        {
            // All copying is handed to DirectoryUtil.Copy with the given overwrite flag.
            DirectoryUtil.Copy(sourceDir, destinationDir, overwrite);
        }

        #endregion
    }
}
