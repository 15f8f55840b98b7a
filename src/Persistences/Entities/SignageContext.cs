/*
 * Sets up the Entity Framework context over a SQLite database, with one DbSet per stored record
 * type and explicit table names for several content and setting types. The connection string's
 * file location is settled in the constructor, before any query runs. The parameterless
 * constructor takes the configured connection string and moves its data source under the
 * application's root folder. The other builds a new connection string from a file name under the
 * data directory, with foreign keys enforced. SchemaInfo rows and DbSchemaVersion hold schema
 * version values.
 */
using System;
using SignageWin.IO;
using System.Data.Entity;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// スキーマ情報構造体
    /// </summary>
    public class SchemaInfo
    {
        /// <summary>
        /// id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// バージョン
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// アップデート元
        /// </summary>
        public string UpdatedBy { get; set; }
    }

    /// <summary>
    /// Entity Frameworkのデータベースアクセスの基点となるクラス
    /// </summary>
    public class SignageContext : DbContext
    {
        /// <summary>
        /// DbSet<DefaultSetting />
        /// </summary>
        public DbSet<DefaultSetting> DefaultSettings { get; set; }
        /// <summary>
        /// DbSet<Environment />
        /// </summary>
        public DbSet<Environment> Environments { get; set; }
        /// <summary>
        /// DbSet<Equipment />
        /// </summary>
        public DbSet<Equipment> Equipments { get; set; }
        /// <summary>
        /// DbSet<Schedule />
        /// </summary>
        public DbSet<Schedule> Schedules { get; set; }
        /// <summary>
        /// DbSet<ScheduleTimeTable />
        /// </summary>
        public DbSet<ScheduleTimeTable> ScheduleTimeTables { get; set; }
        /// <summary>
        /// DbSet<Timetable />
        /// </summary>
        public DbSet<TimeTable> TimeTables { get; set; }
        /// <summary>
        /// DbSet<TimeTableDetail />
        /// </summary>
        public DbSet<TimeTableDetail> TimeTableDetails { get; set; }
        /// <summary>
        /// DbSet<Content />
        /// </summary>
        public DbSet<Content > Contents { get; set; }
        /// <summary>
        /// DbSet<ScheduleEquipment />
        /// </summary>
        public DbSet<ScheduleEquipment> ScheduleEquipments { get; set; }
        /// <summary>
        /// DbSet<PlayListDetail/>
        /// </summary>
        public DbSet<PlayListDetail> PlayListDetails { get; set; }
        /// <summary>
        /// 画像効果
        /// </summary>
        public DbSet<PictureEffect> PictureEffects { get; set; }
        /// <summary>
        /// 色設定
        /// </summary>
        public DbSet<ColorSetting> ColorSettings { get; set; }
        /// <summary>
        /// 出力先設定
        /// </summary>
        public DbSet<Output> Outputs { get; set; }
        /// <summary>
        /// 出力先条件設定
        /// </summary>
        public DbSet<OutputDetail> OutputDetails { get; set; }
        /// <summary>
        /// KeyValue
        /// </summary>
        public DbSet<KeyValue> KeyValues { get; set; }
        /// <summary>
        /// codec設定
        /// </summary>
        public DbSet<Codec> Codecs { get; set; }

        /// <summary>
        /// Modelのテーブル定義
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // 単数形テーブルをMapの記載を省略する実装
            modelBuilder.Entity<Audio>().ToTable("Audios");
            // Each listed type gets the table name given here instead of the name Entity Framework
            // would derive from the class name. A type added to the model without such a line gets
            // the derived name.
            modelBuilder.Entity<Brightness>().ToTable("Brightnesses");
            modelBuilder.Entity<Live>().ToTable("Lives");
            modelBuilder.Entity<PlayList>().ToTable("PlayLists");
            modelBuilder.Entity<Power>().ToTable("Powers");
            modelBuilder.Entity<Still>().ToTable("Stills");
            modelBuilder.Entity<Video>().ToTable("Videos");
        }

        /// <summary>
        /// スキーマ情報
        /// </summary>
        public DbSet<SchemaInfo> SchemaInfoes { get; set; }

        /// <summary>
        /// SignageContext.App.Config由来のDB構築情報にDB物理配置を解決する情報を加えて Base.Database.Connection.ConnectionString 
        /// </summary>
        public SignageContext()
            : base()
        {
            // base() reads the connection string that the configuration supplies for this context.
            // The builder parses it so that only the data source part is changed.
            System.Data.SQLite.SQLiteConnectionStringBuilder ConnectionString = 
                new SQLiteConnectionStringBuilder(Database.Connection.ConnectionString);
            // Path.Combine puts a relative data source under Storage.SignageExeRoot, so a root of
            // C:\App and a data source of signage.db give C:\App\signage.db. An absolute data
            // source comes back unchanged.
            ConnectionString.DataSource = System.IO.Path.Combine(Storage.SignageExeRoot, ConnectionString.DataSource);
            // The rebuilt string has to be written back here, before the context opens its
            // connection, or the unrewritten location would be used.
            Database.Connection.ConnectionString = ConnectionString.ConnectionString;

        }
        /// <summary>
        /// スキーマのバージョン値
        /// </summary>
        public static int DbSchemaVersion = 1;

        /// <summary>
        /// Microsoftのサンプルにあったクラスよりデータベーステーブル格納ディレクトリ指定対応
        /// </summary>
        /// <param name="DbFileName"></param>
        public SignageContext(string DbFileName)
            : base()
        {
            // |DataDirectory| is left for the SQLite provider to expand, and foreign keys=true
            // turns on foreign key enforcement for this connection. The parameterless constructor
            // gets these settings only if the configured string holds them.
            var connectionString =
                new SQLiteConnectionStringBuilder(
                String.Format("Data Source=|DataDirectory|{0};foreign keys=true;", DbFileName)
                );
            Database.Connection.ConnectionString = connectionString.ConnectionString;

        }
    }
}
