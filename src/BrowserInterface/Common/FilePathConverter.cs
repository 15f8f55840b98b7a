/*
 * Builds paths with string handling around Path.Combine. One method joins a folder and a file name
 * so that a colon or backslash in the name cannot change the result. The other cuts a path just
 * after a given separator text.
 */
using System;
using System.IO;

namespace SignageWin.BrowserInterface.Common
{
    class FilePathConverter
    {
        /// <summary>
        /// フルパスから単一フォルダまでのパスを取得
        /// </summary>
        public string GetFilePath(string dirPath, string filename)
        {
            string fullFileName = dirPath;

            //Path.Combineにファイル名や区切り文字が含まれていると正常に動作しないため退避する
            string tmpFileName = filename;
            // Path.Combine returns the second argument alone when it is rooted, and masking these
            // characters keeps dirPath in front. For example, D:\data with \sub gives D:\data\\sub
            // after restoring. The restore runs over the whole combined string, so the same
            // placeholder text inside dirPath is changed too.
            tmpFileName = tmpFileName.Replace(":", "0x8147");
            tmpFileName = tmpFileName.Replace("\\", "0x005C");

            fullFileName = Path.Combine(fullFileName, tmpFileName);

            //退避しておいたものを元に戻す
            fullFileName = fullFileName.Replace("0x8147", ":");
            fullFileName = fullFileName.Replace("0x005C", "\\");

            return fullFileName;
        }


        /// <summary>
        /// フルパスから指定フォルダまでのパスを取得
        /// </summary>
        /// <param name="separator">終了セパレータ</param>
        public string GetDirectoryName(string dirPath, string separator)
        {
            string fullPathName = dirPath;
            int suffixLen = separator.Length;
            int found = fullPathName.IndexOf(separator);
            // A match at index 0, or no match (-1), returns dirPath unchanged. The kept length is
            // found + 1 + the separator length, which ends one character past the separator. For
            // example, C:\a\sched\x with separator sched gives found 5 and length 11, so the
            // result is C:\a\sched\. A separator at the very end keeps the whole path.
            if (found > 0)
            {
                fullPathName = fullPathName.Substring(0, Math.Min(found + 1 + suffixLen, fullPathName.Length));
            }
            return fullPathName;
        }
    }
}
