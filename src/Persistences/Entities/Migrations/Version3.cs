/*
 * Creates seven read-only views, one per content subtype, each joining the shared Contents row to
 * its subtype row on equal Id so callers read common and type-specific columns in a single query.
 * Every view starts with the same six Contents columns (Id, Name, Label, ScheduleId, Duration,
 * Thumbnail) and then adds the subtype's own columns. Down drops the same seven views by name.
 */
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    public class Version3 : IMigration
    {
        public IList<string> Up()
        {
            IList<string> sql = new List<string>();
            // The comma join with an equality WHERE acts as an inner join, so a Contents row with
            // no matching Audios row, or the reverse, does not appear in the view.
            sql.Add("CREATE VIEW [Audios_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[Audios].[FileName] AS [FileName],[Audios].[FileSize] AS [FileSize],[Audios].[CreatedAt] AS [CreatedAt],[Audios].[UpdatedAt] AS [UpdatedAt] FROM [Audios], [Contents] WHERE [Audios].[Id] = [Contents].[Id];");
            // Brightnesses contributes Original and Percentage; neither file nor timestamp columns
            // exist for this subtype.
            sql.Add("CREATE VIEW [Brightnesses_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[Brightnesses].[Original] AS [Original],[Brightnesses].[Percentage] AS [Percentage] FROM [Brightnesses], [Contents] WHERE [Brightnesses].[Id] = [Contents].[Id];");
            // Contents is listed first here and Lives second; join order does not change the
            // result, which still pairs rows on equal Id.
            sql.Add("CREATE VIEW [Lives_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[Lives].[LiveType] AS [LiveType],[Lives].[Original] AS [Original] FROM [Contents], [Lives] WHERE [Contents].[Id] = [Lives].[Id];");
            sql.Add("CREATE VIEW [PlayLists_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[PlayLists].[UpdatedAt] AS [UpdatedAt] FROM [Contents], [PlayLists] WHERE [Contents].[Id] = [PlayLists].[Id];");
            sql.Add("CREATE VIEW [Powers_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[Powers].[Original] AS [Original] FROM [Contents], [Powers] WHERE [Contents].[Id] = [Powers].[Id];");
            // Stills is the only view exposing both Original and the file and timestamp columns.
            sql.Add("CREATE VIEW [Stills_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[Stills].[Original] AS [Original],[Stills].[CreatedAt] AS [CreatedAt],[Stills].[UpdatedAt] AS [UpdatedAt],[Stills].[FileName] AS [FileName],[Stills].[FileSize] AS [FileSize] FROM [Contents], [Stills] WHERE [Contents].[Id] = [Stills].[Id];");
            sql.Add("CREATE VIEW [Videos_V] AS SELECT [Contents].[Id] AS [Id],[Contents].[Name] AS [Name],[Contents].[Label] AS [Label],[Contents].[ScheduleId] AS [ScheduleId],[Contents].[Duration] AS [Duration],[Contents].[Thumbnail] AS [Thumbnail],[Videos].[FileName] AS [FileName],[Videos].[FileSize] AS [FileSize],[Videos].[CreatedAt] AS [CreatedAt],[Videos].[UpdatedAt] AS [UpdatedAt] FROM [Contents], [Videos] WHERE [Contents].[Id] = [Videos].[Id];");
            return sql;
        }

        /// <summary>
        /// The views do not reference one another, so they can be dropped in any order; DROP VIEW
        /// without IF EXISTS raises an error if a view is already gone.
        /// </summary>
        public IList<string> Down()
        {
            IList<string> sql = new List<string>();
            sql.Add("DROP VIEW Audios_V");
            sql.Add("DROP VIEW Brightnesses_V");
            sql.Add("DROP VIEW Lives_V");
            sql.Add("DROP VIEW PlayLists_V");
            sql.Add("DROP VIEW Powers_V");
            sql.Add("DROP VIEW Stills_V");
            sql.Add("DROP VIEW Videos_V");

            return sql;
        }
    }
}
