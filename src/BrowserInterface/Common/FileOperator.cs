/*
 * Works on directory trees recursively: it sums file sizes, counts files, and copies a whole tree
 * either synchronously or asynchronously with cancellation. Each copy creates any missing
 * destination folder, copies the files at that level, and then descends into each subfolder.
 */
using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SignageWin.BrowserInterface.Common
{
    class FileOperator
    {
        /// <summary>
        /// フォルダサイズ取得
        /// </summary>
        /// <returns>フォルダサイズ</returns>
        public long GetDirectoryFileSize(DirectoryInfo dirInfo)
        {
            // The sum is in bytes over every file at every depth; an empty tree gives 0.
            long size = 0;
            //フォルダ直下全ファイルのサイズを足す
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                size += fileInfo.Length;
            }
            //フォルダ直下全フォルダを再帰的に操作する
            foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories())
            {
                size += GetDirectoryFileSize(subDirInfo);
            }
            return size;
        }

        /// <summary>
        /// ディレクトリコピー
        /// </summary>
        /// <param name="sourceDirPath">コピー元のパス</param>
        /// <param name="destDirPath">コピー先のパス</param>
        public void CopyDirectory(string sourceDirPath, string destDirPath)
        {
            //コピー先のディレクトリがなければ作成する
            if (Directory.Exists(destDirPath) == false)
            {
                Directory.CreateDirectory(destDirPath);
                // Attributes are copied only when the folder is created here; an existing
                // destination keeps its own attributes.
                File.SetAttributes(destDirPath, File.GetAttributes(sourceDirPath));
            }

            // A trailing separator lets names be appended by plain concatenation. For example,
            // D:\out becomes D:\out\, so a.txt lands at D:\out\a.txt.
            if (destDirPath[destDirPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                destDirPath = destDirPath + Path.DirectorySeparatorChar;
            }

            //コピー先のディレクトリにファイルをコピー
            string[] files = Directory.GetFiles(sourceDirPath);
            foreach (string file in files)
            {
                // The true argument overwrites a file of the same name already at the destination.
                File.Copy(file, destDirPath + Path.GetFileName(file), true);
            }

            //コピー先のディレクトリにディレクトリをコピー（再帰を使用）
            string[] dirs = Directory.GetDirectories(sourceDirPath);
            foreach (string dir in dirs)
            {
                this.CopyDirectory(dir, destDirPath + Path.GetFileName(dir));
            }
        }

        /// <summary>
        /// ディレクトリをキャンセル可能でコピーする（非同期・バイト配列版）
        /// </summary>
        /// <param name="sourceDirPath">コピー元のパス</param>
        /// <param name="destDirPath">コピー先のパス</param>
        /// <param name="tokenSource">キャンセルトークン</param>
        public async Task CopyDirectoryAsync(string sourceDirPath, string destDirPath, CancellationTokenSource tokenSource)
        {
            //コピー先のディレクトリがなければ作成する
            if (Directory.Exists(destDirPath) == false)
            {
                Directory.CreateDirectory(destDirPath);
                File.SetAttributes(destDirPath, File.GetAttributes(sourceDirPath));
            }

            if (destDirPath[destDirPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                destDirPath = destDirPath + Path.DirectorySeparatorChar;
            }

            //コピー先のディレクトリにファイルをコピー
            string[] files = Directory.GetFiles(sourceDirPath);
            foreach (string file in files)
            {
                // The buffer size is read from the FileCopyStreamBufferSize app setting for each
                // file. A missing or non-numeric value makes Int32.Parse throw before that file is
                // opened.
                int streamBufferSize = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["FileCopyStreamBufferSize"]);
                var buffer = new byte[streamBufferSize];
                // File.Create replaces any existing destination file. Both streams are closed when
                // the using blocks end, including on cancellation.
                using (var src = File.OpenRead(file))
                using (var dest = File.Create(destDirPath + Path.GetFileName(file)))
                    while (true)
                    {
                        int r;
                        while ((r = await src.ReadAsync(buffer, 0, buffer.Length)) != 0)
                        {
                            dest.Write(buffer, 0, r);

                            // Cancellation is checked only after a chunk is written, so a file no
                            // larger than one buffer is copied whole before the check. On cancel,
                            // the files already done and the partly written current file stay at
                            // the destination.
                            if (tokenSource.IsCancellationRequested)
                            {
                                throw new TaskCanceledException();
                            }
                        }
                        // The outer loop runs once: the inner loop ends when ReadAsync returns 0
                        // at end of file, and break leaves right after.
                        break;
                    }
            }

            //コピー先のディレクトリにディレクトリをコピー（再帰を使用）
            string[] dirs = Directory.GetDirectories(sourceDirPath);
            foreach (string dir in dirs)
            {
                // Each subfolder is awaited in turn, so the copy stays sequential. A
                // TaskCanceledException from any depth passes up through every level.
                await this.CopyDirectoryAsync(dir, destDirPath + Path.GetFileName(dir), tokenSource);
            }
        }

        /// <summary>
        /// 対象ディレクトリ以下のファイル数をカウントする
        /// </summary>
        public int GetFileCount(String Path)
        {
            // Counts the files at this level, then adds each subfolder's count recursively;
            // folders themselves are not counted.
            var count = Directory.GetFiles(Path).Count();
            foreach (String d in Directory.GetDirectories(Path))
                count += GetFileCount(d);
            return count;
        }
    }
}
