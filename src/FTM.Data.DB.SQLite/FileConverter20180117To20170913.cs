/*
 * Downgrades from 20180117 to 20170913 by running one resource SQL script inside the transaction
 * passed to ConvertInternal. It matches the 20170913-to-20180117 converter, with the version
 * numbers swapped and a different script.
 */
using System.Data.SQLite;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20180117To20170913 : SqLiteSourceFileConverterBase
    {
        protected override int CountOfSyncTables
        {
            get { return 15; }
        }

        public FileConverter20180117To20170913()
        {
            OldVersion = 20180117;
            NewVersion = 20170913;
        }

        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            using (var commandUpdate = connection.CreateCommand())
            {
                commandUpdate.Transaction = transaction;
                commandUpdate.CommandText = Properties.Resources.SQL20180117To20170913;
                commandUpdate.ExecuteNonQuery();
            }
        }
    }
}
