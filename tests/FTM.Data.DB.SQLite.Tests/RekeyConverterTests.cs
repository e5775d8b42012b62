/*
 * Runs each password-changing converter on its own against a small tree at its source version. It
 * then checks that the old password no longer opens the file, that the Person rows read the same
 * under the new password, and that user_version holds the target version.
 */
using System.Collections.Generic;
using FTM.Data.NextDB.Converters;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class RekeyConverterTests
    {
        /// <summary>
        /// Each case is a converter with the numbers of its source and target passwords for
        /// TreeFile.Password; the last three cases run the first three backwards, for example 4
        /// back to 3.
        /// </summary>
        public static IEnumerable<object[]> Converters()
        {
            yield return new object[] { new FileConverter20140204To20160222(), 3, 4 };
            yield return new object[] { new FileConverter20160222To20160317(), 4, 5 };
            yield return new object[] { new FileConverter20160317To20160500(), 5, 6 };
            yield return new object[] { new FileConverter20160500To20160317(), 6, 5 };
            yield return new object[] { new FileConverter20160317To20160222(), 5, 4 };
            yield return new object[] { new FileConverter20160222To20140204(), 4, 3 };
        }

        [Theory]
        [MemberData(nameof(Converters))]
        public void ConvertReKeysTheFileAndKeepsItsRows(SQLiteSourceFileConverter converter, int oldPassword, int newPassword)
        {
            var path = TreeFile.Create(System.IO.Path.Combine(TreeFile.NewFolder(), "tree.ftm"), converter.Source.FileVersion,
                TreeFile.Password(oldPassword),
                "CREATE TABLE Person(ID INTEGER PRIMARY KEY, Name TEXT); INSERT INTO Person VALUES (1, 'Anna /Berg/'), (2, 'Nils /Berg/ Jr')");
            // Set so the converter runs as the last of a chain, which is how the assertions below
            // expect the file to be left.
            converter.IsLastConverter = true;

            converter.Convert(path);

            // Opens returns false when the old key can no longer read sqlite_master.
            Assert.False(TreeFile.Opens(path, TreeFile.Password(oldPassword)));
            Assert.Equal(new[] { "1|Anna /Berg/", "2|Nils /Berg/ Jr" }, TreeFile.Rows(path, TreeFile.Password(newPassword), "SELECT ID, Name FROM Person ORDER BY ID"));
            Assert.Equal((long)converter.Target.FileVersion, TreeFile.Scalar(path, TreeFile.Password(newPassword), "PRAGMA user_version"));
        }
    }
}
