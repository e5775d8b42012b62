/*
 * Registers PERSON_NAME_SUFFIX_CONVERT, which returns the trimmed third slash-separated part of a
 * name text. For example, "John /Smith/ Jr" gives "Jr", and text with fewer than three parts gives
 * NULL.
 */
namespace FTM.Data.DB.SQLite
{
    using System.Data.SQLite;

    [SQLiteFunction(Name = "PERSON_NAME_SUFFIX_CONVERT", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class NameSuffixConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1 || (!(args[0] is string)))
            {
                return null;
            }

            var items = args[0].ToString().Split('/');
            return items.Length > 2 ? items[2].Trim() : null;
        }
    }
}
