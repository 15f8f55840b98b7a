/*
 * Chooses the restore-file type by extension: ".tar" in any case gets the tar variant, and
 * everything else goes to the ".cmt" variant, whose constructor rejects other extensions.
 */
using System;

namespace SignageWin.IO
{
    public class DividedRestoreFileFactory
    {
        public static IDividedRestoreFile Create(string FileName)
        {
            // TARファイルか判定
            if (System.IO.Path.GetExtension(FileName).Equals(".tar", StringComparison.OrdinalIgnoreCase))
            {
                return new DividedTarRestoreFile(FileName);
            }
            else
            {
                // DMPファイルと判断して初期化
                return new DividedDmpRestoreFile(FileName);
            }
        }
    }
}
