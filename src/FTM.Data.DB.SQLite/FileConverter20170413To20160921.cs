/*
 * Downgrades a database file from format 20170413 to 20160921 in place. It opens the file with the
 * converter password, writes the older version into SQLite's user_version, then blanks every
 * Note.Category that holds '2'. Both statements run on one connection with no explicit
 * transaction, so each commits as it executes.
 */
using System;
using System.Data.SQLite;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20170413To20160921 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get { return new FileDescriptor(20170413, 0); }
        }

        public override FileDescriptor Target
        {
            get { return new FileDescriptor(20160921, 0); }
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

                try
                {
                    // Update user version number
                    using (var commandUserVersion = connSource.CreateCommand())
                    {
                        // The version is written first, so if the update below throws, the file
                        // already reports 20160921.
                        commandUserVersion.CommandText = @"PRAGMA user_version = 20160921";
                        commandUserVersion.ExecuteNonQuery();
                    }

                    // Unset Note.Category if value had been set to 2
                    using (var commandUpdateNote = connSource.CreateCommand())
                    {
                        // Category is compared as the text '2'; rows holding any other value,
                        // including NULL, are left unchanged.
                        commandUpdateNote.CommandText = "UPDATE Note Set Category = '' WHERE Category = '2'";
                        commandUpdateNote.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        private static SQLiteConnection CreateSQLiteConnection(string filename, string password)
        {
            // The connection is set up for a one-off bulk rewrite: the rollback journal stays in
            // memory, writes are not synced to disk, pooling is off so disposing the connection
            // releases the file, and foreign keys are not enforced while rows change.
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
