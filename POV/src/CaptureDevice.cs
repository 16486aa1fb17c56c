/*
 * An immutable record holding a capture device's name and mode string, plus an optional audio id
 * and game.
 */
namespace POV;

/// <summary>
/// Records compare by value, so two devices are equal only when all four fields match, including
/// Game.
/// </summary>
public sealed record CaptureDevice(string Name, string Mode, string? AudioId, string? Game = null);
