/*
 * Version 0 of the schema: Up creates only the SchemaInfoes table in which Migration records each
 * applied version, and Down drops it. It runs first on a new database file, before any insert into
 * SchemaInfoes.
 */
using System;
using System.Collections.Generic;

namespace SignageWin.Persistences.Entities.Migrations
{
    /// <summary>
    /// 初期Version（内部バージョン 0）
    /// </summary>
    public class InitialVersion : IMigration
    {
        /// <summary>
        /// Upメソッド
        /// </summary>
        /// <returns>SQL文のコレクション</returns>
        public IList<string> Up()
        {
            IList<string> list = new List<string> { };
            // AUTOINCREMENT gives each recorded step a rising Id, which is what the
            // current-version query relies on to find the last step.
            list.Add("CREATE TABLE SchemaInfoes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Version INTEGER, UpdatedBy Text)");

            return list;
        }

        /// <summary>
        /// Downメソッド
        /// </summary>
        /// <returns>SQL文のコレクション</returns>
        public IList<string> Down()
        {

            IList<string> list = new List<string> { };
            list.Add("DROP TABLE SchemaInfoes");

            return list;
        }
    }
}
