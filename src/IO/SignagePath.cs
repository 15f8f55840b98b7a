/*
 * Builds and converts paths between the Windows form, which uses backslashes, and the signage
 * form, which uses forward slashes. Each fixed-arity Combine overload packs its arguments into an
 * array and calls the params version. ConvertRelativeToAbsolutePath joins a relative path under
 * the storage root and relative path from Storage, then returns the result in Windows form.
 */
using SignageWin.Persistences;
using System;
using System.IO;

namespace SignageWin.IO
{
    public class SignagePath
    {
        public static string Combine(params string[] pathes)
        {
            // Path.Combine restarts at any rooted argument, so an absolute later part discards the
            // earlier ones, and a null part throws. The separators are then swapped, so ("a",
            // "b\\c") gives "a/b/c".
            string path = Path.Combine(pathes);
            return path.Replace('\\' , '/');
        }

        public static string Combine(string path1, string path2)
        {
            string[] pathes = { path1, path2 };
            return Combine(pathes);
        }

        public static string Combine(string path1, string path2, string path3)
        {
            string[] pathes = { path1, path2, path3 };
            return Combine(pathes);
        }

        public static string Combine(string path1, string path2, string path3, string path4)
        {
            string[] pathes = { path1, path2, path3, path4 };
            return Combine(pathes);
        }

        public static string Combine(string path1, string path2, string path3, string path4, string path5)
        {
            string[] pathes = { path1, path2, path3, path4, path5 };
            return Combine(pathes);
        }

        /// <summary>
        /// シグネージのパスをWindowsのパスに変換する
        /// </summary>
        /// <param name="path">シグネージのパス</param>
        /// <returns>Windowsのパス</returns>
        public static string ConvertToWindowsPath(string path)
        {
            return path.Replace('/','\\');
        }

        /// <summary>
        /// Windowsのパスをシグネージのパスに変換する
        /// </summary>
        /// <param name="path">Windowsのパス</param>
        /// <returns>シグネージのパス</returns>
        public static string ConvertToSignagePath(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// 相対パスからWindowsの絶対ファイルパスにパスを変換する
        /// </summary>
        /// <param name="relativePath">ファイルの相対パス</param>
        /// <returns>Windowsの絶対パス</returns>
        public static string ConvertRelativeToAbsolutePath(string relativePath)
        {
            // A relative path that starts with a slash counts as rooted and replaces the storage
            // prefix. For example, root "D:\data", relative path "s" and "x/y.png" give
            // "D:/data/s/x/y.png", and the next line turns that into "D:\data\s\x\y.png".
            string path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, relativePath);

            return ConvertToWindowsPath(path);
        }
    }
}
