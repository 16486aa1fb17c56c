/*
 * Ten values with explicit numbers, from RecordingOff at zero to EmptyFile at nine.
 */
namespace POV
{
    public enum NotSaved
    {
        RecordingOff = 0,
        PausedByUser = 1,
        WaitingForGame = 2,
        WaitingForCard = 3,
        StartFailed = 4,
        JustStarted = 5,
        DiskFull = 6,
        WriteFailed = 7,
        TimedOut = 8,
        EmptyFile = 9,
    }
}
