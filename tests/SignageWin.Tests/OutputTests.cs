using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using SignageWin.BrowserInterface;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// One shared generator gives each schedule a random update time.
        /// </summary>
        private static readonly Random rnd = new Random();
        /// <summary>
        /// This is the folder under each projector's folder where an SD output lands.
        /// </summary>
        private const string Sched = "PRIVATE/TORTALOR/DORTALOR/DISPLAY/SCHEDULE";

        /// <summary>A playlist (one seeded still), a day timetable playing it and a dated schedule, made by the page's jobs.</summary>
        internal static int MakeSchedule(string name)
        {
            // This picks a random second within about 3.2 years (100,000,000 s) after 2030-01-01.
            // AddSeconds(86400) gives "2030/01/02 00:00:00".
            var time = new DateTime(2030, 1, 1).AddSeconds(rnd.Next(100000000)).ToString("yyyy/MM/dd HH:mm:ss");
            var playlist = new XElement("playlist", new XElement("name", name), new XElement("update_time", time), new XElement("duration", "00:00:20"),
                new XElement("item_list", new XElement("item", new XAttribute("type", "still"), new XElement("before_effect", "fade"),
                    new XElement("item_info", "0/info/contents/still/circular_light_1.info"), new XElement("duration", "00:00:20"))));
            // The playlist holds one still, circular_light_1, for 20 seconds and is registered
            // under schedule_id 0. Its returned path is used only for its file name.
            var listPath = (string)App.Ok("RegPlayListIF.php", P("schedule_id", "0", "playlist_info", playlist.ToString())).Element("playlist_info_path");
            // The day item takes the smallest existing ColorSettings Id.
            var color = Scalar("SELECT MIN(Id) FROM ColorSettings").ToString();
            // The day plays the playlist from 00:00:00 to 24:00:00 and has empty audio, brightness
            // and power lists. Backslashes are turned into slashes before GetFileName, so a reply
            // using either separator yields the bare file name.
            var day = new XElement("day", new XElement("name", name), new XElement("update_time", time),
                new XElement("item_list", new XElement("item", new XAttribute("type", "playlist"), new XElement("before_effect", "fade"), new XElement("color", color),
                    new XElement("item_info", "0/info/playlist/" + Path.GetFileName(listPath.Replace('\\', '/'))),
                    new XElement("start_time", "00:00:00"), new XElement("end_time", "24:00:00"), new XElement("duration", "24:00:00"))),
                new XElement("audio_list"), new XElement("brightness_list"), new XElement("power_list"));
            var dayPath = ((string)App.Ok("RegDayInfoIF.php", P("schedule_id", "0", "day_info", day.ToString())).Element("day_info_path")).Replace('\\', '/');
            // The schedule has a single day entry for 20300101 pointing at the registered day. The
            // returned schedule_id is what the tests output.
            var schedule = new XElement("schedule", new XElement("schedule_info_list", new XElement("schedule_info",
                new XElement("day", "20300101"), new XElement("item_info", dayPath))));
            return (int)App.Ok("RegScheduleInfoIF.php", P("schedule_name", name, "schedule_info", schedule.ToString())).Element("schedule_id");
        }

        internal static int Projector(string name, int port, string networkId = "")
        {
            // An empty projector_id registers a new projector. Its Id is then found by DeviceName,
            // so each test uses its own name to keep that lookup to one row.
            App.Ok("RegProjectorListIF.php", P("projector_device", name, "projector_id", "", "projector_ip_address", "127.0.0.1", "user_name", "admin",
                "user_password", "pw", "port_number", port.ToString(), "projector_name", name, "network_id", networkId, "mac_address", ""));
            return Convert.ToInt32(Scalar("SELECT Id FROM Equipments WHERE DeviceName = @p0", name));
        }

        internal static string Output(string outputTo, int scheduleId, int projectorId, string outputPath)
        {
            // The SD caption uses the ${device_name} and ${proceeding} placeholders; the LAN
            // caption uses ${device_name} inside a three-line text.
            var caption = outputTo == "SD" ? "${device_name}<br />${proceeding}" : "Info<br />Preparing<br />${device_name} sending";
            // output_id 0, all_output_cnt 1 and output_start_no 1 describe a single output, the
            // first of one.
            return P("schedule_id", scheduleId.ToString(), "output_to", outputTo, "projector_id", projectorId.ToString(), "output_path", outputPath,
                "output_id", "0", "title", "Output", "caption", caption, "all_output_cnt", "1", "output_start_no", "1", "cancel_btn_text", "Cancel");
        }

        private static string TempDir()
        {
            // Each output gets its own folder under the temp path, "out" plus 32 hex digits.
            var dir = Path.Combine(Path.GetTempPath(), "out" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Dir splits a '/'-separated path and joins it under App.Root. Dir("5/pad.bin") gives
        /// &lt;Root&gt;/5/pad.bin.
        /// </summary>
        private static string Dir(string path) => Path.Combine(path.Split('/').Prepend(App.Root).ToArray());

        /// <summary>
        /// This returns the Key of every entry in the archive in reading order, decoding entry
        /// names as UTF-8.
        /// </summary>
        private static string[] Entries(string tar)
        {
            using (var stream = File.OpenRead(tar))
            using (var reader = SharpCompress.Readers.ReaderFactory.Open(stream, new SharpCompress.Readers.ReaderOptions { ArchiveEncoding = new SharpCompress.Common.ArchiveEncoding { Default = System.Text.Encoding.UTF8 } }))
            {
                var names = new System.Collections.Generic.List<string>();
                while (reader.MoveToNextEntry()) names.Add(reader.Entry.Key);
                return names.ToArray();
            }
        }

        /// <summary>A free 127.0.0.1 port with nothing listening on it.</summary>
        private static int ClosedPort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener releases it, so
            // connecting there finds nothing listening.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        [Fact]
        public void OutputToSdWritesScheduleTree()
        {
            App.Ok("RegOutputScheduleHistoryIF.php", "");
            var id = MakeSchedule("SdSchedule");
            var pid = Projector("SdProjector", 80);
            var dir = TempDir();
            App.Ok("OutputScheduleDataIF.php", Output("SD", id, pid, dir));

            // SD output is written to <dir>/<projector name>/<Sched>.
            var root = Path.Combine(dir, "SdProjector", Sched);
            // ExportScheduleInfo.txt holds just the schedule id.
            Assert.Equal(id.ToString(), File.ReadAllText(Path.Combine(root, "ExportScheduleInfo.txt")));
            var sch = XElement.Load(Path.Combine(root, "info", "schedule", "20300101.sch"));
            // The exported files point to each other by paths relative to the root: schedule
            // 20300101.sch → day day_01.list → playlist → still info → media. Each step is
            // followed and loaded in turn.
            Assert.Equal("info/day/day_01.list", (string)sch.Element("item_info"));
            var day = XElement.Load(Path.Combine(root, "info", "day", "day_01.list"));
            var list = (string)day.Element("item_list").Element("item").Element("item_info");
            Assert.StartsWith("info/playlist/", list);
            var playlist = XElement.Load(Path.Combine(root, list));
            Assert.Equal("info/contents/still/circular_light_1.info", (string)playlist.Element("item_list").Element("item").Element("item_info"));
            var info = XElement.Load(Path.Combine(root, "info", "contents", "still", "circular_light_1.info"));
            Assert.Equal("contents/still/circular_light_1.bmp", (string)info.Element("url"));
            // The copied media must match the schedule's source file byte for byte.
            Assert.Equal(File.ReadAllBytes(Dir(id + "/contents/still/circular_light_1.bmp")), File.ReadAllBytes(Path.Combine(root, "contents", "still", "circular_light_1.bmp")));
            Assert.True(File.Exists(Path.Combine(root, "thumbnail", "still", "circular_light_1.jpg")));
            Assert.True(File.Exists(Path.Combine(root, "setup", "DefaultInfo.xml")));
            Assert.True(File.Exists(Path.Combine(root, "setup", "EnvironmentInfo.xml")));
            // There must be exactly one OutputDetails row with Status 3 for this projector and
            // schedule under an SD output.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM OutputDetails d JOIN Outputs o ON o.Id = d.OutputId WHERE d.EquipmentId = @p0 AND o.ScheduleId = @p1 AND o.OutputMethod = 'SD' AND d.Status = 3", pid, id));
            // The projector's Equipments row records the schedule that was output to it.
            Assert.Equal(id.ToString(), Scalar("SELECT ScheduleId FROM Equipments WHERE Id = @p0", pid).ToString());
        }

        [Fact]
        public void ProgressAndHistoryFollowTheOpenOutput()
        {
            App.Ok("RegOutputScheduleHistoryIF.php", "");
            var id = MakeSchedule("ProgressSchedule");
            var pid = Projector("ProgressProjector", 80);
            App.Ok("OutputScheduleDataIF.php", Output("SD", id, pid, TempDir()));
            // One output stays open (EndFlag = 0) after the SD run, and the progress job reports
            // it as "100".
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Outputs WHERE EndFlag = 0"));
            Assert.Equal("100", (string)App.Ok("GetOutputScheduleProgressIF.php", "").Element("output_progress"));

            // Registering the history again closes every open output.
            App.Ok("RegOutputScheduleHistoryIF.php", "");
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Outputs WHERE EndFlag = 0"));
        }

        /// <summary>
        /// The cases are: a non-numeric schedule_id gives NULL_SCHEDULE_ID; USB is not a known
        /// target; "1,,2" has an empty id in the list; the output folder does not exist; output_to
        /// is missing; projector_id is missing.
        /// </summary>
        [Theory]
        [InlineData("schedule_id=x&output_to=SD&projector_id=1&output_path=/tmp", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=1&output_to=USB&projector_id=1&output_path=/tmp", "INVALID_OUTPUT_TO")]
        [InlineData("schedule_id=1&output_to=SD&projector_id=1,,2&output_path=/tmp", "INVALID_PROJECTOR_ID")]
        [InlineData("schedule_id=1&output_to=SD&projector_id=1&output_path=/nonexistent/sd", "INVALID_OUTPUT_PATH")]
        [InlineData("schedule_id=1&projector_id=1&output_path=/tmp", "NULL_OUTPUT_TO")]
        [InlineData("schedule_id=1&output_to=SD&output_path=/tmp", "NULL_PROJECTOR_ID")]
        public void OutputRejectsBadParameters(string parameters, string code)
        {
            var response = App.Fails("OutputScheduleDataIF.php", parameters, code);
            string outputTo;
            // failure_info echoes the request's output_to, or an empty string when none was given.
            new Parameter(parameters).TryGetValue("output_to", out outputTo);
            Assert.Equal(outputTo ?? "", (string)response.Element("result").Element("failure_info").Element("output_to"));
        }

        [Fact]
        public void OutputToSdFailsShortOfSpace()
        {
            App.Ok("RegOutputScheduleHistoryIF.php", "");
            var id = MakeSchedule("SpaceSchedule");
            var pid = Projector("SpaceProjector", 80);
            // Adding 1 GiB (1L << 30 = 1,073,741,824 bytes) to the free space on / makes the
            // schedule folder larger than that drive can take.
            using (var pad = File.Create(Dir(id + "/pad.bin")))
                pad.SetLength(new DriveInfo("/").TotalFreeSpace + (1L << 30));   // sparse: counts as schedule size, takes no disk
            try
            {
                var dir = TempDir();
                App.Fails("OutputScheduleDataIF.php", Output("SD", id, pid, dir), "SHORT_OF_SPACE");
                // On SHORT_OF_SPACE nothing is exported, not even ExportScheduleInfo.txt.
                Assert.False(File.Exists(Path.Combine(dir, "SpaceProjector", Sched, "ExportScheduleInfo.txt")));
            }
            finally { File.Delete(Dir(id + "/pad.bin")); }
        }

        [Fact]
        public void OutputFailsOnAMissingMediaFile()
        {
            App.Ok("RegOutputScheduleHistoryIF.php", "");
            var id = MakeSchedule("MissingSchedule");
            var pid = Projector("MissingProjector", 80);
            // With its media gone, a LAN output fails as FAILED_TAR and an SD output fails as
            // NOTFOUND_ITEM_FILE.
            File.Delete(Dir(id + "/contents/still/circular_light_1.bmp"));
            App.Fails("OutputScheduleDataIF.php", Output("LAN", id, pid, ""), "FAILED_TAR");
            // The SD run is given at most 60 seconds so that a hang fails the test instead of
            // blocking it. Its success flag is not checked, only the error code.
            var job = Task.Run(() => { bool ok; return App.Call("OutputScheduleDataIF.php", Output("SD", id, pid, TempDir()), out ok); });
            Assert.True(job.Wait(TimeSpan.FromSeconds(60)), "output did not return");
            Assert.Equal("NOTFOUND_ITEM_FILE", (string)job.Result.Element("result").Element("error_cd"));
        }

        private static void Run(string command, string arguments) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(command, arguments) { UseShellExecute = false }).WaitForExit();

        [Fact]
        public void OutputToSdCancelledFromItsDialogRemovesTheFolder()
        {
            App.Ok("RegOutputScheduleHistoryIF.php", "");
            var id = MakeSchedule("CancelSchedule");
            var pid = Projector("CancelProjector", 80);
            // The path is passed to shell commands below, so it is written with forward slashes.
            var media = Dir(id + "/contents/still/circular_light_1.bmp").Replace('\\', '/');
            File.Delete(media);
            Run("mkfifo", "\"" + media + "\"");   // the copy waits on it until the test opens it for writing
            var dir = TempDir();
            var job = Task.Run(() => { bool ok; return App.Call("OutputScheduleDataIF.php", Output("SD", id, pid, dir), out ok); });
            var dialog = WaitForm(f => f is ProgressBarDialog);
            // This waits up to 30 seconds (300 × 100 ms) for the contents folder to appear, so the
            // output has reached copying when Cancel is pressed.
            for (int i = 0; i < 300 && !Directory.Exists(Path.Combine(dir, "CancelProjector", Sched, "contents")); i++) Thread.Sleep(100);
            // The progress dialog has exactly one button, its cancel button.
            Click(Ui(() => dialog.Controls.OfType<Button>().Single()));
            Assert.True(job.Wait(TimeSpan.FromSeconds(30)), "output did not return");
            Assert.Equal("CANCELLED_OUTPUT_SCHEDULE_DATA", (string)job.Result.Element("result").Element("error_cd"));
            // A cancelled output removes the whole projector folder and leaves no Status 3 detail
            // row for the projector.
            Assert.False(Directory.Exists(Path.Combine(dir, "CancelProjector")));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM OutputDetails d JOIN Outputs o ON o.Id = d.OutputId WHERE d.EquipmentId = @p0 AND d.Status = 3", pid));
            // dd from /dev/null opens the pipe for writing and closes it without data, so the
            // waiting reader sees end of file. timeout stops it after 5 seconds if nothing opens
            // the other end.
            Run("timeout", "5 dd if=/dev/null of=\"" + media + "\"");   // lets the stopped copy end
        }

        [Fact]
        public void OutputToLanSendsTarsToTheProjector()
        {
            var id = MakeSchedule("LanSchedule");
            using (var pj = new ProjectorTests.StandIn("--name", "LanProjector"))
            {
                var pid = Projector("LanProjector", pj.Port);
                App.Ok("OutputScheduleDataIF.php", Output("LAN", id, pid, ""));

                // All tar files are read and their entries pooled, so each expected path may be in
                // any of them.
                var tars = Directory.GetFiles(pj.Folder, "*.tar");
                Assert.NotEmpty(tars);
                var entries = tars.SelectMany(Entries).ToList();
                // The playlist file is the only file in the schedule's info/playlist folder, and
                // its name is looked for among the tar entries.
                var list = Path.GetFileName(Directory.GetFiles(Dir(id + "/info/playlist")).Single());
                foreach (var entry in new[] { "info/schedule/20300101.sch", "info/day/day_01.list", "info/playlist/" + list, "contents/still/circular_light_1.bmp",
                    "info/contents/still/circular_light_1.info", "thumbnail/still/circular_light_1.jpg", "setup/DefaultInfo.xml", "setup/EnvironmentInfo.xml",
                    "IMEXPORT/work/__backup_info_01.xml" })
                    Assert.Contains(entry, entries);
                // An upload info file is sent beside the tars.
                Assert.True(File.Exists(Path.Combine(pj.Folder, "managedata_upload_info.txt")));
                Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM OutputDetails d JOIN Outputs o ON o.Id = d.OutputId WHERE d.EquipmentId = @p0 AND o.ScheduleId = @p1 AND o.OutputMethod = 'LAN' AND d.Status = 3", pid, id));
                Assert.Equal(id.ToString(), Scalar("SELECT ScheduleId FROM Equipments WHERE Id = @p0", pid).ToString());
            }
        }

        [Fact]
        public void OutputToLanRefusesPlayingOrUnreachableProjectors()
        {
            var id = MakeSchedule("LanFailSchedule");
            // A projector reporting the play state gets NOW_PLAYING with its id in
            // failure_projector_list, and nothing is uploaded to it.
            using (var pj = new ProjectorTests.StandIn("--state", "play"))
            {
                var playing = Projector("PlayingProjector", pj.Port);
                var response = App.Fails("OutputScheduleDataIF.php", Output("LAN", id, playing, ""), "NOW_PLAYING");
                Assert.Equal(playing.ToString(), (string)response.Element("result").Element("failure_info").Element("failure_projector_list").Element("projector_id"));
                Assert.Empty(Directory.GetFiles(pj.Folder));
            }

            // An upload refused with SYSTEM_BUSY gives ERR and leaves the projector's ScheduleId
            // NULL.
            using (var pj = new ProjectorTests.StandIn("--upload-error", "SYSTEM_BUSY"))
            {
                var refusing = Projector("RefusingProjector", pj.Port);
                App.Fails("OutputScheduleDataIF.php", Output("LAN", id, refusing, ""), "ERR");
                Assert.Equal(DBNull.Value, Scalar("SELECT ScheduleId FROM Equipments WHERE Id = @p0", refusing));
            }

            // A projector on a port with nothing listening gives NOT_FOUND_PROJECTOR, listing both
            // its id and its name.
            var gone = Projector("GoneProjector", ClosedPort());
            var failed = App.Fails("OutputScheduleDataIF.php", Output("LAN", id, gone, ""), "NOT_FOUND_PROJECTOR");
            var projector = failed.Element("result").Element("failure_info").Element("failure_projector_list");
            Assert.Equal(gone.ToString(), (string)projector.Element("projector_id"));
            Assert.Equal("GoneProjector", (string)projector.Element("projector_name"));
        }
    }
}
