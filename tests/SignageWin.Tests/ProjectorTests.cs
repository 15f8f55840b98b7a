// Projector jobs. The projector itself is played by stubs/Projector (built with this project):
// `using (var pj = new ProjectorTests.StandIn("--name", "PJ-1", "--login", "admin"))` starts
// `mono stubs/Projector/bin/<Configuration>/net48/Projector.exe --port <free 127.0.0.1 port> ...`
// (pj.Port, pj.Folder: where it keeps uploaded parts) and kills it on Dispose. Options: see
// stubs/Projector/Projector.cs.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    public class ProjectorTests
    {
        /// <summary>
        /// Runs the projector stub as a child process on a free loopback port, for one test inside
        /// a using block. Construction returns only after the stub reports that it is listening.
        /// </summary>
        public sealed class StandIn : IDisposable
        {
            /// <summary>
            /// The mono process. Dispose stops it, so it does not outlive the test.
            /// </summary>
            private readonly Process process;
            /// <summary>
            /// Chosen once in the constructor and passed to the stub as --port; tests send it as
            /// port_number.
            /// </summary>
            public int Port { get; }
            /// <summary>
            /// A new temp path for each instance, from a 32-hex-digit Guid, given to the stub as
            /// --folder.
            /// </summary>
            public string Folder { get; } = Path.Combine(Path.GetTempPath(), "projector-" + Guid.NewGuid().ToString("N"));

            public StandIn(params string[] options)
            {
                // Binding to port 0 makes the OS pick a free port. Reading it back and stopping
                // the listener frees it for the stub to bind.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');   // tests/SignageWin.Tests/bin/<Configuration>/net48
                // With bin ending in <Configuration>/net48, the parent directory's name is the
                // build configuration, so the stub is taken from the same configuration as the
                // tests.
                var configuration = Path.GetFileName(Path.GetDirectoryName(bin));
                // Five levels up from net48 (net48, <Configuration>, bin, SignageWin.Tests, tests)
                // is the repository root. The TrimEnd above matters here: with a trailing '/',
                // GetDirectoryName would give net48 itself.
                var repo = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", ".."));
                var exe = Path.Combine(repo, "stubs", "Projector", "bin", configuration, "net48", "Projector.exe");
                // Each option is wrapped in quotes, so a value with spaces such as "Lobby PJ"
                // reaches the stub as one argument.
                var args = $"\"{exe}\" --port {Port} --folder \"{Folder}\" " + string.Join(" ", options.Select(o => "\"" + o + "\""));
                // Redirecting standard output requires UseShellExecute to be false, and it lets
                // the constructor read the stub's first line.
                process = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the stub prints its first line. Any line other than "listening"
                // fails the test before a job tries to connect.
                Assert.Equal("listening", process.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                // Kill on a process that has already exited would throw, so it is checked first.
                if (!process.HasExited) process.Kill();
                // Waits for the process to be gone, so the port and folder are free before the
                // next test starts.
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The prefix plus the first 8 hex digits of a new Guid: "PJ" gives a 10-character name.
        /// This keeps names from clashing with rows left by other tests and with the duplicate-name
        /// check.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Percent-encodes a value for the form body, so characters like ':' or '&amp;' in a device
        /// name reach the job intact.
        /// </summary>
        private static string Esc(string value) => Uri.EscapeDataString(value);

        /// <summary>Adds a projector through RegProjectorListIF.php and returns its id.</summary>
        private static long AddProjector(string device, int port = 80)
        {
            // An empty projector_id registers a new projector; a non-empty one names an existing
            // projector to update (999999 gives NOTFOUND_PROJECTOR below).
            App.Ok("RegProjectorListIF.php", $"projector_device={Esc(device)}&projector_id=&projector_ip_address=127.0.0.1&user_name=admin&user_password=pw&port_number={port}&projector_name=Hall&network_id=N1&mac_address=00:11:22:33:44:55");
            // The highest Id is taken as the row just added, so this relies on new rows getting
            // the largest Id.
            return (long)Scalar("SELECT MAX(Id) FROM Equipments");
        }

        /// <summary>
        /// Inserts the schedule row directly with a unique name and returns last_insert_rowid from
        /// the same batch.
        /// </summary>
        private static long AddSchedule() =>
            (long)Scalar("INSERT INTO Schedules(SequenceNumber, Name, CreatedAt) VALUES (90, @p0, '2026-01-01'); SELECT last_insert_rowid()", Unique("S"));

        [Fact]
        public void GetProjectorDataReadsNameIdAndMacFromTheProjector()
        {
            // The stub holds the name, id and MAC that the job is expected to read, and accepts
            // only admin/secret.
            using (var pj = new StandIn("--name", "Lobby PJ", "--id", "NET-42", "--mac", "AA:BB:CC:00:11:22", "--login", "admin", "--password", "secret"))
            {
                // The credentials match the stub's, so the job gets the data and answers with a
                // projector_data element.
                var data = App.Ok("GetProjectorDataIF.php", $"projector_ip_address=127.0.0.1&port_number={pj.Port}&user_name=admin&user_password=secret").Element("projector_data");
                Assert.Equal("Lobby PJ", (string)data.Element("projector_name"));
                Assert.Equal("NET-42", (string)data.Element("network_id"));
                Assert.Equal("AA:BB:CC:00:11:22", (string)data.Element("mac_address"));
            }
        }

        /// <summary>
        /// Each row gives the expected code, the user to send, and the stub options, which are
        /// gathered into the params array. A user other than the stub's login gives NOT_PERMITTED,
        /// and the stub's own error code is passed through unchanged.
        /// </summary>
        [Theory]
        [InlineData("NETWORK_STANDBY", "admin", "--state", "standby")]
        [InlineData("NOT_PERMITTED", "operator", "--login", "admin")]
        [InlineData("SYSTEM_BUSY", "admin", "--error", "SYSTEM_BUSY")]     // the projector's own code
        [InlineData("NOT_FOUND", "admin", "--password", "other")]          // refused login (401)
        public void GetProjectorDataFailsOnTheProjectorsAnswer(string errorCode, string user, params string[] options)
        {
            // The password sent is always "pw", so the "--password other" row is a refused login.
            using (var pj = new StandIn(options))
                App.Fails("GetProjectorDataIF.php", $"projector_ip_address=127.0.0.1&port_number={pj.Port}&user_name={user}&user_password=pw", errorCode);
        }

        [Fact]
        public void GetProjectorDataWithNoProjectorListeningIsNotFound()
        {
            // Same free-port trick as StandIn, but nothing is started, so the connection is
            // refused and the job must answer NOT_FOUND.
            int port;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            App.Fails("GetProjectorDataIF.php", $"projector_ip_address=127.0.0.1&port_number={port}&user_name=admin&user_password=pw", "NOT_FOUND");
        }

        /// <summary>
        /// The checks run in order: missing address, missing user, empty password, then the address
        /// format. Three octets, an octet of 256 and an empty octet are each refused.
        /// </summary>
        [Theory]
        [InlineData("user_name=a&user_password=b", "NULL_PROJECTOR_IP_ADDRESS")]
        [InlineData("projector_ip_address=127.0.0.1&user_password=b", "NULL_USER_NAME")]
        [InlineData("projector_ip_address=127.0.0.1&user_name=a&user_password=", "NULL_USER_PASSWORD")]
        [InlineData("projector_ip_address=127.0.0&user_name=a&user_password=b", "INVALID_PROJECTOR_IP_ADDRESS")]
        [InlineData("projector_ip_address=127.0.0.256&user_name=a&user_password=b", "INVALID_PROJECTOR_IP_ADDRESS")]
        [InlineData("projector_ip_address=127..0.1&user_name=a&user_password=b", "INVALID_PROJECTOR_IP_ADDRESS")]
        public void GetProjectorDataChecksItsParameters(string parameters, string errorCode)
        {
            // port_number=1 is appended to every row, so each failure comes from the parameters
            // themselves and no connection is made.
            App.Fails("GetProjectorDataIF.php", parameters + "&port_number=1", errorCode);
        }

        [Fact]
        public void RegProjectorAddsThenUpdatesAProjector()
        {
            var device = Unique("PJ");
            // The name is 10 + 23 = 33 characters; the job keeps the first 24, which is the prefix
            // plus "-and-more-than".
            var id = AddProjector(device + "-and-more-than-24-chars");   // cut to 24
            Assert.Equal(device + "-and-more-than", (string)Scalar("SELECT DeviceName FROM Equipments WHERE Id=@p0", id));
            // A newly added projector is stored with Original 0 and the port given, 80 by default.
            Assert.Equal("Hall|127.0.0.1|admin|pw|N1|00:11:22:33:44:55|80|0",
                (string)Scalar("SELECT Name||'|'||IpAddress||'|'||LoginId||'|'||Password||'|'||NetworkId||'|'||MacAddress||'|'||PortNumber||'|'||Original FROM Equipments WHERE Id=@p0", id));

            // Setting Original to 1 lets the update below show that it puts it back to 0.
            Scalar("UPDATE Equipments SET Original=1 WHERE Id=@p0", id);
            App.Ok("RegProjectorIF.php", $"projector_device={device}B&projector_id={id}&projector_ip_address=127.000.0.001&user_name=root&user_password=pw2&port_number=8080&projector_name=Foyer&network_id=N2&mac_address=M2");
            // Every field is replaced by the update, and Original returns to 0.
            Assert.Equal(device + "B|Foyer|127.0.0.1|root|pw2|N2|M2|8080|0",
                (string)Scalar("SELECT DeviceName||'|'||Name||'|'||IpAddress||'|'||LoginId||'|'||Password||'|'||NetworkId||'|'||MacAddress||'|'||PortNumber||'|'||Original FROM Equipments WHERE Id=@p0", id));
        }

        /// <summary>
        /// Each row leaves out or spoils one parameter. "a%3Ab" decodes to "a:b", which is refused
        /// as a name, and id 999999 names no projector.
        /// </summary>
        [Theory]
        [InlineData("projector_id=&projector_ip_address=127.0.0.1&user_name=a&user_password=b", "NULL_PROJECTOR_DEVICE")]
        [InlineData("projector_device=X&projector_ip_address=127.0.0.1&user_name=a&user_password=b", "NULL_PROJECTOR_ID")]
        [InlineData("projector_device=X&projector_id=&user_name=a&user_password=b", "NULL_PROJECTOR_IP_ADDRESS")]
        [InlineData("projector_device=X&projector_id=&projector_ip_address=127.0.0.1&user_password=b", "NULL_USER_NAME")]
        [InlineData("projector_device=X&projector_id=&projector_ip_address=127.0.0.1&user_name=a", "NULL_USER_PASSWORD")]
        [InlineData("projector_device=X&projector_id=&projector_ip_address=127.0.0.1.5&user_name=a&user_password=b", "INVALID_PROJECTOR_IP_ADDRESS")]
        [InlineData("projector_device=X&projector_id=&projector_ip_address=127.0.0.x&user_name=a&user_password=b", "INVALID_PROJECTOR_IP_ADDRESS")]
        [InlineData("projector_device=a%3Ab&projector_id=&projector_ip_address=127.0.0.1&user_name=a&user_password=b", "INVALID_PROJECTOR_NAME")]
        [InlineData("projector_device=X&projector_id=999999&projector_ip_address=127.0.0.1&user_name=a&user_password=b", "NOTFOUND_PROJECTOR")]
        public void RegProjectorChecksItsParameters(string parameters, string errorCode)
        {
            // The count before and after shows that a refused request adds no row.
            var before = (long)Scalar("SELECT COUNT(*) FROM Equipments");
            App.Fails("RegProjectorListIF.php", parameters, errorCode);
            Assert.Equal(before, (long)Scalar("SELECT COUNT(*) FROM Equipments"));
        }

        [Fact]
        public void RegProjectorRefusesADuplicateNameAndTheHundredthProjector()
        {
            var device = Unique("PJ");
            AddProjector(device);
            // The same device name a second time is refused.
            App.Fails("RegProjectorListIF.php", $"projector_device={device}&projector_id=&projector_ip_address=127.0.0.1&user_name=a&user_password=b", "ALREADY_EXIST_PROJECTOR_NAME");

            var filler = Unique("F");
            try
            {
                // Adds bare rows from the current count up to 98; if 98 or more rows exist
                // already, none are added.
                for (var n = (long)Scalar("SELECT COUNT(*) FROM Equipments"); n < 98; n++)
                    Scalar("INSERT INTO Equipments(DeviceName) VALUES (@p0)", filler + n);
                // Brings the table to 99 rows, so the next add is the one refused.
                AddProjector(Unique("PJ"));   // the 99th
                App.Fails("RegProjectorListIF.php", $"projector_device={Unique("PJ")}&projector_id=&projector_ip_address=127.0.0.1&user_name=a&user_password=b", "LIMIT_PROJECTOR_COUNT");
                // The refused add leaves the count at 99.
                Assert.Equal(99L, (long)Scalar("SELECT COUNT(*) FROM Equipments"));
            }
            finally
            {
                // Runs even when an assertion fails, removing the filler rows by prefix. The
                // projectors added through AddProjector stay.
                Scalar("DELETE FROM Equipments WHERE DeviceName LIKE @p0", filler + "%");
            }
        }

        [Fact]
        public void GetProjectorListSearchesAndSorts()
        {
            var tag = Unique("Q");
            var a = AddProjector(tag + "a");
            var b = AddProjector(tag + "b");
            // search is on the registered name (DeviceName; the default projector has no Name),
            // sorts 0..3: id asc/desc, Name asc/desc
            Scalar("UPDATE Equipments SET Name=@p0 WHERE Id=@p1", "zz-2", a);
            Scalar("UPDATE Equipments SET Name=@p0 WHERE Id=@p1", "zz-1", b);
            // Lists every projector matching tag with the given sort and joins their projector_id
            // values with commas.
            Func<string, string> ids = sort => string.Join(",", App.Ok("GetProjectorListIF.php", $"projector_id=all&search={tag}&sort={sort}")
                .Element("projector_info_list").Elements("projector_info").Select(p => (string)p.Element("projector_id")));
            // a was added first, so it has the lower Id. Its Name "zz-2" sorts after b's "zz-1",
            // so id order and name order disagree: 0 gives a,b, 1 gives b,a, 2 gives b,a and 3
            // gives a,b.
            Assert.Equal($"{a},{b}", ids("0"));
            Assert.Equal($"{b},{a}", ids("1"));
            Assert.Equal($"{b},{a}", ids("2"));
            Assert.Equal($"{a},{b}", ids("3"));

            // Asking for one id gives exactly one entry; Single throws if there are more or none.
            var one = App.Ok("GetProjectorListIF.php", $"projector_id={b}").Element("projector_info_list").Elements("projector_info").Single();
            Assert.Equal(tag + "b", (string)one.Element("projector_device"));
            Assert.Equal("127.0.0.1", (string)one.Element("projector_ip_address"));
            Assert.Equal("80", (string)one.Element("port_number"));
        }

        /// <summary>
        /// A non-numeric id, a non-numeric sort and sort 4, just past the 0..3 range, are each
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("projector_id=x", "INVALID_PROJECTOR_ID")]
        [InlineData("projector_id=all&sort=x", "INVALID_SORT")]
        [InlineData("projector_id=all&sort=4", "INVALID_SORT")]
        public void GetProjectorListChecksItsParameters(string parameters, string errorCode)
        {
            App.Fails("GetProjectorListIF.php", parameters, errorCode);
        }

        /// <summary>
        /// Both job names take a comma-separated id list.
        /// </summary>
        [Theory]
        [InlineData("DelProjectorListIF.php")]
        [InlineData("DelProjectorIF.php")]
        public void DelProjectorRemovesTheListedProjectors(string job)
        {
            var a = AddProjector(Unique("D"));
            var b = AddProjector(Unique("D"));
            // Both ids in one request.
            App.Ok(job, $"projector_id={a},{b}");
            // Neither row remains after the call.
            Assert.Equal(0L, (long)Scalar("SELECT COUNT(*) FROM Equipments WHERE Id IN (@p0, @p1)", a, b));
        }

        /// <summary>
        /// An empty body and an empty value both count as missing, one bad item in the list spoils
        /// the whole list, and an unknown id reports ALREADY_DELETED.
        /// </summary>
        [Theory]
        [InlineData("", "NULL_PROJECTOR_ID")]
        [InlineData("projector_id=", "NULL_PROJECTOR_ID")]
        [InlineData("projector_id=1,x", "INVALID_PROJECTOR_ID")]
        [InlineData("projector_id=999999", "ALREADY_DELETED")]
        public void DelProjectorChecksItsParameters(string parameters, string errorCode)
        {
            App.Fails("DelProjectorListIF.php", parameters, errorCode);
        }

        [Fact]
        public void RegDefaultProjectorAddsTheDefaultOnlyWhenThereIsNone()
        {
            var before = (long)Scalar("SELECT COUNT(*) FROM Equipments");
            // With rows present the job adds nothing.
            App.Ok("RegDefaultProjectorIF.php", "");
            Assert.Equal(before, (long)Scalar("SELECT COUNT(*) FROM Equipments"));

            // empty the table (foreign keys off here, so nothing cascades) and put the rows back after
            Scalar("DROP TABLE IF EXISTS EquipmentsKeep; CREATE TABLE EquipmentsKeep AS SELECT * FROM Equipments; DELETE FROM Equipments");
            // The table is empty from here, so the job must create the default.
            try
            {
                // An empty body is enough for this job.
                App.Ok("RegDefaultProjectorIF.php", "");
                // Exactly one named row exists and it is marked Original.
                Assert.Equal("1|1", (string)Scalar("SELECT COUNT(*)||'|'||MIN(Original) FROM Equipments WHERE DeviceName<>''"));
                // The default is the only row in the table.
                Assert.Equal(1L, (long)Scalar("SELECT COUNT(*) FROM Equipments"));
            }
            finally
            {
                // Always restores the saved rows and drops the copy, so later tests see their
                // projectors again. INSERT … SELECT * works because the copy was made from the
                // same columns in the same order.
                Scalar("DELETE FROM Equipments; INSERT INTO Equipments SELECT * FROM EquipmentsKeep; DROP TABLE EquipmentsKeep");
            }
        }

        [Fact]
        public void RegOutputProjectorAssignsProjectorsToASchedule()
        {
            var schedule = AddSchedule();
            var a = AddProjector(Unique("O"));
            var b = AddProjector(Unique("O"));
            // One request assigns both projectors to the schedule.
            App.Ok("RegOutputProjectorIF.php", $"schedule_id={schedule}&projector_id={a},{b}");
            // Both rows now carry the schedule's Id.
            Assert.Equal(2L, (long)Scalar("SELECT COUNT(*) FROM Equipments WHERE ScheduleId=@p0 AND Id IN (@p1, @p2)", schedule, a, b));
            // The projector list shows the assignment with the schedule's id and name.
            var listed = App.Ok("GetProjectorListIF.php", $"projector_id={a}").Descendants("projector_info").Single();
            Assert.Equal(schedule.ToString(), (string)listed.Element("schedule_id"));
            Assert.Equal((string)Scalar("SELECT Name FROM Schedules WHERE Id=@p0", schedule), (string)listed.Element("schedule_name"));
        }

        /// <summary>
        /// A trailing comma makes the id list invalid, and an id that matches no projector is also
        /// reported as INVALID_PROJECTOR_ID.
        /// </summary>
        [Theory]
        [InlineData("projector_id=1", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=1", "NULL_PROJECTOR_ID")]
        [InlineData("schedule_id=x&projector_id=1", "INVALID_SCHEDULE_ID")]
        [InlineData("schedule_id=1&projector_id=1,", "INVALID_PROJECTOR_ID")]
        [InlineData("schedule_id=1&projector_id=999999", "INVALID_PROJECTOR_ID")]
        public void RegOutputProjectorChecksItsParameters(string parameters, string errorCode)
        {
            App.Fails("RegOutputProjectorIF.php", parameters, errorCode);
        }

        /// <summary>
        /// Both spellings of the job name are accepted and must answer the same.
        /// </summary>
        [Theory]
        [InlineData("GetOutputProjectorListIF.php")]
        [InlineData("GetOutputProjectorListIf.php")]
        public void GetOutputProjectorListGivesTheLastDoneOutput(string job)
        {
            var schedule = AddSchedule();
            var a = AddProjector(Unique("G"));
            var b = AddProjector(Unique("G"));
            // Adds a finished output (EndFlag 1) of the given method for the schedule and returns
            // its Id.
            Func<string, long> output = method => (long)Scalar("INSERT INTO Outputs(OutputMethod, ScheduleId, CreatedAt, EndFlag) VALUES (@p0, @p1, '2026-01-01', 1); SELECT last_insert_rowid()", method, schedule);
            // Adds one projector's detail with a status; 3 is the status these cases treat as
            // done.
            Action<long, long, int> detail = (o, eq, status) => Scalar("INSERT INTO OutputDetails(EquipmentId, OutputId, Status, CreatedAt) VALUES (@p0, @p1, @p2, '2026-01-01')", eq, o, status);
            // An earlier SD output where a is done.
            detail(output("SD"), a, 3);
            var lan = output("LAN");
            detail(lan, a, 3);
            // The later LAN output has a done detail only for a, so LAN is the last output with a
            // done detail and its projector list holds just a.
            detail(lan, b, 1);                       // not done: left out
            // All three outputs share one CreatedAt. LAN is the later-inserted of the two outputs
            // that have a done detail.
            detail(output("SD"), b, 2);              // no done detail: this output is left out

            // Exactly one output_projector_info for the schedule, which Single checks.
            var info = App.Ok(job, $"schedule_id={schedule}").Element("output_projector_list").Elements("output_projector_info").Single();
            Assert.Equal(schedule.ToString(), (string)info.Element("schedule_id"));
            Assert.Equal("LAN", (string)info.Element("last_output"));
            // Only a appears, since b's detail in LAN is not done.
            Assert.Equal(a.ToString(), (string)info.Element("projector_list").Elements("projector_info").Single().Element("projector_id"));
            // Asking for all schedules includes this one with the same last output.
            Assert.Contains(App.Ok(job, "schedule_id=all").Descendants("output_projector_info"),
                i => (string)i.Element("schedule_id") == schedule.ToString() && (string)i.Element("last_output") == "LAN");
        }

        /// <summary>
        /// An empty body, a non-numeric id and an unknown id.
        /// </summary>
        [Theory]
        [InlineData("", "NULL_SCHEDULE_ID")]
        [InlineData("schedule_id=x", "INVALID_SCHEDULE_ID")]
        [InlineData("schedule_id=999999", "NOT_FOUND_SCHEDULE")]
        public void GetOutputProjectorListChecksItsParameters(string parameters, string errorCode)
        {
            App.Fails("GetOutputProjectorListIF.php", parameters, errorCode);
        }
    }
}
