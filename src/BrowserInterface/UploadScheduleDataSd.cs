/*
 * Imports schedule data from an exported folder given by the caller. Upload checks the upload
 * folder parameter, requires the Storage.RelativePath subfolder beneath it, and passes that
 * subfolder to the shared LoadFromFolder. GetUpdateScheduleData picks an existing schedule by the
 * export ID stored in the info file, and only when no schedule name was passed.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using SignageWin.BrowserInterface;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Properties;
using SignageWin.Repositories;
using SharpCompress.Readers.Rar;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress;
using SharpCompress.Readers.Tar;
using SharpCompress.Writers;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// スケジュールのアップロード処理を提供します。
    /// </summary>
    class UploadScheduleDataSd : ScheduleData
    {
        public UploadScheduleDataSd(Parameter parameter, RegContentFactory factory)
            : base(parameter, factory)
        {
        }

        internal override void Upload()
        {
            var scheduleName = this.parameter[UploadScheduleData.ParameterName.ScheduleName];
            
            if (!this.parameter.ContainsKey(UploadScheduleData.ParameterName.UploadFolderPath))
                throw new SignageWinException(UploadScheduleData.ErrorCode.NullUploadFolderPath, parameter.OriginalValue);

            if (!Directory.Exists(this.parameter[UploadScheduleData.ParameterName.UploadFolderPath]))
                throw new SignageWinException(UploadScheduleData.ErrorCode.InvalidFolderPath, parameter.OriginalValue);

            // The data must sit in the Storage.RelativePath subfolder of the given folder, so that
            // subfolder is checked again below.
            var directoryInfo = new DirectoryInfo(Path.Combine(this.parameter[UploadScheduleData.ParameterName.UploadFolderPath], Storage.RelativePath));

            if (!directoryInfo.Exists)
                throw new SignageWinException(UploadScheduleData.ErrorCode.InvalidFolderPath, parameter.OriginalValue);

            // ファイルを取り込み
            this.LoadFromFolder(directoryInfo, scheduleName);
        }

        /// <summary>
        /// 対象スケジュール情報を持つDirectoryInfoからスケジュールデータを返します
        /// </summary>
        /// <param name="Root">取込対象のフォルダ</param>
        /// <returns>スケジュール情報</returns>
        internal override Schedule GetUpdateScheduleData(DirectoryInfo Root)
        {
            string scheduleInfoFileName = Path.Combine(Root.FullName, System.Configuration.ConfigurationManager.AppSettings["ExportScheduleInfoFilePath"]);

            // Stays 0 when the info file is missing or its first line is not an integer, and the
            // method then returns null. An empty info file makes First throw.
            int scheduleId = 0;
            string uploadedSchedule = this.parameter[UploadScheduleData.ParameterName.ScheduleName];
            IRepository<Schedule> scheduleRepo = this.factory.CreateRepository(typeof(Schedule)) as IRepository<Schedule>;

            // スケジュールのExportIDが取得できればそれをスケジュールIDとします。
            if (File.Exists(scheduleInfoFileName))
            {
                int.TryParse(File.ReadAllLines(scheduleInfoFileName).First(), out scheduleId);
            }

            // A schedule is looked up only when an export ID was read and no schedule name was
            // passed. For example, ID 7 with no name looks up schedule 7, while any given name
            // returns null.
            if (scheduleId != 0 && string.IsNullOrEmpty(uploadedSchedule))
            {
                //ファイルから取り出したExportIDとスケジュール名を確認
                return scheduleRepo.Find(scheduleId);
            }
            else
            {
                return null;
            }
        }
    }
}
