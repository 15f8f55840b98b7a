/*
 * Serializable pair of accounts, administrator and user, each a User holding a login name and
 * password, with a version attribute; the constructor creates both so neither element is missing.
 */
using SignageWin.Persistences.Xml.Common;
using System;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    public class LoginUser : XmlBase
    {
        public LoginUser()
        {
            Version = string.Empty;
            Administrator = new User();
            User = new User();
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "administrator")]
        public User Administrator { get; set; }

        [XmlElement(ElementName = "user")]
        public User User { get; set; }
    }
}
