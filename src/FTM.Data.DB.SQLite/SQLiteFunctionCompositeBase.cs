/*
 * Base class for scalar SQL functions that pull one numeric field out of an underscore-separated
 * composite id. Subclasses override Invoke and call GetItemFromComposite with the zero-based index
 * of the field they need.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    public class SQLiteFunctionCompositeBase : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            throw new NotImplementedException("Base class. Should be implemented in childs");
        }

        protected long? GetItemFromComposite(string compositeText, int itemIndex)
        {
            long? item = null;
            if (string.IsNullOrWhiteSpace(compositeText))
                return null;
            string[] parts = compositeText.Split('_');
            long value;
            // For example, "12_34_56" with index 1 gives 34. An index past the end or a
            // non-numeric part gives null.
            if (parts.Length > itemIndex && long.TryParse(parts[itemIndex], out value))
                item = value;
            return item;
        }
    }
}
