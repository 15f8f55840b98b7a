/*
 * XML model for one scheduled entry within a day. It holds a content type attribute, an optional
 * transition effect and colour, a reference to the item's info, start and end times, and a
 * duration. BeforeEffect and Color start null, and the other strings start empty.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml
{
    [Serializable]
    public class DayItem : XmlBase
    {
        public DayItem() {
            @Type = string.Empty;
            // Because these two start null rather than empty, XmlSerializer leaves their elements
            // out unless they are set.
            this.BeforeEffect = null;

            this.Color = null;
            this.ItemInfo = string.Empty;
            this.StartTime = string.Empty;
            this.EndTime = string.Empty;
            this.Duration = string.Empty;
        }

        /// <summary>
        /// コンテンツタイプはコンテンツ管理と同じ
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "before_effect")]
        public string BeforeEffect { get; set; }

        [XmlElement(ElementName = "color")]
        public string Color { get; set; }

        [XmlElement(ElementName = "item_info")]
        public string ItemInfo { get; set; }

        /// <summary>
        /// 00:00:00
        /// </summary>
        [XmlElement(ElementName = "start_time")]
        public string StartTime { get; set; }

        /// <summary>
        /// Presumably uses the same time text shape as StartTime, which is documented as
        /// "00:00:00".
        /// </summary>
        [XmlElement(ElementName = "end_time")]
        public string EndTime { get; set; }

        [XmlElement(ElementName = "duration")]
        public string Duration { get; set; }

    }
}
