/*
 * File system helpers for copying directory trees and probing whether a directory accepts new
 * files. RecursiveCopy walks subdirectories depth-first and calls Copy for each level's files,
 * while CanWrite tests access by actually creating and deleting a temporary file.
 */
using SignageWin.IO;
using System;
using System.IO;
using System.Reflection;

namespace SignageWin.Utilities
{
    public static class DirectoryUtil
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// ディレクトリをコピーする
        /// </summary>
        public static void Copy(string source, string destination, bool overwrite)
        {
            // Only the files directly in source are copied, and destination must already exist;
            // with overwrite false an existing target file is skipped instead of making File.Copy
            // throw.
            foreach (var path in Directory.EnumerateFiles(source)){
                if (overwrite) {
                    File.Copy(path, Path.Combine(destination,Path.GetFileName(path)), overwrite);
                }else {
                    if (!File.Exists(Path.Combine(destination, Path.GetFileName(path)))){
                        File.Copy(path, Path.Combine(destination, Path.GetFileName(path)), overwrite);
                    }
                }
            }
        }

        /// <summary>
        /// 階層構造を保ってディレクトリをコピーする
        /// </summary>
        public static void RecursiveCopy(string source, string destination, bool overwrite)
        {
            // The destination is created before recursing so each nested call, and the final Copy,
            // has a directory to write into.
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            foreach(var dirpath in Directory.EnumerateDirectories(source) ){
                var dirname = Path.GetFileName(dirpath);
                RecursiveCopy(dirpath, Path.Combine(destination, dirname), overwrite);
            }

            Copy(source, destination, overwrite);
        }

        /// <summary>
        /// directoryに書き込み権限があるかチェックする
        /// </summary>
        public static bool CanWrite(string path)
        {
            var bResult = true;
            try
            {
                var fileName = Guid.NewGuid();
                // A GUID in N format gives a 32-character hex name, making a clash with an
                // existing file unlikely.
                path = SignagePath.Combine(path, fileName.ToString("N"));
                using (File.Create(path)) { }
            }
            catch (UnauthorizedAccessException exceptio)
            {
                logger.Info(exceptio.Message);
                bResult = false;
            }
            catch (PathTooLongException)
            {
                // A path that is too long is rethrown to the caller rather than reported as not
                // writable.
                throw;
            }
            catch (Exception exception)
            {
                logger.Warn(exception.Message);
                bResult = false;
            }
            finally
            {
                // File.Exists is false for a directory, so if the probe path was never built the
                // original directory is left alone; a created probe file is removed here.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            return bResult;
        }
    }
}
