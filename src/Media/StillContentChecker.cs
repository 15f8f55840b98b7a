/*
 * Decides whether a still image can be registered. It first checks the extension against the
 * shared supported list, then applies format-specific checks. JPEG files are loaded with
 * System.Drawing and limited to 8000 pixels per side. BMP files first have their header fields
 * inspected, then are loaded and limited to 2000 pixels per side. Any other supported extension
 * passes without further checks. Header problems throw MediaInfoCheckException, while size limits
 * and other failures return false.
 */
using System;
using System.Linq;
using System.Reflection;
using SignageWin.IO;
using SignageWin.Exceptions;

using log4net;
using System.Drawing;
using System.IO;

namespace SignageWin.Media
{
    /// <summary>
    /// MediaInfoDLLを使用して静止画の再生可不可を判定するのヘルプです。
    /// </summary>
    /// <versio n="1.1.0.0" date="2013/12/06">[modified] : 存在するを確認するのチェック実装を削除</versio>
    /// <versio n="${versio n}" date="2013/09/01">[私]: [added] : クラスを新規作成。</versio>
    public class StillContentChecker : MediaInfoContentChecker {
        /// <summary>
        /// ロガーです。
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 再生可能か否かの判定をします。
        /// </summary>
        /// <param name="filePath">再生可能か否かを判定するファイルのパスです。</param>
        /// <returns>true : 登録可能、false : ファイルが壊れていて登録不可不。</returns>
        public override bool CanRegist(string filePath)
        {
            #region フル検索モード

            // Exception handling splits into two paths: MediaInfoCheckException reaches the
            // caller, and anything else becomes false.
            try
            {
                //拡張子取得
                FileInfo fileinfo = new FileInfo(filePath);
                // Extension includes the leading dot. For a file with no extension it is empty,
                // and the Substring(1) below then throws, which the general catch turns into
                // false.
                string extension = fileinfo.Extension;

                //対応拡張子チェック
                if (!Extensions.Contains(extension.Substring(1), StringComparer.OrdinalIgnoreCase))
                {
                    // The check ignores case, so "PHOTO.JPG" passes as "jpg".
                    return false;
                }
                else if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    //SystemDrawingを使用して画像サイズをチェック
                    using (Image img = Image.FromFile(filePath))
                    {
                        // Only the upper limit can actually reject here: the width may not exceed
                        // 8000 pixels.
                        int Width = img.Width;
                        if (Width < 0 || Width > 8000)
                        {
                            logger.InfoFormat("StillCheck({0}) return false caused by Width:{1}", filePath, Width);
                            return false;
                        }

                        // Same 8000-pixel upper limit as the width.
                        int Height = img.Height;
                        if (Height < 0 || Height > 8000)
                        {
                            logger.InfoFormat("StillCheck({0}) return false caused by Height:{1}", filePath, Height);
                            return false;
                        }
                    }
                }
                else if (extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    // The raw header is read before the Bitmap load below, so malformed or
                    // unsupported variants are reported with a specific exception.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // ビットマップに限りヘッダ情報でエラーチェック
                        byte[] headerInfo = new byte[34];
                        // 34 bytes is enough to reach the 4-byte compression field at offset 30. A
                        // shorter file throws.
                        if (fs.Read(headerInfo, 0, headerInfo.Length) != headerInfo.Length)
                        {
                            throw new MediaInfoCheckException("ビットマップのヘッダ情報読込失敗 : " + filePath);
                        }

                        // Little Endian
                        if (BitConverter.IsLittleEndian) headerInfo.Reverse();

                        // The first two bytes must be the ASCII signature "BM".
                        char[] bfType = { (char)headerInfo[0], (char)headerInfo[1] };
                        // Offsets follow the BMP layout: a 14-byte file header, then the info
                        // header size at 14, the height at 22 and the compression at 30.
                        int biSize = BitConverter.ToInt32(headerInfo, 14);
                        int biHeight = BitConverter.ToInt32(headerInfo, 22);
                        int biCompression = BitConverter.ToInt32(headerInfo, 30);
                        // A wrong signature throws instead of returning false.
                        if (!new string(bfType).Equals("BM"))
                        {
                            throw new MediaInfoCheckException("ビットマップではない : " + filePath);
                        }
                        // A 12-byte info header marks the OS/2 variant, which gets its own
                        // message. Any other size except 40 is rejected on the next check.
                        if (biSize.Equals(12))
                        {
                            throw new MediaInfoCheckException("OS/2 形式のビットマップ : " + filePath);
                        }
                        if (!biSize.Equals(40))
                        {
                            throw new MediaInfoCheckException("ヘッダサイズが不正 : " + biSize);
                        }
                        // A negative height marks a top-down bitmap, which is rejected.
                        if (biHeight < 0)
                        {
                            throw new MediaInfoCheckException("トップダウン形式のビットマップファイル : " + filePath);
                        }
                        // Only uncompressed BMPs (compression 0) are accepted.
                        if (!biCompression.Equals(0)) // BI_RGB
                        {
                            throw new MediaInfoCheckException("圧縮形式には対応していない : " + biCompression);
                        }
                    }

                    // The file is reopened here, after the header stream above has been disposed.
                    using (Bitmap bmp = new Bitmap(filePath))
                    {
                        //WIDTHチェック
                        int width = bmp.Width;
                        // BMPs have a tighter limit than JPEGs: at most 2000 pixels per side.
                        if (width < 0 || width > 2000)
                        {
                            logger.InfoFormat("StillCheck({0}) return false caused by Width:{1}", filePath, width);
                            return false;
                        }

                        int height = bmp.Height;
                        if (height < 0 || height > 2000)
                        {
                            logger.InfoFormat("StillCheck({0}) return false caused by Height:{1}", filePath, height);
                            return false;
                        }
                    }
                }

                // Reached by a JPEG or BMP within its limits, and by any other supported
                // extension, which gets no content check here.
                return true;
            }
            catch (MediaInfoCheckException) {
                // Rethrown unchanged so the caller gets the specific rejection message.
                throw;
            }
            catch (Exception ex) { 
                // Logged at debug level only. Load failures, such as a corrupt image or a missing
                // file, become false.
                logger.Debug(ex);
                return false;
            }

            #endregion
        }
    }
}
