/*
 * Guards registration of contents and playlists. Each check returns quietly when its limit holds;
 * otherwise it throws SignageWinException with one of three error codes and the caller's message.
 * The disk check reads the drive that holds the application root. The two count checks scan a
 * schedule folder tree for files with a given extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Xml;

namespace SignageWin.BrowserInterface.Common
{
    /// <summary>
    /// 登録チェッククラス
    /// </summary>
    public class CommonRegChecker
    {
        /// <summary>
        /// エラーコード
        /// </summary>
        private class ErrorCode
        {
            internal static string EmptySpace = "EMPTY_SPACE";
            internal static string OverContensCount = "OVER_CONTENTS_COUNT";
            internal static string OverPlaylistCount = "OVER_PLAYLIST_COUNT";
        }

        /// <summary>
        /// 空き容量チェック
        /// </summary>
        /// <param name="fileSize">登録ファイルサイズ</param>
        /// <param name="errorMessage">エラーメッセージ</param>
        public void CheckDriveSpace(long fileSize, string errorMessage)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(Storage.SignageExeRoot);
            // The root of the application directory, such as C:\, names the drive whose free space
            // is read.
            DriveInfo driveInfo = new DriveInfo(dirInfo.Root.ToString());
            if (driveInfo.IsReady)
            {
                // ドライブ空き容量
                var driveSize = driveInfo.TotalFreeSpace;
                // ドライブ空き容量が登録コンテンツサイズと予備容量の合計を上回っているか
                if (driveSize <= fileSize + 98304L)
                {
                    throw new SignageWinException(ErrorCode.EmptySpace, errorMessage);
                }

            }
            else
            {
                // A drive that is not ready is treated like a full one and gets the same
                // EMPTY_SPACE code.
                throw new SignageWinException(ErrorCode.EmptySpace, errorMessage);
            }
        }

        /// <summary>
        /// コンテンツ数チェック
        /// </summary>
        /// <param name="filePath">スケジュールフォルダパス</param>
        public void CheckContentsQuantity(String filePath, String errorMessage)
        {
            // 登録コンテンツ数がを上回っているか
            if (Directory.Exists(filePath))
            {
                // Every .info file in all subfolders counts as one registered content. A missing
                // folder skips the check entirely.
                IEnumerable<String> infoFiles = Directory.EnumerateFiles(filePath, "*.info",
                                            SearchOption.AllDirectories);
                // The limit is reached at 500. With 499 files present the check passes and one
                // more can be registered; with 500 it throws.
                if (infoFiles.Count() >= 500)
                {
                    throw new SignageWinException(ErrorCode.OverContensCount, errorMessage);
                }
            }
        }

        /// <summary>
        /// プレイリスト数チェック
        /// </summary>
        /// <param name="filePath">スケジュールフォルダパス</param>
        public void CheckPlaylistsQuantity(String filePath, String errorMessage)
        {
            // 登録プレイリスト数がを上回っているか
            if (Directory.Exists(filePath))
            {
                IEnumerable<String> listFiles = Directory.EnumerateFiles(filePath, "*.list",
                                            SearchOption.AllDirectories);
                // Same rule for .list files: 499 existing playlists pass, and 500 throws
                // OVER_PLAYLIST_COUNT.
                if (listFiles.Count() >= 500)
                {
                    throw new SignageWinException(ErrorCode.OverPlaylistCount, errorMessage);
                }
            }
        }
    }
}
