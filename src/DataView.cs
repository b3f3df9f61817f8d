/*
 * Five named spans for a data view, from PERIOD through YEAR.
 */
namespace BelbeRix {
    public enum DataView
    {
        PERIOD,
        STANDARD,
        // 90 days
        QUARTER,
        // 180 days
        HALF,
        // 365 days
        YEAR
    }
}
