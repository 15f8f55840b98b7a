/*
 * Handles the browser call that discards the unsaved draft, which is the set of rows whose
 * ScheduleId is null. The default setting and environment rows are reset in place to fixed values.
 * The draft audio, video, playlist and timetable rows are deleted, along with the non-original
 * still and brightness rows, and each repository is saved right after its change. The storage
 * folder for schedule 0 is then removed when present, and the XML for schedule 0 is rebuilt and
 * deployed. The outcome is returned as a success or fail XML string and logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SignageWin.Persistences;
using SignageWin.Persistences.Xml;
using SignageWin.Exceptions;
using SignageWin.Persistences.Entities;
using Schedule = SignageWin.Persistences.Xml.Schedule;
using SignageWin.Repositories;
using System.IO;
using System.Windows.Forms;
using log4net;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// 一時登録削除IF
    /// </summary>
    public class ClearTempData : IBrowserInterface
    {
        /// <summary>インスタンス</summary>
        private RegContentFactory factory;

        /// <summary>
        /// ClearTempDataクラスのコンストラクタ
        /// (テスト用)
        /// </summary>
        public ClearTempData(RegContentFactory factory)
        {
            // Every repository used by Request comes from this factory. The parameterless
            // constructor supplies a new RegContentFactory, while tests can pass their own.
            this.factory = factory;
        }

        /// <summary>
        /// ClearTempDataクラスのコンストラクタ
        /// </summary>
        public ClearTempData()
            : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// インタフェース名の取得
        /// </summary>
        public string GetInterfaceName()
        {
            return "ClearTempDataIF.php";
        }

        /// <summary>
        /// インタフェース処理の実行
        /// </summary>
        public bool Request(string parameters, out string responseXml)
        {
            // Stays true unless a SignageWinException is caught. Any other exception type leaves
            // Request without a response and is not logged here.
            var result = true;
            try
            {
                // パラメータのチェック
                new Parameter(parameters);

                // リポジトリの取得
                var audioRepository = factory.CreateRepository(typeof(Audio)) as IRepository<Audio>;
                var stillRepository = factory.CreateRepository(typeof(Still)) as IRepository<Still>;
                var brightnessRepository = factory.CreateRepository(typeof(Brightness)) as IRepository<Brightness>;
                var videoRepository = factory.CreateRepository(typeof(Video)) as IRepository<Video>;
                var playListRepository = factory.CreateRepository(typeof(PlayList)) as IRepository<PlayList>;
                var timeTableRepository = factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                var environmentRepository = factory.CreateRepository(typeof(Persistences.Entities.Environment)) as IRepository<Persistences.Entities.Environment>;
                var defaultSettingRepository = factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
                var pictureEffectRepository = factory.CreateRepository(typeof(PictureEffect)) as IRepository< PictureEffect>;

                // The id of the effect named "off" is read before any change because it is written
                // into the default setting below. String.Equals is ordinal and case-sensitive, so
                // the stored name must match exactly.
                var pictureEffectId = pictureEffectRepository.Single(pe => pe.Name.Equals("off")).Id;

                // Only the row with a null ScheduleId is reset, so defaults stored for saved
                // schedules keep their values.
                var defaultSetting = defaultSettingRepository.Single(d => d.ScheduleId == null);
                defaultSetting.BackGroundMusicId = null;
                defaultSetting.Brightness = 100;
                defaultSetting.BrightnessPlayTime = 14400;
                defaultSetting.ColorSettingId = null;
                defaultSetting.PicturePlayTime = 120;
                defaultSetting.ExternalInputPlayTime = 10800;
                defaultSetting.PowerPlayTime = 28800;
                defaultSetting.PictureEffectId = pictureEffectId;
                defaultSettingRepository.Save();

                var environment = environmentRepository.Single(e => e.ScheduleId == null);
                environment.FixableLoadingTime = true;
                environment.DateChangeTime = 0;
                environment.StartDayOfWeek = 0;
                environment.StartTime = 28800; // 08:00
                environment.EndTime = 72000;   // 20:00
                environmentRepository.Save();

                // Each Remove is followed by its own Save rather than one Save at the end, in the
                // order the tables are listed.
                audioRepository.Remove(c => c.ScheduleId == null);
                audioRepository.Save();

                // Rows flagged Original are kept, and stills below follow the same rule. Audio,
                // video, playlists and timetables have no such filter: every draft row is removed.
                brightnessRepository.Remove(b => b.ScheduleId == null && b.Original == false);
                brightnessRepository.Save();

                stillRepository.Remove(s => s.ScheduleId == null && s.Original == false);
                stillRepository.Save();

                videoRepository.Remove(v => v.ScheduleId == null);
                videoRepository.Save();

                playListRepository.Remove(pl => pl.ScheduleId == null);
                playListRepository.Save();

                timeTableRepository.Remove(tt => tt.ScheduleId == null);
                timeTableRepository.Save();

                // The existence check means DeleteContentFile is called only when something was
                // stored under folder 0.
                var storageDir = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, "0");
                if (Directory.Exists(storageDir))
                {
                    //スケジュールID「0」のフォルダが存在する場合はフォルダとその下のファイルを全て消す
                    var storage = Storage.CreateInstance(new Schedule(),0, "01");
                    storage.DeleteContentFile();
                }

                //スケジュールID「0」のxmlを作成
                InitialData.CreateXml(factory, 0);
                InitialData.Deploy(0);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml();

            }
            catch (SignageWinException e)
            {
                // The exception's ErrorCode goes into the fail XML, so the browser receives the
                // specific reason.
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            // Runs on both paths, since responseXml is assigned in the try and in the catch.
            logger.Debug(responseXml);
            return result;
        }
        /// <summary>
        /// ログ
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
