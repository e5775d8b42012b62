/*
 * Registers MODIFIER1_FROM_DATE, a one-argument scalar SQL function that returns an integer
 * modifier for a stored date text. Non-text arguments are turned into text first. Empty text and
 * dates without a year give 0, and a wrong argument count gives NULL.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;

    [SQLiteFunction(Name = "MODIFIER1_FROM_DATE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class Modifier1FromDateConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
            {
                return null;
            }

            var result = 0;
            var date = args[0]?.ToString();
            if (!string.IsNullOrEmpty(date))
            {
                // Only a date that decodes with a year gets a modifier, so a date with just a day
                // and month falls back to 0, the same as empty input.
                if (date.DecodeDate().Year != null)
                {
                    result = date.GetDateModifier1();
                }
                else
                {
                    result = 0;
                }
            }
            else
            {
                result = 0;
            }

            return result;
        }
    }
}
