namespace FTM.Shared.Helpers
{
    /// <summary>
    /// Kinds of the old PersonGroup rows and of the DynamicFilter types that replace them.
    /// </summary>
    public enum PersonGroupType
    {
        Color = 0,
        Union = 4,
        UnionSubgroup = 5,
        MatchGroup = 7,
        XDNAMatch = 8,
    }
}
