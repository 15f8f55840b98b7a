/*
 * Default play times for still, live, brightness and power items, each an hh:mm:ss string element.
 * A new instance starts at 2 minutes, 3 hours, 4 hours and 8 hours respectively; XmlStringFactory
 * replaces all four from the default setting.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{   
    [Serializable]
    public class Duration : XmlBase
    {
        public Duration()
        {
            Still = "00:02:00";
            Live = "03:00:00";
            Brightness = "04:00:00";
            Power = "08:00:00";
        }


        /// <summary>
        /// スチル再生時間タグ
        /// </summary>
        [XmlElement("still")]
        public string Still { get; set; }

        /// <summary>
        /// 外部入力再生時間タグ
        /// </summary>
        [XmlElement("live")]
        public string Live { get; set; }

        /// <summary>
        /// 明るさ再生時間タグ
        /// </summary>
        [XmlElement("brightness")]
        public string Brightness { get; set; }

        /// <summary>
        /// 電源再生時間タグ
        /// </summary>
        [XmlElement("power")]
        public string Power { get; set; }
    }
}
