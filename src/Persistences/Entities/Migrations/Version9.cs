/*
 * Up adds five nullable columns across Equipments, TimeTables, PlayLists and Codecs and back-fills
 * the two Codecs size columns with 0. Down reverses it by rebuilding each of the four tables with
 * its earlier column set and copying the named columns back, which discards the added columns
 * together with their data. Every rebuild copies Id, so row identities and foreign key links are
 * preserved.
 */
using System;
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    public class Version9 : IMigration
    {
        public IList<string> Up()
        {
            // ADD COLUMN leaves existing rows NULL, so the two UPDATEs set OrgWidth and OrgHeight
            // to 0 on rows already present; rows inserted afterwards still get NULL unless a value
            // is supplied, because neither column has a DEFAULT.
            return new List<string>
            {
                "ALTER TABLE Equipments ADD COLUMN PortNumber TEXT;",
                "ALTER TABLE TimeTables ADD COLUMN OriginalXml TEXT;",
                "ALTER TABLE PlayLists  ADD COLUMN OriginalXml TEXT;",
                "ALTER TABLE Codecs ADD COLUMN OrgWidth  int;",
                "ALTER TABLE Codecs ADD COLUMN OrgHeight int;",
                "UPDATE Codecs SET OrgWidth  = 0 WHERE OrgWidth  IS NULL;",
                "UPDATE Codecs SET OrgHeight = 0 WHERE OrgHeight IS NULL;"
            };
        }

        //Column MediaType:Up time Char Type =>Int  Char type No Value use
        //OrgWidth,OrgHeight:add col
        public IList<string> Down()
        {
            // Each table goes through copy, drop, recreate and copy-back, with explicit column
            // lists that leave out the added columns. Equipments keeps its ScheduleId key with ON
            // DELETE SET NULL, TimeTables and PlayLists are recreated without foreign keys, and
            // Codecs is recreated with its fifteen earlier columns, with MediaType declared Text.
            return new List<string>

            {                
                "CREATE TABLE Equipments_Save AS SELECT * FROM Equipments;",
                "DROP TABLE Equipments;",
                "CREATE TABLE Equipments (Id INTEGER PRIMARY KEY AUTOINCREMENT, ScheduleId INTEGER, Name Text, DeviceName Text NOT NULL, NetworkId Text, MacAddress TEXT, IpAddress TEXT, LoginId Text, Password Text , Original int NOT NULL DEFAULT 0, foreign key (ScheduleId) references Schedules(Id) ON DELETE SET NULL);",
                "INSERT INTO Equipments Select Id , ScheduleId ,  Name , DeviceName , NetworkId , MacAddress , IpAddress , LoginId , Password  , Original  FROM Equipments_Save;",
                "DROP TABLE Equipments_Save;",
                "CREATE TABLE TimeTables_Save AS SELECT * FROM TimeTables;",
                "DROP TABLE TimeTables;",
                "CREATE TABLE TimeTables (  Id INTEGER not null  , Name TEXT  , ScheduleId INTEGER  , SequenceNumber TEXT  , UpdatedAt TEXT  , primary key (Id));",
                "INSERT INTO TimeTables Select Id , Name , ScheduleId , SequenceNumber , UpdatedAt FROM TimeTables_Save;",
                "DROP TABLE TimeTables_Save;",                
                "CREATE TABLE PlayLists_Save AS SELECT * FROM PlayLists;",
                "DROP TABLE PlayLists;",
                "CREATE TABLE PlayLists  (  Id INTEGER not null  , UpdatedAt TEXT  , primary key (Id));",
                "INSERT INTO PlayLists Select Id , UpdatedAt FROM PlayLists_Save;",
                "DROP TABLE PlayLists_Save;",
                "CREATE TABLE Codecs_Save AS SELECT * FROM Codecs;",
                "DROP TABLE Codecs;",
                "CREATE TABLE Codecs (Id INTEGER PRIMARY KEY, MediaType Text, Width int, Height int,Duration int, TimeStamp Text, FileSize int, VideoId int, VideoSubId int, VideoFrameRate int, AudioId int, AudioSubId int, AudioSamplingRate int, AudioChannels int,AudioUnsupported int, foreign key (Id) references Contents(Id) ON DELETE CASCADE);",
                "INSERT INTO Codecs Select Id, MediaType, Width, Height, Duration, TimeStamp, FileSize, VideoId, VideoSubId, VideoFrameRate, AudioId, AudioSubId, AudioSamplingRate, AudioChannels, AudioUnsupported FROM Codecs_Save;",
                "DROP TABLE Codecs_Save;"
            };
        }
    }
}
