/*
 * Packs a date as year*10000 + month*100 + day, with zero for a missing month or day.
 */
namespace MyFamily.Shared
{
    public static class SDNDate
    {
        public const int MaxYear = 9999;

        public static uint Encode(int year, int? month, int? day)
        {
            return (uint)(year * 10000 + (month ?? 0) * 100 + (day ?? 0));
        }
    }
}
