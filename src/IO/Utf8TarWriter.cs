/*
 * Writes a tar archive whose entry names are stored as UTF-8. The library's tar writer would
 * otherwise encode names in the system's ANSI code page, so Japanese names would not survive.
 * Names longer than 100 bytes are written as a GNU ././@LongLink entry by the base writer.
 */
using System.IO;
using System.Text;
using SharpCompress.Common;
using SharpCompress.Writers.Tar;

namespace SignageWin.IO
{
    /// <summary>
    /// Utf8TarWriter - エントリ名をUTF-8で書き込むTarWriterです。
    /// </summary>
    public class Utf8TarWriter : TarWriter
    {
        /// <summary>
        /// 指定したストリームにtarを書き込むライターを生成します。
        /// </summary>
        /// <param name="destination">書き込み先ストリーム</param>
        /// <param name="compressionType">圧縮形式</param>
        public Utf8TarWriter(Stream destination, CompressionType compressionType)
            : base(destination, new TarWriterOptions(compressionType, true)
            {
                ArchiveEncoding = new ArchiveEncoding { Default = Encoding.UTF8 }
            })
        {
        }
    }
}
