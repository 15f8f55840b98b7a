/*
 * Maps each kind of parsed XML object to a set of file paths under one folder tree per schedule,
 * and does the file work for that object. CreateInstance tests the object's runtime type in a
 * fixed order. It builds the source, destination and XML paths and returns a Storage, or a
 * ScheduleStorage for schedules. Callers then use CopyContent, CreateXml, DeleteContentFile or
 * DeleteXmlFile on that instance. Every path starts from StorageRootPath joined with RelativePath
 * and the schedule id, so the SignageRoot app setting must be present before any path is built.
 * The static CreateXmlFile writes an entity's XML without an instance.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using log4net;
using System.Configuration;

using SignageWin.BrowserInterface.Common;
using SignageWin.Exceptions;
using SignageWin.Properties;
using SignageWin.IO; 
namespace SignageWin.Persistences
{
    public class Storage
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Machine-wide folder under CommonApplicationData, and each read logs the resolved path at
        /// debug level. Nothing else in this class reads it.
        /// </summary>
        public static string ContentInstallRootPath
        {
            get
            {
                string repositoryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lorvolin\Content Management Software");
                logger.DebugFormat("All user Path : {0}", repositoryFolder);
                return repositoryFolder;
            }
        }
        /// <summary>
        /// Per-user folder under ApplicationData, unlike ContentInstallRootPath, which is shared by
        /// all users.
        /// </summary>
        public static string SignageExeRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Lorvolin\Content Management Software");
            }
        }
        /// <summary>
        /// Raw SignageRoot app setting, which is null when the key is missing from the
        /// configuration.
        /// </summary>
        public static string  SignageRelativeRoot
        {
            get { return ConfigurationManager.AppSettings["SignageRoot"]; }
        }

        /// <summary>
        /// Joins the per-user root with SignageRoot. If the setting is an absolute path,
        /// Path.Combine returns it alone and the per-user root is dropped. A missing setting makes
        /// Path.Combine throw ArgumentNullException.
        /// </summary>
        public static string StorageRootPath
        {
            get
            {
                return Path.Combine(SignageExeRoot, ConfigurationManager.AppSettings["SignageRoot"]); ;
            }
        }

        public static string RelativePath
        {
            get
            {
                return @"PRIVATE\TORTALOR\DORTALOR\DISPLAY\SCHEDULE";
            }
        }

        /// <summary>
        /// Set only by the constructors and kept for subclasses; no method here reads it.
        /// </summary>
        protected int scheduleId;
        /// <summary>
        /// Indexed by the numeric WeekId, so 0 is Sunday and 6 is Saturday.
        /// </summary>
        private static string[] WeekdatList = new string[] {"Sunday","Monday","Tuesday","Wednesday","Thursday","Friday","Saturday"};


        /// <summary>
        /// 保存を担当するStorageクラスのファクトリーメソッド
        /// </summary>
        public static Storage CreateInstance(Xml.Common.XmlBase xmlBase, int ScheduleId = 0, string SequenceNumber = "01")
        {
            FileInfo fileInfo = null;
            string sourceFileName = string.Empty;
            string destinationFileName = string.Empty;
            string xmlFileFullPath = string.Empty;

            // Branches are tested in order and the first type match wins, so a class that matches
            // two checks takes the earlier one.
            if (xmlBase is Xml.Schedule)
            {
                var xmlSchedule = xmlBase as Xml.Schedule;
                // For schedules the file is named after the Day value: schedule 3 with Day
                // "Monday" gives ...\SCHEDULE\3\info\schedule\Monday.sch.
                xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info", "schedule",  xmlSchedule.Day + ".sch");
                return new ScheduleStorage(ScheduleId, xmlFileFullPath);
            }
            
            if (xmlBase is Xml.Contents.ContentsBase)
            {
                var contents = xmlBase as Xml.Contents.ContentsBase;
                fileInfo = new FileInfo(contents.Url);
                sourceFileName = contents.Url;
                destinationFileName = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "contents"
                                                        , contents.Type,  fileInfo.Name);
                // Original must be exactly "true", case-sensitive, to drop the extension. A Url of
                // C:\media\clip.mp4 with Type movie gives info\contents\movie\clip.info, and
                // otherwise clip.mp4.info. The media copy itself keeps the name clip.mp4 in both
                // cases.
                xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info"
                                                        , "contents", contents.Type
                                                        , ((!string.IsNullOrEmpty(contents.Original)
                                                            && contents.Original.Equals("true"))
                                                            ? Path.GetFileNameWithoutExtension(fileInfo.Name) 
                                                            : fileInfo.Name)  + ".info");
                
                return new Storage(ScheduleId, sourceFileName, destinationFileName, xmlFileFullPath);
            }

            if (xmlBase is Xml.Contents.PlayList)
            {
                var xmlPlayList = xmlBase as Xml.Contents.PlayList;
                // If the converter rejects the name with ArgumentException, the path falls back to
                // a name built from UpdateTime.
                try
                {
                    FilePathConverter converter = new FilePathConverter();
                    xmlFileFullPath = converter.GetFilePath(
                            Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info", "playlist"),
                            xmlPlayList.Name);
                }
                catch (ArgumentException)
                {
                    // The fallback name is UpdateTime as 14 digits, year through seconds, followed
                    // by .list. An UpdateTime that cannot be parsed throws FormatException out of
                    // CreateInstance.
                    xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info", "playlist",
                            DateTime.Parse(xmlPlayList.UpdateTime).ToString("yyyyMMddHHmmss") + ".list");
                }

                return new Storage(ScheduleId, xmlFileFullPath);
            }

            if (xmlBase is Xml.WeekDay)
            {
                var xmlWeekDay = xmlBase as Xml.WeekDay;
                // WeekId must be a decimal string from 0 to 6. Any other number throws
                // IndexOutOfRangeException, and non-numeric text throws FormatException.
                string day = WeekdatList[int.Parse(xmlWeekDay.WeekId)];
                xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info", "schedule" , day + ".sch");
                return new Storage(ScheduleId, xmlFileFullPath);
            }


            if (xmlBase is Xml.Contents.Brightness)
            {
                var xmlBrightness = xmlBase as Xml.Contents.Brightness;
                var thumbnailPath = xmlBrightness.Thumbnail.Replace("/", @"\");
                if (!Path.IsPathRooted(thumbnailPath))
                {
                    Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), thumbnailPath);
                }
                fileInfo = new FileInfo(xmlBrightness.Thumbnail);
                // The level is zero-padded to three digits, so a BrightnessLevel of "5" gives
                // brightness_005.info.
                xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info"
                                                        , "contents", xmlBrightness.Type,  String.Format("brightness_{0:D3}.info", int.Parse(xmlBrightness.BrightnessLevel)));
                // The destination equals the XML path and sourceFileName stays empty, so
                // CopyContent copies nothing for brightness entries. The constructor still creates
                // the info folder.
                destinationFileName = xmlFileFullPath;
                
                return new Storage(ScheduleId, sourceFileName, destinationFileName, xmlFileFullPath);
            }


            if (xmlBase is  Xml.Contents.Live || xmlBase is  Xml.Contents.Power)
            {
                // Live and Power are read through dynamic, so Thumbnail and Type are resolved at
                // run time, and a missing member throws RuntimeBinderException.
                dynamic xmlLive = xmlBase;

                dynamic thumbnailPath = xmlLive.Thumbnail.Replace("/", @"\");
                if (!Path.IsPathRooted(thumbnailPath))
                {
                    Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), thumbnailPath);
                }
                fileInfo = new FileInfo(xmlLive.Thumbnail);

                // The destination keeps the thumbnail's file name, but sourceFileName is left
                // empty, so CopyContent copies nothing for these entries.
                destinationFileName = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString()
                                                        , "contents", (string)xmlLive.Type,  fileInfo.Name);

                if (xmlBase is  Xml.Contents.Live)
                {
                    // Each Live or Power entry maps to one fixed info file name inside its
                    // schedule.
                    xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info"
                                                            , "contents", (string)xmlLive.Type,  "live_HTMI.info");
                }
                else
                {
                    xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info"
                                                            , "contents", (string)xmlLive.Type,  "power.info");
                
                }
                return new Storage(ScheduleId, sourceFileName, destinationFileName, xmlFileFullPath);
            }

            if (xmlBase is Xml.Day)
            {
                // SequenceNumber is a string, so the D2 specifier has no effect and the text is
                // inserted as is. The default "01" gives day_01.list, while "1" gives day_1.list.
                destinationFileName = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "info"
                            , "day",  String.Format("day_{0:D2}.list",SequenceNumber));
                xmlFileFullPath = destinationFileName;
                
                return new Storage(ScheduleId, sourceFileName, destinationFileName, xmlFileFullPath);
            }


            if (xmlBase is Xml.Setup.Environment)
            {
                // Setup files sit under setup, outside info, with fixed names, one of each per
                // schedule.
                xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "setup"
                                    , "EnvironmentInfo.xml");
                return new Storage(ScheduleId, xmlFileFullPath);
            }
            
            if (xmlBase is Xml.Setup.Default)
            {
                xmlFileFullPath = Path.Combine(StorageRootPath, RelativePath, ScheduleId.ToString(), "setup"
                                    , "DefaultInfo.xml");
                return new Storage(ScheduleId, xmlFileFullPath);
            }

            // Any other XmlBase subtype ends here, and so does a null argument.
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Chains to the two-argument constructor first, then sets the paths and creates the
        /// destination's folder. DestinationFileName must be a non-empty path, or FileInfo throws.
        /// </summary>
        protected Storage(int scheduleId, string sourceFilePath, string destinationFilePath, string xmlFilePath)
            : this(scheduleId, xmlFilePath)
        {
            SourceFileName = sourceFilePath;
            DestinationFileName = destinationFilePath;
            XmlFileFullPath = xmlFilePath;

            //Directory を作成しておく
            FileInfo fileInfo = new FileInfo(DestinationFileName);
            if (!fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }
        }

        /// <summary>
        /// When used alone for XML-only entries, SourceFileName and DestinationFileName stay null,
        /// and CreateXml creates the folder on the first write.
        /// </summary>
        protected Storage(int scheduleId, string xmlFilePath)
        {
            this.scheduleId = scheduleId;
            XmlFileFullPath = xmlFilePath;



            if (!string.IsNullOrEmpty(DestinationFileName))
            {
                FileInfo fileInfo = new FileInfo(XmlFileFullPath);
                //Directory を作成しておく
                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }
            }
        }

        public string SourceFileName
        {
            get;
            set;
        }
        

        public string DestinationFileName
        {
            get;
            set;
        }
        
        public string XmlFileFullPath
        {
            get;
            set;
        }

        /// <summary>
        /// ホストのデータをスケジュールフォルダに保存
        /// </summary>
        public void CopyContent()
        {
            // Mediaを保存
            // Thumbnailを保存
            if (!string.IsNullOrEmpty(SourceFileName))
            {
                // Copies only when a source was set, which among the factory branches is only the
                // ContentsBase one. An existing destination is deleted first because File.Copy
                // without overwrite throws when the target exists.
                FileInfo file = new FileInfo(DestinationFileName);
                if (file.Exists)
                {
                    file.Delete();
                }
                if (!Directory.Exists(file.DirectoryName))
                {
                    try
                    {
                        Directory.CreateDirectory(file.DirectoryName);
                    }
                    catch (Exception)
                    {
                        // A failure to create the folder is reported as SD_ROOT_INVALID with the
                        // destination path, and the original exception is not kept.
                        throw (new SignageWinException("SD_ROOT_INVALID", DestinationFileName));
                    }
                }
                // Errors from the copy itself, such as a missing source file, propagate unwrapped.
                File.Copy(SourceFileName, DestinationFileName);
            }
        }

        /// <summary>
        /// Subclasses may override this. Here only the destination file is removed, and a missing
        /// file or a null name is skipped by File.Exists.
        /// </summary>
        public virtual void DeleteContentFile()
        {
            // Mediaを削除
            // Thumbnailを削除
            try
            {
                if (File.Exists(DestinationFileName))
                {
                    File.Delete(DestinationFileName);
                }
            }
            catch (System.IO.IOException e)
            {
                // Only IOException, such as a file in use, is logged and swallowed; access errors
                // propagate to the caller.
                logger.Warn(e.Message);
            }
        }

        public void CreateXml(string xml)
        {
            // Creates the folder if needed, then overwrites the whole file (append is false) with
            // the given text, unchanged, in UTF-8.
            FileInfo fileInfo = new FileInfo(XmlFileFullPath);
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }
            Encoding enc = Encoding.GetEncoding("UTF-8");
            using (StreamWriter sw = new StreamWriter(XmlFileFullPath, false, enc))
            {
                sw.Write(xml);
            }
        }

        public static void CreateXmlFile(SignageWin.Persistences.Entities.EntityBase entity)
        {
            // The path comes from the entity, relative to StorageRootPath and RelativePath. The
            // XML text comes from XmlStringFactory with the entity's schedule id, and any existing
            // file is overwritten.
            string xmlFile = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, entity.GetXmlFilePath());

            if (!Directory.Exists(Path.GetDirectoryName(xmlFile)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(xmlFile));
            }
            string xml = Xml.XmlStringFactory.CreateXmlString(entity, entity.GetScheduleId());
            File.WriteAllText(xmlFile, xml);
        }

        public void DeleteXmlFile()
        {
            // A missing file is an error here, raised as ALREADY_DELETED with the path, unlike
            // DeleteContentFile, which skips it.
            if (! File.Exists(XmlFileFullPath))
            {
                throw(new SignageWinException("ALREADY_DELETED", XmlFileFullPath));
            }
            File.Delete(XmlFileFullPath);
        }
    }
}
