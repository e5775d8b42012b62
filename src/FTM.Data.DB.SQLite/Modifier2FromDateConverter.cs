/*
 * Registers MODIFIER2_FROM_DATE, a scalar SQL function that returns the second modifier only for
 * dates that decode to a DateRange. Single dates and non-text arguments give SQL NULL.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;
    using MyFamily.Shared;
    using MyFamily.Shared.Interfaces;

    [SQLiteFunction(Name = "MODIFIER2_FROM_DATE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class Modifier2FromDateConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1 || (!(args[0] is string)))
            {
                return null;
            }

            var date = args[0].ToString();
            int? result = null;
            // The as cast yields null for any decoded date that is not a range, which leaves
            // result null.
            DateRange dateRange = date.DecodeDate() as DateRange;
            if (dateRange != null)
            {
                result = date.GetDateModifier2();
            }

            return result;
        }
    }
}
