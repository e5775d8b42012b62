using System;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// Unboxes an integer of any width, as SQLite hands back Int32 or Int64 for the same column.
    /// </summary>
    public static class IntegralUnboxing
    {
        public static int ToInt32(object value)
        {
            return Convert.ToInt32(value);
        }

        public static long ToInt64(object value)
        {
            return Convert.ToInt64(value);
        }
    }
}
