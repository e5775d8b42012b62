/*
 * Registers YEAR_FROM_DATE, which returns the year of a decoded date text. A NULL or non-text
 * argument, an undecodable date, or a date without a year all give SDNDate.MaxYear, while a wrong
 * argument count gives NULL.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;
    using MyFamily.Shared;

    [SQLiteFunction(Name = "YEAR_FROM_DATE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class YearFromDate : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
            {
                return null;
            }

            var date = args[0] as string;
            if (date == null)
            {
                return SDNDate.MaxYear;
            }

            var parsedDate = date.DecodeDate();
            if (parsedDate == null)
            {
                return SDNDate.MaxYear;
            }

            var year = parsedDate.Year;
            return year ?? SDNDate.MaxYear;
        }
    }
}
