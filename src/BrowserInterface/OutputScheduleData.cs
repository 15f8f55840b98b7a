/*
 * Turns a schedule export request from the browser UI into an export run and an XML reply. Request
 * checks the required parameters and has OutputScheduleDataFactory build an AbstractOutput. It
 * then runs that output synchronously with Execute and answers with success XML. Each exception
 * type it expects is turned into failure XML under a "failure_info" element, naming the output
 * medium and, where known, the failed projectors. A cancelled SD export also has its partly
 * written projector folder removed, and the bool returned tells the caller whether the request
 * succeeded.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System.Windows.Forms;
namespace SignageWin.BrowserInterface
{
	/// <summary>
	/// スケジュール表出力
	/// </summary>
	public class OutputScheduleData : IBrowserInterface
	{
		/// <summary>
		/// One logger for the class; warnings carry the exception and the final response is logged
		/// at debug level.
		/// </summary>
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// 出力先メディア SD
		/// </summary>
		internal const string OutputMediaSD = "SD";
		/// <summary>
		/// 出力先メディア LAN
		/// </summary>
		internal const string OutputMediaLAN = "LAN";
		
		/// <summary>
		/// IFパラメータ名
		/// </summary>
		internal class ParameterName
		{
			/// <summary>
			/// スケジュールID
			/// </summary>
			internal static string ScheduleId = "schedule_id";
			
			/// <summary>
			/// 出力先
			/// </summary>
			internal static string OutputTo = "output_to";
			/// <summary>
			/// 出力先パス
			/// </summary>
			internal static string OutputPath = "output_path";
			/// <summary>
			/// プロジェクタID
			/// </summary>
			internal static string ProjectorId = "projector_id";
			
			/// <summary>
			/// 出力先ID
			/// </summary>
			internal static string OutputId = "output_id";
			
			/// <summary>
			/// ダイアログのタイトル
			/// </summary>
			internal static string Title = "title";
			/// <summary>
			/// 進捗バーのタイトル
			/// </summary>
			internal static string Caption = "caption";
			/// <summary>
			/// 全出力先の件数
			/// </summary>
			internal static string AllOutputCnt = "all_output_cnt";
			/// <summary>
			/// 出力先の開始番号
			/// </summary>
			internal static string OutputStartNo = "output_start_no";
			/// <summary>
			/// キャンセルボタンのテキスト
			/// </summary>
			internal static string CancelBtnText = "cancel_btn_text";
			
			/// <summary>
			/// 強制出力
			/// </summary>
			internal static string ForceOutput = "force_output";
		}
		
		/// <summary>
		/// エラーコード
		/// </summary>
		internal class ErrorCode
		{
			/// <summary>
			/// スケジュールID未指定
			/// </summary>
			internal static string NullScheduleId = "NULL_SCHEDULE_ID";
			/// <summary>
			/// 出力先メディア未指定
			/// </summary>
			internal static string NullOutputTo = "NULL_OUTPUT_TO";
			/// <summary>
			/// プロジェクタID未指定
			/// </summary>
			internal static string NullProjectorId = "NULL_PROJECTOR_ID";
			
			/// <summary>
			/// スケジュールID不正
			/// </summary>
			internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
			/// <summary>
			/// 出力先メディア不正
			/// </summary>
			internal static string InvalidOutputTo = "INVALID_OUTPUT_TO";
			/// <summary>
			/// 出力先パス不正
			/// </summary>
			internal static string InvalidOutputPath = "INVALID_OUTPUT_PATH";
			/// <summary>
			/// プロジェクタID不正
			/// </summary>
			internal static string InvalidProjectorId = "INVALID_PROJECTOR_ID";
			
			/// <summary>
			/// TARに失敗
			/// </summary>
			internal static string FailedTar = "FAILED_TAR";
			/// <summary>
			/// 存在しない日付情報ファイル
			/// </summary>
			internal static string NotFoundDayInfoFile = "NOTFOUND_DAYINFO_FILE";
			/// <summary>
			/// 存在しない番組ファイル
			/// </summary>
			internal static string NotFoundItemFile = "NOTFOUND_ITEM_FILE";
			/// <summary>
			/// 存在しないプレイリストファイル
			/// </summary>
			internal static string NotFoundPlaylistFile = "NOTFOUND_PLAYLIST_FILE";
			/// <summary>
			/// 空き容量不足
			/// </summary>
			internal static string ShortOfSpace = "SHORT_OF_SPACE";
			/// <summary>
			/// XMLフォーマット不正
			/// </summary>
			internal static string InvalidXmlFormat = "INVALID_XML_FORMAT";
			/// <summary>
			/// 出力先パス削除失敗
			/// </summary>
			internal static string FaildDelOutputPath = "FAILED_DEL_OUTPUT_PATH";
			/// <summary>
			/// プロジェクタIPアドレス未指定
			/// </summary>
			internal static string NullProjectorIpAddress = "NULL_PROJECTOR_IP_ADDRESS";
			/// <summary>
			/// プロジェクタユーザー名未指定
			/// </summary>
			internal static string NullUserName = "NULL_USER_NAME";
			/// <summary>
			/// プロジェクタパスワード未指定
			/// </summary>
			internal static string NullUserPassword = "NULL_USER_PASSWORD";
			/// <summary>
			/// プロジェクタ情報なし
			/// </summary>
			internal static string NotFoundProjector = "NOT_FOUND_PROJECTOR";
			
			/// <summary>
			/// スケジュール表出力キャンセル
			/// </summary>
			internal static string CancelledOutputScheduleData = "CANCELLED_OUTPUT_SCHEDULE_DATA";
			/// <summary>
			/// アクセス権限がない
			/// </summary>
			internal static string PermissionDenied = "PERMISSION_DENIED";
			/// <summary>
			/// リムーバブルメディアのアクセス権限がない
			/// </summary>
			internal static string PermissionDeniedRemovableMedia = "PERMISSION_DENIED_REMOVABLE_MEDIA";
			/// <summary>
			/// tarファイルのサイズが制限を超過した
			/// </summary>
			internal static string TarFileSizeOverTheUpperLimit = "TAR_FILE_SIZE_OVER_THE_UPPER_LIMIT";
			/// <summary>
			/// 出力先パスが長過ぎる
			/// </summary>
			internal static string TooLongOutputFilePath = "TOO_LONG_OUTPUT_FILE_PATH";
			/// <summary>
			/// コンテンツの再生中
			/// </summary>
			internal static string NowPlaying = "NOW_PLAYING";
			
			/// <summary>
			/// TXLにUSB出力すると配信不可
			/// </summary>
			internal static string CompatibleFp = "COMPATIBLE_FP";
			/// <summary>
			/// 投影機に対してコンテンツのアップロードが途中でキャンセルされたしまいました。
			/// </summary>
			internal static string IncompleteUploadFiles = "INCOMPLETE_UPLOAD_FILES";
		}

		/// <summary>
		/// リポジトリファクトリ
		/// </summary>
		private RegContentFactory factory;
		
		/// <summary>
		/// OutputScheduleData
		/// </summary>
		/// <param name="factory">リポジトリファクトリ</param>
		public OutputScheduleData(RegContentFactory factory)
		{
			// Kept for the whole instance life, because the error paths in Request also use it to
			// look up projector names.
			this.factory = factory;
		}
		
		/// <summary>
		/// OutputScheduleData
		/// </summary>
		public OutputScheduleData() : this(new RegContentFactory())
		{
		}

		#region IBrowserInterface メンバ
		/// <summary>
		/// IFファイル名取得
		/// </summary>
		public string GetInterfaceName()
		{
			// Returns the interface name this handler answers to.
			return "OutputScheduleDataIF.php";
		}

		/// <summary>
		/// 要求
		/// </summary>
		/// <param name="parameters">引数配列</param>
		/// <param name="responseXml">結果Bodyに付けるXMLファイル名</param>
		/// <returns>結果</returns>
		public bool Request(string parameters, out string responseXml)
		{
			// Cleared by every failure path.
			bool result=true;
			// Declared outside the try so the catch blocks can read output_to, projector_id and
			// output_path from it.
			Parameter parameter = null;
			int scheduleId = 0;
			int outputId = 0;
			
			try
			{
				parameter = new Parameter(parameters);
				
				// A missing schedule_id and a non-numeric one both give NullScheduleId.
				if (!parameter.ContainsKey(ParameterName.ScheduleId) || !int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
					throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
				if (!parameter.ContainsKey(ParameterName.OutputTo))
					throw new SignageWinException(ErrorCode.NullOutputTo, parameters);
				if (!parameter.ContainsKey(ParameterName.ProjectorId))
					throw new SignageWinException(ErrorCode.NullProjectorId, parameters);
				
				// A missing or non-numeric output_id leaves outputId at 0.
				if (parameter.ContainsKey(ParameterName.OutputId))
					int.TryParse(parameter[ParameterName.OutputId], out outputId);

				// The factory picks the concrete output from the parameters. The AbstractOutput
				// constructor repeats these checks and parses the projector id list, so a bad id
				// such as "3,,5" fails there with InvalidProjectorId.
				AbstractOutput output = OutputScheduleDataFactory.Create(parameter, this.factory);
				// Runs the whole export before returning, so any failure inside it reaches the
				// catch blocks below.
				output.Execute();
				
				// Only reached when Execute returned without throwing.
				responseXml = ResponseWebIFXmlFactory.CreateSuccessXml();
			}
			catch (SignageNetworkException ex)
			{
				logger.Warn(ex.Message, ex);
				result = false;
				// Looks up the projector named in the exception so its DeviceName can go into the
				// reply beside its id.
				Equipment equipment = (factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>).Find(ex.ProjectorId);
				XElement element = new XElement("failure_info",
				                                new XElement("output_to",OutputMediaLAN),
				                                new XElement("output_id", ex.OutputId),
				                                new XElement("failure_projector_list",
				                                             new XElement("projector_id",ex.ProjectorId),
				                                             new XElement("projector_name",equipment.DeviceName)
				                                            )
				                               );
				// Reports a single failed projector, always under output_to LAN, whatever medium
				// the request named.
				responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode,element);
			}
			catch (SignagePreOutputCheckException ex)
			{
				// Catch clauses are tried in order, so the two more specific exception types are
				// handled before the general SignageWinException clause below.
				logger.Warn(ex);
				result = false;

				// Several projectors can fail this check, so their ids and names are joined with
				// commas into one projector_id and one projector_name element.
				XElement element = new XElement("failure_info",
				                                new XElement("output_to",OutputMediaLAN),
				                                new XElement("output_id", ex.OutputId),
				                                new XElement("failure_projector_list",
				                                             new XElement("projector_id",string.Join(",",ex.ProjectorIds)),
				                                             new XElement("projector_name",string.Join(",",ex.DeviceNames))
				                                            )
				                               );
				responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode,element);
			}
			catch (SignageWinException ex)
			{
				logger.Warn(ex.Message, ex);
				result = false;

				XElement element = null;
				// The reply echoes the requested medium rather than a fixed LAN value; a missing one
				// (NullOutputTo) gives an empty output_to.
				string outputTo = parameter.ContainsKey(ParameterName.OutputTo) ? parameter[ParameterName.OutputTo] : null;
				string[] projectorIds = parameter.ContainsKey(ParameterName.ProjectorId) ? parameter[ParameterName.ProjectorId].Split(',') : null;
				// Only LAN failures carry a per-projector list; for SD, element stays null and
				// XElement skips null content, so failure_info holds only output_to.
				if (OutputMediaLAN.Equals(outputTo))
				{
					// For LAN failures the message is read as a run of "{error,id,name}" groups.
					string message = ex.Message;
					XDocument xdoc = new XDocument();
					XElement fpList = new XElement("failure_projector_list");
					xdoc.Add(fpList);
					
					// Example: "{E1,3,ProjA}{E2,5,ProjB}" splits on '}' into "{E1,3,ProjA",
					// "{E2,5,ProjB" and an empty tail. The empty tail is skipped, and each
					// remaining piece has '{' removed and is split on ',' into error, id and name.
					// A message that is no such run (e.g. FailedTar's "ScheduleId : 5") gives
					// an empty list.
					foreach (var i in message.Split('}'))
					{
						if (i.StartsWith("{"))
						{
							string trim = i.Replace("{","");
							string[] dev = trim.Split(',');
							// Each group needs at least three comma-separated fields, or the index
							// reads below throw.
							fpList.Add(
								new XElement("projector_info",
								             new XElement("projector_error",dev[0].ToString()),
								             new XElement("projector_id",dev[1].ToString()),
								             new XElement("projector_name",dev[2].ToString())
								            )
							);
						}
					}
					element = fpList;
				}
				XElement failureInfo = new XElement("failure_info", new XElement("output_to",outputTo), element);
				responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, failureInfo);
			}
			catch (OperationCanceledException ex)
			{
				// On cancellation the exception message is expected to hold the numeric id of the
				// projector being written, which int.Parse reads below.
				logger.Info(ex.Message);
				// どっかでキャンセルされちゃった
				string outputTo = parameter[ParameterName.OutputTo];
				// Only media exports leave a folder to clean up; a cancelled LAN export just gets
				// the cancel error.
				if (outputTo.Equals(OutputMediaSD))
				{
					// Delete removableMedia directory.
					int projectorId = int.Parse(ex.Message);
					string output_path = parameter[ParameterName.OutputPath];
					IRepository<Equipment> repository = factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;
					Equipment equipment = repository.Find(projectorId);
					string projectorName = equipment.DeviceName;
					// The folder for one projector is output_path joined with that projector's
					// DeviceName, so the name must match the one used when the files were written.
					string output_filepath = Path.Combine(output_path, projectorName);
					if (Directory.Exists(output_filepath)) {
						try {
							// Deletes recursively, and any failure to delete is swallowed so the
							// cancel reply is still sent.
							Directory.Delete(output_filepath, true);
						}
						catch
						{
						}
					}
				}
				result = false;
				// Cancellation is reported with a fixed error code and no failure_info element.
				responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.CancelledOutputScheduleData);
			}
			// Every path above assigns responseXml, so the reply is always logged before
			// returning.
			logger.Debug(responseXml);
			return result;
		}
		#endregion
	}
}
