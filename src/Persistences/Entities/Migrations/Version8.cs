/*
 * Changes the declared type of Codecs.MediaType from Text to int in Up and back to Text in Down by
 * rebuilding the table. Both rebuilds keep all fifteen columns in the same order, so SELECT *
 * fills the new table by position and each row keeps its Id and its link to Contents.
 */
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    public class Version8 : IMigration
    {
        public IList<string> Up()
        {

            // INSERT ... SELECT * matches by position, so the recreated table must keep the same
            // column count and order as Codecs_Save or the copy fails or shifts values into the
            // wrong columns.
            return new List<string>
            {
                "CREATE TABLE Codecs_Save AS SELECT * FROM Codecs",
                "DROP TABLE Codecs",
                "CREATE TABLE Codecs (Id INTEGER PRIMARY KEY, MediaType int, Width int, Height int,Duration int, TimeStamp Text, FileSize int, VideoId int, VideoSubId int, VideoFrameRate int, AudioId int, AudioSubId int, AudioSamplingRate int, AudioChannels int,AudioUnsupported int, foreign key (Id) references Contents(Id) ON DELETE CASCADE)",
                "INSERT INTO Codecs Select * FROM Codecs_Save",
                "DROP TABLE Codecs_Save"
            };
        }

        public IList<string> Down()
        {
            // This mirrors Up, with the same positional copy, differing only in MediaType being
            // declared Text.
            return new List<string>
            {
                "CREATE TABLE Codecs_Save AS SELECT * FROM Codecs",
                "DROP TABLE Codecs",
                "CREATE TABLE Codecs (Id INTEGER PRIMARY KEY, MediaType Text, Width int, Height int,Duration int, TimeStamp Text, FileSize int, VideoId int, VideoSubId int, VideoFrameRate int, AudioId int, AudioSubId int, AudioSamplingRate int, AudioChannels int,AudioUnsupported int, foreign key (Id) references Contents(Id) ON DELETE CASCADE)",
                "INSERT INTO Codecs Select * FROM Codecs_Save",
                "DROP TABLE Codecs_Save"
            };
        }
    }
}
