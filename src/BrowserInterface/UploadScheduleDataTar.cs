/*
 * Unpacks one or more tar package files into a temporary folder and imports the schedule data from
 * there. Upload gets the package's files from DividedRestoreFileFactory and recreates the temp
 * folder empty. It expands each file with ExpandTAR, runs LoadFromFolder on the result and deletes
 * the folder. ExpandTAR reads tar header bytes from the underlying stream to recover names the
 * reader cannot give, and refuses entries whose path lands outside the output folder.
 * GetUpdateScheduleData finds the schedule from the device whose network ID begins the package
 * file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace SignageWin.BrowserInterface
{
    using SharpCompress.Common;
    using SharpCompress.Common.Tar;
    using SharpCompress.Readers.Tar;
    using SharpCompress.Writers;
    using SignageWin.Exceptions;
    using SignageWin.IO;
    using SignageWin.Persistences;
    using SignageWin.Persistences.Entities;
    using SignageWin.Repositories;
    using SharpCompress;

    /// <summary>
    /// スケジュールのパッケージファイルのアップロード処理を提供します。
    /// </summary>
    class UploadScheduleDataTar : ScheduleData
    {
        public UploadScheduleDataTar(Parameter parameter, RegContentFactory factory)
            : base(parameter, factory)
        {
        }

        /// <summary>
        /// 指定したtarファイルを展開します
        /// </summary>
        /// <param name="tarFile">展開するファイル</param>
        /// <param name="outputPath">出力先パス</param>
        public void ExpandTAR(string tarFile, string outputPath)
        {
            Stream oStream = null;
            TarReader reader = null;
            FileStream fs = null;

            CompressionType compInfo = CompressionType.None;

            try
            {
                oStream = File.OpenRead(tarFile);

                // LeaveStreamOpen keeps oStream open so the loop below can seek and read it
                // directly between entries.
                reader = TarReader.Open(oStream, new SharpCompress.Readers.ReaderOptions { LeaveStreamOpen = true, ArchiveEncoding = new ArchiveEncoding { Default = Encoding.UTF8 } });
                while (reader.MoveToNextEntry())
                {
                    if (reader.Entry.IsDirectory)
                        continue;

                    // After MoveToNextEntry the stream sits just past the entry's 512-byte tar
                    // header. Seeking back 512, reading the 100-byte name field and skipping the
                    // remaining 412 bytes restores the reader's position (−512 + 100 + 412 = 0).
                    byte[] buffer = new byte[100];
                    oStream.Seek(-512, SeekOrigin.Current);
                    oStream.Read(buffer, 0, buffer.Length);
                    oStream.Seek(412, SeekOrigin.Current);

                    string fileName = string.Empty;

                    // TAR仕様で100バイト以上のファイル名は最初のファイルで「././@LongLink」としてファイル名他がバッファになる。
                    // WindowsではエントリのKeyで.Netがファイル名を割り当てているが、解凍後は「././@LongLink」と解凍される。
                    // 100バイト目が0x00の場合は.Netでエントリが取れないので、バイトデータから取得する
                    if (buffer[99] == 0x00)
                    { 
                        // The reader has already resolved a ././@LongLink name, whose header name
                        // field the library writer leaves cut short and zero-padded.
                        fileName = reader.Entry.Key;
                    }
                    else
                    {
                        fileName = reader.Entry.Key;
                    }

                    if (fileName.Equals("././@LongLink"))
                    {
                        // The long name is stored in the data block after the LongLink header. It
                        // is read, the stream is moved back 512 to keep the reader's position, and
                        // the reader advances to the entry the name belongs to, whose content is
                        // written below under this name.
                        byte[] bufferLongLink = new byte[512];
                        oStream.Read(bufferLongLink, 0, bufferLongLink.Length);
                        oStream.Seek(-512, SeekOrigin.Current);
                        fileName = System.Text.Encoding.UTF8.GetString(bufferLongLink).TrimEnd('\0');
                        reader.MoveToNextEntry();
                    }

                    // 出力先パス確認
                    string outputFileName = Path.GetFileName(fileName);
                    string outputFilePath = Path.GetDirectoryName(fileName);
                    string outputFullPath = Path.Combine(outputPath, outputFilePath);
                    string outputFile = Path.Combine(outputFullPath, outputFileName);
                    // An entry such as "../x.txt" resolves outside outputPath and is refused, and
                    // the catch below turns the exception into FailedTarUpload.
                    if (!IsInsideFolder(outputPath, outputFile))
                    {
                        throw new InvalidDataException(fileName);
                    }
                    if (!Directory.Exists(outputFullPath))
                    {
                        Directory.CreateDirectory(outputFullPath);
                    }

                    // ファイル書き込み
                    using (EntryStream entryStream = reader.OpenEntryStream())
                    {
                        using (fs = new FileStream(outputFile, FileMode.Create))
                        {
                            entryStream.CopyTo(fs);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a refused path or an unreadable header, reaches the
                // caller only as FailedTarUpload with the package file name.
                throw new SignageWin.Exceptions.SignageWinException(UploadScheduleData.ErrorCode.FailedTarUpload, tarFile);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (oStream != null)
                {
                    oStream.Close();
                    oStream.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }
        
        /// <summary>
        /// 指定したパスが出力先フォルダ配下にあるかを判定します
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            // The trailing separator stops a sibling folder from passing. With base "C:\tmp\tar"
            // the prefix is "C:\tmp\tar\", so "C:\tmp\tarX\a" does not match. Case is ignored, as
            // in Windows paths.
            string baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// パッケージファイルをインポートフォルダに展開します
        /// </summary>
        internal override void Upload()
        {
            var scheduleName = this.parameter[UploadScheduleData.ParameterName.ScheduleName];

            if (!this.parameter.ContainsKey(UploadScheduleData.ParameterName.UploadFilePath))
                throw new SignageWinException(UploadScheduleData.ErrorCode.NullUploadFilePath, parameter.OriginalValue);

            IDividedRestoreFile tar = DividedRestoreFileFactory.Create(parameter[UploadScheduleData.ParameterName.UploadFilePath]);

            string tmpPath = Path.Combine(Storage.SignageExeRoot, "tmp", "tar");
            string tmpTarPath = Path.Combine(tmpPath, Storage.RelativePath);

            // Removes anything left by an earlier run that stopped before the final delete, so old
            // files are not imported with the new package.
            if (Directory.Exists(tmpTarPath))
            {
                Directory.Delete(tmpTarPath, true);
            }
            Directory.CreateDirectory(tmpTarPath);

            // Every file of the package is expanded into the same folder, so a later file
            // overwrites a same-named file from an earlier one.
            foreach (var tarFile in tar.GetAllFiles())
            {
                ExpandTAR(tarFile, tmpTarPath);
            }

            this.LoadFromFolder(new System.IO.DirectoryInfo(tmpTarPath), scheduleName);

            Directory.Delete(tmpTarPath, true);
        }

        /// <summary>
        /// すでにパッケージファイルを展開済みのフォルダから
        /// 更新するスケジュールマスタ情報を取得します。
        /// </summary>
        /// <returns>スケジュール情報</returns>
        internal override Schedule GetUpdateScheduleData(DirectoryInfo Root)
        {
            // スケジュール更新なし、パッケージファイルから判定する
            string uploadedSchedule = this.parameter[UploadScheduleData.ParameterName.ScheduleName];
            // When a schedule name is given, no existing schedule is chosen here.
            if (!string.IsNullOrEmpty(uploadedSchedule)) return null;

            string packageFile = Path.GetFileName(this.parameter[UploadScheduleData.ParameterName.UploadFilePath]);
            // The network ID is the file name up to the first underscore, e.g. "NET01_day.tar"
            // gives "NET01". A name with no underscore is used whole.
            string networkId = packageFile.Split('_')[0];

            IRepository<OutputDetail> outputDetailRepo = this.factory.CreateRepository(typeof(OutputDetail)) as IRepository<OutputDetail>;
            IRepository<Equipment> equipmentRepo = this.factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;
            
            // This check keeps Single from throwing on no match. More than one equipment with this
            // network ID still makes Single throw.
            if (!equipmentRepo.Any(eq => eq.NetworkId.Equals(networkId))) return null;

            Equipment projector = equipmentRepo.Single(eq => eq.NetworkId.Equals(networkId));

            if (!outputDetailRepo.Any(od => od.EquipmentId.Equals(projector.Id))) return null;

            // When the device has several output details, the one with the highest Id is used, and
            // its output's schedule is returned.
            OutputDetail outputDetail = outputDetailRepo.FindAll(od => od.EquipmentId.Equals(projector.Id))
                .OrderByDescending(od => od.Id).First();

            return outputDetail.Output.Schedule;
        }
    }
}
