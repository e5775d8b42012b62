/*
 * Registers SORT1_FROM_DATE, which maps a date text to its numeric SortDate key. Text that does
 * not decode falls back to the encoded value for 31 December of SDNDate.MaxYear.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;
    using MyFamily.Shared;

    [SQLiteFunction(Name = "SORT1_FROM_DATE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class Sort1FromDateConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
            {
                return null;
            }

            var date = args[0]?.ToString();
            uint? result = null;
            var parsedDate = date.DecodeDate();
            if (parsedDate != null)
            {
                // A date without a year keeps its month and day but is re-encoded with MaxYear as
                // its year before its sort key is taken.
                if (parsedDate.Year == null)
                {
                    parsedDate = Date.CreateInstance(SDNDate.Encode(SDNDate.MaxYear, parsedDate.Month, parsedDate.Day));
                }

                result = parsedDate.SortDate;
            }

            // A null result, from input that did not decode, is replaced by the fixed MaxYear
            // end-of-year value, so the function never returns NULL once the argument count is
            // right.
            return result ?? SDNDate.Encode(SDNDate.MaxYear, 12, 31);
        }
    }
}
