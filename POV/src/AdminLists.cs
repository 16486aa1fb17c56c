using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace POV;

/// <summary>
/// Models for the owner-only admin surfaces. Raw data only; the presentation
/// layer formats and shows them.
/// </summary>
public sealed record AdminUser(string Id, string Username, string Name, string Avatar, string Joined, bool Banned);
/// <summary>
/// Expires and Created stay raw strings, so expiry checks need parsing first; nothing here keeps
/// Uses within MaxUses.
/// </summary>
public sealed record AdminThemeCode(string Code, string Theme, string Expires, int MaxUses, int Uses, string Created);
/// <summary>
/// Live, Banned and Ended are independent; no relation between them is enforced.
/// </summary>
public sealed record AdminStream(string Id, string User, string Name, string Platform, string Channel, string Version,
    string Started, string Ended, string LastSeen, bool Live, string Key, bool Banned);
public sealed record AdminTester(string User, string Name, string Added);
public sealed record AdminBug(string Id, string Created, string User, string Name, string Version, string Summary);
