/*
 * Adds one folder to the Windows DLL search path, chosen by whether the process runs as 32 or 64
 * bit, so that native libraries loaded afterwards are found there. Set has to run before those
 * libraries load, and it logs the chosen folder.
 */
using System;
using log4net;
using System.Windows.Forms;
using SignageWin;
using System.Runtime.InteropServices;
using System.Reflection;

namespace SignageWin.IO
{
    /// <summary>
    /// 依存dllアタッチメント
    /// </summary>
    public static class NativeDllDir
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly log4net.ILog logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Win32API "DLLリンク用追加パスを設定します
        /// </summary>
        /// <param name="lpPathName"></param>
        /// <returns></returns>
        [DllImport("kernel32", EntryPoint = "SetDllDirectory", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// 暗黙的アタッチでは VS2013 CTPでは動画の再生ができない。 要素用Win32APIで対応
        /// </summary>
        /// <param name="x86DllDir">x86dll格納ディレクトリ</param>
        /// <param name="x64DllDir">x64dll格納ディレクトリ</param>
        /// <returns></returns>
        public static bool Set(string x86DllDir = null, string x64DllDir = null)
        {
            // Passing null first restores the default search order, so the folder set below
            // replaces any earlier one.
            SetDllDirectory(null);
            // The test is on the process, not the OS, so a 32-bit process on 64-bit Windows takes
            // the x86 branch.
            if (System.Environment.Is64BitProcess)
            {
                string linkDllDir = String.IsNullOrEmpty(x64DllDir) ? @"." : x64DllDir;
                logger.InfoFormat("DllLinkPath(64bit OS) : {0}", linkDllDir);
                // Returns false if the Win32 call fails. SetLastError lets the caller read the
                // error code through Marshal.GetLastWin32Error.
                return SetDllDirectory(linkDllDir);
            }
            else
            {
                string linkDllDir = String.IsNullOrEmpty(x86DllDir) ? @"." : x86DllDir;
                logger.InfoFormat("DllLinkPath(32bit OS) : {0}", linkDllDir);
                return SetDllDirectory(String.IsNullOrEmpty(x86DllDir) ? @"." : x86DllDir);
            }
        }
    }
}
