/*
 * Reports whether a divided backup upload is complete. Request checks that backup_file_path is
 * given and names an existing file, then asks DividedRestoreFileFactory for the matching
 * IDividedRestoreFile. It returns success XML with a validate_result element that is true when
 * HasMissingNumber is false, while failures return the SignageWinException code as failure XML.
 */
using SignageWin.Data;
using SignageWin.Exceptions;
using SignageWin.IO;
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using log4net;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// バックアップファイルのバージョンをチェックする。
    /// </summary>
    public class ValidateBackupFiles : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string GetInterfaceName()
        {
            // This handler has no interface name; calling this always throws.
            throw new NotSupportedException();
        }

        private class ParameterNames
        {
            internal static string BackupFilePath = "backup_file_path";
        }

        private class ErrorCode
        {
            internal static string NullBackupFilePath = "NULL_BACKUP_FILE_PATH";
            internal static string NotfoundBackupFile = "NOTFOUND_BACKUP_FILE";
            internal static string InvalidBackupFileName = "INVALID_BACKUP_FILE_NAME";
        }

        public bool Request(string parameters,out string responseXml) {
            bool result = true;
            try
            {
                Parameter param = new Parameter(parameters);
                if (!param.ContainsKey(ParameterNames.BackupFilePath))
                {
                    throw new SignageWinException(ErrorCode.NullBackupFilePath, parameters);
                }
                if (!File.Exists(param[ParameterNames.BackupFilePath]))
                {
                    throw new SignageWinException(ErrorCode.NotfoundBackupFile, parameters);
                }

                //バックアップファイルのパス
                string backupFile = param[ParameterNames.BackupFilePath];

                IDividedRestoreFile restoreFile = DividedRestoreFileFactory.Create(backupFile);

                // The check result travels inside success XML, so a backup with missing parts
                // still makes Request return true.
                XElement result_info = new XElement("validate_result", !restoreFile.HasMissingNumber());
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(result_info);

            }
            catch (SignageWinException ex)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
            }
            // Exceptions other than SignageWinException skip this log and leave the method.
            logger.Debug(responseXml);
            return result;

        }
    }
}
