/*
 * Decides whether an audio file may be registered: its extension must be in the shared list, and
 * the file is then opened with MI and judged by GeneralCheck.
 */
using System;
using System.Linq;
using System.IO;
using log4net;
using System.Windows.Forms;
using SignageWin;
using SignageWin.IO;
using SignageWin.Exceptions;

namespace SignageWin.Media
{
    /// <summary>
    /// オーディオコンテントチェック 
    ///  - ファイル名要件
    /// </summary>
    public class AudioContentChecker : MediaInfoContentChecker
    {
        /// <summary>
        /// このコンテントが登録可能かどうかを評価します。
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public override bool CanRegist(string filePath)
        {
            try
            {
                string ext = new FileInfo(filePath).Extension;

                // Extension includes the dot, which Substring(1) drops, and the list is matched
                // ignoring case. A file with no extension makes Substring throw, and the catch
                // below turns that into false.
                if (!MediaInfoContentChecker.Extensions.Contains(ext.Substring(1), StringComparer.OrdinalIgnoreCase)) return false;
                MI.Open(filePath);
                return GeneralCheck();
            }
            catch (SignageWin.Exceptions.MediaInfoCheckException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                MI.Close();
            }
        }

    }
}
