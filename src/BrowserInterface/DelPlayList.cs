/*
 * Deletes a playlist. It checks the schedule id and a playlist file relative to storage, then
 * finds the matching Content and PlayList rows. It refuses with NOW_USED while any time table
 * detail points at the playlist. Otherwise it removes the PlayList row, saves, and deletes the
 * file. Failures come back as a fail XML and a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using System.Xml;
using System.IO;
using SignageWin.IO;
using SignageWin.Exceptions;
using System.Reflection;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml.Common;
using System.Data.Entity.Infrastructure;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    public class DelPlayList : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private RegContentFactory factory;

        public DelPlayList(RegContentFactory factory)
        {
            this.factory = factory;
        }

        public DelPlayList()
            : this(new RegContentFactory())
        {
        }

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string PlaylistInfoPath = "playlist_info_path";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullPlaylistInfoPath = "NULL_PLAYLIST_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidPlaylistInfoPath = "INVALID_PLAYlIST_INFO_PATH";
            internal static string AlreadyDeleted = "ALREADY_DELETED";
            internal static string NowUsed = "NOW_USED";
            internal static string FailedDeleteInfo = "FAILED_DELETE_INFO";
            internal static string InvalidAccess = "INVALID_ACCESS";
        }

        public string GetInterfaceName()
        {
            return "DelPlayListIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;

            try
            {
                // Both keys must be present; an empty schedule_id leaves scheduleId at 0, meaning
                // rows without a schedule.
                Parameter parameter = new Parameter(parameters);
                int scheduleId = 0;
                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if(!parameter.ContainsKey(ParameterName.PlaylistInfoPath))
                {
                    throw new SignageWinException(ErrorCode.NullPlaylistInfoPath, parameters);
                }
                if(!string.IsNullOrEmpty(parameter[ParameterName.ScheduleId])) {
                    if (!int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }
                }
               
                // A path that escapes storage gives INVALID_PLAYlIST_INFO_PATH, and a missing file
                // gives ALREADY_DELETED with the full path.
                string path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, parameter[ParameterName.PlaylistInfoPath]);
                if (!IsInStorage(path))
                {
                    throw new SignageWinException(ErrorCode.InvalidPlaylistInfoPath, parameters);
                }
                if (!File.Exists(path))
                {
                    throw new SignageWinException(ErrorCode.AlreadyDeleted, path);
                }

                XmlBase xmlBase;
                // The file is parsed through the factory inside a using block, so the reader is
                // closed before the database work starts.
                using (StreamReader sr = new StreamReader(path))
                {
                    xmlBase = factory.CreateXmlBase(sr);
                }

                var repPlaylist = factory.CreateRepository(typeof(PlayList)) as IRepository<PlayList>;
                var repContent = factory.CreateRepository(typeof(Content)) as IRepository<Content>;

                string playlistName = ((SignageWin.Persistences.Xml.Contents.PlayList)xmlBase).Name;
                // Rows are matched by the bare file name of the supplied path, not by the name
                // read from the XML.
                string fileName = Path.GetFileName(parameter[ParameterName.PlaylistInfoPath]); 
                PlayList playList = null;
                
                
                // The content row must be unique for that name and schedule. The playlist row must
                // also have the same Id as that content. If none or several match, Single throws
                // and the request ends in FAILED_DELETE_INFO with the exception message.
                var content =  repContent               
                                .Single(c => c.Name.Equals(fileName) &&
                                    (scheduleId.Equals(0) ? !c.ScheduleId.HasValue : c.ScheduleId.Value.Equals(scheduleId))
                                    );

                int contentId = content.Id;

                playList = repPlaylist
                                .Single(pl => pl.Name.Equals(fileName) &&
                                      (scheduleId.Equals(0) ?  !pl.ScheduleId.HasValue : pl.ScheduleId.Value.Equals(scheduleId)) && pl.Id.Equals(contentId)
                                );

                /*****使われているplaylistの確認 *****/
           var repTimeTable=   factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;
           var repTimeTableDetail =  factory.CreateRepository(typeof(TimeTableDetail)) as IRepository<TimeTableDetail>;

             string usePlaylistTimetableDetail = "";
             // Every time table detail is scanned. Each one whose ContentId equals the playlist's
             // Id adds its time table's sequence number. For example, two uses give "01, 03, ",
             // which is trimmed to "01, 03" as the NOW_USED detail.
             foreach(TimeTableDetail timetableDetail in repTimeTableDetail.ListAll()){
               
                    if (timetableDetail.ContentId.HasValue)
                    {
                        if (timetableDetail.ContentId.Value.Equals(playList.Id))
                        {
                            var timetable = repTimeTable.Single(tt => tt.Id.Equals(timetableDetail.TimeTableId));
                            usePlaylistTimetableDetail += timetable.SequenceNumber + ", ";
                        }
                    }
             }

             if (usePlaylistTimetableDetail != "")
             {
                 usePlaylistTimetableDetail = usePlaylistTimetableDetail.Substring(0, usePlaylistTimetableDetail.Length - 2);
                 throw new SignageWinException(ErrorCode.NowUsed, usePlaylistTimetableDetail);
             }


             repPlaylist.Remove(playList);

             // The success XML is built before saving, but if Save or File.Delete throws, the
             // catch replaces it with a fail XML.
             responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);

             repPlaylist.Save(true);
             // The file is deleted only after the removal is saved; its location comes from the
             // raw parameter passed through ConvertRelativeToAbsolutePath.
             File.Delete(SignagePath.ConvertRelativeToAbsolutePath(parameter[ParameterName.PlaylistInfoPath]));
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, e.Message);
                result = false;
            }
            catch (Exception e)
            {
                // Database errors are not logged here; the exception message becomes the detail.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedDeleteInfo, e.Message);
                result = false;
            }
            logger.Debug(responseXml);
            return result;

        }

        /// <summary>
        /// Returns true only when the full path starts with the storage root plus one separator,
        /// compared without case; an empty root means the current directory.
        /// </summary>
        private static bool IsInStorage(string path)
        {
            string root = Storage.StorageRootPath;
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
    }
}
