/*
 * Six states, Off through Failed, with explicit values zero to five.
 */
namespace POV
{
    public enum LiveState
    {
        Off = 0,
        Starting = 1,
        Live = 2,
        Struggling = 3,
        Reconnecting = 4,
        Failed = 5,
    }
}
