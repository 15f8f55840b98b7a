/*
 * Registers a new playlist or updates an existing one from a browser request, storing it in the
 * database and as an XML file on storage. Request parses the parameter string, checks the schedule
 * id, the playlist XML and an optional update file name, and then chooses the target file name.
 * Inside one transaction from the factory it inserts the PlayList entity or overwrites an existing
 * one and its details, saves, writes the XML file and builds a success response. Validation errors
 * and database update errors become failure XML and a false return; other exceptions leave the
 * method.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Xml.Linq;
using SignageWin.BrowserInterface.Common;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml.Contents;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Repositories;
using log4net;
using System.Data.Entity.Infrastructure;
using PlayList = SignageWin.Persistences.Entities.PlayList;
using XmlPlayList = SignageWin.Persistences.Xml.Contents.PlayList;

namespace SignageWin.BrowserInterface
{
    public class RegPlayList : IBrowserInterface
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// リポジトリファクトリ
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// The factory supplies the transaction, the repositories, the parsed XML and the entities,
        /// so all database work in Request shares its transaction; the parameterless constructor
        /// uses a default RegContentFactory.
        /// </summary>
        public RegPlayList(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RegPlayList()
            : this(new RegContentFactory())
        {
        }
        /// <summary>
        /// インターフェイス名を取得
        /// </summary>
        /// <returns>インターフェイス名</returns>
        public string GetInterfaceName()
        {
            // Returns a constant name and reads no state.
            return ("RegPlayListIF.php");
        }

        /// <summary>
        /// リクエスト
        /// </summary>
        /// <param name="parameters">リクエスト情報</param>
        /// <param name="responseXml">レスポンスXML</param>
        /// <returns>true または false が返る</returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Used only on the new-file branch, to enforce the playlist count limit.
            var checker = new CommonRegChecker();

            // 新規登録フラグを初期化
            var isRegistNew = true;

            // パス要素変換
            var filepathConverter = new FilePathConverter();
			
            // Only SignageWinException and DbUpdateException are caught here; any other exception
            // propagates and responseXml is not set by this method.
            try
            {
                using (var transaction = factory.BeginTransaction())
                {
                    var parameter = new Parameter(parameters);

                    // プレイリストのリポジトリを作成
                    var repository = factory.CreateRepository(typeof(PlayList)) as IRepository<PlayList>;

                    // 情報IDのチェック
                    if (!parameter.ContainsKey(ParameterName.ScheduleId))
                    {
                        // Only the key's presence is required here; an empty value is accepted and
                        // later treated as schedule id 0.
                        throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                    }

                    // プレイリスト情報のチェック
                    if (!parameter.ContainsKey(ParameterName.PlaylistInfo))
                    {
                        throw new SignageWinException(ErrorCode.NullPlaylistInfo, parameters);
                    }

                    // 情報IDの数値フォーマットチェック
                    int scheduleId = 0;
                    // An empty value or the literal "null" leaves scheduleId at 0, "12" gives 12,
                    // and "abc" fails. The value 0 means the playlist has no schedule, and it also
                    // becomes the "0" folder in the storage path below.
                    if (!string.IsNullOrEmpty(parameter[ParameterName.ScheduleId])
                     && parameter[ParameterName.ScheduleId] != "null"
                     && !int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }

                    // プレイリスト情報（XML）をオブジェクト化
                    var playlistXml = factory.CreateXmlBase(new StringReader(parameter[ParameterName.PlaylistInfo])) as XmlPlayList;

                    // Xmlにnameタグがない場合
                    if (string.IsNullOrWhiteSpace(playlistXml.Name))
                    {
                        // A name that is empty or only whitespace is rejected before any file or
                        // database work starts.
                        throw new SignageWinException(ErrorCode.NullPlaylistName, parameters);
                    }

                    // プレイリストファイル情報取得
                    var playlistFilePath = Path.Combine(Storage.StorageRootPath, Storage.RelativePath, scheduleId.ToString(), "info", "playlist");

                    // 更新ファイル名指定チェック
                    string playlistFileName;
                    DateTime updateTime;
                    // With update_filename the named existing file is reused, but UpdateTime must
                    // still parse. Without it, the name comes from UpdateTime and must not exist
                    // yet.
                    if (parameter.ContainsKey(ParameterName.UpdateFilename)
                     && !string.IsNullOrEmpty(parameter[ParameterName.UpdateFilename]))
                    {
                        // 更新対象ファイル存在チェック
                        if (IsFileNameOnly(parameter[ParameterName.UpdateFilename])
                         && File.Exists(Path.Combine(playlistFilePath, parameter[ParameterName.UpdateFilename])))
                        {
                            // 更新用プレイリストファイルを取得
                            playlistFileName = parameter[ParameterName.UpdateFilename];
                        }
                        else
                        {
                            // Rejected if the name has directory parts or invalid characters, or
                            // if no such file exists in this schedule's playlist folder.
                            throw new SignageWinException(ErrorCode.InvalidUpdateFilename, parameters);
                        }
                        // 更新日時のチェック
                        if (!DateTime.TryParse(playlistXml.UpdateTime, out updateTime))
                        {
                            throw new SignageWinException(ErrorCode.InvalidPlaylistInfo, parameters);
                        }
                    }
                    else
                    {
                        // 更新日時のチェック
                        if (!DateTime.TryParse(playlistXml.UpdateTime, out updateTime))
                        {
                            throw new SignageWinException(ErrorCode.InvalidPlaylistInfo, parameters);
                        }
                        // The name is the parsed time formatted as fourteen digits (year down to
                        // second) plus ".list". Two playlists whose times fall in the same second
                        // map to the same name, and the existence check below rejects the second
                        // one.
                        playlistFileName = updateTime.ToString("yyyyMMddHHmmss") + ".list";

                        // 重複プレイリストチェック
                        if (File.Exists(Path.Combine(playlistFilePath, playlistFileName)))
                        {
                            // Only brand-new file names go through the count check against the
                            // playlist folder. Updates to an existing file skip it.
                            throw new SignageWinException(ErrorCode.AlreadyExistPlaylist, parameters);
                        }

                        // プレイリスト上限数のチェック
                        checker.CheckPlaylistsQuantity(playlistFilePath, playlistFileName);
                    }

                    // The lookup matches the file name together with the schedule: when scheduleId
                    // is 0 it matches rows whose ScheduleId is null, and otherwise rows with that
                    // exact id.
                    PlayList playlist;

                    // プレイリストが存在しない場合
                    if (!repository.Any(pl => pl.Name.Equals(playlistFileName) && (scheduleId.Equals(0) ? !pl.ScheduleId.HasValue : pl.ScheduleId.Value.Equals(scheduleId))))
                    {
                        // エンティティを（詳細情報含めて）登録
                        playlist = factory.CreateEntity(playlistXml, scheduleId) as PlayList;
                        // The new entity is created from the parsed XML and added with its
                        // details; nothing reaches the database until the Save below.
                        repository.Add(playlist);
                    }
                    else
                    {
                        // プレイリストデータを取得し、プレイリスト情報を上書き
                        playlist = repository.Single(pl => pl.Name.Equals(playlistFileName) && (scheduleId.Equals(0) ? !pl.ScheduleId.HasValue : pl.ScheduleId.Value.Equals(scheduleId)));
                        // A temporary entity built from the XML that is not added to the
                        // repository. Only its Label, Duration and details are copied onto the
                        // tracked playlist, so the existing row keeps its Id and Name.
                        var playlistXmlInfo = factory.CreateEntity(playlistXml, scheduleId) as PlayList;
                        playlist.Label = playlistXmlInfo.Label;
                        playlist.Duration = playlistXmlInfo.Duration;

                        // プレイリスト詳細のリポジトリを取得
                        var detailRepository = factory.CreateRepository(typeof(PlayListDetail)) as IRepository<PlayListDetail>;

                        // プレイリスト詳細を削除
                        foreach (var detail in detailRepository.FindAll(pd => pd.PlayListId.Equals(playlist.Id)))
                        {
                            // All old detail rows for this playlist are removed before the
                            // replacements from the XML are attached.
                            detailRepository.Remove(detail);
                        }

                        // ここで一度保存しておかないとForeignKey制約が動く
                        repository.Save(true);

                        // プレイリスト詳細情報をセット
                        foreach (var detail in playlistXmlInfo.PlayListDetails)
                        {
                            // Details are moved from the temporary entity onto the tracked
                            // playlist, so the Save below inserts them under the existing playlist
                            // Id.
                            playlist.PlayListDetails.Add(detail);
                        }
                    }

                    // ID登録
                    if (scheduleId > 0)
                    {
                        // Only a positive id is assigned. With 0 the value set when the entity was
                        // created, or already stored, is left in place.
                        playlist.ScheduleId = scheduleId;
                    }

                    // 保存
                    repository.Save(true);

                    // XMLファイル出力
                    var storage = Storage.CreateInstance(playlistXml, scheduleId);
                    // The directory from the storage's default path is kept, and the file name is
                    // replaced with the one chosen above. This way an update overwrites the
                    // existing file, and a new playlist gets its time-based name.
                    var playlistPath = filepathConverter.GetDirectoryName(storage.XmlFileFullPath, "playlist");
                    storage.XmlFileFullPath = Path.Combine(playlistPath, playlistFileName);
                    // The XML is written from the saved entity rather than from the request text,
                    // so it carries the stored values.
                    storage.CreateXml(XmlStringFactory.CreateXmlString(playlist));

                    // The success response carries the file name reported by the entity.
                    var xRoot = new XElement("playlist_info_path", playlist.GetFileName());

                    responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(xRoot);
                    
                    transaction.Commit();//1つのトランザクション内に親子エンティティを含んでいる時はトランザクション内でコミットを呼ぶ必要がある。
                }
            }
            catch (SignageWinException e)
            {
                // エラー時レスポンス情報作成
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);

                // Both failure paths return false with a failure response. The transaction is
                // disposed without Commit when the using block is left by an exception.
                isRegistNew = false;
            }
            catch (DbUpdateException e)
            {
                // エラー時レスポンス情報作成
                logger.Warn(e);
                // A database error has no error code of its own, so an empty code is sent with the
                // exception message, and the exception is logged as a warning.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml("", e.Message);

                isRegistNew = false;
            }
            // Logged for both success and failure, since responseXml is assigned on every path
            // that reaches here.
            logger.Debug(responseXml);
            return (isRegistNew);
        }

        /// <summary>
        /// ディレクトリ要素を含まないファイル名かを判定
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>ファイル名のみの場合 true</returns>
        private static bool IsFileNameOnly(string fileName)
        {
            // Returns false for names containing characters that Path.GetInvalidFileNameChars
            // reports, which on Windows include the directory separators, and for "." and "..".
            // For example, "a.list" passes, while "..", "x\\a.list" and "x/a.list" fail. The file
            // therefore cannot resolve outside the playlist folder.
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && fileName != "."
                && fileName != "..";
        }

        /// <summary>
        /// パラメータ名
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// 情報ID
            /// </summary>
            internal static string ScheduleId = "schedule_id";
            /// <summary>
            /// プレイリスト情報
            /// </summary>
            internal static string PlaylistInfo = "playlist_info";
            /// <summary>
            /// プレイリスト更新対象ファイル名
            /// </summary>
            internal static string UpdateFilename = "update_filename";
        }

        /// <summary>
        /// エラーコード
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// 情報IDがNULL
            /// </summary>
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            /// <summary>
            /// プレイリスト情報がNULL
            /// </summary>
            internal static string NullPlaylistInfo = "NULL_PLAYLIST_INFO";
            /// <summary>
            /// 情報IDの値が不正
            /// </summary>
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            /// <summary>
            /// プレイリスト情報の値が不正
            /// </summary>
            internal static string InvalidPlaylistInfo = "INVALID_PLAYLIST_INFO";
            /// <summary>
            /// 更新指定ファイル名が不正
            /// </summary>
            internal static string InvalidUpdateFilename = "INVALID_UPDATE_FILENAME";
            /// <summary>
            /// アイテム情報がSDカード上に存在しない
            /// </summary>
            internal static string NotexistItemInfo = "NOTEXIST_ITEM_INFO";
            /// <summary>
            /// アイテム情報がNULL
            /// </summary>
            internal static string NullItemInfo = "NULL_ITEM_INFO";
            /// <summary>
            /// プレイリスト登録失敗
            /// </summary>
            internal static string UploadFailedPlaylist = "UPLOAD_FAILED_PLAYLIST";
            /// <summary>
            /// SDカードルートパスが不正
            /// </summary>
            internal static string SdRootInvalid = "SD_ROOT_INVALID";
            /// <summary>
            /// プレイリストが重複している
            /// </summary>
            internal static string AlreadyExistPlaylist = "ALREADY_EXIST_PLAYLIST";
            /// <summary>
            /// プレイリスト情報の値が不正
            /// </summary>
            internal static string InvalidType = "INVALID_TYPE";
            /// <summary>
            /// プレイリスト再生時間不正
            /// </summary>
            internal static string InvalidPlaylistDuration = "INVALID_PLAYLIST_DURATION";
            /// <summary>
            /// XMLフォーマットが不正
            /// </summary>
            internal static string InvalidXmlFormat = "INVALID_XML_FORMAT";
            /// <summary>
            /// プレイリスト再生時間がNULL
            /// </summary>
            internal static string NullPlaylistDuration = "NULL_PLAYLIST_DURATION";
            /// <summary>
            /// コンテンツ再生時間不正
            /// </summary>
            internal static string InvalidContentDuration = "INVALID_CONTENT_DURATION";
            /// <summary>
            /// プレイリスト名がnull
            /// </summary>
            internal static string NullPlaylistName = "NULL_PLAYLIST_NAME";
        }
    }
}
