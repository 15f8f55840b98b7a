/*
 * Turns a persisted entity into an XML string. It picks an XML model by the entity's runtime type,
 * copies the entity's fields into it and serializes it with XmlUtility.MakeXmlString. Plain media,
 * live, brightness and power items share label, thumbnail, duration and version. A playlist lists
 * its entries, and each entry points to its content's XML file. A codec copies media properties.
 * An entity of any other type yields an empty string.
 */
using SignageWin.Data;
using SignageWin.Persistences.Entities;

namespace SignageWin.Persistences.Xml.Contents {
    public class ContentsXmlStringFactory {
        /// <summary>
        /// コンテンツのエンティティから、Xmlを作成する
        /// </summary>
        /// <param name="entity">エンティティ</param>
        /// <param name="ScheduleId">スケジュールID</param>
        /// <returns></returns>
        public static string CreateXmlString(EntityBase entity, int ScheduleId = 0) {
            string result = string.Empty;

            // Audio, Still and Video share one model, ContentsBase. Only Type, Url, UpdateTime
            // and, for stills, Original differ between them.
            if (entity is Audio || entity is Still || entity is Video) {
                var item = new ContentsBase();
                // The cast to Content supplies the fields that all three media types share.
                var cnt = entity as Content;

                if (entity is Audio) {
                    item.Type = "audio";
                    item.Url = (entity as Audio).FileName;
                    item.UpdateTime = (entity as Audio).UpdatedAt;
                } else if (entity is Still) {
                    item.Type = "still";
                    item.Url = (entity as Still).FileName;
                    item.UpdateTime = (entity as Still).UpdatedAt;
                    // Only stills write Original, as the text "true" or "false".
                    item.Original = ((entity as Still).Original) ? "true": "false";
                } else if (entity is Video) {
                    item.Type = "video";
                    item.Url = (entity as Video).FileName;
                    item.UpdateTime = (entity as Video).UpdatedAt;
                }

                // The version comes from the item tag type in XmlDefinition.
                item.Version = Common.XmlUtility.GetVersion(SignageWin.Persistences.Xml.Common.XmlDefinition.InfomationTagType.item);
                item.Label = cnt.Label;
                item.Thumbnail = cnt.Thumbnail;
                // The duration is normalized through Duration to hh:mm:ss. One full day comes out
                // as "24:00:00".
                item.Duration = new Duration(cnt.Duration).ToString("hh\\:mm\\:ss");
                // Only this branch and the playlist branch write an Id.
                item.Id = cnt.Id.ToString();

                result = Common.XmlUtility.MakeXmlString(item);
            } else if (entity is Entities.Live) {
                var item = new Live();
                var cnt = entity as Content;
                item.Version = Common.XmlUtility.GetVersion(SignageWin.Persistences.Xml.Common.XmlDefinition.InfomationTagType.item);
                item.Label = cnt.Label;
                // Live items take their thumbnail from GetThumbnailFilePath rather than the
                // Thumbnail field. The live type is always "hdmi".
                item.Thumbnail = cnt.GetThumbnailFilePath();
                item.LiveType = "hdmi";
                item.Duration = new Duration(cnt.Duration).ToString("hh\\:mm\\:ss");
                result = Common.XmlUtility.MakeXmlString(item);
            } else if (entity is Entities.Brightness) {
                var item = new Brightness();
                var cnt = entity as Content;
                item.Version = Common.XmlUtility.GetVersion(SignageWin.Persistences.Xml.Common.XmlDefinition.InfomationTagType.item);
                item.Label = cnt.Label;
                item.Thumbnail = cnt.Thumbnail;
                item.Duration = new Duration(cnt.Duration).ToString("hh\\:mm\\:ss");
                item.BrightnessLevel = (entity as Entities.Brightness).Percentage.ToString();
                // Original is written as lowercase text.
                item.Original = (entity as Entities.Brightness).Original.ToString().ToLower();
                result = Common.XmlUtility.MakeXmlString(item);

            } else if (entity is Entities.Power) {
                var item = new Power();
                var cnt = entity as Content;
                item.Version = Common.XmlUtility.GetVersion(SignageWin.Persistences.Xml.Common.XmlDefinition.InfomationTagType.item);
                item.Label = cnt.Label;
                item.Thumbnail = cnt.Thumbnail;
                item.Duration = new Duration(cnt.Duration).ToString("hh\\:mm\\:ss");
                item.Original = (entity as Entities.Power).Original.ToString().ToLower();
                result = Common.XmlUtility.MakeXmlString(item);

            } else if (entity is Entities.PlayList) {
                var plist = entity as Entities.PlayList;
                var playList = new Xml.Contents.PlayList();
                playList.Id = plist.Id.ToString();
                playList.Duration = new Duration(plist.Duration).ToString("hh\\:mm\\:ss");
                playList.Name = plist.Label;
                // When the playlist has no update time, the current local time is used instead. It
                // is formatted with XmlUtility's date format under the invariant culture, so the
                // output does not depend on the machine's locale.
                if (string.IsNullOrEmpty(plist.UpdatedAt)) {
                    playList.UpdateTime = System.DateTime.Now.ToString(Common.XmlUtility.GetDateTimeFormat(), System.Globalization.CultureInfo.InvariantCulture);
                } else {
                    playList.UpdateTime = plist.UpdatedAt;
                }
                playList.Version = Common.XmlUtility.GetVersion(SignageWin.Persistences.Xml.Common.XmlDefinition.InfomationTagType.item);

                // Entries are added in the order PlayListDetails enumerates them.
                foreach (var item in plist.PlayListDetails) {
                    var xmlItem = new Xml.Contents.Item();

                    // An entry without a picture effect gets a null BeforeEffect.
                    xmlItem.BeforeEffect = item.PictureEffect != null ? item.PictureEffect.Name : null;
                    xmlItem.Duration = new Duration(item.Duration).ToString("hh\\:mm\\:ss");
                    xmlItem.Type = item.Content.GetTypeString();
                    // Each entry references its content's own XML file path instead of embedding
                    // the content.
                    xmlItem.ItemInfo = item.Content.GetXmlFilePath();

                    playList.ItemList.Items.Add(xmlItem);
                }

                result = Common.XmlUtility.MakeXmlString(playList);

            } else if (entity is Entities.Codec) {
                var codecEntity = entity as Entities.Codec;
                // Unlike the other branches, this version is a fixed "1.0" and does not come from
                // XmlUtility.GetVersion.
                var xmlCodec = new Xml.Codec.Codec() {
                    AudioChannel = codecEntity.AudioChannels,
                    AudioId = codecEntity.AudioId,
                    AudioSamplingRate = codecEntity.AudioSamplingRate,
                    AudioSubId = codecEntity.AudioSubId,
                    AudioUnSupported = codecEntity.AudioUnsupported,
                    Duration = codecEntity.Content.Duration,
                    FileSize = codecEntity.FileSize,
                    Height = codecEntity.Height,
                    MediaType = codecEntity.MediaType,
                    TimeStamp = codecEntity.TimeStamp,
                    Type = (codecEntity.Content is Video) ? "video" : "audio",
                    Version = "1.0",
                    VideoFrameRate = codecEntity.VideoFrameRate,
                    VideoId = codecEntity.VideoId,
                    VideoSubId = codecEntity.VideoSubId,
                    Width = codecEntity.Width,
                    OrgWidth = codecEntity.OrgWidth,
                    OrgHeight = codecEntity.OrgHeight
                };

                result = Common.XmlUtility.MakeXmlString(xmlCodec);
            }

            return result;
        }

    }
}
