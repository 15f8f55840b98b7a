/*
 * Adds a nullable EndFlag column to Outputs and sets it to 1 on all existing rows; Down removes it
 * by rebuilding the table.
 */
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    public class Version5: IMigration
    {
        public IList<string> Up()
        {
            return new List<string>
            {
                "ALTER TABLE Outputs ADD COLUMN EndFlag int",
                "UPDATE Outputs SET EndFlag = 1"
            };
        }

        public IList<string> Down()
        {
            // The rows are copied out, the table is recreated with its five earlier columns and
            // foreign key, and those columns are copied back with their Ids, which drops EndFlag.
            return new List<string>
            {
                "CREATE TABLE Outputs_Save AS SELECT * FROM Outputs",
                "DROP TABLE Outputs",
                "CREATE TABLE Outputs (Id INTEGER PRIMARY KEY AUTOINCREMENT, OutputMethod TEXT NOT NULL, ScheduleId INTEGER NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT, foreign key (ScheduleId) references Schedules(Id) ON DELETE CASCADE)",
                "INSERT INTO Outputs SELECT Id, OutputMethod, ScheduleId, CreatedAt, UpdatedAt FROM Outputs_Save",
                "DROP TABLE Outputs_Save"
            };
        }
    }
}
