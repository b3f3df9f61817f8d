/*
 * Sleep states; LIGHT_SLEEP is pinned to zero and later members count up.
 */
namespace BelbeRix {
    public enum SleepType {
        LIGHT_SLEEP = 0,
        ASLEEP,
        AWAKE,
        REALLY_AWAKE,
        REM
    }
}
