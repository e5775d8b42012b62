/*
 * Turns free date text into IDate values, and every public method runs Parse. Parse uppercases the
 * text and splits it on whitespace. For a Bet/From range it splits at AND/TO and parses both
 * halves; otherwise it strips at most one leading qualifier. ParseSimple then reads the remaining
 * words as day, month and year. The qualifier and range codes come back through out parameters, so
 * each modifier getter parses the text again.
 */
using System;
using System.Globalization;
using MyFamily.Shared;
using MyFamily.Shared.Interfaces;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Reads the date texts of facts: "12 Mar 1850", "Mar 1850", "1850" or "12 Mar", each with an optional
    /// Abt/Bef/Aft/Est/Cal before it, and the ranges "Bet A and B" and "From A to B".
    /// </summary>
    public static class DateExtensions
    {
        /// <summary>
        /// Order matters: index plus one is the code GetDateModifier1 returns, so ABT gives 1 and
        /// CAL gives 5.
        /// </summary>
        private static readonly string[] Modifiers1 = { "ABT", "BEF", "AFT", "EST", "CAL" };

        /// <summary>
        /// Index plus one is the month number. A word matches on its first three letters, so
        /// "MARCH" or "SEPT" also count.
        /// </summary>
        private static readonly string[] Months =
            { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        /// <summary>
        /// The decoded date, a <see cref="DateRange"/> for a range, null for null or empty text, and for other
        /// text that is no date a <see cref="Date"/> with no year, month or day.
        /// </summary>
        public static IDate DecodeDate(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Parse gives null both for whitespace-only text and for text that is no date, and
            // both become an empty Date here.
            return Parse(text, out _, out _) ?? new Date(null, null, null);
        }

        /// <summary>
        /// 0 none, 1 Abt, 2 Bef, 3 Aft, 4 Est, 5 Cal.
        /// </summary>
        public static int GetDateModifier1(this string text)
        {
            Parse(text, out var modifier1, out _);
            return modifier1;
        }

        /// <summary>
        /// 0 none, 1 Bet..and, 2 From..to.
        /// </summary>
        public static int GetDateModifier2(this string text)
        {
            Parse(text, out _, out var modifier2);
            return modifier2;
        }

        private static IDate Parse(string text, out int modifier1, out int modifier2)
        {
            modifier1 = 0;
            modifier2 = 0;
            // A null separator array splits at any whitespace. Uppercasing first lets "abt" and
            // "Abt" match the tables.
            var words = (text ?? string.Empty).ToUpperInvariant()
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return null;
            }

            if (words[0] == "BET" || words[0] == "FROM")
            {
                // IndexOf finds the first AND/TO. For example, "BET 1850 AND 1860" gives separator
                // 2, so the start is word 1 and the end is word 3.
                var separator = Array.IndexOf(words, words[0] == "BET" ? "AND" : "TO");
                if (separator < 0)
                {
                    return null;
                }

                var start = ParseSimple(words, 1, separator);
                var end = ParseSimple(words, separator + 1, words.Length);
                if (start == null || end == null)
                {
                    return null;
                }

                modifier2 = words[0] == "BET" ? 1 : 2;
                return new DateRange(start, end);
            }

            var first = 0;
            // A trailing period is dropped, so "Abt." counts. With no match the index stays -1,
            // and the later modifier + 1 gives 0.
            var modifier = Array.IndexOf(Modifiers1, words[0].TrimEnd('.'));
            if (modifier >= 0)
            {
                first = 1;
            }

            var date = ParseSimple(words, first, words.Length);
            if (date != null)
            {
                // The code is set only when a date was read, so "Abt xyz" reports 0.
                modifier1 = modifier + 1;
            }

            return date;
        }

        private static IDate ParseSimple(string[] words, int from, int to)
        {
            int? day = null;
            int? month = null;
            int? year = null;
            var count = to - from;
            if (count < 1 || count > 3)
            {
                return null;
            }

            var index = from;
            // A leading number is read as a day only when more words follow, so a lone "12" falls
            // through and becomes the year 12.
            if (count >= 2 && TryNumber(words[index], 31, out var parsedDay))
            {
                day = parsedDay;
                index++;
            }

            if (index < to && words[index].Length >= 3)
            {
                var monthIndex = Array.IndexOf(Months, words[index].Substring(0, 3));
                if (monthIndex >= 0)
                {
                    month = monthIndex + 1;
                    index++;
                }
            }

            if (index < to && TryNumber(words[index], SDNDate.MaxYear, out var parsedYear))
            {
                year = parsedYear;
                index++;
            }

            // Every word must be used, a year or a day with a month is needed, and a day needs a
            // month. "12 Mar" passes with no year. "12 1850" fails: 12 is taken as the day and no
            // month follows.
            var valid = index == to && (year != null || (day != null && month != null)) && (day == null || month != null);
            return valid ? new Date(year, month, day) : null;
        }

        private static bool TryNumber(string word, int max, out int value)
        {
            // NumberStyles.None lets only plain digits through (no sign or spaces), and zero is
            // out of range.
            return int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 1 && value <= max;
        }
    }
}
