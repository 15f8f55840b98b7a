/*
 * Builds the XML text returned to browser requests: a response element whose result holds
 * result_cd true or false, an error_cd on failure, and optional extra content. Two overloads
 * assemble the text with StringBuilder; the other two build an XDocument and serialize it through
 * a Utf8StringWriter. With a single XNode argument or none, overload resolution picks the
 * XDocument versions, which is what the request handlers call.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SignageWin.IO;

namespace SignageWin.BrowserInterface
{
    public class ResponseWebIFXmlFactory
    {
        /// <summary>
        /// The child is appended as its ToString text, unescaped, directly after the result block.
        /// </summary>
        public static string CreateSuccessXml(object ChildNode)
        {
            return new System.Text.StringBuilder()
               .AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>")
               .AppendLine(@"<response>")
               .AppendLine(@"  <result>")
               .AppendLine(@"    <result_cd>true</result_cd>")
               .AppendLine(@"  </result>")
               .Append(ChildNode)
               .Append("</response>")
               .ToString();
        }

        /// <summary>
        /// XElement ignores a null addNode, so the default call yields only the result block. The
        /// bool true is written as the text "true".
        /// </summary>
        public static string CreateSuccessXml(XNode addNode = null)
        {
            XDocument xml = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("response",
                    new XElement("result",
                        new XElement("result_cd", true)
                    ),
                    addNode
                )
            );
            var tsw = new Utf8StringWriter();
            xml.Save(tsw);
            return tsw.GetStringBuilder().ToString();
        }

        /// <summary>
        /// The message is converted to a string and escaped as XML text, so a&lt;b becomes
        /// a&amp;lt;b. The error code is inserted as given.
        /// </summary>
        public static string CreateFailXml(string ErrorCode, object ErrorMessage)
        {
            var stb = new System.Text.StringBuilder()
               .AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>")
               .AppendLine(@"<response>")
               .AppendLine(@"  <result>")
               .AppendLine(@"    <result_cd>false</result_cd>")
               .AppendFormat(@"    <error_cd>{0}</error_cd>", ErrorCode).AppendLine()
               .AppendFormat(@"    <error_info>{0}</error_info>", System.Security.SecurityElement.Escape(System.Convert.ToString(ErrorMessage))).AppendLine()
               .AppendLine(@"  </result>")
               .Append("</response>");
            return stb.ToString();
        }

        /// <summary>
        /// レスポンスXML作成
        /// </summary>
        /// <param name="ErrorCode">エラーコード</param>
        /// <param name="addNodes">追加ノード</param>
        public static string CreateFailXml(string ErrorCode, XNode addNodes = null)
        {
            var tsw = new Utf8StringWriter();
            XDocument xml = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("response",
                    new XElement("result",
                        new XElement("result_cd", false),
                        new XElement("error_cd", ErrorCode),
                        addNodes
                    )
                )
            );
            xml.Save(tsw);
            return tsw.GetStringBuilder().ToString();
        }
    }
}
