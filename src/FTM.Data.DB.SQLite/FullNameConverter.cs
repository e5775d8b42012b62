/*
 * Registers the scalar SQL function PERSON_FULL_NAME_CONVERT, which turns a slash-delimited
 * "given/family/suffix" name into space-separated words and skips empty parts. For example, " John
 * / Smith / Jr " becomes "John Smith Jr".
 */
using System;
using System.Data.SQLite;
using System.Text;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(Name = "PERSON_FULL_NAME_CONVERT", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class FullNameConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // A wrong argument count or a non-string value, including SQL NULL, yields null.
            if (args == null || args.Length != 1 || !(args[0] is string))
            {
                return null;
            }

            var value = args[0].ToString();
            var converted = new StringBuilder();

            var split = value.Split(new [] { '/' });
            // Text without exactly two slashes is returned unchanged, e.g. "John Smith" or "a/b".
            if (split.Length != 3) return value;

            var givenName = split[0].Trim();
            var familyName = split[1].Trim();
            var suffix = split[2].Trim();

            if (givenName.Length > 0)
                converted.Append(givenName);

            if (familyName.Length > 0)
            {
                // The separator is added only after earlier text, so "/Smith/" gives "Smith" with
                // no leading space.
                if (converted.Length > 0)
                {
                    converted.Append(' ');
                }
                converted.Append(familyName);
            }

            if (suffix.Length > 0)
            {
                if (converted.Length > 0)
                {
                    converted.Append(' ');
                }
                converted.Append(suffix);
            }

            return converted.ToString();
        }
    }
}
