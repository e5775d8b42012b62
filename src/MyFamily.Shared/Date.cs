/*
 * Holds a year, month and day, each of which may be null, and converts to and from the packed sort
 * number where a missing part counts as zero.
 */
using MyFamily.Shared.Interfaces;

namespace MyFamily.Shared
{
    public class Date : IDate
    {
        public Date(int? year, int? month, int? day)
        {
            Year = year;
            Month = month;
            Day = day;
        }

        public int? Year { get; }

        public int? Month { get; }

        public int? Day { get; }

        public uint SortDate
        {
            get { return SDNDate.Encode(Year ?? 0, Month, Day); }
        }

        /// <summary>
        /// Decodes a value made by <see cref="SDNDate.Encode"/>.
        /// </summary>
        public static Date CreateInstance(uint sortDate)
        {
            // For example, 18500312 gives year 1850, month 3 and day 12, and 18500000 gives the
            // year alone.
            var year = (int)(sortDate / 10000);
            var month = (int)(sortDate / 100 % 100);
            var day = (int)(sortDate % 100);
            return new Date(year == 0 ? null : year, month == 0 ? null : month, day == 0 ? null : day);
        }
    }
}
