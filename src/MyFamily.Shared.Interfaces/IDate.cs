namespace MyFamily.Shared.Interfaces
{
    /// <summary>
    /// A decoded genealogy date; a part that the text does not give is null.
    /// </summary>
    public interface IDate
    {
        int? Year { get; }

        int? Month { get; }

        int? Day { get; }

        /// <summary>
        /// The date as year*10000 + month*100 + day, with 0 for a missing part.
        /// </summary>
        uint SortDate { get; }
    }
}
