/*
 * Three kinds, Clip, Screenshot and Session, with explicit values zero to two.
 */
namespace POV
{
    public enum ClipKind
    {
        Clip = 0,
        Screenshot = 1,
        Session = 2,
    }
}
