/*
 * Adds a nullable text column, OriginalBackGroundMusic, to DefaultSettings. Down removes it by
 * rebuilding the table with the Version6 column set and copying back every column except the new
 * one.
 */
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    public class Version7 : IMigration
    {
        public IList<string> Up()
        {
            return new List<string>
            {
            "ALTER TABLE DefaultSettings ADD COLUMN OriginalBackGroundMusic TEXT"
            };
        }

        public IList<string> Down()
        {
            // Down uses a save table, drops and recreates DefaultSettings, then copies the
            // thirteen named columns back; Id and OriginalBackGroundMusic are not copied, so Ids
            // are reassigned and the added column's values are discarded.
            return new List<string>
            {
                "CREATE TABLE DefaultSettings_Save AS SELECT * FROM DefaultSettings",
                "DROP TABLE DefaultSettings",
                "CREATE TABLE DefaultSettings(Id INTEGER PRIMARY KEY AUTOINCREMENT, ScheduleId INTEGER, BackGroundMusicId int, PictureEffectId int, ColorSettingId int, Brightness int, PowerResumeOption int, ContentResumeOption int, PicturePlayTime int, ExternalInputPlayTime int, BrightnessPlayTime int, PowerPlayTime int, EnableBackGroundMusic int NOT NULL DEFAULT 1, EnablePictureEffect int NOT NULL DEFAULT 1, foreign key (BackgroundMusicId) references Audios(Id) ON DELETE SET NULL foreign key (ScheduleId) references Schedules(Id) ON DELETE CASCADE)",
                "INSERT INTO DefaultSettings(ScheduleId,BackGroundMusicId,PictureEffectId,ColorSettingId,Brightness,PowerResumeOption,ContentResumeOption,PicturePlayTime,ExternalInputPlayTime,BrightnessPlayTime,PowerPlayTime,EnableBackGroundMusic,EnablePictureEffect) SELECT ScheduleId,BackGroundMusicId,PictureEffectId,ColorSettingId,Brightness,PowerResumeOption,ContentResumeOption,PicturePlayTime,ExternalInputPlayTime,BrightnessPlayTime,PowerPlayTime,EnableBackGroundMusic,EnablePictureEffect FROM DefaultSettings_Save",
 "DROP TABLE DefaultSettings_Save"
            };
        }
    }
}
