/*
 * Converts a persistence entity into the XML text of the file that describes it. CreateXmlString
 * tests the entity's runtime type in a fixed order and either hands content-like entities to
 * ContentsXmlStringFactory or builds a Day, Schedule, WeekDay, Environment or Default object
 * itself and serializes it through XmlUtility.MakeXmlString. For time tables, each detail becomes
 * a DayItem sorted into one of the day's audio, brightness, item or power lists. An entity
 * matching no branch yields an empty string.
 */
using System;
using System.Linq;
using SignageWin.Data;
using SignageWin.IO;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Persistences.Xml.Contents;
using SignageWin.Persistences.Xml.Setup;
using Duration = SignageWin.Data.Duration;
using Brightness = SignageWin.Persistences.Entities.Brightness;
using Power = SignageWin.Persistences.Entities.Power;
using PlayList = SignageWin.Persistences.Entities.PlayList;

namespace SignageWin.Persistences.Xml
{
    public class XmlStringFactory
    {
        /// <summary>
        /// The first matching type test wins, so a type listed earlier shadows a later one it also
        /// matches. ScheduleId is only forwarded for playlists; every other branch ignores it.
        /// </summary>
        public static string CreateXmlString(EntityBase entity, int ScheduleId = 0)
        {
            var xmlText = string.Empty;

            if (entity is Audio)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }
            else if (entity is Still)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }
            else if (entity is Video)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }
            else if(entity is Power)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }
            else if (entity is Brightness)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }
            else if (entity is PlayList)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity, ScheduleId);
            }
            else if (entity is TimeTable)
            {
                // A time table becomes one Day document whose version comes from the item tag, so
                // it is 1.0.
                var day = new Persistences.Xml.Day();
                var timeTable = entity as TimeTable;

                // The sequence number serves as the Day id and, in the schedule branches below, as
                // the two-digit suffix of the day_NN.list file name.
                day.Id = timeTable.SequenceNumber.ToString();
                day.Name = timeTable.Name;
                day.UpdateTime = timeTable.UpdatedAt;
                day.Version = XmlUtility.GetVersion(XmlDefinition.InfomationTagType.item);

                // Details are emitted in ascending start time, so each list inside the day keeps
                // chronological order however the details are stored.
                foreach (var timeTableDetail in timeTable.TimeTableDetails.OrderBy(tt => tt.StartTime))
                {
                    var item = new DayItem();

                    item.Duration = new Duration(timeTableDetail.Duration).ToString(@"hh\:mm\:ss");
                    item.StartTime = new Duration(timeTableDetail.StartTime).ToString(@"hh\:mm\:ss");
                    item.EndTime = new Duration(timeTableDetail.EndTime).ToString(@"hh\:mm\:ss");

                    // A detail without content becomes a blank slot; its null ItemInfo is left out
                    // of the serialized item by XmlSerializer.
                    if (timeTableDetail.Content == null)
                    {
                        item.ItemInfo = null;
                        item.Type = "blank";
                    }
                    else
                    {
                        item.Type = timeTableDetail.Content.GetTypeString();
                        item.ItemInfo = timeTableDetail.Content.GetXmlFilePath();
                    }

                    // Audio and brightness details go only to their own lists and keep the type
                    // and path set above unchanged.
                    if (timeTableDetail.TimeTableDetailType == TimeTableDetailTypes.Audio)
                    {
                        day.AudioList.Items.Add(item);
                    }
                    else if(timeTableDetail.TimeTableDetailType == TimeTableDetailTypes.Brightness)
                    {
                        day.BrightnessList.Items.Add(item);
                    }

                    // Content details also carry the effect name and colour id, both omitted from
                    // the XML when null, and then take their type from the local GetTypeString so
                    // playlists are marked list.
                    if (timeTableDetail.TimeTableDetailType == TimeTableDetailTypes.Content)
                    {
                        item.BeforeEffect = (timeTableDetail.PictureEffect == null) ? null : timeTableDetail.PictureEffect.Name;
                        // The colour is written from ColorSettingId, but only when the
                        // ColorSetting reference is present.
                        item.Color = (timeTableDetail.ColorSetting == null) ? null : timeTableDetail.ColorSettingId.ToString();
                        if (timeTableDetail.Content != null)
                        {
                            item.Type = GetTypeString(timeTableDetail.Content);
                            item.ItemInfo = timeTableDetail.Content.GetXmlFilePath();
                        }

                        day.ItemList.Items.Add(item);
                    }
                    // Power details keep the content path when there is one and go to the power
                    // list; a detail of any other type is built but added to none of the four
                    // lists.
                    if (timeTableDetail.TimeTableDetailType == TimeTableDetailTypes.Power)
                    {
                        if (timeTableDetail.Content != null)
                        {
                            item.ItemInfo = timeTableDetail.Content.GetXmlFilePath();
                        }

                        day.PowerList.Items.Add(item);
                    }
                }

                // A serialization failure inside MakeXmlString becomes an empty result here as
                // well.
                xmlText = XmlUtility.MakeXmlString(day);
            }
            else if (entity is ScheduleTimeTable)
            {
                var scheduleTimeTable = entity as ScheduleTimeTable;

                // EveryDay and OnlyOnce produce a schedule element that carries the execute day;
                // any other kind produces a weekday element without it.
                if (scheduleTimeTable.ScheduleType == ScheduleKind.EveryDay || scheduleTimeTable.ScheduleType == ScheduleKind.OnlyOnce)
                {
                    // ItemInfo points at the day list file for this time table; for ScheduleId 5
                    // and sequence number 3 the parts combined are 5, info, day and day_03.list.
                    xmlText = XmlUtility.MakeXmlString(new Schedule
                    {
                        Id       = scheduleTimeTable.TimeTable.SequenceNumber,
                        Day      = scheduleTimeTable.ScheduleExecute,
                        ItemInfo = SignagePath.Combine(scheduleTimeTable.ScheduleId.ToString(), "info",
                                            "day",
                                            string.Format("day_{0:D2}.list",
                                                scheduleTimeTable.TimeTable.SequenceNumber)),
                        Version  = XmlUtility.GetVersion(XmlDefinition.InfomationTagType.schedule)
                    });
                }
                else
                {
                    xmlText = XmlUtility.MakeXmlString(new WeekDay
                    {
                        Id            = scheduleTimeTable.TimeTable.SequenceNumber,
                        ItemInfo      = SignagePath.Combine(scheduleTimeTable.ScheduleId.ToString(), "info",
                                    "day",
                                    string.Format("day_{0:D2}.list",
                                        scheduleTimeTable.TimeTable.SequenceNumber)),
                        Version       = XmlUtility.GetVersion(XmlDefinition.InfomationTagType.weekday)
                    });
                }
            }
            else if (entity is Persistences.Entities.Environment)
            {
                var baseEnv = entity as Persistences.Entities.Environment;
                // The environment entity maps field by field; the signage window is always marked
                // valid and FixableLoadingTime becomes the sync play flag.
                xmlText = XmlUtility.MakeXmlString(new Persistences.Xml.Setup.Environment
                {
                    DayChangeTime = new Duration(baseEnv.DateChangeTime).ToString(@"hh\:mm\:ss"),
                    SignageTime = new SignageTime { Valid = true, StartTime = new Duration(baseEnv.StartTime).ToString(@"hh\:mm\:ss"), EndTime = new Duration(baseEnv.EndTime).ToString(@"hh\:mm\:ss") },
                    StartWeekDay = baseEnv.StartDayOfWeek.ToString(),
                    SyncPlayMode = baseEnv.FixableLoadingTime,
                    Version = XmlUtility.GetVersion(XmlDefinition.InfomationTagType.environment)
                }) ;
            }
            else if (entity is DefaultSetting)
            {
                var baseDefault = entity as DefaultSetting;
                var defaultSetting = new Persistences.Xml.Setup.Default();
                defaultSetting.Version = XmlUtility.GetVersion(XmlDefinition.InfomationTagType.default_info);
                // Replacing BackColor gives a valid colour with red, green and blue all zero; none
                // of them is copied from the entity.
                defaultSetting.BackColor = new BackColor();

                defaultSetting.BackMiusic.Valid = baseDefault.EnableBackGroundMusic;
                // When both a stored original URL and a background music entity are present, the
                // entity's file path wins because it is assigned second; with neither, the URL
                // stays empty.
                if (!string.IsNullOrEmpty(baseDefault.OriginalBackGroundMusic))
                {
                    defaultSetting.BackMiusic.Url = baseDefault.OriginalBackGroundMusic;
                }
                if (baseDefault.BackGroundMusic != null)
                {
                    defaultSetting.BackMiusic.Url = baseDefault.BackGroundMusic.GetXmlFilePath();
                }
                defaultSetting.Brightness.Valid = true;
                defaultSetting.Brightness.Value = baseDefault.Brightness;
                // Without a colour setting id the colour keeps the constructor default of 1.
                if (baseDefault.ColorSettingId != null)
                {
                    defaultSetting.Color.Id = (int)baseDefault.ColorSettingId;
                }
                defaultSetting.Color.Valid = true;
                // All four default play times overwrite the constructor defaults with the entity's
                // values in hh\:mm\:ss form.
                defaultSetting.Duration.Brightness = new Duration(baseDefault.BrightnessPlayTime).ToString(@"hh\:mm\:ss");
                defaultSetting.Duration.Live = new Duration(baseDefault.ExternalInputPlayTime).ToString(@"hh\:mm\:ss");
                defaultSetting.Duration.Power = new Duration(baseDefault.PowerPlayTime).ToString(@"hh\:mm\:ss");
                defaultSetting.Duration.Still = new Duration(baseDefault.PicturePlayTime).ToString(@"hh\:mm\:ss");
                defaultSetting.Effect.Valid = baseDefault.EnablePictureEffect;
                defaultSetting.Effect.Type = baseDefault.PictureEffect.Name;
                xmlText = XmlUtility.MakeXmlString(defaultSetting);
            }
            else if (entity is Content)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }
            else if(entity is Entities.Codec)
            {
                xmlText = ContentsXmlStringFactory.CreateXmlString(entity);
            }

            return xmlText;
        }
        
        /// <summary>
        /// Same as the entity's own type string except that playlists report list, the value day
        /// items use for them.
        /// </summary>
        private static string GetTypeString(EntityBase entity)
        {
            if (entity is PlayList)
            {
                return "list";
            }
            return entity.GetTypeString();
        }
    }
}
