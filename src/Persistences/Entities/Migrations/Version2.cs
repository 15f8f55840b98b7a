/*
 * Seeds lookup rows for picture effects and color settings, plus one Equipments row, by turning
 * two fixed key-to-label tables into INSERT statements. Labels come from localized resource
 * strings, so the stored text depends on the resources the build carries. Up returns the
 * statements in list order and Down returns deletes for the two lookup tables; neither method
 * executes anything itself.
 */
using System.Collections.Generic;
using SignageWin.Properties;

namespace SignageWin.Persistences.Entities.Migrations
{
    class Version2 : IMigration
    {
        public IList<string> Up()
        {
            IList<string> sql = new List<string>();

            // Each key is written to PictureEffects.Name and its resource text to Label; the
            // collection initializer throws ArgumentException at construction if a key is
            // repeated.
            Dictionary<string, string> pictureTypes = new Dictionary<string, string>
            {
                {"off", Resources.PictureEffectOff},
                {"random", Resources.PictureEffectRandom},
                {"wipe_left", Resources.PictureEffectWipeLeft},
                {"wipe_right", Resources.PictureEffectWipeRight},
                {"wipe_down", Resources.PictureEffectWipeDown},
                {"split", Resources.PictureEffectSplit},
                {"zoom_out", Resources.PictureEffectZoomOut},
                {"fade", Resources.PictureEffectFade},
                {"blind", Resources.PictureEffectBlind},
                {"checker_wipe", Resources.PictureEffectCheckerWipe},
                {"slide_in", Resources.PictureEffectSlideIn},
                {"slide_out", Resources.PictureEffectSlideOut},
            };

            // These keys are inserted as explicit ColorSettings.Id values rather than left to the
            // table to assign, so the gaps in the sequence are stored exactly as listed.
            Dictionary<int, string> ColorTypes = new Dictionary<int, string>
            {
                {0, Resources.Color00},
                {1, Resources.Color01},
                {2, Resources.Color02},
                {3, Resources.Color03},
                {64, Resources.Color64},
                {65, Resources.Color65},
                {66, Resources.Color66},
                {67, Resources.Color67},
                {68, Resources.Color68},
                {70, Resources.Color70},
                {71, Resources.Color71},
                {72, Resources.Color72},
                {73, Resources.Color73},
                {74, Resources.Color74},
                {75, Resources.Color75},
                {76, Resources.Color76},
                {77, Resources.Color77},
                {78, Resources.Color78},
                {79, Resources.Color79},
                {80, Resources.Color80},

            };

            foreach (KeyValuePair<string, string> pictureType in pictureTypes)
            {
                // A null label becomes an empty string, and each single quote is doubled so the
                // text stays inside the SQL literal: a label it's is written as 'it''s'. Keys go
                // in unchanged, so a key must not contain a quote.
                sql.Add(string.Format("INSERT INTO PictureEffects(Name, Label) Values('{0}','{1}')", pictureType.Key, (pictureType.Value ?? string.Empty).Replace("'", "''")));
            }

            foreach (KeyValuePair<int, string> colorType in ColorTypes)
            {
                sql.Add(string.Format("INSERT INTO ColorSettings(Id,Label) Values({0},'{1}')", colorType.Key, (colorType.Value ?? string.Empty).Replace("'", "''")));
            }

            // Only DeviceName is supplied, with the same null and quote handling as the labels
            // above.
            sql.Add(string.Format("INSERT INTO Equipments(DeviceName) Values('{0}')", (Resources.DefaultProjectorName ?? string.Empty).Replace("'", "''")));

            return sql;
        }

        /// <summary>
        /// These deletes clear every row of both tables, not just the seeded ones; the Equipments
        /// row added by Up is not removed.
        /// </summary>
        public IList<string> Down()
        {
            IList<string> sql = new List<string>();
            sql.Add("DELETE FROM PictureEffects");
            sql.Add("DELETE FROM ColorSettings");

            return sql;
        }
    }
}
