/*
 * Exercises the environment, default-settings and key/value endpoints against the draft, which
 * requests address with an empty schedule_id and the database marks with a null ScheduleId. Tests
 * call App.Start, send URL-encoded form parameters through App.Ok, App.Call or App.Fails, then
 * check the draft row via Scalar and the XML files in the setup folder under App.Root. Tests that
 * change environment or defaults read the setup file first and post its text back in a finally
 * block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    /// <summary>Issue 9: environment, default settings and key/value jobs on the draft (schedule 0).</summary>
    public class SettingTests
    {
        /// <summary>
        /// Reads one column of the draft row as a long; environment times come back as seconds
        /// since midnight. Table and column are joined into the SQL text, so callers pass fixed
        /// names.
        /// </summary>
        private static long Draft(string table, string column) =>
            Convert.ToInt64(Scalar("SELECT " + column + " FROM " + table + " WHERE ScheduleId IS NULL"));

        /// <summary>
        /// Setup files live in schedule folder "0", the draft's folder.
        /// </summary>
        private static string Setup(string file) => Path.Combine(App.Root, "0", "setup", file);
        /// <summary>
        /// Percent-encodes a value so characters such as &amp;, = and % inside XML or values stay
        /// in one form field, e.g. "a&amp;b=1%" becomes "a%26b%3D1%25".
        /// </summary>
        private static string E(string s) => Uri.EscapeDataString(s);

        /// <summary>
        /// Placeholders: {0} day-change time, {1} start weekday, {2} and {3} signage start and end,
        /// {4} sync_play_mode.
        /// </summary>
        private const string Env = "<environment version=\"2.0\"><daychange_time>{0}</daychange_time><start_weekday>{1}</start_weekday>"
            + "<signage_time valid=\"true\"><starttime>{2}</starttime><endtime>{3}</endtime></signage_time><sync_play_mode>{4}</sync_play_mode></environment>";

        /// <summary>
        /// Only the music url, effect type and brightness vary; the url is inserted without XML
        /// escaping.
        /// </summary>
        private static string Default(string url, string effect, int brightness) =>
            "<default version=\"1.0\"><back_color valid=\"true\"><red>0</red><green>0</green><blue>0</blue></back_color>"
            + "<back_music valid=\"true\"><url>" + url + "</url></back_music><effect valid=\"true\"><type>" + effect + "</type></effect>"
            + "<color valid=\"true\"><id>1</id></color><brightness valid=\"true\"><value>" + brightness + "</value></brightness>"
            + "<duration><still>00:02:00</still><live>03:00:00</live><brightness>04:00:00</brightness><power>08:00:00</power></duration></default>";

        /// <summary>
        /// Sends backmusic_change_flg=true, which the flag test shows clears
        /// OriginalBackGroundMusic.
        /// </summary>
        private static void UpdDefault(string xml) =>
            App.Ok("UpdDefaultIF.php", "schedule_id=&backmusic_change_flg=true&default_info=" + E(xml));

        [Fact]
        public void GetEnvironmentReturnsTheDraftRow()
        {
            App.Start();
            var start = Draft("Environments", "StartTime");
            var env = App.Ok("GetEnvironmentIF.php", "schedule_id=").Element("environment");
            // The draft's seconds must match the response's hh:mm:ss, e.g. 27000 gives "07:30:00".
            Assert.Equal(TimeSpan.FromSeconds(start).ToString(@"hh\:mm\:ss"), (string)env.Element("signage_time").Element("starttime"));
            Assert.NotNull(env.Element("daychange_time"));
        }

        [Fact]
        public void UpdEnvironmentSavesRowAndFile()
        {
            App.Start();
            // Kept so the finally block can restore the environment by posting this text back.
            var original = File.ReadAllText(Setup("EnvironmentInfo.xml"));
            try
            {
                App.Ok("UpdEnvironmentIF.php", "schedule_id=&environment_info=" + E(string.Format(Env, "04:00:00", 3, "07:30:00", "21:15:00", "false")));
                // "04:00:00" is 14400 seconds; below, "07:30:00" is 27000 and "21:15:00" is 76500.
                Assert.Equal(4 * 3600L, Draft("Environments", "DateChangeTime"));
                Assert.Equal(3L, Draft("Environments", "StartDayOfWeek"));
                Assert.Equal(7 * 3600L + 1800, Draft("Environments", "StartTime"));
                Assert.Equal(21 * 3600L + 900, Draft("Environments", "EndTime"));
                // With sync_play_mode false the stored FixableLoadingTime is expected to be 0.
                Assert.Equal(0L, Draft("Environments", "FixableLoadingTime"));
                var file = XElement.Load(Setup("EnvironmentInfo.xml"));
                Assert.Equal("04:00:00", (string)file.Element("daychange_time"));
                Assert.Equal("21:15:00", (string)file.Element("signage_time").Element("endtime"));
                Assert.Equal("false", (string)file.Element("sync_play_mode"));
            }
            finally
            {
                App.Ok("UpdEnvironmentIF.php", "schedule_id=&environment_info=" + E(original));
            }
        }

        [Fact]
        public void GetDefaultReturnsTheDraftDefaults()
        {
            App.Start();
            var brightness = Draft("DefaultSettings", "Brightness");
            bool ok;
            // Call reports success through ok, so the response text serves as the assertion
            // message.
            var d = App.Call("GetDefaultIF.php", "schedule_id=", out ok);
            Assert.True(ok, d.ToString());
            Assert.Equal("default", d.Name.LocalName);
            Assert.Equal(brightness, (long)d.Element("brightness").Element("value"));
            Assert.Equal("off", (string)d.Element("effect").Element("type"));
        }

        [Fact]
        public void UpdDefaultSetsBackgroundMusicEffectAndBrightness()
        {
            App.Start();
            var original = File.ReadAllText(Setup("DefaultInfo.xml"));
            // An 8-hex-character suffix makes the folder, and the mp3 named after it, unique, so
            // the Contents lookup by name finds one row.
            var dir = Path.Combine(Path.GetTempPath(), "bgm" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            var mp3 = Path.Combine(dir, Path.GetFileName(dir) + ".mp3");
            // Needs ffmpeg on the PATH; WaitForExit ensures the 12-second tone exists before
            // registration, matching the declared duration 00:00:12.
            Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i sine=duration=12 -ar 44100 \"" + mp3 + "\"") { UseShellExecute = false }).WaitForExit();
            // The returned item_info_path is what the default settings use as the background music
            // url.
            var info = (string)App.Ok("RegContentIF.php", "schedule_id=&item_info=" + E(
                "<item type=\"audio\"><label>bgm</label><url>" + mp3 + "</url><duration>00:00:12</duration></item>")).Element("item_info_path");
            var audioId = Convert.ToInt64(Scalar("SELECT Id FROM Contents WHERE Name = @p0 AND ScheduleId IS NULL", Path.GetFileName(mp3)));
            try
            {
                // The url maps back to the Contents id; the effect is stored as a PictureEffectId,
                // hence the join to read its name.
                UpdDefault(Default(info, "fade", 40));
                Assert.Equal(audioId, Draft("DefaultSettings", "BackGroundMusicId"));
                Assert.Equal(40L, Draft("DefaultSettings", "Brightness"));
                Assert.Equal("fade", Scalar("SELECT p.Name FROM DefaultSettings d JOIN PictureEffects p ON p.Id = d.PictureEffectId WHERE d.ScheduleId IS NULL"));
                var file = XElement.Load(Setup("DefaultInfo.xml"));
                Assert.Equal(info, (string)file.Element("back_music").Element("url"));
                Assert.Equal("fade", (string)file.Element("effect").Element("type"));
                bool ok;
                Assert.Equal(info, (string)App.Call("GetDefaultIF.php", "schedule_id=", out ok).Element("back_music").Element("url"));
            }
            finally
            {
                // Defaults are restored before the registered content is deleted; the delete
                // result in deleted is not checked.
                UpdDefault(original);
                bool deleted;
                App.Call("DelContentIF.php", "schedule_id=&item_info_path=" + E(info), out deleted);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void BackMusicChangeFlagClearsTheOriginalBackgroundMusic()
        {
            App.Start();
            var original = File.ReadAllText(Setup("DefaultInfo.xml"));
            try
            {
                // Scalar runs an UPDATE here to seed a known value.
                Scalar("UPDATE DefaultSettings SET OriginalBackGroundMusic = @p0 WHERE ScheduleId IS NULL", "5/info/contents/audio/old.mp3.info");
                // With the flag false the seeded value survives; the UpdDefault call below sends
                // true and the column becomes NULL.
                App.Ok("UpdDefaultIF.php", "schedule_id=&backmusic_change_flg=false&default_info=" + E(Default("", "off", 100)));
                Assert.Equal("5/info/contents/audio/old.mp3.info", Scalar("SELECT OriginalBackGroundMusic FROM DefaultSettings WHERE ScheduleId IS NULL"));
                UpdDefault(Default("", "off", 100));
                Assert.Equal(DBNull.Value, Scalar("SELECT OriginalBackGroundMusic FROM DefaultSettings WHERE ScheduleId IS NULL"));
            }
            finally
            {
                UpdDefault(original);
            }
        }

        /// <summary>
        /// Parameters are raw form strings: an absent schedule_id gives NULL_SCHEDULE_ID, an empty
        /// one selects the draft, and "x" is invalid; "%3Cenvironment" decodes to an unclosed tag,
        /// so the update fails.
        /// </summary>
        [Theory]
        [InlineData("GetEnvironmentIF.php", "", "NULL_SCHEDULE_ID")]
        [InlineData("GetEnvironmentIF.php", "schedule_id=x", "INVALID_SCHEDULE_ID")]
        [InlineData("UpdEnvironmentIF.php", "environment_info=a", "NULL_SCHEDULE_ID")]
        [InlineData("UpdEnvironmentIF.php", "schedule_id=", "NULL_ENVIRONMENT_INFO")]
        [InlineData("UpdEnvironmentIF.php", "schedule_id=x&environment_info=a", "INVALID_SCHEDULE_ID")]
        [InlineData("UpdEnvironmentIF.php", "schedule_id=&environment_info=%3Cenvironment", "UPDATE_FAILED_ENVIRONMENT")]
        [InlineData("GetDefaultIF.php", "", "NULL_SCHEDULE_ID")]
        [InlineData("GetDefaultIF.php", "schedule_id=x", "INVALID_SCHEDULE_ID")]
        [InlineData("UpdDefaultIF.php", "default_info=a&backmusic_change_flg=false", "NULL_SCHEDULE_ID")]
        [InlineData("UpdDefaultIF.php", "schedule_id=&backmusic_change_flg=false", "NULL_DEFAULT_INFO")]
        [InlineData("UpdDefaultIF.php", "schedule_id=&default_info=a", "NULL_BACKMUSIC_CHANGE_FLG")]
        [InlineData("UpdDefaultIF.php", "schedule_id=x&default_info=a&backmusic_change_flg=false", "INVARID_SCHEDULE_ID")]
        [InlineData("SetValueIF.php", "value=v", "NULL_KEY")]
        [InlineData("SetValueIF.php", "key=k", "NULL_VALUE")]
        [InlineData("GetValueIF.php", "", "NULL_KEY")]
        [InlineData("GetValueIF.php", "key=never_set_key", "NOTFOUND_KEY")]
        public void MissingOrInvalidParametersFail(string name, string parameters, string errorCode)
        {
            // App.Fails receives the endpoint, raw parameters and the expected error code.
            App.Fails(name, parameters, errorCode);
        }

        /// <summary>
        /// Brightness accepts 0 to 100, so -1 and 101 sit just outside; an unknown effect name is
        /// rejected with UPDATE_FAILED_DEFAULT.
        /// </summary>
        [Theory]
        [InlineData("no_such_effect", 50, "UPDATE_FAILED_DEFAULT")]
        [InlineData("off", -1, "INVALID_VALUE_BRIGHTNESS")]
        [InlineData("off", 101, "INVALID_VALUE_BRIGHTNESS")]
        public void UpdDefaultRejectsUnknownEffectAndBrightnessOutOfRange(string effect, int brightness, string errorCode)
        {
            App.Start();
            var before = File.ReadAllText(Setup("DefaultInfo.xml"));
            App.Fails("UpdDefaultIF.php", "schedule_id=&backmusic_change_flg=false&default_info=" + E(Default("", effect, brightness)), errorCode);
            // A rejected update must leave the setup file unchanged and the stored brightness in
            // range.
            Assert.Equal(before, File.ReadAllText(Setup("DefaultInfo.xml")));
            Assert.InRange(Draft("DefaultSettings", "Brightness"), 0, 100);
        }

        [Fact]
        public void SetValueStoresAndGetValueReadsIt()
        {
            // A fresh key per run keeps it apart from never_set_key and from earlier runs; no
            // App.Start call comes first.
            var key = "key_" + Guid.NewGuid().ToString("N");
            // The value holds &, = and %, which must round-trip through encoding.
            App.Ok("SetValueIF.php", "key=" + key + "&value=" + E("a&b=1%"));
            Assert.Equal("a&b=1%", (string)App.Ok("GetValueIF.php", "key=" + key).Element("value"));
            // A second SetValue on the same key overwrites it, checked directly in KeyValues.
            App.Ok("SetValueIF.php", "key=" + key + "&value=second");
            Assert.Equal("second", Scalar("SELECT Value FROM KeyValues WHERE Key = @p0", key));
        }
    }
}
