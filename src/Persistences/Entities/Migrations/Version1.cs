/*
 * Version 1 of the schema: Up creates every application table in one step. It covers schedules,
 * time tables, projectors, outputs, settings, and a Contents base table with one table per content
 * kind that shares its Id. Down returns DROP statements for the reverse step. Migration runs each
 * list inside one transaction and, with Force on, skips statements that fail.
 */
using System;
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    /// <summary>
    /// Version 1 マイグレーション
    /// </summary>
    public class Version1 : IMigration
    {
        /// <summary>
        /// Upメソッド
        /// </summary>
        /// <returns>SQL文のコレクション</returns>
        public IList<string> Up()
        {
            IList<string> list = new List<string> { };

            //テーブル定義
            list.Add("CREATE TABLE PictureEffects (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Label TEXT NOT NULL)");
            // ColorSettings uses INTEGER PRIMARY KEY without AUTOINCREMENT, so SQLite may hand out
            // a previously used id after the highest row is deleted.
            list.Add("CREATE TABLE ColorSettings (Id INTEGER PRIMARY KEY, Label TEXT NOT NULL)");
            // Tables may reference Schedules before it is created, because SQLite resolves foreign
            // keys only when they are enforced; ON DELETE CASCADE removes a schedule's time tables
            // with it.
            list.Add("CREATE TABLE TimeTables (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name Text NOT NULL,ScheduleId INTEGER,SequenceNumber Text, UpdatedAt Text, FOREIGN KEY (ScheduleId) REFERENCES Schedules(Id) ON DELETE CASCADE)");
            // The background music reference to Audios has no delete action, while deleting the
            // schedule removes the DefaultSettings row.
            list.Add("CREATE TABLE DefaultSettings(Id INTEGER PRIMARY KEY AUTOINCREMENT, ScheduleId INTEGER, BackGroundMusicId int, PictureEffectId int, ColorSettingId int, Brightness int, PowerResumeOption int, ContentResumeOption int, PicturePlayTime int, ExternalInputPlayTime int, BrightnessPlayTime int, PowerPlayTime int, foreign key (BackgroundMusicId) references Audios(Id), foreign key (ScheduleId) references Schedules(Id) ON DELETE CASCADE)");
            list.Add("CREATE TABLE Environments(Id INTEGER PRIMARY KEY AUTOINCREMENT, ScheduleId INTEGER, DateChangeTime int, StartDayOfWeek int, StartTime int, EndTime int,FixableLoadingTime INTEGER, foreign key (ScheduleId) references Schedules(Id) ON DELETE CASCADE)");
            // ON DELETE SET NULL keeps projectors when their schedule is deleted; DeviceName is
            // NOT NULL, which RegProjectorList satisfies by always setting it.
            list.Add("CREATE TABLE Equipments (Id INTEGER PRIMARY KEY AUTOINCREMENT, ScheduleId INTEGER, Name Text, DeviceName Text NOT NULL, NetworkId Text, MacAddress TEXT, IpAddress TEXT, LoginId Text, Password Text, foreign key (ScheduleId) references Schedules(Id) ON DELETE SET NULL)");
            // Contents is the shared base row; each kind table below uses the same Id as its
            // primary key with a cascade to Contents, so deleting a content row also deletes its
            // kind-specific row.
            list.Add("CREATE TABLE Contents (Id INTEGER PRIMARY KEY AUTOINCREMENT,Name TEXT NOT NULL, Label Text NOT NULL, ScheduleId int,Duration INTEGER, Thumbnail TEXT, foreign key (ScheduleId) references Schedules(Id) ON DELETE CASCADE)");
            list.Add("CREATE TABLE Schedules (Id INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, Name Text, CreatedAt Text, UpdatedAt Text)");
            // The composite key of ScheduleId and ScheduleExecute allows at most one time table
            // per ScheduleExecute value within a schedule.
            list.Add("CREATE TABLE ScheduleTimeTables (ScheduleId INTEGER, ScheduleExecute TEXT, TimeTableId INTEGER, ScheduleType INTEGER NOT NULL, foreign Key (ScheduleId) references Schedules(Id) ON DELETE CASCADE, foreign key (TimeTableId) references TimeTables(Id) ON DELETE CASCADE, PRIMARY KEY(ScheduleId,ScheduleExecute))");
            // Details cascade from both their time table and their content; the picture effect and
            // color setting references have no delete action.
            list.Add("CREATE TABLE TimeTableDetails (Id INTEGER PRIMARY KEY AUTOINCREMENT, TimeTableId INTEGER NOT NULL, ContentId INTEGER,PictureEffectId INTEGER, ColorSettingId INTEGER, StartTime int NOT NULL, EndTime int NOT NULL, TimeTableDetailType int NOT NULL, foreign key (TimeTableId) references TimeTables(Id) ON DELETE CASCADE, foreign key (ContentId) references Contents(Id) ON DELETE CASCADE,foreign key (PictureEffectId) references PictureEffects(Id), foreign key (ColorSettingId) references ColorSettings(Id))");
            list.Add("CREATE TABLE Stills (Id INTEGER PRIMARY KEY, Original INTEGER, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, FileName Text, FileSize INTEGER, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");
            list.Add("CREATE TABLE Videos (Id INTEGER PRIMARY KEY, CreatedAt Text NOT NULL, UpdatedAt TEXT NOT NULL, FileName Text, FileSize INTEGER, foreign key (Id) references Contents(Id)  ON DELETE CASCADE)");
            list.Add("CREATE TABLE PlayLists(Id INTEGER PRIMARY KEY, UpdatedAt Text, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");
            // Removing either the play list or the referenced content removes the detail row;
            // PlayOrder carries the position within the list.
            list.Add("CREATE TABLE PlayListDetails (Id INTEGER PRIMARY KEY AUTOINCREMENT, PlayListId INTEGER, ContentId INTEGER , PlayOrder INTEGER , Duration int, PictureEffectId INTEGER,foreign key (PlayListId) references PlayLists(Id) ON DELETE CASCADE, foreign key (ContentId) references Contents(Id) ON DELETE CASCADE, foreign key (PictureEffectId) references PictureEffects(Id) )");
            list.Add("CREATE TABLE Audios (Id INTEGER PRIMARY KEY, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, FileName Text, FileSize INTEGER, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");
            list.Add("CREATE TABLE Powers (Id INTEGER PRIMARY KEY, Original INTEGER, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");
            list.Add("CREATE TABLE Brightnesses (Id INTEGER PRIMARY KEY, Original INTEGER, Percentage INTEGER, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");
            list.Add("CREATE TABLE Lives (Id INTEGER PRIMARY KEY, LiveType TEXT, Original INTEGER, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");

            // Outputs belong to a schedule and are removed with it.
            list.Add("CREATE TABLE Outputs (Id INTEGER PRIMARY KEY AUTOINCREMENT, OutputMethod TEXT NOT NULL, ScheduleId INTEGER NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT, foreign key (ScheduleId) references Schedules(Id) ON DELETE CASCADE)");
            // Each output detail ties an output to a projector with a Status; deleting either the
            // output or the projector removes the row.
            list.Add("CREATE TABLE OutputDetails (Id INTEGER PRIMARY KEY AUTOINCREMENT, EquipmentId INTEGER NOT NULL, OutputId INTEGER NOT NULL, Status INTEGER NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT, foreign key (EquipmentId) references Equipments(Id) ON DELETE CASCADE, foreign key (OutputId) references Outputs(Id) ON DELETE CASCADE)");

            // Codecs holds at most one row per content, keyed by the content Id.
            list.Add("CREATE TABLE Codecs (Id INTEGER PRIMARY KEY, MediaType Text, Width int, Height int,Duration int, TimeStamp Text, FileSize int, VideoId int, VideoSubId int, VideoFrameRate int, AudioId int, AudioSubId int, AudioSamplingRate int, AudioChannels int,AudioUnsupported int, foreign key (Id) references Contents(Id) ON DELETE CASCADE)");


            // KeyValues is a plain text store with Key as primary key, so each key appears at most
            // once.
            list.Add("CREATE TABLE KeyValues(Key TEXT PRIMARY KEY, Value TEXT NOT NULL)");
            return list;
        }

        /// <summary>
        /// Downメソッド
        /// </summary>
        /// <returns>SQL文のコレクション</returns>
        public IList<string> Down()
        {
            // With Force off, the first DROP that fails rolls back the whole step.
            IList<string> list = new List<string> { };

            //テーブルの削除
            list.Add("DROP TABLE OutputDetails");
            list.Add("DROP TABLE Outputs");
            list.Add("DROP TABLE Stills");
            list.Add("DROP TABLE Videos");
            list.Add("DROP TABLE PlayListDetails");
            list.Add("DROP TABLE Audios");
            list.Add("DROP TABLE Contents");
            list.Add("DROP TABLE TimeTableDetails");
            list.Add("DROP TABLE TimeTables");
            list.Add("DROP TABLE Schedules");
            list.Add("DROP TABLE ScheduleTimeTables");
            list.Add("DROP TABLE DefaultSettings");
            list.Add("DROP TABLE Environments");
            list.Add("DROP TABLE Equipments");
            list.Add("DROP TABLE ColorSettings");
            list.Add("DROP TABLE PictureEffects");
            list.Add("DROP TABLE Powers");
            list.Add("DROP TABLE Brightnesses");
            list.Add("DROP TABLE Lives");
            list.Add("DROP TABLE PlayLists");
            list.Add("DROP TABLE Codecs");
            list.Add("DROP TABLE KeyValues");

            return list;
        }
    }
}
