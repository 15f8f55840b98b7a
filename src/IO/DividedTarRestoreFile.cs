/*
 * Reassembles a tar archive split into pieces named base_index_total.ext, such as Photo_2_3.tar.
 * The constructor checks the name and then narrows RegExPattern to the same base name and total.
 * HasMissingNumber, GetAllFiles and Combine then each list the directory with a wildcard, sort the
 * paths as strings and keep only the files that match this narrowed pattern.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SignageWin.IO
{
    public class DividedTarRestoreFile : IDividedRestoreFile
    {
        private string fullPath;
        private string RegExPattern;

        // エラー定数
        private class ErrorCode
        {
            internal static string NotfoundBackupFile = "NOTFOUND_BACKUP_FILE";    //バックアップファイルが見つからない
            internal static string InvalidBackupFileName = "INVALID_BACKUP_FILE_NAME";    //バックアップファイル名が不正
            internal static string FailedCombineFile = "FAILED_COMBINE_FILE";       //結合失敗
        }


        internal DividedTarRestoreFile(string BackupFileFullPath)
        {

            fullPath = BackupFileFullPath;
            string filename = Path.GetFileName(BackupFileFullPath);  // 分割されたファイル名
            string ext = Path.GetExtension(fullPath);
            // The first pattern captures base, index and total. The extension is inserted
            // unescaped here, so its dot matches any character.
            RegExPattern = string.Format("^(.*)_([0-9]+)_([0-9]+){0}$", ext);        // 正規表現のフォーマット写真Storage_09_06.tar

            Regex reg = new Regex(RegExPattern);
            // The match runs on the full path, so the leading "(.*)" also takes in the directory
            // part.
            if (!reg.IsMatch(BackupFileFullPath))
            {
                throw new SignageWin.Exceptions.SignageWinException(ErrorCode.InvalidBackupFileName, BackupFileFullPath);
            }

            // 以降は同じ基底名と総数の分割ファイルだけに一致させる
            Match match = reg.Match(filename);
            // The narrowed pattern allows an optional directory prefix, escapes the base name,
            // accepts any index and fixes the total as text. For example, "Photo_2_3.tar" accepts
            // "dir\Photo_1_3.tar" but not "Photo_1_4.tar" or "Photo_1_03.tar".
            RegExPattern = string.Format(@"^(?:.*[\\/])?({0})_([0-9]+)_({1}){2}$", Regex.Escape(match.Groups[1].Value), match.Groups[3].Value, Regex.Escape(ext));
        }

        public bool HasMissingNumber()
        {
            Regex reg = new Regex(RegExPattern);
            string filename = Path.GetFileName(fullPath);  // 分割されたファイル名
            string ext = Path.GetExtension(fullPath);
            Match regmatch = reg.Match(filename);
            string fnmbase = regmatch.Groups[1].Value;
            // The wildcard can return files with other totals or shapes; the reg.IsMatch check
            // below discards them.
            var files = Directory.EnumerateFiles(Path.GetDirectoryName(fullPath), fnmbase + "_*" + ext).OrderBy(s => s);

            // チェクする用
            int allnumbers = 1;
            // The indexes must run 1, 2, 3 in sorted order, and the first index that differs
            // returns true.
            foreach (string curfname in files)
            {
                if (reg.IsMatch(curfname))
                {
                    regmatch = reg.Match(curfname);
                    int i = int.Parse(regmatch.Groups[2].Value);
                    if (!i.Equals(allnumbers++))
                        return true;
                }
            }
            return false;
        }

        public IEnumerable<string> GetAllFiles()
        {
            Regex reg = new Regex(RegExPattern);
            string filename = Path.GetFileName(fullPath);  // 分割されたファイル名
            string ext = Path.GetExtension(fullPath);
            Match regmatch = reg.Match(filename);
            string fnmbase = regmatch.Groups[1].Value;
            var files = Directory.EnumerateFiles(Path.GetDirectoryName(fullPath), fnmbase + "_*" + ext).OrderBy(s => s);

            // The filter is lazy, so the directory is read only when the caller enumerates the
            // result.
            return files.Where(f => reg.IsMatch(f));
        }


        public string Combine(string OutputPath)
        {
            try
            {
                string filename = Path.GetFileName(fullPath);  // 分割されたファイル名
                string ext = Path.GetExtension(fullPath);
                Regex reg = new Regex(RegExPattern);
                var regmatch = reg.Match(filename);
                // This is a Group, not a string; string.Concat uses its ToString, which gives the
                // captured base name.
                var fnmbase = regmatch.Groups[1];
                string fileindexpattern = string.Concat(fnmbase, "_*_*", ext);

                // 結合する分割ファイルを取得する
                IEnumerable<string> fileindexes = Directory.EnumerateFiles(Path.GetDirectoryName(fullPath), fileindexpattern).OrderBy(f => f).Where(f => reg.IsMatch(f));
                string combinetargetfile = string.Empty;

                // TAR再結合先のファイルのパスを指定する。
                combinetargetfile = Path.Combine(OutputPath, string.Concat(fnmbase, "_", regmatch.Groups[2], ext));

                // tarファイルへ分割ファイルを結合する
                using (var output = new FileStream(combinetargetfile, FileMode.Create, FileAccess.Write))
                {
                    // Pieces are appended in sorted path order, and FileMode.Create overwrites any
                    // earlier output.
                    foreach (var file in fileindexes)
                    {
                        using (var src = new FileInfo(file).OpenRead())
                        {
                            src.CopyTo(output);
                        }
                    }
                }
                return combinetargetfile;
            }
            catch (Exception ex)
            {
                // Every failure, including missing or unreadable pieces, is rewrapped as
                // FailedCombineFile and keeps only the message.
                throw new SignageWin.Exceptions.SignageWinException(ErrorCode.FailedCombineFile, ex.Message);
            }
        }
    }
}
