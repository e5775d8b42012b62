/*
 * Registers SORT2_FROM_DATE, which returns the sort key of the end point of a date range. Dates
 * that do not decode to a DateRange, including single dates, give SQL NULL.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;
    using MyFamily.Shared;

    [SQLiteFunction(Name = "SORT2_FROM_DATE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class Sort2FromDateConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
            {
                return null;
            }

            var date = args[0]?.ToString();
            uint? result = null;
            DateRange dateRange = date.DecodeDate() as DateRange;
            if (dateRange != null)
            {
                result = dateRange.End.SortDate;
            }

            return result;
        }
    }
}
