/*
 * Writes a JPEG thumbnail one eighth the width of a source image into a given folder and returns
 * the thumbnail's file name; a missing source file is reported as a SignageWinException carrying
 * the caller's error code.
 */
using System;
using System.Drawing;
using System.IO;
using SignageWin.Exceptions;

namespace SignageWin.Utilities
{
    class ThumbnailCreater
    {
        public static string createThumbnail(string imageFullPath, string thumbnailPath, string errorCode)
        {
            Image             thumbnail      = null;
            Image             inImg          = null;
            string            thumbnailName  = "";



            try
            {
                // 指定されたパスから，ファイル名を取り出す．
                FileInfo fileInfo = new FileInfo(imageFullPath);
                string fileName = fileInfo.Name;

                using (FileStream fsIn = File.OpenRead(imageFullPath))
                {
                    // The image is used inside the using block because an image loaded from a
                    // stream needs that stream open while it is used.
                    inImg = Image.FromStream(fsIn, false, false);
                    // Width is integer-divided by 8 and height keeps the aspect ratio; a 1920 by
                    // 1080 image gives 240 by 135.
                    int w = inImg.Width / 8;
                    int h = (int)(inImg.Height * ((double)w / (double)inImg.Width));

                    thumbnail = inImg.GetThumbnailImage(w, h, () => false, IntPtr.Zero);

                    // The full source name is kept and .jpg appended, so photo.png becomes
                    // photo.png.jpg.
                    thumbnailName = fileName + ".jpg";      //jpgにする
                    string dest = Path.Combine(thumbnailPath, thumbnailName);
                    //すでに存在していた場合エラーが発生するので、削除する
                    if (File.Exists(dest)) {
                        File.Delete(dest);
                    }

                    thumbnail.Save(dest, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (FileNotFoundException)
            {
                throw new SignageWinException(errorCode, imageFullPath);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // リソースを解放する
                if (inImg != null)
                {
                    inImg.Dispose();
                }
                if (thumbnail != null)
                {
                    thumbnail.Dispose();
                }
            }

            //作成したサムネイルの名前を返す
            return thumbnailName;
        }

    }
}
