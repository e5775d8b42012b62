/*
 * Registers SYNC_RELATIONSHIP_OWNERID_FROM_FTMID, which returns the fourth underscore-separated
 * number of a composite id. For example, "1_2_3_4" gives 4. Unlike its sibling functions, a
 * missing or unparsable part gives SQL NULL, not 0.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;

    [SQLiteFunction(Name = "SYNC_RELATIONSHIP_OWNERID_FROM_FTMID", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SyncRelationshipOwnerIdFromFtmId : SQLiteFunctionCompositeBase
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
            {
                return null;
            }

            var compositeText = args[0] as string;
            return string.IsNullOrWhiteSpace(compositeText) ? null : (object) GetItemFromComposite(compositeText, 3);
        }
    }
}
