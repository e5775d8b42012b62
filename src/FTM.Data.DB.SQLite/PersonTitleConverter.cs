/*
 * Registers PERSON_TITLE_CONVERT, which reorders a slash-delimited name text into surname-first
 * form.
 */
namespace FTM.Data.DB.SQLite
{
    using System;
    using System.Data.SQLite;
    using System.Text;

    [SQLiteFunction(Name = "PERSON_TITLE_CONVERT", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class PersonTitleConverter : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1 || (!(args[0] is string)))
            {
                return null;
            }

            var result = args[0].ToString();
            var sb = new StringBuilder();
            var items = result.Split(new[] {'/'});
            // Only text that splits into exactly three parts with a non-blank middle part is
            // reordered. Any other text comes back unchanged.
            if (items.Length != 3)
            {
                return result;
            }

            if (items[1].Trim().Length == 0)
            {
                return result;
            }

            // Builds "middle, first last". For example, "John /Smith/ Jr" becomes "Smith, John
            // Jr".
            sb.Append(items[1].Trim());
            sb.Append(", ");
            sb.Append(items[0].Trim());
            sb.Append(' ');
            sb.Append(items[2].Trim());

            return sb.ToString();
        }
    }
}
