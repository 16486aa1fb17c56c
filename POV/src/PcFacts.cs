/*
 * Immutable record with value equality, bundling adapter, screen size, refresh rate, thread count,
 * battery and encoder flags.
 */
namespace POV;

public sealed record PcFacts(string Adapter, int ScreenWidth, int ScreenHeight, int RefreshHz, int Threads, bool OnBattery, bool GpuEncoder);
