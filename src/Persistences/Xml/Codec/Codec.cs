/*
 * XML model for a "codec" root element that describes a media file: its size, dimensions,
 * duration, timestamp and audio/video stream identifiers. XmlSerializer maps each property to the
 * attribute or element named in its attribute. ContentsXmlStringFactory fills it from a Codec
 * entity.
 */
using SignageWin.Persistences.Xml.Common;
using System;
using System.Xml.Serialization;
using SignageWin.Data;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Codec
{
    [XmlRoot("codec")]
    [Serializable]
    public class Codec : XmlBase
    {
        /// <summary>
        /// Gives every string an empty value and every number zero. The exceptions are Type, which
        /// stays null, and AudioUnSupported, which keeps the int default.
        /// </summary>
        public Codec()
        {
            this.Version = string.Empty;
            this.MediaType = 0;
            this.Width = 0;
            this.Height = 0;
            this.Duration = 0;
            this.TimeStamp = string.Empty;
            this.FileSize = 0;
            this.VideoId = 0;
            this.VideoSubId = 0;
            this.VideoFrameRate = 0;
            this.AudioId = 0;
            this.AudioSubId = 0;
            this.AudioSamplingRate = 0;
            this.AudioChannel = 0;

            this.OrgWidth = 0;
            this.OrgHeight = 0;
        }

        /// <summary>
        /// Serialized as attributes of the root element, not as child elements.
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// The factory sets this to "video" when the content is a Video and to "audio" otherwise.
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "media_type")]
        public int MediaType { get; set; }

        /// <summary>
        /// 作成時の画面端の大きさ
        /// </summary>
        [XmlElement(ElementName = "org_width")]
        public int OrgWidth { get; set; }

        [XmlElement(ElementName = "width")]
        public int Width { get; set; }

        /// <summary>
        /// 作成時の画面端の大きさ
        /// </summary>
        [XmlElement(ElementName = "org_height")]
        public int OrgHeight { get; set; }

        [XmlElement(ElementName = "height")]
        public int Height { get; set; }

        /// <summary>
        /// The factory copies this from the content's Duration, not from the codec entity.
        /// </summary>
        [XmlElement(ElementName = "duration")]
        public int Duration { get; set; }

        [XmlElement(ElementName = "time_stamp")]
        public string TimeStamp { get; set; }

        [XmlElement(ElementName = "file_size")]
        public int FileSize { get; set; }

        [XmlElement(ElementName = "video_id")]
        public int VideoId { get; set; }

        [XmlElement(ElementName = "video_sub_id")]
        public int VideoSubId { get; set; }

        [XmlElement(ElementName = "video_frame_rate")]
        public int VideoFrameRate { get; set; }

        [XmlElement(ElementName = "audio_id")]
        public int AudioId { get; set; }

        [XmlElement(ElementName = "audio_sub_id")]
        public int AudioSubId { get; set; }

        [XmlElement(ElementName = "audio_sampling_rate")]
        public int AudioSamplingRate { get; set; }

        /// <summary>
        /// The element name is plural, "audio_channels", while the property name is singular.
        /// </summary>
        [XmlElement(ElementName = "audio_channels")]
        public int AudioChannel { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays 0 unless it is assigned.
        /// </summary>
        [XmlElement(ElementName = "audio_unsupported")]
        public int AudioUnSupported { get; set; }

    }
}
