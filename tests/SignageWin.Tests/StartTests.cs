/*
 * Tests check that startup migrates the app's database to schema version 9 and seeds schedule 0's
 * rows and files. They also check that the migrations step down and up again on a fresh SQLite
 * file. The first test queries the app's own database through App.Scalar. The second works only on
 * its own temporary file through App.ScalarIn.
 */
using System.IO;
using SignageWin.Persistences.Entities;
using Xunit;

namespace SignageWin.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Each query passed here must return an integer, because its result is cast to long.
        /// </summary>
        private static long Scalar(string sql) => (long)App.Scalar(sql);

        [Fact]
        public void StartMigratesToNineAndSeedsScheduleZero()
        {
            App.Start();
            // MAX is used because SchemaInfoes keeps one row per version step, not just the
            // latest.
            Assert.Equal(9, Scalar("SELECT MAX(Version) FROM SchemaInfoes"));
            // power, live, two default stills and brightness 0..100% by 10 (other tests may move or copy them)
            Assert.Equal(15, Scalar("SELECT COUNT(DISTINCT Name) FROM Contents WHERE Name IN ('POWER','live_HTMI','circular_light_1','circular_light_2','brightness_000','brightness_010','brightness_020','brightness_030','brightness_040','brightness_050','brightness_060','brightness_070','brightness_080','brightness_090','brightness_100')"));
            Assert.Equal(12, Scalar("SELECT COUNT(*) FROM PictureEffects"));
            Assert.Equal(20, Scalar("SELECT COUNT(*) FROM ColorSettings"));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Equipments WHERE Original = 1 AND DeviceName = 'Default Projector'"));
            Assert.True(Scalar("SELECT COUNT(*) FROM DefaultSettings") >= 1);
            Assert.True(Scalar("SELECT COUNT(*) FROM Environments") >= 1);

            // Schedule 0's seeded files live in a folder named "0" under App.Root.
            var zero = Path.Combine(App.Root, "0");
            Assert.True(File.Exists(Path.Combine(zero, "contents", "still", "circular_light_1.bmp")));
            Assert.True(File.Exists(Path.Combine(zero, "info", "contents", "still", "circular_light_1.info")));
            Assert.True(File.Exists(Path.Combine(zero, "thumbnail", "brightness", "brightness_050.png")));
            Assert.Contains("<type>off</type>", File.ReadAllText(Path.Combine(zero, "setup", "DefaultInfo.xml")));
            Assert.True(File.Exists(Path.Combine(zero, "setup", "EnvironmentInfo.xml")));
        }

        /// <summary>The migrations run down and up again with Force off, so any failing statement fails its step.</summary>
        [Fact]
        public void MigrationsGoDownAndUpAgain()
        {
            // A new GUID-based file name means every run migrates from an empty database.
            var db = Path.Combine(Path.GetTempPath(), "mig" + System.Guid.NewGuid().ToString("N") + ".sqlite");
            long In(string sql) => (long)App.ScalarIn(db, sql);
            new Migration(false).Execute(db, 1);
            new Migration(false).Execute(db, 0);
            // Going down to version 0 should leave only the version bookkeeping table and SQLite's
            // own sequence table.
            Assert.Equal(0L, In("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT IN ('SchemaInfoes', 'sqlite_sequence')"));
            new Migration(false).Execute(db, 9);
            // The trailing SELECT 0 gives the scalar call an integer result. ScheduleId 1 is the
            // first id assigned to the new schedule.
            In("INSERT INTO Schedules(Name) VALUES('s'); INSERT INTO Outputs(OutputMethod, ScheduleId, CreatedAt) VALUES('SD', 1, 'now'); SELECT 0");
            new Migration(false).Execute(db, 6);
            // Stepping down to version 6 removes this column, which a later step adds.
            Assert.Equal(0L, In("SELECT COUNT(*) FROM pragma_table_info('DefaultSettings') WHERE name = 'OriginalBackGroundMusic'"));
            new Migration(false).Execute(db, 4);
            // The Outputs row inserted above survives the down steps to version 4.
            Assert.Equal(1L, In("SELECT COUNT(*) FROM Outputs"));
            new Migration(false).Execute(db, 9);
            // The newest SchemaInfoes row, by Id, records version 9 after migrating back up.
            Assert.Equal(9L, In("SELECT Version FROM SchemaInfoes WHERE Id = (SELECT MAX(Id) FROM SchemaInfoes)"));
        }
    }
}
