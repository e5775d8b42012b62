using MyFamily.Shared.Interfaces;

namespace MyFamily.Shared
{
    /// <summary>
    /// "Bet A and B" or "From A to B": it reads as its start, and <see cref="End"/> holds the end.
    /// </summary>
    public class DateRange : IDate
    {
        public DateRange(IDate start, IDate end)
        {
            Start = start;
            End = end;
        }

        public IDate Start { get; }

        public IDate End { get; }

        public int? Year
        {
            get { return Start.Year; }
        }

        public int? Month
        {
            get { return Start.Month; }
        }

        public int? Day
        {
            get { return Start.Day; }
        }

        public uint SortDate
        {
            get { return Start.SortDate; }
        }
    }
}
