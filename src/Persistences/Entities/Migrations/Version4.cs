/*
 * Adds EnableBackGroundMusic and EnablePictureEffect flags to DefaultSettings, both defaulting to
 * 1, and an Original flag to Equipments defaulting to 0, then marks the seeded projector as
 * original. Down throws NotSupportedException, so this step cannot be reversed.
 */
using System.Collections.Generic;
using SignageWin.Properties;

namespace SignageWin.Persistences.Entities.Migrations
{
    public class Version4 : IMigration
    {
        public IList<string> Up()
        {
            List<string> sql = new List<string>();

            sql.Add("ALTER TABLE DefaultSettings ADD COLUMN EnableBackGroundMusic int NOT NULL DEFAULT 1");
            sql.Add("ALTER TABLE DefaultSettings ADD COLUMN EnablePictureEffect int NOT NULL DEFAULT 1");
            sql.Add("ALTER TABLE Equipments ADD COLUMN Original int NOT NULL DEFAULT 0");
            string defaultProjectorName = (Resources.DefaultProjectorName ?? string.Empty).Replace("'", "''");
            // The row is marked only when Equipments holds exactly one row; with two devices the
            // count check fails and nothing changes.
            sql.Add($"UPDATE Equipments SET Original = 1 WHERE devicename='{defaultProjectorName}' AND (select count(*) from Equipments) = 1");

            return sql;
        }

        public IList<string> Down()
        {
            throw new System.NotSupportedException();
        }
    }
}
