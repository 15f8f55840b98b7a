/*
 * One account entry with login_name and password elements, both starting as empty strings so they
 * serialize as empty elements rather than being omitted.
 */
using SignageWin.Persistences.Xml.Common;
using System;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    public class User : XmlBase
    {
        public User()
        {
            LoginName = string.Empty;
            Password = string.Empty;
        }

        [XmlElement(ElementName = "login_name")]
        public string LoginName { get; set; }

        [XmlElement(ElementName = "password")]
        public string Password { get; set; }
    }
}
