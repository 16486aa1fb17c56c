/*
 * Holds one import entry as an immutable record, compared by value across all seven fields.
 */
namespace POV;

public sealed record ImportItem(string Source, string Key, string Game, DateTime Taken, bool Image, string Console, long Size);
