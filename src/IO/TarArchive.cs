/*
 * Holds the entries read from a tar backup together with its backup information XML, and
 * GetFileSize adds up the FileSize of every entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SignageWin.IO
{
    public class TarArchive
    {
      //bacupinfo.xmlファイルの情報
        public XDocument BackupInfo { get; set; }

      //保持しているファイルの中身一覧
        public List<TarContent> Contents { get; set; }

      //コンストラクタ
        public TarArchive()
        {
            // The list starts empty, so GetFileSize returns 0 for an archive with no entries.
            Contents = new List<TarContent>();
        }

        // 保持しているファイルサイズを返す
        public long GetFileSize()
        {
            return Contents.Sum(c => c.FileSize);
        }
    }

}
