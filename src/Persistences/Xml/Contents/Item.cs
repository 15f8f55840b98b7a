using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents
{
    [Serializable]
    public class Item : XmlBase
    {

        public Item()
        {
            Type = string.Empty;
            BeforeEffect = string.Empty;
            ItemInfo = string.Empty;
            Duration = string.Empty;
        }

        /// <summary>
        /// type attribute取得・設定プロパティです。
        ///    still(静止画)    ...... Still
        ///    video( 動画)     ...... Video
        ///    audio(音声)      ...... Audio
        ///    list( プレイリスト)...... Playlist
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// BeforeEffect取得・設定プロパティです。
        /// </summary>
        [XmlElement(ElementName = "before_effect")]
        public string BeforeEffect { get; set; }

        /// <summary>
        /// ItemInfo取得・設定プロパティです。
        /// </summary>
        [XmlElement(ElementName = "item_info")]
        public string ItemInfo { get; set; }

        /// <summary>
        /// 表示時間プロパティです。
        /// </summary>
        [XmlElement(ElementName = "duration")]
        public string Duration { get; set; }
    }
}
