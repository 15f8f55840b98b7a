/*
 * Brings a SQLite database file to a requested schema version by running versioned SQL scripts one
 * step at a time. Each IMigration in Versions supplies Up and Down statement lists. Execute reads
 * the current version from the last SchemaInfoes row, then walks up calling Up for each next
 * version or down calling Down for each current version. After every step it appends a new
 * SchemaInfoes row. Each step runs in its own transaction, so an interrupted run stops on a whole
 * version.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using SignageWin.Persistences.Entities.Migrations;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// マイグレイ処理を行うクラスです。
    /// </summary>
    /// <remarks>
    /// DBのスキーマバージョンが異なる場合にコードでスキーマ変更をするクラスです。<br></br>
    /// Upメソッドの引数に渡されたファイルが存在しない場合は、新規にSQLiteを作成し、スキーマバージョンを更新します。
    /// </remarks>
    public class Migration
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = 
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// バージョンの辞書一覧
        /// </summary>
        public Dictionary<int, IMigration> Versions { get; set; }

        /// <summary>
        /// 強制マイグレーション
        /// </summary>
        public bool Force { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_force">強制マイグレーション</param>
        public Migration(bool _force = true)
        {
            // Keys 0 to 9 must be consecutive, because Execute moves the version by one and
            // indexes the dictionary directly; a target above 9 makes the upward loop look up a
            // missing key and throw KeyNotFoundException.
            Versions = new Dictionary<int, IMigration>();
            Versions.Add(0, new InitialVersion { });
            Versions.Add(1, new Version1 { });
            Versions.Add(2, new Version2 { });
            Versions.Add(3, new Version3 { });
            Versions.Add(4, new Version4 { });
            Versions.Add(5, new Version5 { });
            Versions.Add(6, new Version6 { });
            Versions.Add(7, new Version7 { });
            Versions.Add(8, new Version8 { });
            Versions.Add(9, new Version9 { });

            // Force defaults to true, so statement errors are tolerated unless a caller passes
            // false.
            Force = _force;
        }

        /// <summary>
        /// マイグレーションの実行
        /// </summary>
        /// <param name="filePath">DBファイルパス</param>
        /// <param name="Targetversion">targetバージョン</param>
        public void Execute(string filePath, int Targetversion)
        {
            logger.InfoFormat("DB File({0}) migrattion check. ", filePath);

            //DBファイルが存在しない場合は新規作成
            var currentVersion = 0;
            if (!File.Exists(filePath))
            {
                logger.Info("DB is not exists.");
                SQLiteConnection.CreateFile(filePath);

                // -1 makes the upward loop start with version 0, whose script creates SchemaInfoes
                // itself; reading the version from the empty new file would fail because that
                // table does not exist yet.
                currentVersion = -1;
            }

            //DB接続用文字列の作成
            var cnsb = new SQLiteConnectionStringBuilder();
            // Only the data source is set; all other connection settings keep the SQLite defaults.
            cnsb.DataSource = filePath;

            using (var cn = new SQLiteConnection(cnsb.ToString()))
            {
                cn.Open();

                SQLiteCommand sql = null;

                // For an existing file the version comes from SchemaInfoes; a file whose
                // SchemaInfoes has no rows yields -1 and is migrated like a new one.
                if (currentVersion > -1)
                {
                    //現在のバージョンの取得
                    currentVersion = this.GetCurrentSchemaVersion(cn);
                    logger.DebugFormat("DB schema version: {0}", currentVersion);
                }

                // 指定されたバージョンのスキーマにアップグレード、あるいは、ダウングレードする
                logger.InfoFormat("DB Schema migrate from {0} to {1}.", currentVersion, Targetversion);
                // Equal versions fall into the else branch, whose loop condition is false at once,
                // so nothing runs.
                if (currentVersion < Targetversion)
                {
                    // アップグレード
                    while (currentVersion < Targetversion)
                    {
                        // The counter is raised before the lookup, so each pass applies the script
                        // of the version being reached: going from 2 to 4 runs Version3.Up, then
                        // Version4.Up.
                        currentVersion++;
                        var version = this.Versions[currentVersion];

                        // One transaction per version keeps that version's statements and its
                        // SchemaInfoes row together; an exception disposes it uncommitted, rolling
                        // back only this version while earlier ones stay committed.
                        using (var tr = cn.BeginTransaction())
                        {
                            foreach (var q in version.Up())
                            {
                                // EXIST時に例外発生するのでCreateの時はExists確認して処理をする
                                try
                                {
                                    logger.DebugFormat("query: {0}", q);
                                    sql = new SQLiteCommand(q, cn);
                                    sql.ExecuteNonQuery();
                                }
                                catch (SQLiteException e)
                                {
                                    logger.Warn(e);
                                    // With Force on, a failing statement such as creating a table
                                    // that already exists is logged and skipped, and the rest of
                                    // the version still runs; with Force off the exception leaves
                                    // Execute and this version is rolled back.
                                    if (!Force) throw;
                                }
                            }

                            logger.InfoFormat("version {0} migration complete.", currentVersion);

                            //バージョン番号の変更
                            sql = new SQLiteCommand(
                                string.Format("INSERT INTO SchemaInfoes(Version,UpdatedBy) values({0},datetime('now'))", currentVersion), 
                                cn);
                            // The new version is recorded by inserting a row, not updating one;
                            // GetCurrentSchemaVersion reads the row with the highest Id, so every
                            // step stays in the table as history.
                            sql.ExecuteNonQuery();

                            tr.Commit();
                        }
                    }
                }
                else
                {
                    // Going down runs Down of the current version and only then lowers the
                    // counter: going from 4 to 2 runs Version4.Down, then Version3.Down, recording
                    // 3 and then 2.
                    while (Targetversion < currentVersion)
                    {
                        var version = this.Versions[currentVersion];

                        using (var tr = cn.BeginTransaction())
                        {
                            foreach (var q in version.Down())
                            {
                                // 存在確認しない場合は例外をスルーしている
                                try
                                {
                                    logger.DebugFormat("query: {0}", q);
                                    sql = new SQLiteCommand(q, cn);
                                    sql.ExecuteNonQuery();
                                }
                                catch (SQLiteException)
                                {
                                    // On the downward path a failing statement is skipped without
                                    // logging when Force is on.
                                    if (!Force) throw;
                                }
                            }

                            currentVersion--;
                            logger.InfoFormat("version {0} migration complete.", currentVersion);

                            //バージョン番号の変更
                            sql = new SQLiteCommand(
                                string.Format("INSERT INTO SchemaInfoes(Version,UpdatedBy) values({0},datetime('now'))", currentVersion),
                                cn);
                            sql.ExecuteNonQuery();
                            tr.Commit();
                        }
                    }
                }

                cn.Close();
            }
        }

        /// <summary>
        /// 現在のスキーマバージョンを取得します
        /// </summary>
        /// <param name="cn">DB接続情報</param>
        /// <returns>スキーマバージョン番号</returns>
        private int GetCurrentSchemaVersion(SQLiteConnection cn)
        {
            // Takes the Version of the row with the largest Id, which is the last step recorded
            // and not the largest version number; after moving down from 4 to 2 the last row says
            // 2.
            SQLiteCommand sql = new SQLiteCommand(
                "SELECT Version as CurrentVersion FROM SchemaInfoes where Id = (select Max(Id) from SchemaInfoes)",
                cn);
            // -1 remains when the table has no rows; Id is the primary key, so Max(Id) matches at
            // most one row and the loop reads at most once.
            Int32 iCurrentVersion = -1;

            using (var dr = sql.ExecuteReader())
            {
                while (dr.Read())
                {
                    iCurrentVersion = Int32.Parse(dr["CurrentVersion"].ToString());
                }
            }

            return iCurrentVersion;
        }
    }
}
