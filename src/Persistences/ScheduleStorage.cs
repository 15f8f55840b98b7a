/*
 * Manages one schedule's folder under the shared storage root, whose path is built from
 * Storage.StorageRootPath, Storage.RelativePath and the schedule id. DeleteContentFile removes
 * that whole folder, and CopyContentsAndThumbnailsTo copies its contents, thumbnail and codec
 * subfolders into another schedule's folder beside it.
 */
using System;
using System.IO;

using SignageWin.Exceptions;
using SignageWin.Utilities;

using log4net;
using System.Reflection;

namespace SignageWin.Persistences
{
    public class ScheduleStorage : Storage
    {
        private static readonly ILog logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal ScheduleStorage(int ScheduleId, String xmlFilePath) :
            base(ScheduleId, xmlFilePath)
        {

        }

        /// <summary>
        /// コンテンツファイル削除
        /// </summary>
        public override void DeleteContentFile()
        {
            // Same layout as the copy below: root, relative path, then the id as a decimal string,
            // so schedule 12 ends in a folder named 12.
            String DeletePath = Path.Combine(Storage.StorageRootPath, 
                                             Storage.RelativePath, 
                                             this.scheduleId.ToString());
            if (Directory.Exists(DeletePath))
            {
                // Deletion is recursive; an IOException, such as one raised for a file held open,
                // is only logged as a warning and the method returns normally even if files
                // remain, while other exceptions propagate.
                try {
                    Directory.Delete(DeletePath, true);
                } catch (IOException ex) {
                    logger.Warn(ex.Message);
                }
            }
            else
            {
                // A missing folder is reported as an error rather than treated as success, and the
                // error carries the path that was looked for.
                throw new SignageWinException("ALREADY_DELETED", DeletePath);
            }
        }

        /// <summary>
        /// ScheduleIdで指定したスケジュールに、自身に登録されているコンテンツファイルをコピー
        /// </summary>
        /// <param name="destinationScheduleId"></param>
        public void CopyContentsAndThumbnailsTo(int destinationScheduleId)
        {
            String srcDir =  String.Empty;
            String destDir = String.Empty;

            // Each subfolder is handled on its own: one missing in the source is skipped with no
            // error, and the others are still copied.
            foreach (String subDir in new String[] {"contents", "thumbnail", "codec"})
            {
                srcDir = Path.Combine(Storage.StorageRootPath,
                                            Storage.RelativePath,
                                            this.scheduleId.ToString(),
                                            subDir);
                destDir = Path.Combine(Storage.StorageRootPath,
                                       Storage.RelativePath,
                                       destinationScheduleId.ToString(),
                                       subDir);

                if (Directory.Exists(srcDir))
                {
                    DirectoryUtil.RecursiveCopy(srcDir, destDir, true);
                }
            }
        }
    }
}
