/*
 * Supplies the version string and date-time format stamped into the persisted XML files, and turns
 * any XmlBase-derived object into indented XML text through XmlSerializer. Callers build a
 * serializable object, set its version from GetVersion, then pass it to MakeXmlString.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Xml.Common
{
    public class XmlUtility
    {
        /// <summary>
        /// 対象タグを指定し、指定したバージョンを返します。
        /// </summary>
        /// <param name="tagType">対象タグ</param>
        /// <returns>対象タグに紐づくバージョン文字列</returns>
        public static string GetVersion(XmlDefinition.InfomationTagType tagType)
        {
            // Only the environment tag is at version 2.0; every other tag, including a value
            // outside the enum, yields 1.0.
            if (tagType == XmlDefinition.InfomationTagType.environment)
            {
                return "2.0";
            }
            return "1.0";
        }

        /// <summary>
        /// 日付フォーマットを返します。
        /// </summary>
        /// <returns>日付フォーマット文字列</returns>
        public static string GetDateTimeFormat()
        {
            return XmlDefinition.DATETIME_FORMAT;
        }

        /// <summary>
        /// xmlオブジェクトから、xml文字列を生成します。
        /// </summary>
        /// <param name="xml">xmlオブジェクト</param>
        /// <returns>xml文字列</returns>
        public static string MakeXmlString(XmlBase xml)
        {
            var xmlText = string.Empty;

            // UTF-8 without a byte order mark, so the output bytes start directly with the XML
            // declaration.
            var UTF8N = new UTF8Encoding(false);

            var settings = new XmlWriterSettings();
            settings.Indent = true;

            try
            {
                using (var ms = new MemoryStream())
                using (var sw = new StreamWriter(ms, UTF8N))
                using (var writer = XmlWriter.Create(sw, settings))
                {
                    var xmlSerializer = new XmlSerializer(xml.GetType());
                    var sn = new XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding xmlns:xsi and xmlns:xsd to the root element.
                    sn.Add(string.Empty, string.Empty);

                    xmlSerializer.Serialize(writer, xml, sn);
                    xmlText = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception)
            {
                // Any failure, including a type XmlSerializer cannot handle, yields an empty
                // string, so callers cannot tell a failure from empty output.
                xmlText = string.Empty;
            }

            return xmlText;
        }
    }
}
