/*
 * Upgrades from 20170913 straight to 20190614 by running four step converters in sequence. All
 * four use the one connection and transaction passed to ConvertInternal, so their changes share
 * that transaction.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.NextDB.Converters;

namespace FTM.Data.DB.SQLite
{
   public class FileConverter20170913To20190614 : SqLiteSourceFileConverterBase
   {
      protected override int CountOfSyncTables
      {
         get
         {
            return 15;
         }
      }

      /// <summary>
      /// Steps run in list order, following the version chain 20170913, 20180117, 20180213,
      /// 20190522, 20190614. Only the two middle steps set IsPartOfCompound.
      /// </summary>
      private readonly IEnumerable<SqLiteSourceFileConverterBase> _converters = new List<SqLiteSourceFileConverterBase>
      {
         new FileConverter20170913To20180117(),
         new FileConverter20180117To20180213
         {
            IsPartOfCompound = true
         },
         new FileConverter20180213To20190522
         {
            IsPartOfCompound = true
         },
         new FileConverter20190522To20190614()
      };
      
      public FileConverter20170913To20190614()
      {
         OldVersion = 20170913;
         NewVersion = 20190614;         
      }

      public override void ConvertInternal(SQLiteTransaction transaction, SQLiteConnection connection)
      {
         foreach (var converter in _converters)
         {
            // Copied before each call so every step sees the same source file as this compound
            // converter.
            converter.SourceFilename = SourceFilename;
            converter.ConvertInternal(transaction, connection);
         }
      }
   }
}
