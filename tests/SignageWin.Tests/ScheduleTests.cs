/*
 * Drives the schedule-editing jobs the way the page calls them, through App.Ok and App.Fails, then
 * checks the written files by parsing them back with RegContentFactory and checks the database
 * rows through Scalar. Work with an empty schedule_id goes to the draft under folder "0". Saving a
 * schedule makes the draft's day reappear under a folder named by the new schedule id, so helpers
 * rewrite paths by swapping that leading folder. The helpers chain: NewPlaylist gives a path that
 * DayXml can embed, NewDay gives a path that ScheduleInfo embeds, and NewSchedule returns the
 * saved id and day path that later jobs target. A shared counter keeps names and update times
 * distinct across tests, so duplicate checks and searches are not tripped by leftovers from other
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SignageWin.Persistences;
using SignageWin.Persistences.Xml;
using Xunit;
using XmlPlayList = SignageWin.Persistences.Xml.Contents.PlayList;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    /// <summary>Playlists, day/week timetables and schedules, run as the page runs them.</summary>
    public class ScheduleTests
    {
        /// <summary>
        /// Info files of the seeded draft content, used as item_info values. Still1 is also checked
        /// to exist again after the draft is cleared or a schedule is saved.
        /// </summary>
        private const string Still1 = "0/info/contents/still/circular_light_1.info", Live = "0/info/contents/live/live_HTMI.info";
        /// <summary>
        /// Static and shared by every test in the class, so each Next() value is distinct within
        /// one run.
        /// </summary>
        private static int counter;
        /// <summary>
        /// Interlocked keeps the increment atomic, so two tests running at once never get the same
        /// number.
        /// </summary>
        private static int Next() => Interlocked.Increment(ref counter);
        /// <summary>
        /// Percent-encodes a value, so XML with angle brackets, spaces or '&amp;' survives as one
        /// form parameter.
        /// </summary>
        private static string E(string s) => Uri.EscapeDataString(s);
        /// <summary>
        /// Today plus the given number of days as eight digits. This is the form that dated
        /// schedule files take, for example "&lt;id&gt;/info/schedule/&lt;Date(7)&gt;.sch".
        /// </summary>
        private static string Date(int days) => DateTime.Today.AddDays(days).ToString("yyyyMMdd");
        /// <summary>
        /// Job paths can come back with backslashes (see the Replace calls below), so they are
        /// turned into '/' before being joined to App.Root.
        /// </summary>
        private static string Abs(string relative) => Path.Combine(App.Root, relative.Replace('\\', '/'));
        private static XElement X(string name, params object[] content) => new XElement(name, content);

        /// <summary>Reads a written file back the way the program does.</summary>
        private static T Read<T>(string relative) where T : class
        {
            // Parses the file the same way the program does. The `as T` cast yields null rather
            // than throwing if the file parses to another kind, and the reader is closed after
            // parsing.
            using (var reader = new StreamReader(Abs(relative)))
                return new RegContentFactory().CreateXmlBase(reader) as T;
        }

        /// <summary>
        /// A three-minute list of two items: a still for two minutes that carries before_effect,
        /// and a live item for one minute. The effect name given ends up as PictureEffectId on the
        /// still's detail row (checked at PlayOrder 1 below).
        /// </summary>
        private static string PlaylistXml(string name, string updateTime, string effect = "fade") =>
            X("playlist", X("name", name), X("update_time", updateTime), X("duration", "00:03:00"), X("item_list",
                X("item", new XAttribute("type", "still"), X("before_effect", effect), X("item_info", Still1), X("duration", "00:02:00")),
                X("item", new XAttribute("type", "live"), X("item_info", Live), X("duration", "00:01:00")))).ToString();

        /// <summary>Registers a new draft playlist and returns its playlist_info_path.</summary>
        private static string NewPlaylist(string name)
        {
            // Each call gets a fixed base time plus Next() minutes, so no two lists share an
            // update_time. RegPlayListIF refuses a second list with the same update_time
            // (ALREADY_EXIST_PLAYLIST).
            var time = new DateTime(2030, 1, 1).AddMinutes(Next()).ToString("yyyy/MM/dd HH:mm:ss");
            // The empty schedule_id registers into the draft. The job answers with the new list's
            // relative path.
            return (string)App.Ok("RegPlayListIF.php", "schedule_id=&playlist_info=" + E(PlaylistXml(name, time))).Element("playlist_info_path");
        }

        /// <summary>
        /// Any extra elements such as before_effect or color go before item_info. Duration is
        /// always zero because the timing comes from start_time and end_time.
        /// </summary>
        private static XElement DayItem(string type, string info, string start, string end, params XElement[] extra) =>
            X("item", new XAttribute("type", type), extra, X("item_info", info), X("start_time", start), X("end_time", end), X("duration", "00:00:00"));

        /// <summary>
        /// With id set, registering replaces the day with that sequence number instead of adding
        /// one. With a playlist, a third "list" item from 12:00 to 13:00 is added. Audio,
        /// brightness and power each hold one item, so the day holds 6 detail rows with a playlist
        /// and 5 without.
        /// </summary>
        private static string DayXml(string name, string id = null, string playlist = null) =>
            X("day", id == null ? null : X("id", id), X("name", name),
                X("item_list",
                    DayItem("still", Still1, "08:00:00", "10:00:00", X("before_effect", "fade"), X("color", "1")),
                    DayItem("live", Live, "10:00:00", "12:00:00", X("color", "0")),
                    playlist == null ? null : DayItem("list", playlist, "12:00:00", "13:00:00", X("color", "0"))),
                X("audio_list", DayItem("blank", "", "08:00:00", "20:00:00")),
                X("brightness_list", DayItem("brightness", "0/info/contents/brightness/brightness_050.info", "08:00:00", "20:00:00")),
                X("power_list", DayItem("power", "0/info/contents/power/power.info", "07:00:00", "21:00:00"))).ToString();

        /// <summary>Registers a new draft day and returns its day_info_path.</summary>
        private static string NewDay(string name, string playlist = null) =>
            (string)App.Ok("RegDayInfoIF.php", "schedule_id=&day_info=" + E(DayXml(name, null, playlist))).Element("day_info_path");

        /// <summary>
        /// Maps a single date to a single day path; RegScheduleInfoIF takes it as schedule_info.
        /// </summary>
        private static string ScheduleInfo(string date, string dayPath) =>
            X("schedule", X("schedule_info_list", X("schedule_info", X("day", date), X("item_info", dayPath)))).ToString();

        /// <summary>Saves the draft (with a new day) as a named schedule running that day on a date;
        /// gives the schedule id and the day's path inside the schedule.</summary>
        private static XElement NewSchedule(string name, string date, out int id, out string day)
        {
            // A schedule is built from a draft day, so a new draft day is registered first and its
            // path goes into the schedule XML.
            var draftDay = NewDay(name + " day");
            var r = App.Ok("RegScheduleInfoIF.php", "schedule_id=&schedule_name=" + E(name) + "&schedule_info=" + E(ScheduleInfo(date, draftDay)));
            id = (int)r.Element("schedule_id");
            // draftDay looks like "0/info/day/day_NN.list". Substring(1) drops the one-character
            // "0", so for id 5 the saved day is "5/info/day/day_NN.list".
            day = id + draftDay.Substring(1);
            return r;
        }

        /// <summary>
        /// The text of each child element in order, for comparing lists of returned paths.
        /// </summary>
        private static string[] Texts(XElement parent) => parent.Elements().Select(e => (string)e).ToArray();

        // ---- playlists ----

        [Fact]
        public void RegPlayListWritesListThatReadsBackAndUpdatesByFileName()
        {
            var path = NewPlaylist("Morning list");
            // Draft lists are named by fourteen digits under 0/info/playlist.
            Assert.Matches(@"^0/info/playlist/\d{14}\.list$", path);
            var xml = Read<XmlPlayList>(path);
            Assert.Equal("Morning list", xml.Name);
            Assert.Equal(new[] { "still", "live" }, xml.ItemList.Items.Select(i => i.Type));
            // The draft list's Contents row is found by its file name with a null ScheduleId. Its
            // Id keys the PlayListDetails rows.
            var id = Scalar("SELECT Id FROM Contents WHERE Name=@p0 AND ScheduleId IS NULL", Path.GetFileName(path));
            // One detail row per item in the XML.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM PlayListDetails WHERE PlayListId=@p0", id));

            // The update carries an old update_time and a different effect, so the checks below
            // show that the stored values come from this request.
            var update = PlaylistXml("Evening list", "2001/01/01 00:00:00", "wipe_left");
            // update_filename points at the existing file, so that file is rewritten instead of a
            // new list being made.
            App.Ok("RegPlayListIF.php", "schedule_id=&update_filename=" + Path.GetFileName(path) + "&playlist_info=" + E(update));
            Assert.Equal("Evening list", Read<XmlPlayList>(path).Name);
            Assert.Equal("Evening list", Scalar("SELECT Label FROM Contents WHERE Id=@p0", id));
            // Still two rows after the update: the details are replaced, not appended.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM PlayListDetails WHERE PlayListId=@p0", id));
            Assert.Equal(3L, Scalar("SELECT PictureEffectId FROM PlayListDetails WHERE PlayListId=@p0 AND PlayOrder=1", id));
            // An update without update_time is refused even though the file exists.
            App.Fails("RegPlayListIF.php", "schedule_id=&update_filename=" + Path.GetFileName(path) + "&playlist_info=" + E(X("playlist", X("name", "No time")).ToString()), "INVALID_PLAYLIST_INFO");
        }

        [Fact]
        public void RegPlayListRejectsSameUpdateTimeTwiceAndTheFiveHundredthList()
        {
            var xml = E(PlaylistXml("Twin", "2031/05/05 05:05:05"));
            // The first registration succeeds; sending the identical XML again clashes on its
            // update_time.
            App.Ok("RegPlayListIF.php", "schedule_id=&playlist_info=" + xml);
            App.Fails("RegPlayListIF.php", "schedule_id=&playlist_info=" + xml, "ALREADY_EXIST_PLAYLIST");

            // Extra files in a subfolder of the draft playlist folder push the count to the limit.
            // 500 empty .list files are enough to get OVER_PLAYLIST_COUNT.
            var dir = Abs("0/info/playlist/limit");
            Directory.CreateDirectory(dir);
            try
            {
                // The finally block removes the whole subfolder, so later tests can add lists
                // again.
                for (int i = 0; i < 500; i++) File.WriteAllText(Path.Combine(dir, i + ".list"), "");
                App.Fails("RegPlayListIF.php", "schedule_id=&playlist_info=" + E(PlaylistXml("Too many", "2032/01/01 00:00:00")), "OVER_PLAYLIST_COUNT");
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void GetPlayListListListsDraftPlaylistsAndSearches()
        {
            // Next() in the names keeps the second list out of the "Find me" search.
            var path = NewPlaylist("Find me " + Next());
            var other = NewPlaylist("Other " + Next());
            // An empty schedule_id lists the draft's lists.
            var all = Texts(App.Ok("GetPlayListListIF.php", "schedule_id=").Element("playlist_info_list"));
            Assert.Contains(path, all);
            Assert.Contains(other, all);
            // The literal "null" is accepted as a schedule_id here, and search matches on the list
            // name.
            var found = Texts(App.Ok("GetPlayListListIF.php", "schedule_id=null&search=Find%20me").Element("playlist_info_list"));
            Assert.Contains(path, found);
            Assert.DoesNotContain(other, found);
        }

        [Fact]
        public void DelPlayListDeletesRowAndFileAndRefusesListUsedByDay()
        {
            var path = NewPlaylist("Doomed list");
            // Deleting removes both the file and its Contents row; the second delete below then
            // reports ALREADY_DELETED.
            App.Ok("DelPlayListIF.php", "schedule_id=&playlist_info_path=" + E(path));
            Assert.False(File.Exists(Abs(path)));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Contents WHERE Name=@p0 AND ScheduleId IS NULL", Path.GetFileName(path)));
            App.Fails("DelPlayListIF.php", "schedule_id=&playlist_info_path=" + E(path), "ALREADY_DELETED");

            var used = NewPlaylist("Used list");
            // A day that plays the list makes it in use, so the delete is refused and the file
            // stays.
            NewDay("Uses list", used);
            App.Fails("DelPlayListIF.php", "schedule_id=&playlist_info_path=" + E(used), "NOW_USED");
            Assert.True(File.Exists(Abs(used)));
        }

        // ---- day timetables ----

        [Fact]
        public void RegDayInfoWritesEveryListKindAndReplacesById()
        {
            var list = NewPlaylist("Day list");
            var path = NewDay("Weekday plan", list);
            // Draft days are numbered by a two-digit sequence in their file name.
            Assert.Matches(@"^0/info/day/day_\d{2}\.list$", path);
            var day = Read<Day>(path);
            Assert.Equal("Weekday plan", day.Name);
            // The three item_list entries come back in the order given, with the playlist path
            // unchanged in the third.
            Assert.Equal(new[] { "still", "live", "list" }, day.ItemList.Items.Select(i => i.Type));
            Assert.Equal("fade", day.ItemList.Items[0].BeforeEffect);
            Assert.Equal("1", day.ItemList.Items[0].Color);
            Assert.Equal(list, day.ItemList.Items[2].ItemInfo);
            Assert.Equal("blank", day.AudioList.Items.Single().Type);
            Assert.Equal("0/info/contents/brightness/brightness_050.info", day.BrightnessList.Items.Single().ItemInfo);
            Assert.Equal("power", day.PowerList.Items.Single().Type);
            Assert.Equal("07:00:00", day.PowerList.Items[0].StartTime);
            // The two digits after "day_" are the TimeTables SequenceNumber and also the id used
            // to replace this day.
            var seq = path.Substring("0/info/day/day_".Length, 2);
            var ttId = Scalar("SELECT Id FROM TimeTables WHERE ScheduleId IS NULL AND SequenceNumber=@p0", seq);
            // 6 detail rows: three timed items plus one each for audio, brightness and power.
            Assert.Equal(6L, Scalar("SELECT COUNT(*) FROM TimeTableDetails WHERE TimeTableId=@p0", ttId));

            // Same id without a playlist: the answer keeps the same path, and the day shrinks to 2
            // items and 5 detail rows.
            var again = App.Ok("RegDayInfoIF.php", "schedule_id=&day_info=" + E(DayXml("Renamed plan", seq)));
            Assert.Equal(path, (string)again.Element("day_info_path"));
            Assert.Equal("Renamed plan", Read<Day>(path).Name);
            Assert.Equal(2, Read<Day>(path).ItemList.Items.Count);
            Assert.Equal(5L, Scalar("SELECT COUNT(*) FROM TimeTableDetails WHERE TimeTableId=@p0", ttId));
        }

        [Fact]
        public void RegDayInfoRejectsEndBeforeStartAndItemOutsideStorage()
        {
            // Start at 12:00 and end at 10:00 is refused before anything is written.
            var late = X("day", X("name", "bad"), X("item_list", DayItem("blank", "", "12:00:00", "10:00:00"))).ToString();
            App.Fails("RegDayInfoIF.php", "schedule_id=&day_info=" + E(late), "AFTER_START_TIME");
            // An item_info path that climbs out of the storage root is reported as not found.
            var outside = X("day", X("name", "bad"), X("item_list",
                DayItem("still", "../../../../../../Signage.sqlite", "08:00:00", "09:00:00", X("color", "0")))).ToString();
            App.Fails("RegDayInfoIF.php", "schedule_id=&day_info=" + E(outside), "NOTFOUND_ITEM_INFO");
            // The same check applies to audio_list entries and not only to item_list.
            var outsideAudio = X("day", X("name", "bad"), X("item_list"), X("audio_list",
                DayItem("audio", "../../../../../../Signage.sqlite", "08:00:00", "09:00:00"))).ToString();
            App.Fails("RegDayInfoIF.php", "schedule_id=&day_info=" + E(outsideAudio), "NOTFOUND_ITEM_INFO");
        }

        [Fact]
        public void GetDayListAndGetDayInfoReturnTheDay()
        {
            var path = NewDay("Listed day " + Next());
            // The new day is listed with no search and with a matching search, and left out for a
            // search that matches nothing.
            Assert.Contains(path, Texts(App.Ok("GetDayListIF.php", "schedule_id=").Element("day_info_list")));
            Assert.Contains(path, Texts(App.Ok("GetDayListIF.php", "schedule_id=&search=Listed").Element("day_info_list")));
            Assert.DoesNotContain(path, Texts(App.Ok("GetDayListIF.php", "schedule_id=&search=zzz").Element("day_info_list")));
            var info = App.Ok("GetDayInfoIF.php", "schedule_id=&day_info_path=" + E(path));
            Assert.StartsWith("Listed day", (string)info.Element("day").Element("name"));
        }

        [Fact]
        public void DelDayInfoDeletesDayAndRefusesDayInUse()
        {
            var path = NewDay("Short-lived day");
            // A draft day nobody uses is deleted with its file; the second delete finds nothing.
            App.Ok("DelDayInfoIF.php", "schedule_id=&day_info_path=" + E(path));
            Assert.False(File.Exists(Abs(path)));
            App.Fails("DelDayInfoIF.php", "schedule_id=&day_info_path=" + E(path), "ALREADY_DELETED");

            int id; string day;
            // The saved schedule plays its own day on Date(5), so deleting that day is refused.
            NewSchedule("Uses day " + Next(), Date(5), out id, out day);
            var r = App.Fails("DelDayInfoIF.php", "schedule_id=" + id + "&day_info_path=" + E(day), "NOW_USED");
            // The refusal names the date that uses the day, written as yyyy/MM/dd.
            Assert.Contains(DateTime.Today.AddDays(5).ToString("yyyy/MM/dd"), r.ToString());
            Assert.True(File.Exists(Abs(day)));
        }

        // ---- schedules ----

        [Fact]
        public void RegScheduleInfoSavesDraftAsScheduleAndAddsItems()
        {
            // a still registered after the playlist (so of a higher Id) and put into it by an update
            var list = NewPlaylist("Saved list");
            // A bitmap copied to a temp file under a counter name, so it can be registered as new
            // content with a higher Id than the list.
            var bmp = Path.Combine(Path.GetTempPath(), "later" + Next() + ".bmp");
            File.Copy(Abs("0/contents/still/circular_light_1.bmp"), bmp, true);
            // Registering the still returns its info path; original=false marks it as content
            // added by the user.
            var later = (string)App.Ok("RegContentIF.php", "schedule_id=&item_info=" + E(X("item", new XAttribute("type", "still"), X("label", "Later"),
                X("url", bmp), X("thumbnail", ""), X("duration", "00:00:10"), X("original", "false")).ToString())).Element("item_info_path");
            // The update replaces the list's items with the later still alone, so the list refers
            // to content registered after it.
            App.Ok("RegPlayListIF.php", "schedule_id=&update_filename=" + Path.GetFileName(list) + "&playlist_info=" + E(X("playlist", X("name", "Saved list"),
                X("update_time", "2001/01/01 00:00:00"), X("duration", "00:00:10"), X("item_list", X("item", new XAttribute("type", "still"), X("before_effect", "fade"), X("item_info", later), X("duration", "00:00:10")))).ToString()));
            int id; string day;
            var date = Date(7);
            var r = NewSchedule("Saved " + Next(), date, out id, out day);
            // After saving, the schedule's copy of the list points at the schedule's copy of the
            // still. Both paths get the same leading-folder swap as the day.
            Assert.Equal(id + later.Substring(1), Read<XmlPlayList>(id + list.Substring(1)).ItemList.Items.Single().ItemInfo.Replace('\\', '/'));
            // Dated schedule files are named by the date they run on.
            var sch = id + "/info/schedule/" + date + ".sch";
            Assert.Equal(sch, (string)r.Element("schedule_info_path"));
            var written = Read<Schedule>(sch);
            Assert.Equal(date, written.Day);
            Assert.Equal(day, written.ItemInfo.Replace('\\', '/'));
            Assert.True(File.Exists(Abs(day)));
            Assert.True(File.Exists(Abs(id + "/contents/still/circular_light_1.bmp")));
            // Saving leaves no draft timetables behind.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM TimeTables WHERE ScheduleId IS NULL"));
            // The draft is back to its 15 seeded Contents rows, the same count ClearTempDataIF
            // leaves.
            Assert.Equal(15L, Scalar("SELECT COUNT(*) FROM Contents WHERE ScheduleId IS NULL"));
            Assert.True(File.Exists(Abs(Still1)));

            var date2 = Date(8);
            // Passing the existing id adds a second dated entry to the same schedule and returns
            // the same id.
            var add = App.Ok("RegScheduleInfoIF.php", "schedule_id=" + id + "&schedule_name=x&schedule_info=" + E(ScheduleInfo(date2, day)));
            Assert.Equal(id, (int)add.Element("schedule_id"));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId=@p0", id));
            Assert.Equal(date2, Read<Schedule>(id + "/info/schedule/" + date2 + ".sch").Day);
        }

        [Fact]
        public void RegAndCopyScheduleRejectExistingName()
        {
            int id; string day;
            var name = "Unique " + Next();
            NewSchedule(name, Date(3), out id, out day);
            // A new save under the name already taken is refused.
            App.Fails("RegScheduleInfoIF.php", "schedule_id=&schedule_name=" + E(name) + "&schedule_info=" + E(ScheduleInfo(Date(3), NewDay("dup"))),
                "ALREADY_EXIST_SCHEDULE_NAME");
            // Copying to that name is refused with the same code.
            App.Fails("CopyScheduleDataIF.php", "base_schedule_id=" + id + "&new_schedule_name=" + E(name), "ALREADY_EXIST_SCHEDULE_NAME");
        }

        [Fact]
        public void ScheduleListsAndInfoReturnSavedSchedule()
        {
            int id; string day;
            var name = "Listed schedule " + Next();
            var date = Date(9);
            NewSchedule(name, date, out id, out day);
            // The counter makes the name unique, so Single finds just this schedule.
            var data = App.Ok("GetScheduleDataListIF.php", "search=" + E(name) + "&sort=1").Element("schedule_list").Elements("schedule_info").Single();
            Assert.Equal(id, (int)data.Element("schedule_id"));
            Assert.Equal(name, (string)data.Element("schedule_name"));

            var info = App.Ok("GetScheduleListIF.php", "schedule_id=" + id + "&start_date=" + Date(0) + "&end_date=" + Date(30))
                .Element("schedule_info_list").Elements("schedule_info").Single();
            // The id comes back zero-padded to two digits, for example 7 as "07".
            Assert.Equal(id.ToString("D2"), (string)info.Element("schedule_id"));
            var sch = (string)info.Element("schedule_path_list").Element("schedule_info_path");
            Assert.Equal(id + "/info/schedule/" + date + ".sch", sch);
            // The window starts the day after the schedule's only date, Date(9), so nothing is
            // listed.
            Assert.Empty(App.Ok("GetScheduleListIF.php", "schedule_id=" + id + "&start_date=" + Date(10) + "&end_date=" + Date(30))
                .Element("schedule_info_list").Elements());

            var got = App.Ok("GetScheduleInfoIF.php", "schedule_id=" + id + "&schedule_info_path=" + E(sch));
            Assert.Equal(date, (string)got.Element("schedule").Element("day"));
        }

        [Fact]
        public void DelScheduleInfoDeletesDatedItem()
        {
            int id; string day;
            var date = Date(11);
            NewSchedule("Dated " + Next(), date, out id, out day);
            var sch = id + "/info/schedule/" + date + ".sch";
            // a dated file outside the storage is neither read nor deleted
            var outside = Path.Combine(Storage.SignageExeRoot, date + ".sch");
            File.Copy(Abs(sch), outside, true);
            App.Fails("GetScheduleInfoIF.php", "schedule_id=" + id + "&schedule_info_path=" + E("../../../../../../" + date + ".sch"), "INVALID_SCHEDULE_INFO_PATH");
            App.Fails("DelScheduleInfoIF.php", "schedule_id=" + id + "&schedule_info_path=" + E("../../../../../../" + date + ".sch"), "INVALID_SCHEDULE_INFO_PATH");
            // The outside copy is still there after the refused delete.
            Assert.True(File.Exists(outside));
            App.Ok("DelScheduleInfoIF.php", "schedule_id=" + id + "&schedule_info_path=" + E(sch));
            Assert.False(File.Exists(Abs(sch)));
            // The delete removes the ScheduleTimeTables row as well as the file.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId=@p0", id));
            App.Fails("DelScheduleInfoIF.php", "schedule_id=" + id + "&schedule_info_path=" + E(sch), "ALREADY_DELETED");
            // the file back without its row
            File.Move(outside, Abs(sch));
            // With the file present but no row left, the delete reports FAILED_DELETE_INFO and not
            // ALREADY_DELETED.
            App.Fails("DelScheduleInfoIF.php", "schedule_id=" + id + "&schedule_info_path=" + E(sch), "FAILED_DELETE_INFO");
        }

        [Fact]
        public void UpdScheduleNameRenames()
        {
            int id; string day;
            NewSchedule("Old name " + Next(), Date(12), out id, out day);
            // The '&' is escaped, so the name arrives whole and is stored as given.
            App.Ok("UpdScheduleNameIF.php", "schedule_id=" + id + "&new_schedule_name=" + E("New & improved"));
            Assert.Equal("New & improved", Scalar("SELECT Name FROM Schedules WHERE Id=@p0", id));
        }

        [Fact]
        public void CopyScheduleDataCopiesRowsAndFilesWithProgressDialog()
        {
            int id; string day;
            var date = Date(13);
            // An extra draft day that the schedule does not use.
            NewDay("Second day");
            NewSchedule("Original " + Next(), date, out id, out day);
            var name = "Copy " + Next();
            // Row count taken before the copy, to show the copy reuses color settings instead of
            // adding rows.
            var colorRows = Scalar("SELECT COUNT(*) FROM ColorSettings");
            // title, caption and cancel_btn_text are passed for the progress dialog shown while
            // copying. The answer carries the new schedule id.
            var copy = (int)App.Ok("CopyScheduleDataIF.php", "base_schedule_id=" + id + "&new_schedule_name=" + E(name) +
                "&title=Copy&caption=" + E("Copying ${schedule}") + "&cancel_btn_text=Stop").Element("schedule_id");
            Assert.NotEqual(id, copy);
            Assert.Equal(name, Scalar("SELECT Name FROM Schedules WHERE Id=@p0", copy));
            // The copy has as many Contents rows as the original.
            Assert.Equal(Scalar("SELECT COUNT(*) FROM Contents WHERE ScheduleId=@p0", id), Scalar("SELECT COUNT(*) FROM Contents WHERE ScheduleId=@p0", copy));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId=@p0", copy));
            // The ColorSettingId of each detail row in Id order. Equal strings for both schedules
            // mean the copied details point at the same settings in the same order.
            const string colors = "SELECT group_concat(ColorSettingId) FROM (SELECT d.ColorSettingId FROM TimeTableDetails d JOIN TimeTables t ON t.Id=d.TimeTableId WHERE t.ScheduleId=@p0 ORDER BY d.Id)";
            Assert.Equal(Scalar(colors, id), Scalar(colors, copy));
            Assert.Equal(colorRows, Scalar("SELECT COUNT(*) FROM ColorSettings"));
            // The copy's day path swaps the original id prefix for the copy's:
            // "12/info/day/day_03.list" with copy 13 becomes "13/info/day/day_03.list".
            Assert.Equal(Read<Day>(day).Name, Read<Day>(copy + day.Substring(id.ToString().Length)).Name);
            Assert.Equal(date, Read<Schedule>(copy + "/info/schedule/" + date + ".sch").Day);
            Assert.True(File.Exists(Abs(copy + "/contents/still/circular_light_1.bmp")));
            // The setup file is copied too, not only info and contents.
            Assert.True(File.Exists(Abs(copy + "/setup/EnvironmentInfo.xml")));
        }

        [Fact]
        public void CopyScheduleDataFailureClosesItsDialog()
        {
            int id; string day;
            NewSchedule("No environment " + Next(), Date(14), out id, out day);
            // Without its Environments row the copy cannot finish.
            Scalar("DELETE FROM Environments WHERE ScheduleId=@p0", id);
            // Run on a task so that a copy which never returns shows up as a 60-second timeout
            // instead of blocking the whole run. App.Call gives the raw answer whatever ok is.
            var job = Task.Run(() => { bool ok; return App.Call("CopyScheduleDataIF.php", "base_schedule_id=" + id + "&new_schedule_name=" + E("Copy " + Next()) + "&title=Copy", out ok); });
            Assert.True(job.Wait(TimeSpan.FromSeconds(60)), "copy did not return");
            Assert.Equal("FAILED_REG_SCHEDULE_INFO", (string)job.Result.Element("result").Element("error_cd"));
            // The failed copy would have taken the next id; that folder must not exist afterwards.
            Assert.False(Directory.Exists(Abs((id + 1).ToString())), "the failed copy's folder is left");
        }

        [Fact]
        public void DelScheduleDataDeletesScheduleRowsAndFolder()
        {
            int id; string day;
            NewSchedule("Gone " + Next(), Date(15), out id, out day);
            // One delete removes the schedule's row, its Contents and TimeTables rows, and its
            // folder.
            App.Ok("DelScheduleDataIF.php", "schedule_id=" + id);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Schedules WHERE Id=@p0", id));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Contents WHERE ScheduleId=@p0", id));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM TimeTables WHERE ScheduleId=@p0", id));
            Assert.False(Directory.Exists(Abs(id.ToString())));
            // Deleting a schedule that is gone reports FAILED_DELETE_INFO.
            App.Fails("DelScheduleDataIF.php", "schedule_id=" + id, "FAILED_DELETE_INFO");
        }

        [Fact]
        public void ClearTempDataEmptiesDraftAndReseedsIt()
        {
            var list = NewPlaylist("Temp list");
            var day = NewDay("Temp day");
            // Clearing removes the draft lists and days, then seeds the draft again.
            App.Ok("ClearTempDataIF.php", "");
            Assert.False(File.Exists(Abs(list)));
            Assert.False(File.Exists(Abs(day)));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM TimeTables WHERE ScheduleId IS NULL"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM PlayLists p JOIN Contents c ON c.Id=p.Id WHERE c.ScheduleId IS NULL"));
            // The reseed restores 15 Contents rows, the seeded still's file and the default setup
            // file.
            Assert.Equal(15L, Scalar("SELECT COUNT(*) FROM Contents WHERE ScheduleId IS NULL"));
            Assert.True(File.Exists(Abs(Still1)));
            Assert.True(File.Exists(Abs("0/setup/DefaultInfo.xml")));
        }

        // ---- weekdays ----

        private static string WeekdayXml(string seq, string dayPath) => X("weekday", X("id", seq), X("item_info", dayPath)).ToString();

        [Fact]
        public void WeekdayRegisterListInfoAndDelete()
        {
            int id; string day;
            NewSchedule("Weekly " + Next(), Date(16), out id, out day);
            // week_id 1 writes Monday.sch. The weekday id is the day's two-digit sequence: in
            // "…/day_NN.list" the NN starts 7 characters from the end, before the 5-character
            // ".list".
            App.Ok("RegWeekdayInfoIF.php", "schedule_id=" + id + "&week_id=1&weekday_info=" + E(WeekdayXml(day.Substring(day.Length - 7, 2), day)));
            var sch = id + "/info/schedule/Monday.sch";
            Assert.Equal(day, Read<WeekDay>(sch).ItemInfo.Replace('\\', '/'));
            // Weekday entries are stored with ScheduleType 3 and the weekday name in
            // ScheduleExecute.
            Assert.Equal(3L, Scalar("SELECT ScheduleType FROM ScheduleTimeTables WHERE ScheduleId=@p0 AND ScheduleExecute='Monday'", id));

            var paths = App.Ok("GetWeekdayListIF.php", "schedule_id=" + id).Element("weekday_info_list").Element("weekday_info").Element("weekday_path_list");
            Assert.Equal(new[] { sch }, Texts(paths));
            var info = App.Ok("GetWeekdayInfoIF.php", "schedule_id=" + id + "&weekday_info_path=" + E(sch));
            Assert.Equal(day, ((string)info.Element("weekday").Element("item_info")).Replace('\\', '/'));
            // A real Monday.sch outside the storage, so the path refusal is not a missing file.
            File.Copy(Abs(sch), Path.Combine(Storage.SignageExeRoot, "Monday.sch"), true);
            App.Fails("GetWeekdayInfoIF.php", "schedule_id=" + id + "&weekday_info_path=" + E("../../../../../../Monday.sch"), "INVALID_WEEKDAY_INFO_PATH");

            // Deleting removes the file and its ScheduleTimeTables row; a second delete reports
            // ALREADY_DELETED.
            App.Ok("DelWeekdayInfoIF.php", "schedule_id=" + id + "&weekday_info_path=" + E(sch));
            Assert.False(File.Exists(Abs(sch)));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId=@p0 AND ScheduleExecute='Monday'", id));
            App.Fails("DelWeekdayInfoIF.php", "schedule_id=" + id + "&weekday_info_path=" + E(sch), "ALREADY_DELETED");
        }

        [Fact]
        public void GetTimetableByDateGivesProjectorsDayForDateAndWeekday()
        {
            int id; string day;
            var date = DateTime.Today.AddDays(20);
            NewSchedule("Projected " + Next(), date.ToString("yyyyMMdd"), out id, out day);
            // week_id is the weekday of the following day as a number (Sunday is 0). That covers
            // the following day through the weekday entry while the date itself is covered by the
            // dated entry.
            App.Ok("RegWeekdayInfoIF.php", "schedule_id=" + id + "&week_id=" + (int)date.AddDays(1).DayOfWeek +
                "&weekday_info=" + E(WeekdayXml(day.Substring(day.Length - 7, 2), day)));
            // Projector 1 is assigned the schedule so that the timetable lookup lists it.
            App.Ok("RegOutputProjectorIF.php", "schedule_id=" + id + "&projector_id=1");
            // Asks for a date as yyyy/MM/dd and picks projector 1's schedule_info. Element returns
            // null when that projector has nothing for the date.
            Func<DateTime, XElement> scheduleOn = d => App.Ok("GetTimetableByDateIF.php", "date=" + d.ToString("yyyy/MM/dd"))
                .Element("projector_info_list").Elements("projector_info").Single(p => (int)p.Element("projector_id") == 1).Element("schedule_info");
            foreach (var d in new[] { date, date.AddDays(1) })
            {
                // The dated day and the next weekday both resolve to this schedule and its day.
                Assert.Equal(id, (int)scheduleOn(d).Element("schedule_id"));
                Assert.Equal(day, ((string)scheduleOn(d).Element("timetable_path")).Replace('\\', '/'));
            }
            // Two days later is neither the dated day nor the registered weekday, so no
            // schedule_info is given.
            Assert.Null(scheduleOn(date.AddDays(2)));
        }

        // ---- error branches ----

        [Theory]
        [InlineData("RegPlayListIF.php", "playlist_info=x", "NULL_SCHEDULE_ID")]
        [InlineData("RegPlayListIF.php", "schedule_id=", "NULL_PLAYLIST_INFO")]
        [InlineData("RegPlayListIF.php", "schedule_id=a&playlist_info=<playlist/>", "INVALID_SCHEDULE_ID")]
        [InlineData("RegPlayListIF.php", "schedule_id=&playlist_info=<playlist><update_time>2001/01/01</update_time></playlist>", "NULL_PLAYLIST_NAME")]
        [InlineData("RegPlayListIF.php", "schedule_id=&update_filename=..&playlist_info=<playlist><name>a</name></playlist>", "INVALID_UPDATE_FILENAME")]
        [InlineData("RegPlayListIF.php", "schedule_id=&playlist_info=<playlist><name>a</name></playlist>", "INVALID_PLAYLIST_INFO")]
        [InlineData("RegPlayListIF.php", "schedule_id=&playlist_info=<playlist><name>a</name><update_time>soon</update_time></playlist>", "INVALID_PLAYLIST_INFO")]
        [InlineData("GetPlayListListIF.php", "", "NULL_SCHEDULE_ID")]
        [InlineData("GetPlayListListIF.php", "schedule_id=a", "INVALID_SCHEDULE_ID")]
        [InlineData("DelPlayListIF.php", "playlist_info_path=x", "NULL_SCHEDULE_ID")]
        [InlineData("DelPlayListIF.php", "schedule_id=", "NULL_PLAYLIST_INFO_PATH")]
        [InlineData("DelPlayListIF.php", "schedule_id=&playlist_info_path=../../../../../../Signage.sqlite", "INVALID_PLAYlIST_INFO_PATH")]
        [InlineData("RegDayInfoIF.php", "day_info=<day/>", "NULL_SCHEDULE_ID")]
        [InlineData("RegDayInfoIF.php", "schedule_id=", "NULL_DAY_INFO")]
        [InlineData("RegDayInfoIF.php", "schedule_id=x&day_info=<day/>", "INVALID_SCHEDULE_ID")]
        [InlineData("RegDayInfoIF.php", "schedule_id=&day_info=<day><id>98</id><name>n</name></day>", "NOTFOUND_ITEM_INFO")]
        [InlineData("GetDayListIF.php", "", "NULL_SCHEDULE_ID")]
        [InlineData("GetDayListIF.php", "schedule_id=x", "INVALID_SCHEDULE_ID")]
        [InlineData("GetDayInfoIF.php", "day_info_path=a", "NULL_SCHEDULE_ID")]
        [InlineData("GetDayInfoIF.php", "schedule_id=", "NULL_DAY_INFO_PATH")]
        [InlineData("GetDayInfoIF.php", "schedule_id=&day_info_path=0/info/day/day_99.list", "NOTFOUND_ITEM_INFO")]
        [InlineData("GetDayInfoIF.php", "schedule_id=&day_info_path=../../../../../../Signage.sqlite", "NOTFOUND_ITEM_INFO")]
        [InlineData("DelDayInfoIF.php", "day_info_path=a", "NULL_SCHEDULE_ID")]
        [InlineData("DelDayInfoIF.php", "schedule_id=", "NULL_DAY_INFO_PATH")]
        [InlineData("DelDayInfoIF.php", "schedule_id=x&day_info_path=a", "INVALID_SCHEDULE_ID")]
        [InlineData("DelDayInfoIF.php", "schedule_id=&day_info_path=../../../../../../Signage.sqlite", "INVALID_DAY_INFO_PATH")]
        [InlineData("RegScheduleInfoIF.php", "schedule_info=x", "NULL_SCHEDULE_NAME")]
        [InlineData("RegScheduleInfoIF.php", "schedule_name=a", "NULL_SCHEDULE_INFO")]
        [InlineData("RegScheduleInfoIF.php", "schedule_id=x&schedule_name=a&schedule_info=<schedule/>", "INVALID_SCHEDULE_ID")]
        [InlineData("RegScheduleInfoIF.php", "schedule_id=&schedule_name=a&schedule_info=<schedule><schedule_info_list><schedule_info><day>20300101</day>" +
            "<item_info>0/info/day/day_97.list</item_info></schedule_info></schedule_info_list></schedule>", "NOTFOUND_ITEM_INFO")]
        [InlineData("GetScheduleDataListIF.php", "sort=x", "INVALID_SORT")]
        [InlineData("GetScheduleListIF.php", "start_date=20300101&end_date=20300101", "NULL_SCHEDULE_ID")]
        [InlineData("GetScheduleListIF.php", "schedule_id=1&end_date=20300101", "NULL_START_DATE")]
        [InlineData("GetScheduleListIF.php", "schedule_id=x&start_date=20300101&end_date=20300101", "INVALID_SCHEDULE_ID")]
        [InlineData("GetScheduleListIF.php", "schedule_id=1&start_date=2030-01-01&end_date=20300101", "INVALID_START_DATE")]
        [InlineData("GetScheduleListIF.php", "schedule_id=1&start_date=20300102&end_date=20300101", "LARGE_STARTDATE")]
        [InlineData("GetScheduleInfoIF.php", "schedule_info_path=a", "NULL_SCHEDULE_ID")]
        [InlineData("GetScheduleInfoIF.php", "schedule_id=1", "NULL_SCHEDULE_INFO_PATH")]
        [InlineData("GetScheduleInfoIF.php", "schedule_id=1&schedule_info_path=9999/info/schedule/19990101.sch", "INVALID_SCHEDULE_INFO_PATH")]
        [InlineData("DelScheduleInfoIF.php", "schedule_info_path=a", "NULL_SCHEDULE_ID")]
        [InlineData("DelScheduleInfoIF.php", "schedule_id=1", "NULL_SCHEDULE_INFO_PATH")]
        [InlineData("DelScheduleInfoIF.php", "schedule_id=1&schedule_info_path=0/setup/DefaultInfo.xml", "INVALID_SCHEDULE_INFO_PATH")]
        [InlineData("UpdScheduleNameIF.php", "new_schedule_name=a", "NULL_SCHEDULE_ID")]
        [InlineData("UpdScheduleNameIF.php", "schedule_id=1", "NULL_NEW_SCHEDULE_NAME")]
        [InlineData("UpdScheduleNameIF.php", "schedule_id=9999&new_schedule_name=a", "NOT_FOUND_SCHEDULE")]
        [InlineData("CopyScheduleDataIF.php", "new_schedule_name=a", "NULL_BASE_SCHEDULE_ID")]
        [InlineData("CopyScheduleDataIF.php", "base_schedule_id=1", "NULL_NEW_SCHEDULE_NAME")]
        [InlineData("CopyScheduleDataIF.php", "base_schedule_id=x&new_schedule_name=a", "INVALID_BASE_SCHEDULE_ID")]
        [InlineData("CopyScheduleDataIF.php", "base_schedule_id=9999&new_schedule_name=a", "NOTFOUND_ITEM_INFO")]
        [InlineData("DelScheduleDataIF.php", "", "NULL_SCHEDULE_ID")]
        [InlineData("DelScheduleDataIF.php", "schedule_id=1,x", "INVALID_SCHEDULE_ID")]
        [InlineData("RegWeekdayInfoIF.php", "schedule_id=1&week_id=1", "NULL_WEEKDAY_INFO")]
        [InlineData("RegWeekdayInfoIF.php", "schedule_id=1&weekday_info=<weekday/>", "NULL_WEEK_ID")]
        [InlineData("RegWeekdayInfoIF.php", "schedule_id=1&week_id=7&weekday_info=<weekday><id>01</id></weekday>", "INVALID_WEEK_ID")]
        [InlineData("GetWeekdayListIF.php", "", "NULL_SCHEDULE_ID")]
        [InlineData("GetWeekdayListIF.php", "schedule_id=x", "INVALID_SCHEDULE_ID")]
        [InlineData("GetWeekdayInfoIF.php", "schedule_id=1", "NULL_WEEKDAY_INFO_PATH")]
        [InlineData("GetWeekdayInfoIF.php", "schedule_id=1&weekday_info_path=9999/info/schedule/Friday.sch", "INVALID_WEEKDAY_INFO_PATH")]
        [InlineData("DelWeekdayInfoIF.php", "schedule_id=1", "NULL_WEEKDAY_INFO_PATH")]
        [InlineData("DelWeekdayInfoIF.php", "schedule_id=1&weekday_info_path=../../../../../../Signage.sqlite", "INVALID_WEEKDAY_INFO_PATH")]
        [InlineData("GetTimetableByDateIF.php", "", "NULL_DATE")]
        [InlineData("GetTimetableByDateIF.php", "date=notadate", "INVALID_DATE")]
        public void JobsRejectBadParameters(string job, string parameters, string code)
        {
            // Each row gives the job, its parameters and the expected code. Missing parameters are
            // reported before malformed ones. An empty schedule_id counts as given, since it means
            // the draft: RegPlayListIF with "schedule_id=" alone fails on NULL_PLAYLIST_INFO.
            App.Fails(job, parameters, code);
        }
    }
}
