namespace POV;

/// <summary>
/// Created and Version stay plain strings; nothing here parses or validates them.
/// </summary>
public sealed record AdminBugDetail(string Id, string Created, string User, string Name, string Username, string Version, string Description, string Log);

/// <summary>Server build counter snapshot — current published Everyone + Testers versions.</summary>
public sealed record AdminBuilds(string Everyone, string Testers, string TestersPublished);

/// <summary>
/// Record equality compares Codes by list reference, so themes with identical codes still differ.
/// </summary>
public sealed record AdminTheme(string Id, string Name, string Color, string Image, string Created, List<AdminThemeCode> Codes);

/// <summary>Combined view of the testers + the build-channel snapshot.</summary>
public sealed record AdminTesters(List<AdminTester> Testers, AdminBuilds Builds);
