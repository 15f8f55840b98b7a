/*
 * Drives the backup, validation and restore jobs and the schedule import jobs through App.Ok and
 * App.Fails, then checks the database with Scalar and the files under App.Root. Each test works in
 * its own temporary folder from NewDir. Backup writes a .cmt mark with one .001 part, which later
 * tests split, cut down or edit to see validation and restore refuse them. The schedule test
 * outputs a source schedule in SD and LAN form, rewrites the LAN tar into day and week variants
 * with Retar, and imports each under a new name, comparing the result to the source with
 * AssertImported. All tests share one database and content root, so tests that change them put the
 * state back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SharpCompress.Common;
using SharpCompress.Readers;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    /// <summary>System backup (OutputSystemData), its check (ValidateBackupFiles) and restore (UploadSystemData);
    /// schedule import (UploadScheduleData) and its check (ExistsScheduleData).</summary>
    public class BackupTests
    {
        private static string NewDir()
        {
            // A GUID in the name gives each caller its own folder, so one test's backup parts
            // never sit beside another's; the folders are not removed afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "bk" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a backup and returns the .cmt path of the reply.</summary>
        private static string Backup(string dir)
        {
            // The output job gets the folder and replies with the path of the .cmt it wrote; the
            // checks below also require the first part, .001, beside it, which is the form Split
            // and the edit test start from.
            var cmt = (string)App.Ok("OutputSystemDataIF.php", P("output_path", dir)).Element("backup_file_path");
            Assert.EndsWith(".cmt", cmt);
            Assert.True(File.Exists(cmt));
            Assert.True(File.Exists(Path.ChangeExtension(cmt, ".001")));
            return cmt;
        }

        [Fact]
        public void BackupRestoreGivesBackRowsAndFiles()
        {
            App.Start();
            // A stock still of schedule 0, read before the backup so the restore can be checked
            // byte for byte.
            var bmp = Path.Combine(App.Root, "0", "contents", "still", "circular_light_1.bmp");
            var bytes = File.ReadAllBytes(bmp);
            var name = (string)Scalar("SELECT Name FROM PictureEffects WHERE Id = 1");
            // The folder list is taken before anything is changed, so the same folders can be
            // created again at the end.
            var folders = Directory.GetDirectories(App.Root, "*", SearchOption.AllDirectories);
            var dir = NewDir();
            var cmt = Backup(dir);

            // A fresh, untouched backup must pass the check before it is used for the restore.
            Assert.Equal("true", (string)App.Ok("ValidateBackupFilesIF.php", P("backup_file_path", cmt)).Element("validate_result"));

            // One row and one file are changed after the backup, so the assertions after the
            // restore prove it writes back both database rows and content files.
            Scalar("UPDATE PictureEffects SET Name = @p0 WHERE Id = 1", "changed");
            File.Delete(bmp);

            App.Ok("UploadSystemDataIF.php", P("upload_file_path", cmt));
            Assert.Equal(name, (string)Scalar("SELECT Name FROM PictureEffects WHERE Id = 1"));
            Assert.Equal(bytes, File.ReadAllBytes(bmp));
            // After the restore the schema table must still reach version 9.
            Assert.Equal(9L, Scalar("SELECT MAX(Version) FROM SchemaInfoes"));
            // The restore unpacks into tmp/PRIVATE beside the database and must leave no such
            // folder behind.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(App.Db), "tmp", "PRIVATE")));
            foreach (var folder in folders) Directory.CreateDirectory(folder);   // the backup keeps files only; later tests may want the empty folders
        }
    
        /// <summary>Cuts the backup's single part into three parts, as a larger backup is written.</summary>
        private static void Split(string cmt)
        {
            // The single part is cut into .001, .002 and .003 with integer thirds, so the
            // remainder goes to the last part. For 100 bytes, third is 33: bytes 0–32, 33–65 and
            // 66–99 (34 bytes). The three parts joined give the original bytes back.
            var one = Path.ChangeExtension(cmt, ".001");
            var bytes = File.ReadAllBytes(one);
            int third = bytes.Length / 3;
            File.WriteAllBytes(one, bytes.Take(third).ToArray());
            File.WriteAllBytes(Path.ChangeExtension(cmt, ".002"), bytes.Skip(third).Take(third).ToArray());
            File.WriteAllBytes(Path.ChangeExtension(cmt, ".003"), bytes.Skip(2 * third).ToArray());
        }

        [Fact]
        public void MissingPartIsReportedAndRefused()
        {
            var cmt = Backup(NewDir());
            Split(cmt);
            // Three consecutive parts must be accepted as one complete set before the middle part
            // is taken away.
            Assert.Equal("true", (string)App.Ok("ValidateBackupFilesIF.php", P("backup_file_path", cmt)).Element("validate_result"));
            File.Delete(Path.ChangeExtension(cmt, ".002"));
            Assert.Equal("false", (string)App.Ok("ValidateBackupFilesIF.php", P("backup_file_path", cmt)).Element("validate_result"));
            // The restore refuses the gapped set with the same code it uses for a backup whose
            // content does not match.
            App.Fails("UploadSystemDataIF.php", P("upload_file_path", cmt), "UNMATCH_TAR_FILE");
        }

        /// <summary>A tar part set checked beside another set of the same base name (another total).</summary>
        [Fact]
        public void TarPartsOfAnotherSetAreNotCounted()
        {
            var dir = NewDir();
            // The files are empty, so a passing result can rest only on their names: the two _02
            // files make a full set, and the 01_03 file beside them must not count as a missing
            // part.
            foreach (var part in new[] { "01_02", "02_02", "01_03" }) File.WriteAllText(Path.Combine(dir, "NET9_all_20300101000000_" + part + ".tar"), "");
            var tar = Path.Combine(dir, "NET9_all_20300101000000_01_02.tar");
            Assert.Equal("true", (string)App.Ok("ValidateBackupFilesIF.php", P("backup_file_path", tar)).Element("validate_result"));
        }

        [Fact]
        public void ChangedBackupIsRefusedAndNothingRestored()
        {
            var cmt = Backup(NewDir());
            var part = Path.ChangeExtension(cmt, ".001");
            // ISO-8859-1 maps every byte to one char and back unchanged, so only the replaced text
            // differs. "off" and "ofF" have the same length, so the part keeps its size and only a
            // check of its content can catch the edit.
            var text = Encoding.GetEncoding("ISO-8859-1");
            var data = text.GetString(File.ReadAllBytes(part));
            Assert.Contains("<type>off</type>", data);
            File.WriteAllBytes(part, text.GetBytes(data.Replace("<type>off</type>", "<type>ofF</type>")));
            // The original name is saved and replaced with "kept" before the upload, so a failed
            // restore that still wrote rows would show up as a changed name.
            var name = (string)Scalar("SELECT Name FROM PictureEffects WHERE Id = 2");
            Scalar("UPDATE PictureEffects SET Name = @p0 WHERE Id = 2", "kept");
            try
            {
                App.Fails("UploadSystemDataIF.php", P("upload_file_path", cmt), "UNMATCH_TAR_FILE");
                Assert.Equal("kept", (string)Scalar("SELECT Name FROM PictureEffects WHERE Id = 2"));
            }
            finally
            {
                // Runs even when an assertion fails, so later tests see the original name again.
                Scalar("UPDATE PictureEffects SET Name = @p0 WHERE Id = 2", name);
            }
        }

        [Theory]
        [InlineData("OutputSystemDataIF.php", "", "NULL_OUTPUT_PATH")]
        [InlineData("OutputSystemDataIF.php", "output_path=/nonexistent/folder", "INVALID_OUTPUT_PATH")]
        [InlineData("ValidateBackupFilesIF.php", "", "NULL_BACKUP_FILE_PATH")]
        [InlineData("ValidateBackupFilesIF.php", "backup_file_path=/nonexistent/a.cmt", "NOTFOUND_BACKUP_FILE")]
        [InlineData("ValidateBackupFilesIF.php", "backup_file_path={file}", "INVALID_BACKUP_FILE_NAME")]
        [InlineData("UploadSystemDataIF.php", "", "NULL_UPLOAD_FILE_PATH")]
        [InlineData("UploadSystemDataIF.php", "upload_file_path=/nonexistent/a.cmt", "INVALID_UPLOAD_FILE_PATH")]
        [InlineData("UploadSystemDataIF.php", "upload_file_path={file}", "INVALID_BACKUP_FILE_NAME")]
        [InlineData("UploadSystemDataIF.php", "upload_file_path={cmt}", "UNMATCH_TAR_FILE")]
        public void BackupJobsRefuseBadParameters(string job, string parameters, string code)
        {
            // Every case gets the same fixtures. {file} becomes a .txt file, a name of the wrong
            // form. {cmt} becomes an empty .cmt with no parts beside it.
            var dir = NewDir();
            var file = Path.Combine(dir, "SystemBackup.txt");
            File.WriteAllText(file, "x");
            var cmt = Path.Combine(dir, "Empty.cmt");
            File.WriteAllText(cmt, "");   // a commit mark without parts: nothing to restore
            // The paths are escaped with Uri.EscapeDataString so they pass intact inside the query
            // string.
            App.Fails(job, parameters.Replace("{file}", Uri.EscapeDataString(file)).Replace("{cmt}", Uri.EscapeDataString(cmt)), code);
        }

        // ---- schedule import ----

        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Asserts the imported schedule has the source's day, dated run, playlist and still file.</summary>
        // the source schedule also takes whatever days and playlists other tests left in the draft
        private static int AssertImported(string name, int days, int source)
        {
            // The imported schedule is found by its unique name. Its TimeTables and
            // playlist-detail counts must equal the source's, whatever they are. Its
            // ScheduleTimeTables count must equal the days argument. The stock still must have
            // been copied under the new id's own folder. The id is returned for further checks.
            var id = Convert.ToInt32(Scalar("SELECT Id FROM Schedules WHERE Name = @p0", name));
            Assert.Equal(Scalar("SELECT COUNT(*) FROM TimeTables WHERE ScheduleId = @p0", source), Scalar("SELECT COUNT(*) FROM TimeTables WHERE ScheduleId = @p0", id));
            Assert.Equal((long)days, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId = @p0", id));
            // Playlist details are tied to a schedule through their Contents row's ScheduleId,
            // hence the join on both sides.
            Assert.Equal(Scalar("SELECT COUNT(*) FROM PlayListDetails d JOIN Contents p ON p.Id = d.PlayListId WHERE p.ScheduleId = @p0", source), Scalar("SELECT COUNT(*) FROM PlayListDetails d JOIN Contents p ON p.Id = d.PlayListId WHERE p.ScheduleId = @p0", id));
            Assert.True(File.Exists(Path.Combine(App.Root, id.ToString(), "contents", "still", "circular_light_1.bmp")));
            return id;
        }

        [Fact]
        public void UploadScheduleFromSdFolderAndLanTar()
        {
            var name = Unique("Src");
            var id = OutputTests.MakeSchedule(name);
            var device = Unique("power");   // the import reads contents from under a folder of that name like any other
            var dir = NewDir();
            using (var pj = new ProjectorTests.StandIn("--name", device))
            {
                var pid = OutputTests.Projector(device, pj.Port, Unique("NET"));
                // The SD output writes into a subfolder named after the device, which is then
                // passed as sd_root.
                App.Ok("OutputScheduleDataIF.php", OutputTests.Output("SD", id, pid, dir));
                var sd = Path.Combine(dir, device);
                var exists = App.Ok("ExistsScheduleDataIF.php", P("sd_root", sd));
                Assert.Equal("true", (string)exists.Element("exists_schedule_information"));
                Assert.Equal(id.ToString(), (string)exists.Element("schedule_id"));
                Assert.Equal(name, (string)exists.Element("schedule_name"));

                var fromSd = Unique("FromSd");
                // An import from the folder creates a schedule with one day, like the source.
                App.Ok("UploadScheduleDataIF.php", P("schedule_name", fromSd, "upload", "folder", "upload_folder_path", sd));
                AssertImported(fromSd, 1, id);

                // LAN output writes signage_all_<time>_01_01.tar; a projector keeps it under its network id
                App.Ok("OutputScheduleDataIF.php", OutputTests.Output("LAN", id, pid, ""));
                // Single asserts the LAN output wrote exactly one tar.
                var sent = Directory.GetFiles(pj.Folder, "*.tar").Single();
                var networkId = (string)Scalar("SELECT NetworkId FROM Equipments WHERE Id = @p0", pid);
                var tars = NewDir();
                // Everything from the first underscore of the sent name is kept and the network id
                // is put in front, so "signage_all_<time>_01_01.tar" becomes
                // "<networkId>_all_<time>_01_01.tar".
                var all = Path.Combine(tars, networkId + Path.GetFileName(sent).Substring(Path.GetFileName(sent).IndexOf('_')));
                File.Copy(sent, all);
                exists = App.Ok("ExistsScheduleDataIF.php", P("sd_root", all));
                Assert.Equal("true", (string)exists.Element("exists_schedule_information"));
                Assert.Equal(id.ToString(), (string)exists.Element("schedule_id"));

                var fromAll = Unique("FromAll");
                App.Ok("UploadScheduleDataIF.php", P("schedule_name", fromAll, "upload", "file", "upload_file_path", all));
                AssertImported(fromAll, 1, id);

                // no job writes day or weekday tars: they are the LAN tar with its backup_info for that kind
                var dayTar = Path.Combine(tars, networkId + "_20300202_01_01.tar");
                // Retar keeps every entry but the backup-info one, so the content stays the same
                // and only the mode differs.
                Retar(all, dayTar, "<backup_info><mode>backup_day</mode><target_date>20300202</target_date></backup_info>");
                var fromDay = Unique("FromDay");
                App.Ok("UploadScheduleDataIF.php", P("schedule_name", fromDay, "upload", "file", "upload_file_path", dayTar));
                // The day variant adds a dated run to the source's day, hence two days.
                var dayId = AssertImported(fromDay, 2, id);
                // The day mode must store one row of type 0 keyed by its target date.
                Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId = @p0 AND ScheduleExecute = '20300202' AND ScheduleType = 0", dayId));

                // The week tar is put in a subfolder of its own, apart from the other tars of the
                // same network id.
                var weekTar = Path.Combine(Directory.CreateDirectory(Path.Combine(tars, "week_tars")).FullName, networkId + "_Sunday_01_01.tar");
                Retar(all, weekTar, "<backup_info><mode>backup_week</mode></backup_info>");
                var fromWeek = Unique("FromWeek");
                App.Ok("UploadScheduleDataIF.php", P("schedule_name", fromWeek, "upload", "file", "upload_file_path", weekTar));
                var weekId = AssertImported(fromWeek, 2, id);
                // The weekday can only come from the file name, since the week backup_info carries
                // none; it is stored as a row of type 2.
                Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ScheduleTimeTables WHERE ScheduleId = @p0 AND ScheduleExecute = 'Sunday' AND ScheduleType = 2", weekId));

                // Importing again under a name already used is refused, whether the source is a
                // folder or a file.
                App.Fails("UploadScheduleDataIF.php", P("schedule_name", fromSd, "upload", "folder", "upload_folder_path", sd), "ALREADY_EXIST_SCHEDULE_NAME");
                App.Fails("UploadScheduleDataIF.php", P("schedule_name", fromAll, "upload", "file", "upload_file_path", all), "ALREADY_EXIST_SCHEDULE_NAME");
            }
        }

        /// <summary>Copies a schedule tar, putting backupInfo in place of its IMEXPORT/work/__backup_info_01.xml.</summary>
        private static void Retar(string source, string target, string backupInfo)
        {
            // Entry names are read as UTF-8, the same encoding the writer below uses, so they come
            // back unchanged.
            var utf8 = new ArchiveEncoding { Default = Encoding.UTF8 };
            using (var input = File.OpenRead(source))
            using (var reader = ReaderFactory.Open(input, new SharpCompress.Readers.ReaderOptions { ArchiveEncoding = utf8 }))
            using (var output = File.Create(target))
            using (var writer = new SignageWin.IO.Utf8TarWriter(output, CompressionType.None))
            {
                while (reader.MoveToNextEntry())
                {
                    // Each entry is read in full into memory, so it can be swapped or rewound
                    // before writing.
                    var data = new MemoryStream();
                    reader.WriteEntryTo(data);
                    // Only the content is replaced; the entry keeps its key and its place in the
                    // order.
                    if (reader.Entry.Key.EndsWith("__backup_info_01.xml")) data = new MemoryStream(Encoding.UTF8.GetBytes(backupInfo));
                    // The buffer is rewound, since WriteEntryTo leaves it at its end and the
                    // writer reads from the current position.
                    data.Position = 0;
                    writer.Write(reader.Entry.Key, data, DateTime.Now);
                }
            }
        }

        [Theory]
        [InlineData("upload=folder&upload_folder_path={dir}", "NULL_SCHEDULE_NAME")]
        [InlineData("schedule_name={name}&upload=disk", "INVALID_UPLOAD")]
        [InlineData("schedule_name={name}&upload=folder", "NULL_UPLOAD_FOLDER_PATH")]
        [InlineData("schedule_name={name}&upload=folder&upload_folder_path=/nonexistent/folder", "INVALID_FOLDER_PATH")]
        [InlineData("schedule_name={name}&upload=folder&upload_folder_path={dir}", "INVALID_FOLDER_PATH")]
        [InlineData("schedule_name={name}&upload=folder&upload_folder_path={card}", "NOTFOUND_CONTENTS_FOLDER")]
        [InlineData("schedule_name={name}&upload=file&upload_file_path={bad}", "FAILED_TAR_UPLOAD")]
        public void UploadScheduleRefusesBadParameters(string parameters, string code)
        {
            // The card folder has the schedule info path but no contents folder. The empty dir has
            // neither. The bad file has a valid tar-set name but text inside.
            var dir = NewDir();
            var card = Path.Combine(dir, "card");
            Directory.CreateDirectory(Path.Combine(card, "PRIVATE", "TORTALOR", "DORTALOR", "DISPLAY", "SCHEDULE", "info", "day"));
            var bad = Path.Combine(dir, "NET9_all_20300101000000_01_01.tar");
            File.WriteAllText(bad, "not a tar");
            // Placeholders are swapped for escaped paths and a unique name, so the name check
            // never collides with earlier schedules.
            App.Fails("UploadScheduleDataIF.php", parameters.Replace("{dir}", Uri.EscapeDataString(dir)).Replace("{card}", Uri.EscapeDataString(card))
                .Replace("{bad}", Uri.EscapeDataString(bad)).Replace("{name}", Unique("Refused")), code);
        }

        [Theory]
        [InlineData("", "NULL_SD_ROOT")]
        [InlineData("sd_root=/nonexistent/folder", "NOTFOUND_SD_ROOT")]
        [InlineData("sd_root={tar}", "INVALID_BACKUP_FILE_NAME")]
        public void ExistsScheduleRefusesBadParameters(string parameters, string code)
        {
            // The .tar file is empty and its name is not the part-set form, so the job stops on
            // the name.
            var dir = Path.Combine(Path.GetTempPath(), "ex" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var tar = Path.Combine(dir, "backup.tar");
            File.WriteAllText(tar, "");
            App.Fails("ExistsScheduleDataIF.php", parameters.Replace("{tar}", Uri.EscapeDataString(tar)), code);
        }
    }
}
