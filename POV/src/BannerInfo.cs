namespace POV;

/// <summary>
/// The admin announcement as /api/banner and /api/admin/banner send it. Expires and Created are
/// ISO dates as text (empty when unset), Below a version ("2.1"; empty for every version), Level
/// "info", "warning" or "critical". Missing fields take these defaults, so a partial reply still
/// reads.
/// </summary>
public sealed record BannerInfo(
    string Id = "", string Text = "", string Level = "info",
    string Below = "", string Created = "", string Expires = "", bool Update = false)
{
    /// <summary>
    /// The admin page sets only the level; a critical banner is red, can't be dismissed and
    /// also goes to the tray.
    /// </summary>
    public bool Critical => Level == "critical";
}
