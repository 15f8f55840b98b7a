/*
 * Reports whether schedule data exists at a given path, which may be an SD card root or a backup
 * archive. On success it returns XML holding an existence flag and, when the flag is true, the
 * schedule id and name; on failure it returns XML holding an error code. Request checks the
 * sd_root parameter, and the factory then picks a reader by file extension. The backup-file reader
 * fills its schedule field inside Exists, so Exists must run before either getter. Only
 * SignageWinException is turned into failure XML; any other exception leaves Request.
 */
using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    public class ExistsScheduleData : IBrowserInterface
    {
        /// <summary>
        /// ログ出力
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string SdRoot = "sd_root";
        }

        /// <summary>
        /// Internal rather than private so the backup-file reader below can throw
        /// InvalidBackupFileName.
        /// </summary>
        internal class ErrorCode
        {
            internal static string NullSdRoot = "NULL_SD_ROOT";
            internal static string NotfoundSdRoot = "NOTFOUND_SD_ROOT";
            internal static string InvalidBackupFileName = "INVALID_BACKUP_FILE_NAME";
        }

        public string GetInterfaceName()
        {
            return "ExistsScheduleDataIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var result = true;
            try
            {
                var p = new Parameter(parameters);
                if (!p.ContainsKey(ParameterName.SdRoot))
                {
                    throw new SignageWinException(ErrorCode.NullSdRoot, parameters);
                }
                // Both a directory (an SD root) and a plain file (a backup archive) are accepted
                // here, because the factory handles each kind.
                if (!Directory.Exists(p[ParameterName.SdRoot]) && !File.Exists(p[ParameterName.SdRoot]))
                {
                    throw new SignageWinException(ErrorCode.NotfoundSdRoot, parameters);
                }
                // For example "D:\bk\NW01_backup.tar" gets the backup-file reader, and "E:\" gets
                // the SD reader.
                var es = ExistsScheduleDataFactory.Create(p[ParameterName.SdRoot]);
                // With the backup-file reader this call can throw InvalidBackupFileName, which the
                // catch below reports; it also fills the schedule that the getters on the next
                // lines read.
                var exists = es.Exists();
                var description = new StringBuilder();
                // Lower-casing makes the element text "true" or "false" rather than the .NET
                // "True" or "False".
                description.Append(new XElement("exists_schedule_information",exists.ToString().ToLower()).ToString());
                if (exists)
                {
                    // Append(object) stores each element's serialized markup, so the description
                    // is a run of sibling elements with no single root.
                    description.Append(new XElement("schedule_id", es.GetScheduleId()));
                    description.Append(new XElement("schedule_name", es.GetScheduleName()));
                }
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(description.ToString());
            }
            catch (SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            logger.Debug(responseXml);
            return result;
        }
    }

    internal class ExistsScheduleDataFactory
    {
        internal static IExistsScheduleData Create(string backupPath)
        {
            // The extension test ignores case, so ".TAR" also selects the backup reader; every
            // other path is treated as an SD root.
            if (Path.GetExtension(backupPath).Equals(".tar", StringComparison.OrdinalIgnoreCase))
            {
                return new ExistsScheduleDataForBackupFile(backupPath);
            }
            return new ExistsScheduleDataForSd(backupPath);
        }
    }

    /// <summary>
    /// SDカードよりスケジュール情報取得
    /// </summary>
    internal class ExistsScheduleDataForSd : IExistsScheduleData
    {
        /// <summary>
        /// Database repository used to confirm that the id read from the SD card names a known
        /// schedule.
        /// </summary>
        IRepository<Schedule> scheduleRepository;

        private string SdRoot { get; set; }

        /// <summary>
        /// Recomputed on each access from the SD root, the storage relative path and the
        /// ExportScheduleInfoFilePath app setting.
        /// </summary>
        private string ExportInfoFilePath
        {
            get { return SignagePath.Combine(SdRoot, Storage.RelativePath, ConfigurationManager.AppSettings["ExportScheduleInfoFilePath"]); }
        }

        public ExistsScheduleDataForSd(string root)
        {
            scheduleRepository = new Repository<SignageContext, Schedule>();
            SdRoot = root;
        }

        /// <summary>
        /// Reads the export info file and parses its whole text as an integer. For example, "12"
        /// returns true only if schedule 12 is in the repository. A missing file or non-numeric
        /// text returns false.
        /// </summary>
        public bool Exists()
        {
            var id = 0;
            if (File.Exists(ExportInfoFilePath))
            {
                string sid = File.ReadAllText(ExportInfoFilePath);
                if (int.TryParse(sid, out id))
                {
                    return scheduleRepository.Any(sch => sch.Id.Equals(id));
                }
            }
            return false;

        }

        /// <summary>
        /// Returns the raw file text, untrimmed, but only after Exists succeeds; otherwise it
        /// returns an empty string. Each call reads the file and queries the repository again.
        /// </summary>
        public string GetScheduleId()
        {
            var sid = "";

            if (Exists())
            {
                sid = File.ReadAllText(ExportInfoFilePath);
                
            }
            return sid;
        }

        /// <summary>
        /// Runs Exists twice, once directly and once through GetScheduleId, before looking up the
        /// name. It returns an empty string whenever a check or the lookup fails.
        /// </summary>
        public string GetScheduleName()
        {
            var name = "";
            int id;
            if (Exists() && int.TryParse(GetScheduleId(), out id))
            {
                if (scheduleRepository.Find(id) != null)
                {
                    name = scheduleRepository.Find(id).Name;

                }
                
            }
            return name;
        }
    }

    internal class ExistsScheduleDataForBackupFile : IExistsScheduleData
    {
        /// <summary>
        /// Set only by Exists once a device matching the file name is found; GetScheduleId and
        /// GetScheduleName read it without checking.
        /// </summary>
        Schedule schedule;

        private string BackupFileName { get; set; }

        public ExistsScheduleDataForBackupFile(string fileName)
        {
            BackupFileName = fileName;
        }

        public bool Exists()
        {
            var factory = new RegContentFactory();
            var eqRepository = factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;
            var historyDetailRepository = factory.CreateRepository(typeof(OutputDetail)) as IRepository<OutputDetail>;

            //ファイル名フォーマットエラー
            if (!BackupFileName.Contains('_'))
            {
                // This underscore check looks at the whole path as passed in, not just the file
                // name.
                throw new SignageWinException(BrowserInterface.ExistsScheduleData.ErrorCode.InvalidBackupFileName, BackupFileName);
            }

            //プロジェクタＩＤが無い（初期データを復旧したなど）
            var fileName = Path.GetFileName(BackupFileName);
            // The network id is the file name up to the first underscore; for example
            // "NW01_backup.tar" gives "NW01".
            var networkId = fileName.Split('_')[0];
            // With no device for that network id, Exists returns false and leaves schedule unset.
            if (!eqRepository.Any(eq => eq.NetworkId.Equals(networkId)))
            {
                return false;
            }

            //プロジェクタＩＤがある場合
            var projector = eqRepository.Single(pj => pj.NetworkId.Equals(networkId));
            // Assigned before the output history check, so schedule is set even when the return
            // value is false.
            schedule = projector.Schedule;
            // True only when at least one output detail record refers to this device's id.
            return historyDetailRepository.Any(od => od.EquipmentId.Equals(projector.Id));

        }

        public string GetScheduleId()
        {
            return schedule.Id.ToString();
        }

        public string GetScheduleName()
        {
            return schedule.Name;
        }
    }
}
