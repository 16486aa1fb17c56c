/*
 * Declares an exception for capture failures and immutable status records, with RecorderStatus
 * holding a list of AudioTrackStatus entries.
 */
using System;
using System.Collections.Generic;

namespace POV;

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch capture
/// failures.
/// </summary>
public sealed class CaptureFailedException(string message) : InvalidOperationException(message);

public sealed record AudioTrackStatus(string Track, IReadOnlyList<string> Sources, float Level);

/// <summary>
/// DiskDetail is the only optional parameter and defaults to null.
/// </summary>
public sealed record RecorderStatus(
    bool Running,
    string Target,
    string Encoder,
    string StandingInFor,
    string Source,
    string Resolution,
    int Fps,
    long Frames,
    long Dropped,
    long Duplicated,
    double MeasuredFps,
    double Speed,
    int BufferSeconds,
    long BufferBytes,
    string BufferIn,
    IReadOnlyList<AudioTrackStatus> Audio,
    TimeSpan Uptime,
    int CrashRestarts,
    string LastError,
    string? DiskDetail = null);
