/*
 * Downgrades an SQLite tree file from format 20160921 back to 20160500, reversing
 * FileConverter20160500To20160921. Convert opens the file with Password7 and re-keys it to
 * Password6. It runs the main and sync downgrade scripts in one transaction, then drops every
 * PersonGroup table, optionally vacuums, and sets user_version to 20160500. No separate sync file
 * is read or deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using System.Data.SQLite;
using System.Data;
using FTM.Data.DB.SQLite.Properties;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20160921To20160500 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get
            {
                return new FileDescriptor(20160921, 0);
            }
        }

        public override FileDescriptor Target
        {
            get
            {
                return new FileDescriptor(20160500, 0);
            }
        }

        public override string ConverterPassword => Password7;

        public override void Convert(string filename)
        {
            using (SQLiteConnection newConnection = CreateSQLiteConnection(filename, ConverterPassword))
            {
                newConnection.Open();

                using (SQLiteCommand cmd = newConnection.CreateCommand())
                {
                    cmd.CommandText = String.Format("PRAGMA rekey = '{0:S}'", Password6);
                    cmd.ExecuteNonQuery();
                }

                var tr = newConnection.BeginTransaction();
                try
                {
                    using (var cmd = newConnection.CreateCommand())
                    {
                        cmd.Transaction = tr;
                        cmd.CommandText = Resources.SQL20160425To20160317;
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = newConnection.CreateCommand())
                    {
                        cmd.CommandText = Resources.SyncSQL20160425To20160317;
                        cmd.ExecuteNonQuery();
                    }

                    tr.Commit();

                    // Names are collected and the reader disposed before any DROP runs, so no
                    // statement is still reading sqlite_master while the schema changes. SQLite's
                    // LIKE ignores ASCII case, so a name such as personGroupX also matches.
                    List<string> groupTables = new List<string>();

                    using (SQLiteCommand cmd = newConnection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' and name LIKE 'PersonGroup%'";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                do
                                {
                                    groupTables.Add(reader.GetString(0));
                                } while (reader.Read());
                            }
                        }
                    }

                    using (SQLiteCommand cmd = newConnection.CreateCommand())
                    {
                        foreach (string groupTable in groupTables)
                        {
                            // Each name is wrapped in double quotes with embedded quotes doubled,
                            // the SQLite form for a quoted identifier; IF EXISTS makes a repeated
                            // name harmless.
                            cmd.CommandText = $"DROP TABLE IF EXISTS \"{groupTable.Replace("\"", "\"\"")}\";";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // VACUUM cannot run inside a transaction, hence it follows the commit; it runs
                    // only when IsLastConverter is set.
                    if (IsLastConverter)
                    {
                        using (SQLiteCommand cmd = newConnection.CreateCommand())
                        {
                            cmd.CommandText = "VACUUM";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    using (var cmd = newConnection.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA user_version = 20160500";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // Once the commit has happened, Rollback throws because no transaction is
                        // active. That error is dropped so the original exception is rethrown, and
                        // the committed downgrade and new key remain.
                        tr.Rollback();
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                finally
                {
                    tr.Dispose();
                }
            }
        }

        /// <summary>
        /// Same settings as the forward converter: with no pooling, disposing closes the file, and
        /// foreign keys are not enforced while the scripts run.
        /// </summary>
        private static SQLiteConnection CreateSQLiteConnection(string filename, string password)
        {
            var sb = new SQLiteConnectionStringBuilder
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                JournalMode = SQLiteJournalModeEnum.Memory,
                SyncMode = SynchronizationModes.Off,
                Pooling = false,
                Password = password,
                ForeignKeys = false,
                DateTimeKind = DateTimeKind.Utc,
                CollateSettings = NextDbUtil.GetCollateSettingsForConnectionString()
            };
            var connection = new SQLiteConnection(sb.ConnectionString);
            return connection;
        }
    }
}
