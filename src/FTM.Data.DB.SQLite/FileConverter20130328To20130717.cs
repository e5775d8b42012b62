namespace FTM.Data.DB.SQLite
{
    using Data.NextDB.Converters;
    using System.Data.SQLite;
    using FTM.Data.NextDB;

    /// <summary>
    /// Implements the <see cref="SQLiteSourceFileConverter"/> for converting files from version 20130328 to version 20130717.
    /// </summary>
    public class FileConverter20130328To20130717 : SQLiteSourceFileConverter
    {
        /// <summary>
        /// Gets the source file descriptor.
        /// </summary>
        /// <value>The source file descriptor.</value>
        public override FileDescriptor Source
        {
            // The version a file is expected to be at before Convert runs.
            get
            {
                return new FileDescriptor(20130328);
            }
        }

        /// <summary>
        /// Gets the target file descriptor.
        /// </summary>
        /// <value>The target file descriptor.</value>
        public override FileDescriptor Target
        {
            get
            {
                // FileConverter20130429To20130717 has the same target, so both source versions end
                // at one schema version.
                return new FileDescriptor(20130717);
            }
        }

        /// <summary>
        /// Gets the password used by the <see cref="SQLiteSourceFileConverter"/>. Use this if you need to
        /// supply the password in the by the converter after the file has been opened.
        /// </summary>
        /// <value><c>null</c> if no password is to be used, otherwise you can supply a string that will be used instead.</value>
        /// <remarks>This property is mandatory if the underlying database needs conversion. For some SQLite files
        /// the password needs to be altered when the converter starts.</remarks>
        public override string ConverterPassword
        {
            get
            {
                // Key used to open the file. This step leaves it unchanged.
                return Password3;
            }
        }

        /// <summary>
        /// Performs the conversion on <paramref name="filename" />.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public override void Convert(string filename)
        {
            using (SQLiteConnection cnn = CreateSQLiteConnection(filename, this.ConverterPassword))
            {
                cnn.Open();

                // All changes come from the resource script and commit together. If it throws
                // before Commit, disposing the connection discards the work and the file stays at
                // 20130328.
                var transaction = cnn.BeginTransaction();
                using (SQLiteCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = Properties.Resources.SQL20130328To20130717;
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();

                using (SQLiteCommand cmd = cnn.CreateCommand())
                {
                    // Stamped only after a successful commit, as a statement of its own outside
                    // the transaction.
                    cmd.CommandText = @"PRAGMA user_version = 20130717";
                    cmd.ExecuteNonQuery();
                }

                cnn.Close();
            }
        }

        /// <summary>
        /// Creates the <see cref="SQLiteConnection" /> needed to read/update a database.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="password">The password.</param>
        /// <returns>SQLiteConnection.</returns>
        private static SQLiteConnection CreateSQLiteConnection(string filename, string password)
        {
            // With pooling off, the file is freed on dispose. The journal stays in memory, and
            // foreign-key enforcement is off while the script runs.
            var csb = new SQLiteConnectionStringBuilder
            {
                DataSource = NextDbUtil.PrepareDataSourceFilePath(filename),
                JournalMode = SQLiteJournalModeEnum.Memory,
                SyncMode = SynchronizationModes.Normal,
                Pooling = false,
                Password = password,
                ForeignKeys = false,
                DateTimeKind = System.DateTimeKind.Utc,
            };
            return new SQLiteConnection(csb.ConnectionString);
        }
    }
}
