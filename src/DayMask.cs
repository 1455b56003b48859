/*
 * Day-of-week bit flags, one bit per day; ANY sets all eight low bits.
 */
namespace NUtility
{
    public enum DayMask : int
    {
        NONE = 0,
        ANY = 255,
        SUNDAY = 1,
        MONDAY = 2,
        TUESDAY = 4,
        WEDNESDAY = 8,
        THURSDAY = 16,
        FRIDAY = 32,
        SATURDAY = 64,
    }
}
