/*
 * Downgrades a file from 20190614 to 20170913 by running four single-step converters in list order
 * on the same connection and transaction. Each step receives this converter's SourceFilename
 * first.
 */
using System.Collections.Generic;
using System.Data.SQLite;

// ReSharper disable once IdentifierTypo

namespace FTM.Data.DB.SQLite
{
    public class FileConverter20190614To20170913 : SqLiteSourceFileConverterBase
    {
        /// <summary>
        /// The order is the execution order, and each step starts from the format the previous one
        /// produced.
        /// </summary>
        private readonly IEnumerable<SqLiteSourceFileConverterBase> _converters = new List<SqLiteSourceFileConverterBase>
        {
            new FileConverter20190614To20190522(),
            new FileConverter20190522To20180213 {IsPartOfCompound = true},
            new FileConverter20180213To20180117(),
            new FileConverter20180117To20170913()
        };

        protected override int CountOfSyncTables => 15;

        public FileConverter20190614To20170913()
        {
            OldVersion = 20190614;
            NewVersion = 20170913;
        }
        public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
        {
            foreach (var converter in _converters)
            {
                // Each step is a separate instance, so the file name must be copied before every
                // call.
                converter.SourceFilename = SourceFilename;
                converter.ConvertInternal(transaction, connection);
            }
        }
    }
}
