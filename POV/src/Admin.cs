/*
 * Immutable records grouping usage counts, reports, clip details and bans; timestamps travel as
 * strings and version and join tallies as string-keyed counts.
 */
using System.Collections.Generic;

namespace POV;

public sealed record AdminDay(string Day, int Users);
public sealed record AdminStats(int Today, int Week, int Month, Dictionary<string, int> Versions, List<AdminDay> Days, int Accounts, Dictionary<string, int> Joined);
public sealed record AdminReport(string Report, string Clip, string Reason, string Details, string Created, bool Exists, string Owner, string Title, string Page);
public sealed record AdminClip(string Id, string Kind, string Title, string Game, string Owner, string OwnerName, long Size, string Uploaded, string Expires, string Page);
/// <summary>
/// Name defaults to an empty string, so a ban can be created from its first three values alone.
/// </summary>
public sealed record AdminBan(string User, string Reason, string Banned, string Name = "");
