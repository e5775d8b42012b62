/*
 * Registers the scalar SQL function PERSON_GIVEN_NAME_CONVERT, which returns the trimmed text
 * before the first slash. For example, "John /Smith/" becomes "John".
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(Name = "PERSON_GIVEN_NAME_CONVERT", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class GivenNameConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1 || !(args[0] is string))
            {
                return null;
            }

            var value = args[0].ToString();
            var split = value.Split(new [] { '/' });
            // Unlike the full-name function, text with no slash yields null rather than the input.
            if (split.Length < 2) return null;
            return split[0].Trim();
        }
    }
}
