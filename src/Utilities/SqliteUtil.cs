/*
 * Copies a SQLite database file through SQLite's online backup: both connections are opened, then
 * the main schema of the source is copied into main of the destination, with -1 pages meaning all
 * pages in one step.
 */
using System.Data.SQLite;

namespace SignageWin.Utilities
{
    class SqliteUtil
    {
        /// <summary>
        /// Databaseをバックアップする
        /// </summary>
        /// <param name="inFilePath">バックアップしたいDBのファイルパス</param>
        /// <param name="outFilePath">出力したいファイルパス</param>
        public static void DBBackup(string inFilePath, string outFilePath)
        {
            using (var conn = new SQLiteConnection("Data Source=" + inFilePath))
            using (var destinationDB = new SQLiteConnection("Data Source=" + outFilePath))
            {
                conn.Open();
                destinationDB.Open();
                conn.BackupDatabase(destinationDB, "main", "main", -1, null, -1);
                conn.Close();
                destinationDB.Close();
            }
        }
    }
}
