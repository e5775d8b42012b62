/*
 * Upgrades from 20170913 to 20180117 by running one resource SQL script on the connection and
 * transaction passed to ConvertInternal. The constructor only records the two version numbers.
 */
using System.Data.SQLite;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20170913To20180117 : SqLiteSourceFileConverterBase
    {
        protected override int CountOfSyncTables
        {
            get { return 15; }
        }

        public FileConverter20170913To20180117()
        {
            OldVersion = 20170913;
            NewVersion = 20180117;
        }

        /// <summary>
        /// The command joins the caller's transaction, so committing or rolling back is left to the
        /// caller.
        /// </summary>
        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var commandUpdate = connection.CreateCommand())
            {
                commandUpdate.Transaction = transaction;
                commandUpdate.CommandText = Properties.Resources.SQL20170913To20180117;
                commandUpdate.ExecuteNonQuery();
            }
        }

    }
}
