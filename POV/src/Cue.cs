/*
 * Five cues with explicit values zero to four, Error being last.
 */
namespace POV
{
    public enum Cue
    {
        ClipSaved = 0,
        Screenshot = 1,
        RecordingOn = 2,
        RecordingOff = 3,
        Error = 4,
    }
}
