using System;
using System.Data.SQLite;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20170913To20170505 : SQLiteSourceFileConverter
    {
        public override FileDescriptor Source
        {
            get { return new FileDescriptor(20170913, 0); }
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
                var transaction = connSource.BeginTransaction();

                try
                {
                    transaction.Commit();

                    // Update user version number
                    using (var commandUserVersion = connSource.CreateCommand())
                    {
                        // Target's version is written last, and data changed by the 20170913
                        // upgrade, including rebuilt thumbnails, is kept as it is.
                        commandUserVersion.CommandText = @"PRAGMA user_version = " + Target.FileVersion;
                        commandUserVersion.ExecuteNonQuery();
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // This is reached after Commit has already ended the transaction, so an
                        // error here is ignored and the original exception is rethrown.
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
                    transaction.Dispose();
                }
            }
        }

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
