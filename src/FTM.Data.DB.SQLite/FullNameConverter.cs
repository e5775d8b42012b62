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
            if (args == null || args.Length != 1 || !(args[0] is string))
            {
                return null;
            }

            var value = args[0].ToString();
            var converted = new StringBuilder();

            var split = value.Split(new [] { '/' });
            if (split.Length != 3) return value;

            var firstName = split[0].Trim();
            var middleName = split[1].Trim();
            var surname = split[2].Trim();

            if (firstName.Length > 0)
                converted.Append(firstName);

            if (middleName.Length > 0)
            {
                if (converted.Length > 0)
                {
                    converted.Append(' ');
                }
                converted.Append(middleName);
            }

            if (surname.Length > 0)
            {
                if (converted.Length > 0)
                {
                    converted.Append(' ');
                }
                converted.Append(surname);
            }

            return converted.ToString();
        }
    }
}
