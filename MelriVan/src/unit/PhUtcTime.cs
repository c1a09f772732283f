/*
 * Plain time-setting holder; UtcIndex starts at -1, the rest at zero or false.
 */
namespace MelriVan.unit
{
    public class PhUtcTime
    {
        public int UtcIndex = -1;
        public int LedIndex;
        public int Hour;
        public int Minute;
        public bool IsHour12;

        public PhUtcTime()
        {
        }
    }
}
