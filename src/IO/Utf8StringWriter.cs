/*
 * Writes text into a string buffer but reports UTF-8 as its encoding, so an XmlDocument saved
 * through it declares utf-8 rather than utf-16.
 */
using System.IO;
using System.Text;

namespace SignageWin.IO
{
    /// <summary>
    /// Utf8StirngWriter - XmlDocument.Savingに使用します。
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter() : base() { }
        public Utf8StringWriter(StringBuilder sb): base(sb) { }

        /// <summary>
        /// エンコード
        /// </summary>
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
