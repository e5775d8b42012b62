/*
 * Upgrades a database file from 20170413 to 20170505 in place. All repair scripts are project
 * resources and run inside one transaction on a single connection. First comes a citation script,
 * then three sync-table scripts that each run only when their table exists, then the relationship
 * and multiple-marriage-fact fixes. After the commit the file is optionally compacted, and the new
 * user_version is written last, so the version changes only once every earlier step has succeeded.
 * On failure the transaction is rolled back where possible and the exception is rethrown.
 */
using System;
using System.Data.SQLite;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using FTM.Shared;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20170413To20170505 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get { return new FileDescriptor(20170413, 0); }
        }

        public override FileDescriptor Target
        {
            get { return new FileDescriptor(20170505, 0); }
        }

        public override string ConverterPassword
        {
            get { return Password7; }
        }

        public override void Convert(string filename)
        {
            using (var connSource = CreateSQLiteConnection(filename, ConverterPassword))
            {
                connSource.Open();
                // Every data-changing command below is attached to this transaction, so either all
                // scripts apply or none do.
                var transaction = connSource.BeginTransaction();

                try
                {
                    using (var commandFixCitation = connSource.CreateCommand())
                    {
                        commandFixCitation.Transaction = transaction;
                        commandFixCitation.CommandText = Properties.Resources.SQL20170413To20170505;
                        commandFixCitation.ExecuteNonQuery();
                    }

                    // Table checks use the helper on the 20160921-to-20170413 converter. A file
                    // without a given sync table skips that script; for example, a file with
                    // Sync_State but no Sync_Artifact runs only the MaxID script of the first two.
                    if (FileConverter20160921To20170413.IsTableExist(connSource, "Sync_State"))
                    {
                        using (var commandFixSync = connSource.CreateCommand())
                        {
                            commandFixSync.Transaction = transaction;
                            commandFixSync.CommandText = Properties.Resources.SQL20170413To20170505_MaxID;
                            commandFixSync.ExecuteNonQuery();
                        }
                    }

                    if (FileConverter20160921To20170413.IsTableExist(connSource, "Sync_Artifact"))
                    {
                        using (var commandFixSync = connSource.CreateCommand())
                        {
                            commandFixSync.Transaction = transaction;
                            commandFixSync.CommandText = Properties.Resources.SQL20170413To20170505_Sync;
                            commandFixSync.ExecuteNonQuery();
                        }
                    }

                    if (FileConverter20160921To20170413.IsTableExist(connSource, "Sync_CitationReference"))
                    {
                        using (var commandFixSync = connSource.CreateCommand())
                        {
                            commandFixSync.Transaction = transaction;
                            commandFixSync.CommandText = Properties.Resources.FixCitationReferences;
                            commandFixSync.ExecuteNonQuery();
                        }
                    }

                    // Runs for every file, whichever sync tables exist.
                    using (var commandFixRelationships = connSource.CreateCommand())
                    {
                        commandFixRelationships.Transaction = transaction;
                        commandFixRelationships.CommandText = Properties.Resources.FixRelationships;
                        commandFixRelationships.ExecuteNonQuery();
                    }

                    using (var commandFixMarriageFacts = connSource.CreateCommand())
                    {
                        commandFixMarriageFacts.Transaction = transaction;
                        commandFixMarriageFacts.CommandText = Properties.Resources.FixMultipleMarriageFacts;
                        commandFixMarriageFacts.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    // VACUUM rebuilds the whole file and SQLite refuses it inside a transaction,
                    // so it runs after Commit and only when IsLastConverter is set.
                    if (IsLastConverter)
                    {
                        using (var commandVacuum = connSource.CreateCommand())
                        {
                            commandVacuum.CommandText = "VACUUM";
                            commandVacuum.ExecuteNonQuery();
                        }
                    }

                    // Update user version number
                    using (var commandUserVersion = connSource.CreateCommand())
                    {
                        // Set outside the transaction as the final step; a failure before this
                        // line leaves the file reporting 20170413.
                        commandUserVersion.CommandText = @"PRAGMA user_version = 20170505";
                        commandUserVersion.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // If the failure came after Commit, the transaction has already ended, so
                        // an error from this Rollback is swallowed and the original exception is
                        // rethrown instead.
                        transaction.Rollback();
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    throw;
                }
                finally
                {
                    // Disposed on every path: after a commit, after a rollback, or after a failed
                    // rollback.
                    transaction.Dispose();
                }
            }
        }

        /// <summary>
        /// Same settings as the other converters: in-memory journal, no disk sync, no pooling, no
        /// foreign-key checks, and dates handled as UTC.
        /// </summary>
        private static SQLiteConnection CreateSQLiteConnection(string filename, string password)
        {
            var stringBuilder = new SQLiteConnectionStringBuilder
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

            var connection = new SQLiteConnection(stringBuilder.ConnectionString);

            return connection;
        }
    }
}
