namespace POV;

/// <summary>
/// A clip on its way to a phone through the server's relay: Waiting while the server prepares
/// it, Relaying while it goes to the phone. Set from the phone remote's connection.
/// </summary>
public static class ClipRelay
{
    static string? state;

    /// <summary>Signed in on the phone, and the clip is being made ready for it.</summary>
    public static bool Waiting => state == "preparing";

    /// <summary>Being sent to the phone.</summary>
    public static bool Relaying => state is "clip" or "screenshot";

    // "preparing", a transfer's type while it goes, or null once done.
    internal static void Set(string? what) => state = what is { Length: > 0 } ? what : null;
}
