/*
 * Six kinds, BadAddress through Disconnected, with explicit values zero to five.
 */
namespace POV
{
    public enum RtmpFailure
    {
        BadAddress = 0,
        NotFound = 1,
        Unreachable = 2,
        Secure = 3,
        Rejected = 4,
        Disconnected = 5,
    }
}
