/*
 * Checks a video file against registration rules using the inherited MI handle. It reads general
 * fields and then fields of the first video stream, returning false at the first check that fails.
 * MI is opened only after the extension check, and the finally block closes it on every exit path.
 * A MediaInfoCheckException reaches the caller, while any other exception is logged and turned
 * into false.
 */
using MediaInfoLib;
using SignageWin.Exceptions;
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace SignageWin.Media {
	/// <summary>
	/// 動画コンテンツチェッカー
	/// </summary>
	public class VideoContentChecker : MediaInfoContentChecker {

		/// <summary>
		/// Names the logger after the declaring type, found through reflection.
		/// </summary>
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// 指定したコンテンツを登録できるか判断する
		/// </summary>
		/// <param name="filePath">登録するコンテンツのパス</param>
		/// <returns>登録できる場合はTrue、できない場合はFalse</returns>
		public override bool CanRegist(string filePath) {
			logger.InfoFormat("CanRegist:{0}", filePath);
			string val = string.Empty;

			try {

				// ファイルの拡張子をチェックする
				string ext = new FileInfo(filePath).Extension;
				// Substring(1) drops the leading dot. A file with no extension gives an empty
				// string, so Substring throws, and the general catch below returns false.
				if (!Extensions.Contains(ext.Substring(1), StringComparer.OrdinalIgnoreCase)) {
					logger.InfoFormat("CanRegist({0}) is false caused by Extension:{1}", filePath, ext);
					return false;
				}

				// メディア情報を開く
				MI.Open(filePath);

				// 再生可能時間のチェック
				val = string.Empty;
				// Duration is in milliseconds, so 9500 is rejected and 10000 passes. An empty
				// value makes int.Parse throw, which also ends in false.
				val = MI.Get(StreamKind.General, 0, "Duration");
				logger.DebugFormat("Duration:{0}", val);
				// 再生可能時間が10秒未満なら、登録不可
				if (int.Parse(val) < 10000) {
					logger.InfoFormat("CanRegist({0}) is false caused by Duration:{1}", filePath, val);
					return false;
				}

				// ストリーム数のチェック
				// ストリーム数
				val = MI.Get(StreamKind.General, 0, "StreamCount");
				logger.DebugFormat("StreamCount:{0}", val);
				// 部分ストリームの数が異なれば(m3u8はAudio部とVideo部に分かれている)登録不可
				int streamCount = int.Parse(val);
				// Only a stream count of exactly 1 passes, so 0 or 2 is rejected.
				if (!streamCount.Equals(1)) {
					logger.InfoFormat("CanRegist({0}) is false caused by StreamCount:{1}", filePath, val);
					return false;
				}

				// MediaTypeチェック
				val = MI.Get(StreamKind.Video, 0, "InternetMediaType");
				logger.DebugFormat("InternetMediaType:{0}", val);
				// InternetMediaTypeが設定済みフォーマットより外れていたら、登録不可
				if (!InternetMediaTypes.Contains(val)) {
					logger.InfoFormat("CanRegist({0}) is false caused by InternetMediaType:{1}", filePath, val);
					return false;
				}

				// CodecIDのチェック
				val = MI.Get(StreamKind.Video, 0, "CodecID");
				logger.DebugFormat("CodecID:{0}", val);
				// まだコーデックの知見がないので、コーデックがDivXであれば、登録不可
				if (CannotVideoFormats.Contains(val)) {
					logger.InfoFormat("CanRegist({0}) is false caused by CodecID:{1}", filePath, val);
					return false;
				}

				// Format_Profileのチェック
				val = MI.Get(StreamKind.Video, 0, "Format_Profile");
				logger.DebugFormat("Format_Profile:{0}", val);
				// まだコーデックの知見がないので、コーデックがDivXであれば、登録不可
				if (CannotVideoFormats.Contains(val)) {
					logger.InfoFormat("CanRegist({0}) is false caused by Format_Profile:{1}", filePath, val);
					return false;
				}

				// 横幅のチェック
				val = MI.Get(StreamKind.Video, 0, "Width");
				logger.DebugFormat("Width:{0}", val);
				// 横幅(px)
				if (int.Parse(val) < 240 || int.Parse(val) > 1920) {
					logger.InfoFormat("CanRegist({0}) is false caused by Width:{1}", filePath, val);
					return false;
				}

				// 縦幅のチェック
				val = MI.Get(StreamKind.Video, 0, "Height");
				logger.DebugFormat("Height:{0}", val);
				// 縦幅(px)
				if (int.Parse(val) < 180 || int.Parse(val) > 1080) {
					logger.InfoFormat("CanRegist({0}) is false caused by Height:{1}", filePath, val);
					return false;
				}

				// ビットレートのチェック
				val = MI.Get(StreamKind.Video, 0, "BitRate");
				logger.DebugFormat("BitRate:{0}", val);
				// 動画ビットレート(bps)(bps:ビット毎秒)
				if (AtoI(val) < 1 || AtoI(val) > 40000000) {
					logger.InfoFormat("CanRegist({0}) is false caused by BitRate:{1}", filePath, val);
					return false;
				}

				// フレームレートのチェック
				val = MI.Get(StreamKind.Video, 0, "FrameRate");
				logger.DebugFormat("FrameRate:{0}", val);

				if (string.IsNullOrEmpty(val)) {
					// 取得できない場合はBasicプロファイルからの情報
					val = MI.Get(StreamKind.Video, 0, "FrameRate_Nominal");
					logger.InfoFormat("FrameRate_Nominal:{0}", val);
				}

				if (!string.IsNullOrEmpty(val)) {
					// The value is floored before the range test. "29.970" becomes 29 and passes,
					// and "50" fails. "59.940" becomes 59 and passes only through the exact string
					// match, while "60.000" passes because it floors to 60.
					if ((Math.Floor(double.Parse(val)) >= 1 && Math.Floor(double.Parse(val)) <= 30)
						|| Math.Floor(double.Parse(val)) == 60 || val == "59.940") {
						// 無し
					} else {
						logger.InfoFormat("CanRegist({0}) is false caused by FrameRate or FrameRate_Nominal:{1}", filePath, val);
						return false;
					}
				} else {
					// A frame rate that cannot be read is only warned about, and does not block
					// registration.
					logger.Warn("Can not Get FrameRate and FrameRate_Nominal");
				}

				// 音声部のチェック
				bool previousGeneralCheckResult = GeneralCheck();
				if (!previousGeneralCheckResult) {
					// 既定のチェック内容が通らない場合
					logger.Info("AudioCheck result is false(Mute Play).");
				}
			} catch (MediaInfoCheckException) {
				// This clause must come before the general catch, or the exception would be
				// swallowed and turned into false.
				throw;
			} catch (Exception ex) {
				logger.Warn(ex.Message);
				return false;
			} finally {
				MI.Close();
			}

			return true;
		}
	}
}
