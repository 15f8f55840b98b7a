/*
 * Reassembles a backup split into numbered pieces that share one base name, such as name.001 and
 * name.002, next to a main file whose extension must be ".cmt". HasMissingNumber and GetAllFiles
 * both list the directory for that base name, sort the paths as strings and walk the numbered
 * pieces in order. Combine takes the list from GetAllFiles and writes the files one after another
 * into a single file under the output directory. That output file has the same name as the ".cmt"
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;



namespace SignageWin.IO
{
    public class DividedDmpRestoreFile : IDividedRestoreFile
    {
        private string fullPath;

        // エラー定数
        private class ErrorCode
        {
            internal static string NotfoundBackupFile = "NOTFOUND_BACKUP_FILE";    //バックアップファイルが見つからない
            internal static string InvalidBackupFileName = "INVALID_BACKUP_FILE_NAME";    //バックアップファイル名が不正
            internal static string FailedCombineFile = "FAILED_COMBINE_FILE";       //結合失敗
            internal static string UnmatchTarFile = "UNMATCH_TAR_FILE";     //TARファイルの中身が一致しない
        }

        public DividedDmpRestoreFile(string BackupFileFullPath)
        {
            fullPath = BackupFileFullPath;

            string filename = Path.GetFileName(BackupFileFullPath);  // 分割されたファイル名
            string ext = Path.GetExtension(fullPath);

            // The extension check ignores case, and any other extension raises
            // InvalidBackupFileName, so an instance always points at a ".cmt" path.
            if (!ext.Equals(".cmt", StringComparison.OrdinalIgnoreCase))
            {
                throw new SignageWin.Exceptions.SignageWinException(ErrorCode.InvalidBackupFileName, BackupFileFullPath);
            }
        }

        public bool HasMissingNumber()
        {
            string orgfnm = Path.GetFileNameWithoutExtension(fullPath);
            int number = 0;
            // The wildcard also matches unrelated extensions, so the filter keeps only ".cmt" and
            // four-character extensions whose last three characters parse as an int. For example,
            // "name.002" is kept and "name.bak" is dropped.
            var files = Directory.EnumerateFiles(Path.GetDirectoryName(fullPath), orgfnm + ".*").OrderBy(s => s).Where(s =>
            {
                string extension = Path.GetExtension(s);
                int parsed;
                return extension.Equals(".cmt", StringComparison.OrdinalIgnoreCase) || (extension.Length == 4 && int.TryParse((extension.Substring(1)), out parsed));
            }
            );
            number = 1;
            // Digits sort before letters, so the numbered pieces come first and the loop stops at
            // ".cmt". For pieces .001 and .003, the second pass compares 2 with 3 and returns
            // true.
            foreach (string curfname in files)
            {
                string ext = Path.GetExtension(curfname);
                if (ext.Equals(".cmt", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                else if (number != int.Parse(ext.Substring(1)))
                {
                    return true;
                }
                number++;
            }
            return false;
        }

        public IEnumerable<string> GetAllFiles()
        {
            string orgfnm = Path.GetFileNameWithoutExtension(fullPath);
            string ext = Path.GetExtension(fullPath);
            List<string> files = new List<string>();
            int tmpnumber;
            int allnumber = 1;
            // The ".cmt" file goes first in the list, so Combine writes its bytes before those of
            // the numbered pieces.
            files.Add(fullPath);
            var orgfiles = Directory.EnumerateFiles(Path.GetDirectoryName(fullPath), orgfnm + ".*").OrderBy(f => f);

            foreach (string curfname in orgfiles)
            {
                // The exact string comparison stops collecting at the main file, so numbered files
                // that sort after it are never added.
                if (curfname.Equals(fullPath))
                    break;

                // ファイルのチェックを行う
                if (Path.GetExtension(curfname).Length == 4 && int.TryParse(Path.GetExtension(curfname).Substring(1), out tmpnumber))
                {
                    // ファイルの欠番をチェックする
                    if (tmpnumber != allnumber)
                    {
                        // A gap raises UnmatchTarFile naming the expected piece. For example,
                        // finding .003 where 2 is expected reports "name.002".
                        throw new SignageWin.Exceptions.SignageWinException(ErrorCode.UnmatchTarFile, string.Format("欠番あり : {0}.{1:D3}", orgfnm, allnumber));
                    }
                    files.Add(curfname);
                    allnumber++;
                }
            }
            return files.AsEnumerable<string>();
        }

        public string Combine(string OutputPath)
        {
            string filename, fullpath;

            try
            {
                filename = Path.GetFileName(fullPath);
                fullpath = Path.Combine(OutputPath, filename);

                // FileMode.Create truncates any existing file of the same name in the output
                // directory.
                using (var output = new FileStream(fullpath, FileMode.Create, FileAccess.Write))
                {
                    foreach (var file in GetAllFiles())
                    {
                        using (var src = new FileInfo(file).OpenRead())
                        {
                            src.CopyTo(output);
                        }
                    }
                }
                return fullpath;
            }
            catch (Exception ex) when (!(ex is SignageWin.Exceptions.SignageWinException))
            {
                // A SignageWinException thrown by GetAllFiles, such as a missing number, passes
                // through unchanged. Every other failure is rewrapped as FailedCombineFile and
                // keeps only the message.
                throw new SignageWin.Exceptions.SignageWinException(ErrorCode.FailedCombineFile, ex.Message);
            }
        }
    }
}
