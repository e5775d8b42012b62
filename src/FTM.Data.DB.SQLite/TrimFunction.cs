/*
 * Registers TRIM_UNICODE, which strips leading and trailing white space from its text argument.
 * String.Trim removes all Unicode white space characters, and a non-text argument gives NULL.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;

    [SQLiteFunction(Name = "TRIM_UNICODE", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class TrimFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1 || (!(args[0] is string)))
            {
                return null;
            }

            return args[0].ToString().Trim();
        }
    }
}
