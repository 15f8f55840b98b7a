/*
 * Updates a schedule's default playback settings from a browser request. Request checks that
 * schedule_id, default_info and backmusic_change_flg are present and parses default_info into an
 * entity through the factory. It then checks the background music file, effect, color and
 * brightness. Next it either copies the values onto the stored row for that schedule or adds the
 * entity as a new row. After the repository is saved, the default_info text is written through
 * Storage, and the reply is logged and returned with true, or with false and an error code.
 */
using System;
using System.Linq;
using SignageWin.Persistences;
using SignageWin.Exceptions;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System.IO;
using System.Reflection;

namespace SignageWin.BrowserInterface
{
    public class UpdDefault : IBrowserInterface
    {
        #region ロガー

        /// <summary>
        /// Used to log each reply at debug level.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        private RegContentFactory factory;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="factory">コンテンツ情報取得インスタンス</param>
        public UpdDefault(RegContentFactory factory)
        {
            this.factory = factory;
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UpdDefault()
            : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// インターフェース名を返します。
        /// </summary>
        /// <returns>インターフェース名</returns>
        public string GetInterfaceName()
        {
            return @"UpdDefaultIF.php";
        }

        /// <summary>
        /// リクエストを行い、
        /// レスポンスへの処理を行います。
        /// リクエストで渡されたXMLの値を、Entitiesへ格納し、
        /// マネージャがファイル生成を行います。
        /// エラー時はエラーコードを含むレスポンスXMLを返します
        /// </summary>
        /// <param name="parameters">リクエスト情報</param>
        /// <param name="responseXml">レスポンス情報</param>
        /// <returns>
        /// リクエストが正しく行われた場合はtrue
        /// それ以外はfalse
        /// </returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Set to false by either catch. The reply is logged after the try, so both outcomes
            // reach the log.
            bool result = true;
            try
            {
                Parameter request = new Parameter(parameters);
                int scheduleId = 0;
                // リクエスト情報を取得し、値があるかチェック。
                if (!request.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if (!request.ContainsKey(ParameterName.DefaultInfo))
                {
                    throw new SignageWinException(ErrorCode.NullDefaultInfo, parameters);
                }
                if (!request.ContainsKey(ParameterName.BackMusicChangeFlag))
                {
                    throw new SignageWinException(ErrorCode.NullBackMusicChangeFlg, parameters);
                }
                // The key must exist, but its value may be empty or "null", both leaving
                // scheduleId at 0. For example, "7" gives 7, while "x" raises INVALID_SCHEDULE_ID.
                if ((!string.IsNullOrEmpty(request[ParameterName.ScheduleId]))
                    && (request[ParameterName.ScheduleId] != "null")
                    && (!int.TryParse(request[ParameterName.ScheduleId], out scheduleId))
                    )
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }
                // Any value other than "true" in any letter case counts as false, so "TRUE" sets
                // the flag and "1" does not.
                var changeBackMusic = 
                    @"true".Equals(request[ParameterName.BackMusicChangeFlag], StringComparison.OrdinalIgnoreCase);

                var info = request[ParameterName.DefaultInfo];
                // XmlBaseを作る
                Persistences.Xml.Common.XmlBase xmlBase = this.factory.CreateXmlBase(new StringReader(info));

                // Repository,Entityを作る
                IRepository<DefaultSetting> repository = this.factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;
                // A result that is not a DefaultSetting becomes null and fails on the next line.
                // That ends in the generic catch with UPDATE_FAILED_DEFAULT.
                var entity = this.factory.CreateEntity(xmlBase, scheduleId) as DefaultSetting;
                if (entity.BackGroundMusicId != null)
                {
                    var backGroundMusicId = 0;
                    // The nullable id is turned back into an int through its text, so 5 stays 5.
                    int.TryParse(entity.BackGroundMusicId.ToString(), out backGroundMusicId);

                    var repositoryContent = this.factory.CreateRepository(typeof(Content)) as IRepository<Content>;
                    // For schedule 0 the music must be a content with no schedule; for any other
                    // schedule it must belong to that schedule.
                    var content = repositoryContent
                        .Single(c =>
                            (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId)) &&
                            c.Id.Equals(backGroundMusicId));
                    // 対象ファイルが存在しない場合
                    string file = Path.Combine(
                        Persistences.Storage.StorageRootPath,
                        Persistences.Storage.RelativePath,
                        scheduleId.ToString(),
                        "contents",
                        content.GetTypeString(),
                        content.Name);
                    // The path is the storage root, the relative path, the schedule folder,
                    // contents, the content's type string and its file name; for schedule 0 the
                    // folder is "0". A missing file raises NOTEXIST_BACKMUSIC_FILE, and only that
                    // code reaches the reply, not the path.
                    if (!File.Exists(file))
                    {
                        throw new SignageWinException(ErrorCode.NoexistBackmusicFile, file);
                    }
                }
                // A missing effect id is reported as INVALID_EFFECT_TYPE and a missing color id as
                // INVALID_VALUE_COLOR, both before anything is saved.
                if (entity.PictureEffectId == null)
                {
                    throw new SignageWinException(ErrorCode.InvalidEfectType, parameters);
                }
                if (entity.ColorSettingId == null)
                {
                    throw new SignageWinException(ErrorCode.InvalidValueColor, parameters);
                }
                // 0～100の間であること
                if ((entity.Brightness < 0) || (entity.Brightness > 100))
                {
                    // The bounds are inclusive: 0 and 100 pass, while -1 or 101 are rejected.
                    throw new SignageWinException(ErrorCode.InvalidValueBrightness, parameters);
                }

                // スケジュールIDが0より大きいか、または、スケジュールIDがNULLのデータが存在する場合
                if ((scheduleId > 0) || (repository.Any(ds => ds.ScheduleId == null)))
                {
                    // Reached for a positive schedule, or for schedule 0 when a row with no
                    // schedule exists; that row is updated in place. Otherwise, such as on the
                    // first request for schedule 0, the parsed entity is added as a new row.
                    var d = repository.Single(ds => scheduleId.Equals(0) ? ds.ScheduleId == null : ds.ScheduleId.Value.Equals(scheduleId));
                    // Fields are copied one by one, so the stored row keeps its own Id and
                    // ScheduleId.
                    d.EnableBackGroundMusic = entity.EnableBackGroundMusic;
                    d.BackGroundMusicId = entity.BackGroundMusicId;
                    d.Brightness = entity.Brightness;
                    d.BrightnessPlayTime = entity.BrightnessPlayTime;
                    d.ColorSettingId = entity.ColorSettingId;
                    d.ContentResumeOption = entity.ContentResumeOption;
                    d.ExternalInputPlayTime = entity.ExternalInputPlayTime;
                    d.EnablePictureEffect = entity.EnablePictureEffect;
                    d.PictureEffectId = entity.PictureEffectId;
                    d.PicturePlayTime = entity.PicturePlayTime;
                    d.PowerPlayTime = entity.PowerPlayTime;
                    d.PowerResumeOption = entity.PowerResumeOption;
                    // バックグラウンドボイス楽曲の変更が有った場合は
                    if (changeBackMusic)
                    {
                        // Cleared only when the request reports a music change; otherwise the
                        // stored value is kept.
                        d.OriginalBackGroundMusic = null;
                    }
                }
                else
                {
                    repository.Add(entity);
                }
                // Saving happens before the file is written. If writing then fails, the saved
                // settings remain and the reply reports UPDATE_FAILED_DEFAULT.
                repository.Save();
                Storage storage = Storage.CreateInstance(xmlBase, scheduleId, "01");
                // The file receives the default_info text exactly as sent, not a serialization of
                // the entity.
                storage.CreateXml(info);
                // ここにレスポンスを設定する。
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml();
            }
            catch (SignageWinException se)
            {
                result = false;
                // ここにレスポンスがNGの場合を記載する。
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
            }
            catch (Exception e)
            {
                result = false;
                // ここにレスポンスがNGの場合を記載する。
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.UpdateFailedDetail);
            }
            // Both success and failure replies are logged before returning.
            logger.Debug(responseXml);
            return result;
        }

        /// <summary>
        /// パラメータ名リスト
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string DefaultInfo = "default_info";
            /// <summary>
            /// バックグラウンドボイスのデータ変更
            /// </summary>
            internal static string BackMusicChangeFlag = "backmusic_change_flg";
        }

        /// <summary>
        /// エラーコード定義
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// default_infoタグ、データの設定がない場合
            /// </summary>
            internal static string NullDefaultInfo = "NULL_DEFAULT_INFO";
            /// <summary>
            /// schedule_idタグ、データの設定がない場合
            /// </summary>
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            /// <summary>
            /// バックグラウンドボイスのデータ変更
            /// </summary>
            internal static string NullBackMusicChangeFlg = "NULL_BACKMUSIC_CHANGE_FLG";
            /// <summary>
            /// default_infoタグに不正の場合
            /// </summary>
            internal static string InvalidDefaultInfo = "INVALID_DEFAULT_INFO";
            /// <summary>
            /// schedule_idタグ、不正の場合
            /// </summary>
            internal static string InvalidScheduleId = "INVARID_SCHEDULE_ID";

            /// <summary>
            /// タグの値が不正の場合。初期設定
            /// </summary>
            internal static string InvalidBackcolorTag = "INVALID_BACKCOLOR_TAG";
            /// <summary>
            /// バックグラウンド色　RED
            /// </summary>
            internal static string InvalidBackcolorRed = "INVALID_BACKCOLOR_RED";
            /// <summary>
            /// バックグラウンド色　Green
            /// </summary>
            internal static string InvalidBackcolorGreen = "INVALID_BACKCOLOR_GREEN";
            /// <summary>
            /// バックグラウンド色　Blue
            /// </summary>
            internal static string InvalidBackcolorBlue = "INVALID_BACKCOLOR_BLUE";
            /// <summary>
            /// bgmusic　バックグラウンドボイスのデータ変更無し
            /// </summary>
            internal static string InvalidBackmusicTag = "INVALID_BACKMUSIC_TAG";

            /// <summary>
            /// 対象ファイル、不正の場合
            /// </summary>
            internal static string NoexistBackmusicFile = "NOTEXIST_BACKMUSIC_FILE";

            /// <summary>
            /// エフェクト不正の場合
            /// </summary>
            internal static string InvalidEfectTag = "INVALID_EFFECT_TAG";

            /// <summary>
            /// エフェクト不正の場合
            /// </summary>
            internal static string InvalidEfectType = "INVALID_EFFECT_TYPE";

            /// <summary>
            /// 持続時間不正の場合
            /// </summary>
            internal static string InvalidDurationTag = "INVALID_DURATION_TAG";
            /// <summary>
            /// 静止画　持続時間
            /// </summary>
            internal static string InvalidDurationStill = "INVALID_DURATION_STILL";

            /// <summary>
            /// カラー不正の場合
            /// </summary>
            internal static string InvalidValueColor = "INVALID_VALUE_COLOR";

            /// <summary>
            /// 明るさ、不正の場合
            /// </summary>
            internal static string InvalidValueBrightness = "INVALID_VALUE_BRIGHTNESS";

            /// <summary>
            /// ライブ　持続時間
            /// </summary>
            internal static string InvalidDurationLive = "INVALID_DURATION_LIVE";

            /// <summary>
            /// 明るさ、持続時間
            /// </summary>
            internal static string InvalidDurationBrightness = "INVALID_DURATION_BRIGHTNESS";
            /// <summary>
            /// 電源、持続時間
            /// </summary>
            internal static string InvalidDurationPower = "INVALID_DURATION_POWER";

            /// <summary>
            /// 登録失敗時
            /// </summary>
            internal static string UpdateFailedDetail = "UPDATE_FAILED_DEFAULT";
        }
    }
}
