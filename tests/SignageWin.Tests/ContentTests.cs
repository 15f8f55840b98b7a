/*
 * Runs each content job with query strings through App.Ok and App.Fails, on media that Media makes
 * fresh, under a unique name, for each test. Reg registers a file in the draft schedule (empty
 * schedule_id) and returns an info path relative to App.Root. Abs turns such paths into files, so
 * tests can check the copied content, the info and codec XML and the thumbnail. Scalar checks the
 * Contents row and its per-type table. Most tests leave what they registered in the shared draft,
 * so no test relies on the draft being empty.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    /// <summary>
    /// Content jobs (pre-check, register, update, delete, list, get, thumbnail, preview) run as the
    /// page runs them, on stills drawn here and on videos and audio made here with ffmpeg.
    /// </summary>
    public class ContentTests
    {
        /// <summary>
        /// One folder for the whole run, made when the class is first used; all media files made
        /// here go into it.
        /// </summary>
        private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "content-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Incremented atomically in Media to number file names; the playlist test also reads it to
        /// vary its update time.
        /// </summary>
        private static int counter;

        // 11 s: the checkers refuse what is shorter than 10 s (VideoContentChecker, GeneralCheck).
        private const string VideoArgs = "-f lavfi -i testsrc=size={2}x{3}:rate={0}:duration={1} -f lavfi -i sine=duration={1} -c:v libx264 -pix_fmt yuv420p -b:v 100k -c:a aac -b:a 32k -shortest";
        /// <summary>
        /// Unlike the video, the audio has a fixed length of 11 s, so every mp3 made here passes
        /// the length rule.
        /// </summary>
        private const string AudioArgs = "-f lavfi -i sine=frequency=440:duration=11 -ac 1 -ar 22050 -c:a libmp3lame -b:a 32k";

        /// <summary>A new file of a unique name: a drawn bmp/jpg, or a video/audio made by ffmpeg.</summary>
        private static string Media(string ext, int fps = 25, int seconds = 11, int w = 320, int h = 240)
        {
            // Names look like "m<n>_<6 hex chars>.<ext>", so a file never matches one registered
            // by an earlier test or run.
            string path = Path.Combine(Dir, "m" + System.Threading.Interlocked.Increment(ref counter) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + "." + ext);
            // The comparisons are case-sensitive: only lowercase mp4 and mp3 go to ffmpeg. Any
            // other extension, such as "JPG", gets a drawn image.
            if (ext == "mp4" || ext == "mp3")
            {
                // string.Format fills {0} with fps, {1} with seconds, {2} with width and {3} with
                // height; fps 60 gives rate=60.
                string args = ext == "mp4" ? string.Format(VideoArgs, fps, seconds, w, h) : AudioArgs;
                // -y overwrites and -v error keeps the output quiet; the path is quoted so spaces
                // survive. A non-zero exit fails the test at once.
                using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args + " \"" + path + "\"") { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    Assert.Equal(0, p.ExitCode);
                }
                return path;
            }
            // A navy 24-bit image with a centred orange ellipse half its size. Every extension but
            // "bmp" is saved as JPEG, so "JPG" and a later-renamed "png" hold JPEG data.
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Navy);
                g.FillEllipse(Brushes.Orange, w / 4, h / 4, w / 2, h / 2);
                bmp.Save(path, ext == "bmp" ? ImageFormat.Bmp : ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// Goes by lowercase suffix only: ".mp4" is video, ".mp3" is audio, and anything else,
        /// including ".BMP" and ".png", is still.
        /// </summary>
        private static string TypeOf(string path) =>
            path.EndsWith(".mp4") ? "video" : path.EndsWith(".mp3") ? "audio" : "still";

        /// <summary>
        /// The item XML as the page sends it: an empty thumbnail, original false, and 10 s unless a
        /// duration is given.
        /// </summary>
        private static string Item(string type, string url, string label = "label", string duration = "00:00:10") =>
            new XElement("item", new XAttribute("type", type), new XElement("label", label), new XElement("url", url),
                new XElement("thumbnail", ""), new XElement("duration", duration), new XElement("original", "false")).ToString();

        /// <summary>
        /// The level is written as given, so 101 and the like reach the job unchanged; the
        /// thumbnail path is fixed.
        /// </summary>
        private static string Brightness(int level, string label = "Half") =>
            new XElement("item", new XAttribute("type", "brightness"), new XElement("label", label),
                new XElement("thumbnail", "0/thumbnail/brightness/brightness_050.png"), new XElement("duration", "00:01:00"),
                new XElement("brightness", level), new XElement("original", "false")).ToString();

        private static string E(string s) => Uri.EscapeDataString(s);

        /// <summary>
        /// The schedule_id is left empty, which targets the draft. The type follows the extension
        /// unless one is given.
        /// </summary>
        private static string CanReg(string path, string type = null) =>
            "type=" + (type ?? TypeOf(path)) + "&file_name=" + E(Path.GetFileName(path)) + "&full_path=" + E(path) + "&schedule_id=";

        /// <summary>Registers a file in the draft schedule; returns its item_info_path.</summary>
        private static string Reg(string path) =>
            (string)App.Ok("RegContentIF.php", "schedule_id=&item_info=" + E(Item(TypeOf(path), path))).Element("item_info_path");

        /// <summary>
        /// Backslashes are turned into slashes first, so paths in either form combine the same way
        /// under App.Root.
        /// </summary>
        private static string Abs(string relative) => Path.Combine(App.Root, relative.Replace('\\', '/'));

        // ---- CanRegContentIF.php ----

        [Theory]
        [InlineData("bmp")]
        [InlineData("jpg")]
        [InlineData("mp4")]
        [InlineData("mp3")]
        public void CanRegContentAcceptsEachMediaType(string ext)
        {
            var path = Media(ext);
            App.Ok("CanRegContentIF.php", CanReg(path));
            // The pre-check must not copy the file into the draft's contents folder.
            Assert.False(File.Exists(Abs("0/contents/" + TypeOf(path) + "/" + Path.GetFileName(path))));
        }

        [Theory]
        [InlineData("file_name=a.jpg&full_path=/a.jpg&schedule_id=", "NULL_TYPE")]
        [InlineData("type=still&full_path=/a.jpg&schedule_id=", "NULL_FILE_NAME")]
        [InlineData("type=still&file_name=a.jpg&schedule_id=", "NULL_FULL_PATH")]
        [InlineData("type=still&file_name=a.jpg&full_path=/a.jpg", "NULL_SCHEDULE_ID")]
        [InlineData("type=text&file_name=a.jpg&full_path=/a.jpg&schedule_id=", "INVALID_TYPE")]
        [InlineData("type=still&file_name=a.jpg&full_path=/a.jpg&schedule_id=x", "INVALID_SCHEDULE_ID")]
        public void CanRegContentRejectsBadParameters(string parameters, string code)
        {
            // Each case leaves out one parameter or gives a bad value, so each error code is
            // reached on its own.
            App.Fails("CanRegContentIF.php", parameters, code);
        }

        /// <summary>The checkers' rules: too short, wrong extension, too wide, not what the name says.</summary>
        [Theory]
        [InlineData("short")]
        [InlineData("png")]
        [InlineData("wide")]
        [InlineData("wide JPG")]
        [InlineData("wide BMP")]
        [InlineData("fake")]
        public void CanRegContentRejectsWrongFormats(string kind)
        {
            string path;
            switch (kind)
            {
                case "short": path = Media("mp4", seconds: 5); break;
                // A JPEG is made and then renamed, so the extension is .png while the data is
                // JPEG; ChangeExtension gives back the .jpg name to move from.
                case "png": path = Path.ChangeExtension(Media("jpg"), ".png"); File.Move(Path.ChangeExtension(path, ".jpg"), path); break;
                // 2100 pixels wide, too wide for a bmp.
                case "wide": path = Media("bmp", w: 2100, h: 100); break;
                // Uppercase "JPG" is drawn and saved as JPEG, 8100 pixels wide, so the width rule
                // must also apply when the extension is uppercase.
                case "wide JPG": path = Media("JPG", w: 8100, h: 100); break;
                // Arguments are evaluated left to right: the source is the old .bmp path, and path
                // then holds the .BMP name passed to CanReg.
                case "wide BMP": path = Media("bmp", w: 2100, h: 100); File.Move(path, path = Path.ChangeExtension(path, ".BMP")); break;
                // Text in a file named .mp3 is the "not what the name says" case.
                default: path = Path.Combine(Dir, "fake" + Guid.NewGuid().ToString("N") + ".mp3"); File.WriteAllText(path, "not audio"); break;
            }
            App.Fails("CanRegContentIF.php", CanReg(path), "INVALID_CONTENT");
        }

        [Fact]
        public void CanRegContentRefusesRegisteredName()
        {
            var path = Media("jpg");
            var info = Reg(path);
            // The first refusal is on the copied content file. Once that file is gone, the info
            // file left behind is still enough to refuse.
            App.Fails("CanRegContentIF.php", CanReg(path), "ALREADY_EXIST_CONTENT");
            File.Delete(Abs("0/contents/still/" + Path.GetFileName(path)));
            App.Fails("CanRegContentIF.php", CanReg(path), "ALREADY_EXIST_INFO");
            // The pre-check does not remove the leftover info file.
            Assert.True(File.Exists(Abs(info)));
        }

        /// <summary>Over 2 GiB (a sparse file that starts as real mp3): the pre-check and the registration refuse it.</summary>
        [Fact]
        public void TooLargeFileIsRefused()
        {
            var path = Media("mp3");
            // SetLength grows the file to 2^31 + 4096 bytes, past 2 GiB; its first bytes are still
            // the real mp3.
            using (var f = new FileStream(path, FileMode.Open)) f.SetLength(2147483648L + 4096);
            App.Fails("CanRegContentIF.php", CanReg(path), "CONTETS_IS_BIG");
            // The registration job refuses the same file with its own code.
            App.Fails("RegContentIF.php", "schedule_id=&item_info=" + E(Item("audio", path)), "FILESIZE_OVER_CONTENT");
            File.Delete(path);
        }

        // ---- RegContentIF.php ----

        [Theory]
        [InlineData("bmp")]
        [InlineData("mp4")]
        [InlineData("mp3")]
        public void RegContentRegistersMedia(string ext)
        {
            var path = Media(ext);
            string type = TypeOf(path), name = Path.GetFileName(path);
            var info = Reg(path);

            // The info path is "0/info/contents/<type>/<name>.info", relative to App.Root.
            Assert.Equal("0/info/contents/" + type + "/" + name + ".info", info);
            // The registered copy must be byte-identical to the source file.
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Abs("0/contents/" + type + "/" + name)));
            var item = XElement.Load(Abs(info));
            Assert.Equal(type, (string)item.Attribute("type"));
            Assert.Equal("0/contents/" + type + "/" + name, (string)item.Element("url"));
            // ScheduleId IS NULL picks the draft row for this name.
            var id = Scalar("SELECT Id FROM Contents WHERE Name=@p0 AND ScheduleId IS NULL", name);
            Assert.Equal((string)item.Element("id"), id.ToString());
            // The FileSize is kept in the per-type table, under the same Id as the Contents row.
            Assert.Equal(new FileInfo(path).Length, Scalar("SELECT FileSize FROM " + (type == "still" ? "Stills" : type == "video" ? "Videos" : "Audios") + " WHERE Id=@p0", id));
            Assert.True(File.Exists(Abs((string)item.Element("thumbnail"))), (string)item.Element("thumbnail"));
            if (type == "still")
            {
                // The still thumbnail is "<name>.jpg" under thumbnail/still; 40 is one eighth of
                // the 320-pixel width that Media uses by default.
                Assert.Equal("0/thumbnail/still/" + name + ".jpg", (string)item.Element("thumbnail"));
                using (var f = File.OpenRead(Abs((string)item.Element("thumbnail"))))
                using (var thumb = Image.FromStream(f)) Assert.Equal(40, thumb.Width);
                // A still gets no Codecs row.
                Assert.Null(Scalar("SELECT Id FROM Codecs WHERE Id=@p0", id));
                return;
            }
            // The duration comes from the media, 11 s, not from the 10 s given in the item.
            Assert.Equal("00:00:11", (string)item.Element("duration"));
            Assert.Equal(type == "video" ? 0x100000L : 4L, Scalar("SELECT MediaType FROM Codecs WHERE Id=@p0", id));
            var cod = XElement.Load(Abs("0/codec/" + type + "/" + name + ".cod"));
            Assert.Equal(new FileInfo(path).Length.ToString(), (string)cod.Element("file_size"));
            // 25 is Media's default frame rate; audio stores 0.
            Assert.Equal(type == "video" ? "25" : "0", (string)cod.Element("video_frame_rate"));
        }

        [Theory]
        [InlineData(320, 240, 1066, 800)]
        [InlineData(640, 400, 1280, 800)]
        public void RegContentStoresVideoSizeScaledToTheDisplay(int w, int h, long width, long height)
        {
            // Both expected sizes fit one factor applied to both sides, with the width's fraction
            // dropped: 320×800/240 = 1066.7 → 1066, and 640×800/400 = 1280.
            var path = Media("mp4", w: w, h: h);
            Reg(path);
            var id = Scalar("SELECT Id FROM Contents WHERE Name=@p0 AND ScheduleId IS NULL", Path.GetFileName(path));
            Assert.Equal(width, Scalar("SELECT Width FROM Codecs WHERE Id=@p0", id));
            Assert.Equal(height, Scalar("SELECT Height FROM Codecs WHERE Id=@p0", id));
        }

        [Fact]
        public void RegContentRegistersBrightnessOnce()
        {
            var info = (string)App.Ok("RegContentIF.php", "schedule_id=&item_info=" + E(Brightness(55))).Element("item_info_path");
            // The level appears in the info name zero-padded to three digits, so 55 gives
            // brightness_055.
            Assert.Equal("0/info/contents/brightness/brightness_055.info", info);
            Assert.Equal("55", (string)XElement.Load(Abs(info)).Element("brightness"));
            // Registering the same level again with another label is accepted but adds no row, and
            // the first label, "Half", is kept.
            App.Ok("RegContentIF.php", "schedule_id=&item_info=" + E(Brightness(55, "Again")));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Brightnesses b JOIN Contents c ON c.Id=b.Id WHERE b.Percentage=55 AND c.ScheduleId IS NULL"));
            Assert.Equal("Half", Scalar("SELECT c.Label FROM Brightnesses b JOIN Contents c ON c.Id=b.Id WHERE b.Percentage=55"));
        }

        [Theory]
        [InlineData("item_info=<item type=\"still\"/>", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=", "NULL_ITEM_INFO")]
        [InlineData("schedule_id=&item_info=<item", "INVALID_ITEM_INFO")]
        [InlineData("schedule_id=&item_info=<item type=\"text\"/>", "INVALID_TYPE")]
        [InlineData("schedule_id=&item_info=<item type=\"still\"><label></label><url>/a.jpg</url></item>", "NULL_LABEL")]
        [InlineData("schedule_id=&item_info=<item type=\"still\"><label>a</label><url></url></item>", "NULL_URL")]
        [InlineData("schedule_id=&item_info=<item type=\"brightness\"><label>a</label><thumbnail>t.png</thumbnail><brightness>101</brightness><original>false</original></item>", "INVALID_BRIGHTNESS")]
        public void RegContentRejectsBadParameters(string parameters, string code)
        {
            // The cases cover missing parameters, malformed XML, an unknown type, an empty label
            // or url, and a brightness above 100.
            App.Fails("RegContentIF.php", parameters, code);
        }

        [Fact]
        public void RegContentRefusesShortVideo()
        {
            var path = Media("mp4", seconds: 5);
            App.Fails("RegContentIF.php", "schedule_id=&item_info=" + E(Item("video", path)), "INVALID_CONTENT");
            // A refused registration leaves no Contents row of that name.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Contents WHERE Name=@p0", Path.GetFileName(path)));
        }

        [Fact]
        public void RegContentFailsWhenTheRecordIsNotSaved()
        {
            // no schedule 9999: the record breaks its foreign key
            var path = Media("bmp");
            App.Fails("RegContentIF.php", "schedule_id=9999&item_info=" + E(Item("still", path)), "UPLOAD_FAILED_CONTENT");
            // After the failed save, neither the content copy nor the info file is left under
            // schedule 9999.
            Assert.False(File.Exists(Abs("9999/contents/still/" + Path.GetFileName(path))));
            Assert.False(File.Exists(Abs("9999/info/contents/still/" + Path.GetFileName(path) + ".info")));
        }

        // ---- UpdContentIF.php ----

        [Fact]
        public void UpdContentChangesLabelAndDuration()
        {
            var path = Media("jpg");
            var info = Reg(path);
            string url = "0/contents/still/" + Path.GetFileName(path);
            // The item is sent with the stored url, so only the label and duration change.
            App.Ok("UpdContentIF.php", "schedule_id=&item_info_path=" + E(info) + "&item_info=" + E(Item("still", url, "Renamed", "00:02:30")));
            Assert.Equal("Renamed", Scalar("SELECT Label FROM Contents WHERE Name=@p0", Path.GetFileName(path)));
            // 00:02:30 is stored as 150 seconds.
            Assert.Equal(150L, Scalar("SELECT Duration FROM Contents WHERE Name=@p0", Path.GetFileName(path)));
            var item = XElement.Load(Abs(info));
            Assert.Equal("Renamed", (string)item.Element("label"));
            Assert.Equal("00:02:30", (string)item.Element("duration"));
            Assert.Equal(url, (string)item.Element("url"));

            // One second past 24 hours is refused.
            App.Fails("UpdContentIF.php", "schedule_id=&item_info_path=" + E(info) + "&item_info=" + E(Item("still", url, "Long", "24:00:01")), "INVALID_DURATION");
            // A draft info path sent with schedule 9999 does not belong to that schedule and is
            // refused.
            App.Fails("UpdContentIF.php", "schedule_id=9999&item_info_path=" + E(info) + "&item_info=" + E(Item("still", url, "Other")), "INVALID_ITEM_INFO_PATH");
            // Neither failed update touched the row.
            Assert.Equal("Renamed", Scalar("SELECT Label FROM Contents WHERE Name=@p0", Path.GetFileName(path)));
        }

        [Theory]
        [InlineData("item_info=a&item_info_path=b", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=&item_info_path=b", "NULL_ITEM_INFO")]
        [InlineData("schedule_id=&item_info=a", "NULL_ITEM_INFO_PATH")]
        [InlineData("schedule_id=x&item_info=a&item_info_path=b", "INVALID_SCHEDULE_ID")]
        [InlineData("schedule_id=&item_info=a&item_info_path=0/info/contents/still/none.jpg.info", "INVALID_ITEM_INFO_PATH")]
        public void UpdContentRejectsBadParameters(string parameters, string code)
        {
            // The last case names a well-formed info path to which no file belongs.
            App.Fails("UpdContentIF.php", parameters, code);
        }

        // ---- DelContentIF.php ----

        [Theory]
        [InlineData("bmp")]
        [InlineData("mp4")]
        public void DelContentRemovesRowAndFiles(string ext)
        {
            var path = Media(ext);
            string type = TypeOf(path), name = Path.GetFileName(path);
            var info = Reg(path);
            // The thumbnail path is read before the delete, while the info file still exists.
            var thumb = Abs((string)XElement.Load(Abs(info)).Element("thumbnail"));
            App.Ok("DelContentIF.php", "schedule_id=&item_info_path=" + E(info));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Contents WHERE Name=@p0", name));
            Assert.False(File.Exists(Abs(info)));
            Assert.False(File.Exists(Abs("0/contents/" + type + "/" + name)));
            Assert.False(File.Exists(Abs("0/codec/" + type + "/" + name + ".cod")));
            Assert.Equal(type == "video", File.Exists(thumb)); // the shared video.png stays
            // A second delete of the same info path reports that it is already gone.
            App.Fails("DelContentIF.php", "schedule_id=&item_info_path=" + E(info), "ALREADY_DELETED");
        }

        [Fact]
        public void DelContentRefusesContentInPlaylist()
        {
            var path = Media("jpg");
            var info = Reg(path);
            string list = "Uses " + Path.GetFileName(path);
            // The update time is a far-future date shifted by counter and the current second, so
            // repeated runs give different times.
            var playlist = new XElement("playlist", new XElement("name", list),
                new XElement("update_time", new DateTime(2040, 1, 1).AddMinutes(counter * 7 + DateTime.Now.Second).ToString("yyyy/MM/dd HH:mm:ss")),
                new XElement("duration", "00:00:10"),
                new XElement("item_list", new XElement("item", new XAttribute("type", "still"), new XElement("before_effect", "fade"),
                    new XElement("item_info", info), new XElement("duration", "00:00:10"))));
            App.Ok("RegPlayListIF.php", "schedule_id=&playlist_info=" + E(playlist.ToString()));
            // The delete is refused while a playlist uses the item; the reply names that playlist.
            var r = App.Fails("DelContentIF.php", "schedule_id=&item_info_path=" + E(info), "NOW_USED");
            Assert.Equal("PlayList - " + list, (string)r.Element("result").Element("error_info"));
            // The refusal leaves the info file and the Contents row in place.
            Assert.True(File.Exists(Abs(info)));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Contents WHERE Name=@p0", Path.GetFileName(path)));
        }

        [Theory]
        [InlineData("item_info_path=0/info/contents/still/a.info", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=&item_info_path=", "NULL_ITEM_INFO_PATH")]
        [InlineData("schedule_id=x&item_info_path=0/info/contents/still/a.info", "INVALID_SCHEDULE_ID")]
        [InlineData("schedule_id=&item_info_path=0/../../a.info", "INVALID_ITEM_INFO")]
        public void DelContentRejectsBadParameters(string parameters, string code)
        {
            // The last case gives a path that climbs out of the root.
            App.Fails("DelContentIF.php", parameters, code);
        }

        // ---- GetContentListIF.php / GetContentIF.php ----

        [Fact]
        public void GetContentListListsFiltersAndSearches()
        {
            var path = Media("mp3");
            var info = Reg(path);
            string key = Path.GetFileNameWithoutExtension(path);
            // Each listed path becomes "type:path", so type and path are checked together.
            Func<string, string[]> list = p => App.Ok("GetContentListIF.php", p).Element("item_info_list").Elements("item_info_path")
                .Select(x => (string)x.Attribute("type") + ":" + (string)x).ToArray();

            Assert.Contains("audio:" + info, list("schedule_id="));
            Assert.Contains("still:0/info/contents/still/circular_light_1.info", list("schedule_id="));
            Assert.All(list("schedule_id=&type=audio"), s => Assert.StartsWith("audio:", s));
            Assert.Contains("audio:" + info, list("schedule_id=&type=audio"));
            // The file name without extension is unique, so the search finds exactly this item.
            Assert.Equal(new[] { "audio:" + info }, list("schedule_id=&search=" + key));
            // Search and type filter combine: no video matches this audio file's name.
            Assert.Empty(list("schedule_id=&type=video&search=" + key));
        }

        [Theory]
        [InlineData("type=audio", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=x", "INVALID_SCHEDULE_ID")]
        public void GetContentListRejectsBadParameters(string parameters, string code)
        {
            App.Fails("GetContentListIF.php", parameters, code);
        }

        [Fact]
        public void GetContentReturnsItemAndVideoIncompatibleFlag()
        {
            var still = Reg(Media("jpg"));
            var item = App.Ok("GetContentIF.php", "schedule_id=&item_info_path=" + E(still)).Element("item");
            Assert.Equal("still", (string)item.Attribute("type"));
            // Only video items carry the incompatible flag.
            Assert.Null(item.Element("incompatible"));

            var path = Media("mp4", fps: 60);
            var video = Reg(path);
            var cod = Abs("0/codec/video/" + Path.GetFileName(path) + ".cod");
            // The codec file records the 60 fps the video was made with.
            Assert.Equal("60", (string)XElement.Load(cod).Element("video_frame_rate"));
            item = App.Ok("GetContentIF.php", "schedule_id=&item_info_path=" + E(video)).Element("item");
            Assert.Equal("video", (string)item.Attribute("type"));
            Assert.Equal("true", (string)item.Element("incompatible"));

            // Only the .cod file is edited, not the video itself; the flag then turns false, so it
            // is read from the codec file.
            File.WriteAllText(cod, File.ReadAllText(cod).Replace("<video_frame_rate>60<", "<video_frame_rate>30<"));
            item = App.Ok("GetContentIF.php", "schedule_id=&item_info_path=" + E(video)).Element("item");
            Assert.Equal("false", (string)item.Element("incompatible"));
        }

        [Theory]
        [InlineData("item_info_path=0/info/contents/still/a.info", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=", "NULL_ITEM_INFO_PATH")]
        [InlineData("schedule_id=x&item_info_path=0/info/contents/still/a.info", "INVALID_SCHEDULE_ID")]
        [InlineData("schedule_id=&item_info_path=0/info/contents/still/none.info", "INVALID_ITEM_INFO_PATH")]
        [InlineData("schedule_id=&item_info_path=../../../../../../../Signage.sqlite", "INVALID_ITEM_INFO_PATH")]
        public void GetContentRejectsBadParameters(string parameters, string code)
        {
            App.Fails("GetContentIF.php", parameters, code);
        }

        // ---- MakeThumbnailIF.php ----

        [Fact]
        public void MakeThumbnailWritesEighthSizeJpeg()
        {
            // A 640×480 source gives an 80×60 thumbnail, one eighth of each side.
            var path = Media("jpg", w: 640, h: 480);
            var r = App.Ok("MakeThumbnailIF.php", "original_file_path=" + E(path)).Element("tmp_thumbnail_path");
            // base_file_size echoes the size of the source file.
            Assert.Equal(new FileInfo(path).Length.ToString(), (string)r.Element("base_file_size"));
            var thumb = (string)r.Element("thumbnail_file_path");
            Assert.EndsWith("/tmp/" + Path.GetFileName(path) + ".jpg", thumb);
            using (var f = File.OpenRead(thumb))
            using (var img = Image.FromStream(f))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
                Assert.Equal(new Size(80, 60), img.Size);
            }
        }

        [Fact]
        public void MakeThumbnailRejectsMissingOrBadFile()
        {
            App.Fails("MakeThumbnailIF.php", "", "NULL_ORIGINAL_FILE_PATH");
            App.Fails("MakeThumbnailIF.php", "original_file_path=" + E(Path.Combine(Dir, "none.jpg")), "INVALID_ORIGINAL_FILE_PATH");
            var text = Path.Combine(Dir, "text.jpg");
            File.WriteAllText(text, "not an image");
            // A file that exists with a .jpg name but holds text passes the path check and fails
            // when drawn.
            App.Fails("MakeThumbnailIF.php", "original_file_path=" + E(text), "FAILD_MAKE_THUMBNAIL");
        }

        // ---- PreviewContentIF.php ----

        /// <summary>
        /// Mono 6.8 does not pass a non-executable file on to xdg-open (Process.Start throws Win32Exception
        /// "Access denied"), and Shlwapi's AssocQueryString has no Linux counterpart, so the open fails as
        /// FAILED_PLAY_CONTENT_BY_UNKNOWN here; a content file that is gone is NOT_EXIST_CONTENT.
        /// </summary>
        [Fact]
        public void PreviewContentMapsOpenFailures()
        {
            var path = Media("jpg");
            var info = Reg(path);
            App.Fails("PreviewContentIF.php", "schedule_id=&item_info_path=" + E(info), "FAILED_PLAY_CONTENT_BY_UNKNOWN");
            // Only the content copy is removed; the info file remains, so the info path still
            // resolves.
            File.Delete(Abs("0/contents/still/" + Path.GetFileName(path)));
            App.Fails("PreviewContentIF.php", "schedule_id=&item_info_path=" + E(info), "NOT_EXIST_CONTENT");
        }

        [Theory]
        [InlineData("item_info_path=0/info/contents/still/circular_light_1.info", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=", "NULL_ITEM_INFO_PATH")]
        [InlineData("schedule_id=x&item_info_path=0/info/contents/still/circular_light_1.info", "INVALID_SCHEDULE_ID")]
        [InlineData("schedule_id=&item_info_path=0/info/contents/still/none.info", "INVALID_ITEM_INFO_PATH")]
        public void PreviewContentRejectsBadParameters(string parameters, string code)
        {
            // The cases give a missing schedule_id, a missing item_info_path, a non-numeric id,
            // and an info path with no file.
            App.Fails("PreviewContentIF.php", parameters, code);
        }
    }
}
