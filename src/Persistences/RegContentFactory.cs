/*
 * Turns signage XML files into entity objects. CreateXmlBase reads the root element name and runs
 * a matching XSLT stylesheet from the install folder's Xsl directory. It then deserializes the
 * result into a typed XML object. CreateEntity maps that object to an entity. For playlists, day
 * files and default settings it also opens the .info files they refer to, parses them through
 * CreateXmlBase, and finds the matching stored rows with repositories from CreateRepository. Every
 * repository wraps the one DbContext held in the context field, so rows added and saved by earlier
 * calls are visible to later lookups. Referenced contents must therefore already be stored,
 * because the lookups use Single.
 */
using SignageWin.Data;
using SignageWin.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Xsl;
namespace SignageWin.Persistences
{
    using IO;
    using Entities;
    using Xml.Contents;
    using Xml.Setup;
    using Xml.Codec;
    using Duration = SignageWin.Data.Duration;

    /// <summary>
    /// CreateRepository and BeginTransaction are virtual, so a subclass can return its own
    /// repositories or transaction while keeping the parsing and mapping logic.
    /// </summary>
    public class RegContentFactory
    {
        /// <summary>
        /// Set once by the constructor. Every repository made by either CreateRepository overload,
        /// and every transaction from BeginTransaction, uses this same instance.
        /// </summary>
        protected DbContext context;

        /// <summary>
        /// Xml名前空間から、適切な型にデシリアライズする。
        /// </summary>
        /// <remarks>
        /// modified 2018/02/02 xml名前空間によらず、デシリアライズができるようにXSLTの変換を挟むようにした。
        /// </remarks>
        /// <param name="reader"></param>
        /// <returns></returns>
        public Xml.Common.XmlBase CreateXmlBase(TextReader reader)
        {
            // The whole text is read up front because it is used twice. XDocument parses it to
            // inspect the root element, and the XSLT step parses it again from the string.
            string xml_string = reader.ReadToEnd();

            // A document has a single root, so each doc.Elements().Any check below tests only the
            // root element's name. XName.Get with one argument has no namespace, so the tests
            // match only un-namespaced roots. Any other root falls through to the single-item
            // branch at the end.
            XDocument doc = XDocument.Load(new StringReader(xml_string));
            // xml要素名で判別する様に変更

            if (doc.Elements().Any(ele => // 再生リストだった場合
                ele.Name.Equals(XName.Get("playlist"))
            ))
            {
                // Each branch loads its stylesheet from Storage.ContentInstallRootPath\Xsl.
                // Playlist, day and environment each have their own stylesheet; the other document
                // kinds share Default.xsl.
                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "playlist.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                return Deserialize<Xml.Contents.PlayList>(new StringReader(xslted));
            }
            else if (doc.Elements().Any(ele => // day.xml
                ele.Name.Equals(XName.Get("day"))
            ))
            {
                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "day.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                return Deserialize<Xml.Day>(new StringReader(xslted));
            }
            else if (doc.Elements().Any(ele => // schedule.xml
                ele.Name.Equals(XName.Get("schedule"))
            ))
            {
                // Both schedule shapes go through Default.xsl. Whether
                // /schedule/schedule_info_list is present decides only the target type: without it
                // the result is Xml.Schedule, with it RegScheduleInfoXml.
                XElement element = doc.XPathSelectElement("/schedule/schedule_info_list");

                if (element == null)
                {
                    string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "Default.xsl");
                    string xslted = this.xslTransform(xml_string, xslPath);

                    return Deserialize<Xml.Schedule>(new StringReader(xslted));
                }
                else
                {
                    string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "Default.xsl");
                    string xslted = this.xslTransform(xml_string, xslPath);

                    return Deserialize<Xml.RegScheduleInfoXml>(new StringReader(xslted));
                }
            }
            else if (doc.Elements().Any(ele => // weekday.xmlの時
                ele.Name.Equals(XName.Get("weekday"))
            ))
            {
                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "Default.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                return Deserialize<Xml.WeekDay>(new StringReader(xslted));
            }
            else if (doc.Elements().Any(ele => // environment.xmlの時
                ele.Name.Equals(XName.Get("environment"))
            ))
            {
                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "EnvironmentInfo.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                return Deserialize<Xml.Setup.Environment>(new StringReader(xslted));
            }
            else if (doc.Elements().Any(ele => // default.xmlの時
                ele.Name.Equals(XName.Get("default"))
            ))
            {
                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "Default.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                return Deserialize<Xml.Setup.Default>(new StringReader(xslted));
            }
            else if (doc.Elements().Any(ele => // codec.infoの時
                ele.Name.Equals(XName.Get("codec"))
            ))
            {
                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "Default.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                return Deserialize<Xml.Codec.Codec>(new StringReader(xslted));
            }
            else // 単一要素の場合types.
            {
                // Fallback for a single content description. Single() throws
                // InvalidOperationException unless the document has exactly one item element. If
                // that item has no type attribute, attr is null and attr.Value below throws a
                // NullReferenceException.
                XAttribute attr = doc.Descendants("item").Select(x => x.Attribute("type")).Single();

                string xslPath = Path.Combine(Storage.ContentInstallRootPath, "Xsl", "Default.xsl");
                string xslted = this.xslTransform(xml_string, xslPath);

                // The comparison is case-sensitive. audio, still and video all deserialize to
                // ContentsBase, and CreateEntity later tells them apart by ContentsBase.Type. A
                // type string not listed here throws NotImplementedException carrying that string.
                switch (attr.Value)
                {
                    case "audio":
                        return Deserialize<ContentsBase>(new StringReader(xslted));
                    case "brightness":
                        return Deserialize<Xml.Contents.Brightness>(new StringReader(xslted));
                    case "live":
                        return Deserialize<Xml.Contents.Live>(new StringReader(xslted));
                    case "power":
                        return Deserialize<Xml.Contents.Power>(new StringReader(xslted));
                    case "still":
                        return Deserialize<ContentsBase>(new StringReader(xslted));
                    case "video":
                        return Deserialize<ContentsBase>(new StringReader(xslted));
                    default:
                        throw new System.NotImplementedException(attr.Value);
                }
            }
        }

        /// <summary>
        /// XSLサンプル実装
        /// </summary>
        /// <param name="xml">要素XMLドキュメント</param>
        /// <param name="xslPath">スタイルシートファイル</param>
        /// <returns>変換済XML文字列</returns>
        /// <example>
        /// [XSLT to transform a XSLT]
        ///     ./Xsl/XsltPrototype.xslt
        /// </example>
        /// <example>
        /// [XSLT to transform a Default types]
        ///     ./Xsl/Default.xsl
        /// </example>
        /// <see cref="http://msdn.microsoft.com/ja-jp/library/system.xml.xsl.xslcompiledtransform.aspx"/>
        private string xslTransform(string xml, string xslPath = "./Xsl/Default.xsl")
        {
            // Setting XmlResolver to null stops LoadXml from fetching external resources such as
            // DTDs that the input refers to.
            XmlDocument input = new XmlDocument();
            input.XmlResolver = null;
            input.LoadXml(xml);

            // The stylesheet is loaded and compiled again on every call; nothing is cached between
            // documents.
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(xslPath);

            StringWriter output = new StringWriter();
            // The transform writes into an in-memory StringWriter. No argument list and no
            // resolver are passed to Transform, so the stylesheet gets no parameters.
            XmlTextWriter xw = new XmlTextWriter(output);
            xslt.Transform(input, null, xw, null);

            // The returned string is whatever the XmlTextWriter has passed to the StringWriter.
            // Callers feed it straight to Deserialize through a StringReader.
            return output.ToString();
        }

        /// <summary>
        /// 値オブジェクトを生成する。
        /// </summary>
        /// <returns></returns>
        public EntityBase CreateEntity(Xml.Common.XmlBase xmlBase, int scheduleId = 0)
        {
            // Builds the same combination of StorageRootPath and RelativePath that the constructor
            // assigns to the RootFolder property. It reads Storage afresh on every call rather
            // than reading the property.
            var RootFolder = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath);

            return this.CreateEntity(xmlBase, RootFolder, scheduleId);
        }

        /// <summary>
        /// XMLの型から値オブジェクトを作成
        /// </summary>
        /// <param name="xmlBase"></param>
        /// <returns></returns>
        public EntityBase CreateEntity(Xml.Common.XmlBase xmlBase, string RootFolder, int scheduleId)
        {
            // Never assigned, so it always stays null. In each branch, a scheduleId of 0 therefore
            // stores a null ScheduleId and any other value stores that value: 0 gives null, 5
            // gives 5.
            Nullable<Int32> scheduleIdOrNull = null;

            if (xmlBase is Xml.Contents.Brightness)
            {
                var xmlBrightness = xmlBase as Xml.Contents.Brightness;

                bool original = false;
                // If Original is null or not a boolean word, TryParse leaves original false. The
                // match is case-insensitive, so "True" and "true" both give true.
                bool.TryParse(xmlBrightness.Original, out original);

                // Name pads the level to three digits, for example BrightnessLevel "7" gives
                // brightness_007. The day branch finds Brightness rows by matching this Name
                // against the .info file name, so the two must agree. int.Parse throws on a
                // non-numeric level.
                var entity = new SignageWin.Persistences.Entities.Brightness
                {
                    Duration = new Duration(xmlBrightness.Duration).ToInt(),
                    Name = string.Format("brightness_{0:D3}", int.Parse(xmlBrightness.BrightnessLevel)),
                    Label = xmlBrightness.Label,
                    Thumbnail = xmlBrightness.Thumbnail,
                    Original = original,
                    Percentage = int.Parse(xmlBrightness.BrightnessLevel),

                    ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                };

                return entity;
            }
            else if (xmlBase is ContentsBase)
            {
                var xmlContents = xmlBase as ContentsBase;

                // Type is compared case-sensitively. A ContentsBase whose Type is not audio, video
                // or still leaves this chain without returning and reaches the final return null.
                if (xmlContents.Type.Equals("audio"))
                {
                    // Name keeps only the file-name part of Url, while FileName keeps the whole
                    // Url. The playlist and day lookups below search on Name, and the
                    // background-music lookup searches on FileName.
                    var entity = new Audio
                    {
                        Duration = new Duration(xmlContents.Duration).ToInt(),
                        Name = Path.GetFileName(xmlContents.Url),
                        Label = xmlContents.Label,
                        Thumbnail = xmlContents.Thumbnail,

                        FileName = xmlContents.Url,

                        ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                    };

                    return entity;
                }
                else if (xmlContents.Type.Equals("video"))
                {
                    var entity = new Video
                    {
                        Duration = new Duration(xmlContents.Duration).ToInt(),
                        Name = Path.GetFileName(xmlContents.Url),
                        Label = xmlContents.Label,
                        Thumbnail = xmlContents.Thumbnail,

                        FileName = xmlContents.Url,

                        ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                    };

                    return entity;
                }
                else if (xmlContents.Type.Equals("still"))
                {
                    var entity = new Still
                    {
                        Duration = new Duration(xmlContents.Duration).ToInt(),
                        Name = xmlContents.Original != null && xmlContents.Original.Equals("true") ? Path.GetFileNameWithoutExtension(xmlContents.Url) : Path.GetFileName(xmlContents.Url),
                        Label = xmlContents.Label,
                        Thumbnail = xmlContents.Thumbnail,

                        FileName = xmlContents.Url,                        
                        Original = xmlContents.Original != null && xmlContents.Original.Equals("true"),

                        ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                    };

                    return entity;
                }
            }
            else if (xmlBase is Xml.Contents.Live)
            {
                var xmlLive = xmlBase as Xml.Contents.Live;

                // Name and LiveType are fixed, so every Live entity created here looks the same
                // apart from duration, label, thumbnail and schedule. Lookups elsewhere find Live
                // rows by type and schedule only.
                var entity = new Entities.Live
                {
                    Duration = new Duration(xmlLive.Duration).ToInt(),
                    Name = "live_HTMI",
                    Label = xmlLive.Label,
                    Thumbnail = xmlLive.Thumbnail,

                    LiveType = "hdmi",

                    ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                };

                return entity;
            }
            else if (xmlBase is Xml.Contents.Power)
            {
                var xmlPower = xmlBase as Xml.Contents.Power;

                // Parsed the same way as for Brightness: a null or unparsable Original gives
                // false.
                bool original = false;
                bool.TryParse(xmlPower.Original, out original);

                var entity = new Entities.Power
                {
                    Duration = new Duration(xmlPower.Duration).ToInt(),
                    Name = "POWER",
                    Label = xmlPower.Label,
                    Thumbnail = xmlPower.Thumbnail,

                    Original = original,

                    ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                };

                return entity;
            }
            else if (xmlBase is Xml.Contents.PlayList)
            {

                var xmlPlayList = xmlBase as Xml.Contents.PlayList;

                
                // Collects one detail per playlist item. Their order follows the XML, and sequence
                // gives each a 1-based PlayOrder.
                List<PlayListDetail> details = new List<PlayListDetail>();

                int sequence = 0;

                foreach (var item in xmlPlayList.ItemList.Items)
                {
                    var detail = new PlayListDetail();

                    // Each item's ItemInfo is resolved against the RootFolder argument, and that
                    // .info file is parsed to learn the content type and file name. A missing file
                    // makes the StreamReader throw.
                    string path = SignagePath.Combine(RootFolder, item.ItemInfo);
                    using (StreamReader reader = new StreamReader(path))
                    {
                        Xml.Common.XmlBase itemXmlBase = this.CreateXmlBase(reader);

                        // Fresh repository objects are made on every iteration, but all of them
                        // wrap the shared context.
                        var repContent = CreateRepository(typeof(Content)) as IRepository<Content>;
                        var repPictureEffect = CreateRepository(typeof(PictureEffect)) as IRepository<PictureEffect>;
                        {
                            Content content = null;

                            if (itemXmlBase is ContentsBase ) {
                                var contentBase = (ContentsBase)itemXmlBase;
                                var name = Path.GetFileName(contentBase.Url);

                                if (contentBase.Type.Equals("video"))
                                {
                                    // Single throws if no row or more than one row matches. The
                                    // schedule test accepts rows whose ScheduleId equals
                                    // scheduleId. Rows with no ScheduleId match only when
                                    // scheduleId is 0.
                                    content = repContent.Single(c => c.Name.Equals(name) && c is Video && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                }

                                // If the item's type is neither video nor still (for example
                                // audio), content stays null and content.Id below throws a
                                // NullReferenceException.
                                if (contentBase.Type.Equals("still"))
                                {
                                    if (contentBase.Original != null && contentBase.Original.Equals("true"))
                                    {
                                        var nameWithoutExtension = Path.GetFileNameWithoutExtension(name);
                                        content = repContent.Single(c => c.Name.Equals(nameWithoutExtension) && c is Still && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                    }
                                    else
                                    {
                                        content = repContent.Single(c => c.Name.Equals(name) && c is Still && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                    }
                                }
                                
                                detail.Content = content;
                                detail.ContentId = content.Id;
                                // Pre-increment gives the first added detail PlayOrder 1, the
                                // second 2, and so on. Content and live items share one counter.
                                detail.PlayOrder = ++sequence;
                                detail.Duration = new Duration(item.Duration).ToInt();

                                // This test reads Type from the playlist item, not from the .info
                                // file. The BeforeEffect name must match exactly one PictureEffect
                                // row, or Single throws.
                                if (item.Type.Equals("still"))
                                {
                                    detail.PictureEffectId = repPictureEffect.Single(pe => pe.Name.Equals(item.BeforeEffect)).Id;
                                }

                                details.Add(detail);
                            }
                            else if (itemXmlBase is Xml.Contents.Live)
                            {
                                var live = (Xml.Contents.Live)itemXmlBase;

                                if (live.Type.Equals("live"))
                                {
                                    // A Live row is chosen only by its type and schedule. Single
                                    // requires exactly one Live row for the schedule, which fits
                                    // the fixed Name given to Live entities above.
                                    content = repContent.Single(c => c is Entities.Live && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                }

                                detail.Content = content;
                                detail.ContentId = content.Id;
                                detail.PlayOrder = ++sequence;
                                detail.Duration = new Duration(item.Duration).ToInt();

                                details.Add(detail);
                            }
                        }
                    }
                }

                // The name is UpdateTime reformatted as fourteen digits (year, month, day, hour,
                // minute, second) followed by ".list". DateTime.Parse uses the current culture and
                // throws if UpdateTime cannot be parsed.
                var listName = DateTime.Parse(xmlPlayList.UpdateTime).ToString("yyyyMMddHHmmss") + ".list";

                // The details built above are attached through PlayListDetails. The playlist's own
                // Duration comes from the playlist XML, not from summing the item durations.
                var palyList = new Entities.PlayList
                {
                    PlayListDetails = details,
                    Duration = new Duration(xmlPlayList.Duration).ToInt(),
                    Name = listName,
                    UpdatedAt = xmlPlayList.UpdateTime,
                    Label = xmlPlayList.Name,

                    ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId,
                };

                return palyList;
            }
            else if (xmlBase is Xml.Setup.Environment)
            {
                var xmlEnvironment = xmlBase as Xml.Setup.Environment;

                var entity = new SignageWin.Persistences.Entities.Environment();

                // DayChangeTime, StartTime and EndTime all go through Duration.ToInt. SignageTime
                // must be present, or the reads at 416 and 417 throw a NullReferenceException.
                entity.DateChangeTime = new Duration(xmlEnvironment.DayChangeTime).ToInt();

                int startDayOfWeek;
                // An unparsable StartWeekDay leaves StartDayOfWeek at whatever new Environment()
                // set.
                if (int.TryParse(xmlEnvironment.StartWeekDay, out startDayOfWeek))
                {
                    entity.StartDayOfWeek = startDayOfWeek;
                }
                
                entity.StartTime = new Duration(xmlEnvironment.SignageTime.StartTime).ToInt();
                entity.EndTime = new Duration(xmlEnvironment.SignageTime.EndTime).ToInt();
                
                entity.FixableLoadingTime = xmlEnvironment.SyncPlayMode;

                entity.ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId;

                return entity;
            }
            else if (xmlBase is Xml.Setup.Default)
            {
                var defaultSetting = xmlBase as Xml.Setup.Default;

                var entity = new DefaultSetting();
                
                // Background music is optional. Without it, the background-music fields stay at
                // their defaults.
                if (defaultSetting.BackMiusic != null)
                {
                    entity.EnableBackGroundMusic = defaultSetting.BackMiusic.Valid;

                    if (!string.IsNullOrEmpty(defaultSetting.BackMiusic.Url)) {
                        var url = defaultSetting.BackMiusic.Url;

                        // The Url is made relative to the schedule folder unless its text already
                        // begins with the id digits. For scheduleId 3, a Url not starting with "3"
                        // is combined as 3 and the Url. A scheduleId of 0 uses "0" as the prefix.
                        if (!defaultSetting.BackMiusic.Url.StartsWith(scheduleId.ToString()))
                        {
                            url = SignagePath.Combine(scheduleId.ToString(), url);
                        }

                        var absUrl = SignagePath.ConvertRelativeToAbsolutePath(url);

                        if (File.Exists(absUrl))
                        {
                            // Writes the prefixed Url back into the passed-in XML object, so the
                            // caller sees the change.
                            defaultSetting.BackMiusic.Url = url;

                            // The referenced file is itself a content .info. Its Url must equal
                            // the FileName of exactly one Audio row, or Single throws.
                            using (var reader = new StreamReader(absUrl))
                            {
                                Xml.Common.XmlBase bgmXmlBase = this.CreateXmlBase(reader);

                                var bgm = bgmXmlBase as ContentsBase;

                                var rep = this.CreateRepository(typeof(Audio)) as IRepository<Audio>;
                                var id = rep.Single(audio => audio.FileName.Equals(bgm.Url)).Id;
                                entity.BackGroundMusicId = id;
                            }
                        }
                        else
                        {
                            // This branch runs when the prefixed path has no file. It stores the
                            // Url as it was before prefixing, because the prefixed value was only
                            // written back inside the branch above.
                            entity.OriginalBackGroundMusic = defaultSetting.BackMiusic.Url;
                        }
                    }
                }

                // Brightness, Duration and Color are read without null checks, so the default XML
                // must contain all three.
                entity.Brightness = defaultSetting.Brightness.Value;
                entity.BrightnessPlayTime = new Duration(defaultSetting.Duration.Brightness).ToInt();

                entity.ColorSettingId = defaultSetting.Color.Id;

                entity.ExternalInputPlayTime = new Duration(defaultSetting.Duration.Live).ToInt();

                // The effect is optional. When present, its Type must name exactly one
                // PictureEffect row.
                if (defaultSetting.Effect != null)
                {
                    var rep = this.CreateRepository(typeof(PictureEffect)) as IRepository<PictureEffect>;

                    var id = rep.Single(pe => pe.Name.Equals(defaultSetting.Effect.Type)).Id;

                    entity.EnablePictureEffect = defaultSetting.Effect.Valid;
                    entity.PictureEffectId = id;
                }

                
                entity.PicturePlayTime = new Duration(defaultSetting.Duration.Still).ToInt();
                entity.PowerPlayTime = new Duration(defaultSetting.Duration.Power).ToInt();

                entity.ScheduleId = scheduleId.Equals(0) ? scheduleIdOrNull : scheduleId;

                return entity;
            }
            else if (xmlBase is Xml.Day)
            {
                var day = xmlBase as Xml.Day;
                // All these repositories share the context, so the Schedule and TimeTable saved
                // below get their ids before details refer to them.
                var repTimeTable = CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
                var repTimeTableDetail = CreateRepository(typeof(TimeTableDetail)) as IRepository<TimeTableDetail>;

                var repContent = CreateRepository(typeof(Content)) as IRepository<Content>;
                var repColorSetting = CreateRepository(typeof(ColorSetting)) as IRepository<ColorSetting>;
                var repPictureEffect = CreateRepository(typeof(PictureEffect)) as IRepository<PictureEffect>;

                var repSchedule = CreateRepository(typeof(Schedule)) as IRepository<Schedule>;

                Schedule schedule = null;

                // A scheduleId of 0 creates and saves a new empty Schedule, which becomes the
                // return value. Content lookups below still match on scheduleId 0, meaning rows
                // with no ScheduleId.
                if (scheduleId == 0)
                {
                    schedule = new Schedule
                    {
                        ScheduleTimeTables = new List<ScheduleTimeTable>()
                    };

                    repSchedule.Add(schedule);
                    repSchedule.Save(true);
                }
                else
                {
                    schedule = repSchedule.Find(scheduleId);
                }

                // パターンのレコードを取得
                TimeTable timeTable = null;

                // day.Id must be numeric. An existing TimeTable with that id is reused and its
                // details are removed, so the day file replaces them rather than adding to them.
                // ToList copies the collection before the removals change it.
                var id = int.Parse(day.Id);
                if (repTimeTable.Any(tt => tt.Id.Equals(id)))
                {
                    timeTable = repTimeTable.Find(int.Parse(day.Id));

                    foreach (var d in timeTable.TimeTableDetails.ToList()) repTimeTableDetail.Remove(d);
                }
                else
                {
                    // Created only when no row has day.Id. It is saved right away so timeTable.Id
                    // is set before each detail's TimeTableId is filled. Name is taken from the
                    // day only on creation; a reused TimeTable keeps its name.
                    timeTable = new TimeTable {
                        TimeTableDetails = new List<TimeTableDetail>(),
                        Name = day.Name,
                    };

                    repTimeTable.Add(timeTable);
                    repTimeTable.Save(true);
                }

                foreach (var item in day.ItemList.Items)
                {
                    // Every item produces a detail, including blank ones. A blank detail carries
                    // only its type, TimeTableId and times.
                    var detail = new TimeTableDetail
                    {
                        TimeTableDetailType = TimeTableDetailTypes.Content,
                        TimeTableId = timeTable.Id,
                    };

                    detail.StartTime = new Duration(item.StartTime).ToInt();
                    detail.EndTime = new Duration(item.EndTime).ToInt();

                    if (!item.Type.Equals("blank"))
                    {
                        // Color must be numeric, or int.Parse throws. An id with no ColorSetting
                        // row leaves the detail without a color. An unknown BeforeEffect name
                        // likewise leaves it without an effect.
                        id = int.Parse(item.Color);
                        if (repColorSetting.Any(cs => cs.Id.Equals(id)))
                        {
                            id = int.Parse(item.Color);
                            var colorSetting = repColorSetting.Single(cs => cs.Id.Equals(id));

                            detail.ColorSettingId = colorSetting.Id;
                            detail.ColorSetting = colorSetting;
                        }

                        if (repPictureEffect.Any(pe => pe.Name.Equals(item.BeforeEffect)))
                        {
                            var pictureEffect = repPictureEffect.Single(pe => pe.Name.Equals(item.BeforeEffect));

                            detail.PictureEffectId = pictureEffect.Id;
                            detail.PictureEffect = pictureEffect;
                        }

                        // XML定義に'Name'がないため、全体Contentから引き当てる
                        var path = item.ItemInfo.Replace("/", "\\");
                        // After slashes become backslashes, a rooted path is used as given and any
                        // other path is joined to the RootFolder argument.
                        if (!Path.IsPathRooted(path))
                        {
                            path = Path.Combine(RootFolder, path);
                        }

                        using (var itemreader = new StreamReader(path, System.Text.Encoding.GetEncoding(65001)))
                        {
                            var itemXmlBase = this.CreateXmlBase(itemreader);

                            var file = new FileInfo(item.ItemInfo);
                            // Drops the last five characters, assuming a ".info" suffix:
                            // video_01.info gives video_01. The suffix is not checked, and a file
                            // name shorter than five characters makes Substring throw.
                            var name = file.Name.Substring(0, file.Name.Length - ".info".Length); // Still.info -> Still();

                            if (itemXmlBase is ContentsBase)
                            {
                                var contentBase = itemXmlBase as ContentsBase;

                                if (contentBase.Type.Equals("still"))
                                {
                                    // Still rows are matched by Label from the .info file rather
                                    // than by the file-derived name. Video rows are matched by
                                    // that name.
                                    var content = repContent.Single(c => c is Still && c.Label.Equals(contentBase.Label) && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                    detail.ContentId = content.Id;
                                    detail.Content = content;
                                }
                                else if (contentBase.Type.Equals("video"))
                                {
                                    var content = repContent.Single(c => c is Video && c.Name.Equals(name) && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                    detail.ContentId = content.Id;
                                    detail.Content = content;
                                }
                                else
                                {
                                    throw new System.NotImplementedException(contentBase.Type);
                                }
                            }
                            else if (itemXmlBase is Xml.Contents.Live)
                            {
                                var content = repContent.Single(c => c is Entities.Live && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                detail.ContentId = content.Id;
                                detail.Content = content;
                            }
                            else
                            {
                                throw new System.NotImplementedException(itemXmlBase.GetType().ToString());
                            }
                        }
                    }

                    // Content, audio and brightness details are queued through the detail
                    // repository.
                    repTimeTableDetail.Add(detail);
                }

                //// 音声の追加
                foreach (var audio in day.AudioList.Items)
                {
                    // The audio loop follows the content loop's rules. It sets only ContentId, not
                    // the Content navigation, and accepts nothing but audio .info files.
                    var detail = new TimeTableDetail
                    {
                        TimeTableDetailType = TimeTableDetailTypes.Audio,
                        TimeTableId = timeTable.Id,
                    };

                    detail.StartTime = new Duration(audio.StartTime).ToInt();
                    detail.EndTime = new Duration(audio.EndTime).ToInt();

                    if (!audio.Type.Equals("blank"))
                    {
                        // XML定義に'Name'がないため、全体Contentから引き当てる
                        var path = audio.ItemInfo.Replace("/", "\\");
                        if (!Path.IsPathRooted(path))
                        {
                            path = Path.Combine(RootFolder, path);
                        }

                        using (var itemreader = new StreamReader(path, System.Text.Encoding.GetEncoding(65001)))
                        {
                            var itemXmlBase = this.CreateXmlBase(itemreader);

                            var file = new FileInfo(audio.ItemInfo);
                            var name = file.Name.Substring(0, file.Name.Length - ".info".Length); // Still.info -> Still();

                            if (itemXmlBase is ContentsBase)
                            {
                                var contentBase = itemXmlBase as ContentsBase;

                                if (contentBase.Type.Equals("audio"))
                                {
                                    detail.ContentId = repContent.Single(c => c is Audio && c.Name.Equals(name) && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0))).Id;
                                }
                                else
                                {
                                    throw new System.NotImplementedException(contentBase.Type);
                                }
                            }
                            else
                            {
                                throw new System.NotImplementedException(itemXmlBase.GetType().ToString());
                            }
                        }
                    }

                    repTimeTableDetail.Add(detail);
                }

                // 輝度の追加
                foreach (var brightness in day.BrightnessList.Items)
                {
                    var detail = new TimeTableDetail
                    {
                        TimeTableDetailType = TimeTableDetailTypes.Brightness,
                        TimeTableId = timeTable.Id,
                    };

                    detail.StartTime = new Duration(brightness.StartTime).ToInt();
                    detail.EndTime = new Duration(brightness.EndTime).ToInt();

                    if (!brightness.Type.Equals("blank"))
                    {
                        // XML定義に'Name'がないため、全体Contentから引き当てる
                        var path = brightness.ItemInfo.Replace("/", "\\");
                        if (!Path.IsPathRooted(path))
                        {
                            path = Path.Combine(RootFolder, path);
                        }

                        using (var itemreader = new StreamReader(path, System.Text.Encoding.GetEncoding(65001)))
                        {
                            var itemXmlBase = this.CreateXmlBase(itemreader);

                            var file = new FileInfo(brightness.ItemInfo);
                            var name = file.Name.Substring(0, file.Name.Length - ".info".Length); // Still.info -> Still();

                            if (itemXmlBase is Xml.Contents.Brightness)
                            {
                                // Brightness rows are matched by Name. This relies on the
                                // brightness_NNN naming above and the .info file being named the
                                // same way.
                                var content = repContent.Single(c => c is Entities.Brightness && c.Name.Equals(name) && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                detail.ContentId = content.Id;
                                detail.Content = content;
                            }
                            else
                            {
                                throw new System.NotImplementedException(itemXmlBase.GetType().ToString());
                            }
                        }
                    }

                    repTimeTableDetail.Add(detail);
                }

                // 電源の追加
                foreach (var power in day.PowerList.Items)
                {
                    var detail = new TimeTableDetail
                    {
                        TimeTableDetailType = TimeTableDetailTypes.Power,
                        TimeTableId = timeTable.Id,
                    };

                    detail.StartTime = new Duration(power.StartTime).ToInt();
                    detail.EndTime = new Duration(power.EndTime).ToInt();

                    if (!power.Type.Equals("blank"))
                    {
                        // XML定義に'Name'がないため、全体Contentから引き当てる
                        var path = power.ItemInfo.Replace("/", "\\");
                        if (!Path.IsPathRooted(path))
                        {
                            path = Path.Combine(RootFolder, path);
                        }

                        using (var itemreader = new StreamReader(path, System.Text.Encoding.GetEncoding(65001)))
                        {
                            var itemXmlBase = this.CreateXmlBase(itemreader);

                            var file = new FileInfo(power.ItemInfo);
                            var name = file.Name.Substring(0, file.Name.Length - ".info".Length); // Still.info -> Still();

                            if (itemXmlBase is Xml.Contents.Power)
                            {
                                // Power rows are matched only by type and schedule, so exactly one
                                // Power row may exist per schedule.
                                var content = repContent.Single(c => c is Entities.Power && (c.ScheduleId.HasValue ? c.ScheduleId.Value.Equals(scheduleId) : scheduleId.Equals(0)));
                                detail.ContentId = content.Id;
                                detail.Content = content;
                            }
                            else
                            {
                                throw new System.NotImplementedException(itemXmlBase.GetType().ToString());
                            }
                        }
                    }

                    // Power details are added through the TimeTable's navigation collection rather
                    // than the repository. They are still part of the shared context saved next.
                    timeTable.TimeTableDetails.Add(detail);
                }

                // This is the only save after the four detail loops. The removals from 529 and all
                // new details wait in the shared context until this call.
                repTimeTableDetail.Save(true);

                // XML出力
                var folderName = Path.Combine(RootFolder, "info", "day");
                // The file name pads the sequence number to two digits: SequenceNumber 4 gives
                // day_04.list under RootFolder\info\day. The folder is created first when missing.
                string dayListPath = Path.Combine(folderName, string.Format("day_{0:D2}.list", timeTable.SequenceNumber));

                if (!System.IO.Directory.Exists(folderName))
                {
                    System.IO.Directory.CreateDirectory(folderName);
                }

                // The StreamWriter's false argument overwrites any existing list. The file is
                // written only after the save, so the TimeTable it serializes already holds its
                // saved details.
                using (var writer = new StreamWriter(dayListPath, false, System.Text.Encoding.UTF8))
                {
                    writer.Write(Xml.XmlStringFactory.CreateXmlString(timeTable));
                }

                // The day branch returns the Schedule, new or found, not the TimeTable it filled.
                return schedule;
            }
            else if (xmlBase is Xml.Codec.Codec)
            {
                var xmlCodec = xmlBase as Xml.Codec.Codec;

                // Copies every codec field one for one, with no conversion or checks.
                var codec = new Entities.Codec
                {
                    AudioChannels = xmlCodec.AudioChannel,
                    AudioId = xmlCodec.AudioId,
                    AudioSamplingRate = xmlCodec.AudioSamplingRate,
                    AudioSubId = xmlCodec.AudioSubId,
                    AudioUnsupported = xmlCodec.AudioUnSupported,
                    Duration = xmlCodec.Duration,
                    FileSize = xmlCodec.FileSize,
                    Height = xmlCodec.Height,
                    MediaType = xmlCodec.MediaType,
                    TimeStamp = xmlCodec.TimeStamp,
                    VideoFrameRate = xmlCodec.VideoFrameRate,
                    VideoId = xmlCodec.VideoId,
                    VideoSubId = xmlCodec.VideoSubId,
                    Width = xmlCodec.Width,
                    OrgWidth = xmlCodec.OrgWidth,
                    OrgHeight = xmlCodec.OrgHeight,
                };

                return codec;
            }

            // Reached for XML objects with no mapping here, such as WeekDay or either schedule
            // type, and for a ContentsBase whose Type is not audio, video or still.
            return null;
        }

        /// <summary>
        /// 汎用リポジトリを生成する。
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public virtual object CreateRepository(EntityBase entity)
        {
            // Checks run in order and the first matching runtime type wins. An Audio entity gets a
            // repository over Content rather than Audio. A type matching none of the checks throws
            // NotImplementedException naming that type.
            if (entity is Audio)
            {
                return new Repository<Entities.SignageContext, Content>(this.context);
            }

            if (entity is Entities.Brightness)
            {
                return new Repository<Entities.SignageContext, Entities.Brightness>(this.context);
            }

            if (entity is Entities.Power)
            {
                return new Repository<Entities.SignageContext, Entities.Power>(this.context);
            }

            if (entity is Still)
            {
                return new Repository<Entities.SignageContext, Entities.Still>(this.context);
            }

            if (entity is Video)
            {
                return new Repository<Entities.SignageContext, Entities.Video>(this.context);
            }

            if (entity is Entities.PlayList)
            {
                return new Repository<Entities.SignageContext, Entities.PlayList>(this.context);
            }

            if (entity is Schedule)
            {
                return new Repository<Entities.SignageContext, Entities.Schedule>(this.context);
            }

            if (entity is Entities.Live)
            {
                return new Repository<Entities.SignageContext, Entities.Live>(this.context);
            }
            
            if (entity is Content)
            {
                var content = (Content)entity;

                if (content is Entities.Live)
                {
                    return new Repository<Entities.SignageContext, Content>(this.context);
                }
            }
            

            throw new System.NotImplementedException(entity.GetType().ToString());
        }

        /// <summary>
        /// 型を明示して、Repositoryを取得する
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public virtual object CreateRepository(Type type)
        {
            // Types are compared by FullName, so only the exact type matches. Asking for Still
            // gives a Still repository, not a Content one. Each call builds a new repository over
            // the shared context, and an unlisted type throws NotImplementedException.
            if (type.FullName.Equals(typeof(TimeTable).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.TimeTable>(this.context);
            }

            if (type.FullName.Equals(typeof(Content).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Content>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.Brightness).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Brightness>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.Power).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Power>(this.context);
            }

            if (type.FullName.Equals(typeof(ColorSetting).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.ColorSetting>(this.context);
            }

            if (type.FullName.Equals(typeof(PictureEffect).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.PictureEffect>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.Still).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Still>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.Schedule).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Schedule>(this.context);
            }

            if (type.FullName.Equals(typeof(TimeTableDetail).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.TimeTableDetail>(this.context);
            }

            if (type.FullName.Equals(typeof(ScheduleTimeTable).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.ScheduleTimeTable>(this.context);
            }

            if (type.FullName.Equals(typeof(Audio).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Audio>(this.context);
            }

            if (type.FullName.Equals(typeof(Video).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Video>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.Live).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Live>(this.context);
            }

            if (type.FullName.Equals(typeof(Equipment).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Equipment>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.PlayList).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.PlayList>(this.context);
            }

            if (type.FullName.Equals(typeof(PlayListDetail).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.PlayListDetail>(this.context);
            }

            if (type.FullName.Equals(typeof(Persistences.Entities.Environment).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Environment>(this.context);
            }

            if (type.FullName.Equals(typeof(DefaultSetting).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.DefaultSetting>(this.context);
            }

            if (type.FullName.Equals(typeof(Output).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Output>(this.context);
            }

            if (type.FullName.Equals(typeof(OutputDetail).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.OutputDetail>(this.context);
            }

            if (type.FullName.Equals(typeof(Entities.Codec).FullName))
            {
                return new Repository<Entities.SignageContext, Entities.Codec>(this.context);
            }

            throw new System.NotImplementedException(type.ToString());
        }

        private static T Deserialize<T>(TextReader reader)
        {
            // A new XmlSerializer is built per call. If the transformed XML does not fit T,
            // Deserialize throws an InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(reader);
        }

        /// <summary>
        /// The constructor fills this with the storage root and relative path. CreateEntity takes
        /// its root folder as an argument or from Storage instead of reading this property.
        /// </summary>
        public string RootFolder { get; set; }

        public RegContentFactory(DbContext context)
        {
            this.context = context;
            RootFolder = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath);
        }

        /// <summary>
        /// Creates its own SignageContext for this factory's repositories; nothing in this class
        /// disposes it.
        /// </summary>
        public RegContentFactory()
            : this(new Entities.SignageContext())
        {
        }

        public virtual DbContextTransaction BeginTransaction()
        {
            // The transaction covers the shared context, so repository saves made while it is open
            // belong to it until the caller commits or disposes it.
            return this.context.Database.BeginTransaction();
        }
    }
}
