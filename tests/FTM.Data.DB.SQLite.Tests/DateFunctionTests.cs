using System.IO;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    /// <summary>
    /// The date rules behind the fact sort keys, through the SQL functions a converter's connection has.
    /// </summary>
    public class DateFunctionTests
    {
        /// <summary>
        /// Each call builds a new file at format 20130717 with password 3. The query runs on a
        /// fresh connection, where the library's date functions are registered.
        /// </summary>
        private static string Evaluate(string sql)
        {
            var path = TreeFile.Create(Path.Combine(TreeFile.NewFolder(), "dates.ftm"), 20130717, TreeFile.Password(3), "SELECT 1");
            return TreeFile.Rows(path, TreeFile.Password(3), sql)[0];
        }

        /// <summary>
        /// Rows read "SORT1|SORT2|MODIFIER1|MODIFIER2|YEAR", and a NULL is an empty field. A
        /// missing day or month counts as 00, so "Mar 1850" gives 18500300. "Bet" without "and" and
        /// the 32nd day are both rejected.
        /// </summary>
        [Theory]
        [InlineData("'12 Mar 1850'", "18500312||0||1850")]
        [InlineData("'Mar 1850'", "18500300||0||1850")]
        [InlineData("'1850'", "18500000||0||1850")]
        [InlineData("'12 Mar'", "99990312||0||9999")]
        [InlineData("'Abt 1850'", "18500000||1||1850")]
        [InlineData("'Bef 12 Mar 1850'", "18500312||2||1850")]
        [InlineData("'aft Mar 1850'", "18500300||3||1850")]
        [InlineData("'Est 1850'", "18500000||4||1850")]
        [InlineData("'Cal 1850'", "18500000||5||1850")]
        [InlineData("'Bet 1850 and 3 Apr 1860'", "18500000|18600403|0|1|1850")]
        [InlineData("'From Mar 1850 to 1860'", "18500300|18600000|0|2|1850")]
        [InlineData("'no date here'", "99990000||0||9999")]
        [InlineData("'Bet 1850'", "99990000||0||9999")]
        [InlineData("'32 Mar 1850'", "99990000||0||9999")]
        [InlineData("''", "99991231||0||9999")]
        [InlineData("NULL", "99991231||0||9999")]
        public void DateTextsDecodeToSortKeysAndModifiers(string dateSql, string expected)
        {
            // Text that is no date sorts at the end of the year 9999; null or empty text after all dates.
            Assert.Equal(expected, Evaluate(
                $"SELECT SORT1_FROM_DATE({dateSql}), SORT2_FROM_DATE({dateSql}), MODIFIER1_FROM_DATE({dateSql}), MODIFIER2_FROM_DATE({dateSql}), YEAR_FROM_DATE({dateSql})"));
        }
    }
}
