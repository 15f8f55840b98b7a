/*
 * Adds a recursive directory copy to DirectoryInfo. It creates the target when absent, copies each
 * file over any file of the same name, and calls itself for each subdirectory with the matching
 * sub-path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SignageWin.IO.Extensions
{
    public static class DirectoryInfoExtension
    {
        public static void CopyTo(this DirectoryInfo di, string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach(FileInfo file in di.EnumerateFiles())
            {
                file.CopyTo(Path.Combine(path, file.Name),true);
            }

            foreach(DirectoryInfo subdir in di.EnumerateDirectories())
            {
                CopyTo(subdir, Path.Combine(path, subdir.Name));
            }
        }
    }
}
