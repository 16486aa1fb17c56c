/*
 * A snapshot of one output's health, including its state and reconnect schedule.
 */
using System;

namespace POV;

public sealed record LiveOutputStats(string Platform, string Name, LiveState State, double Kbps,
    long Dropped, long Frames, double Congestion, string Problem, DateTime ReconnectAt, int ReconnectAttempt);
