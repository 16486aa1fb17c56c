/*
 * Immutable records hold comments and notifications, and a notification's Message picks its
 * wording by Type, naming "Someone" when From is null.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace POV;

public sealed record Comment(string Id, PovUser User, string Text, DateTime Created);

/// <summary>
/// A Type other than "tag" or "comment" gives just the Title as its Message.
/// </summary>
public sealed record Notification(
    string Id, string Type, PovUser? From, string Clip, string Url,
    string Title, string Text, DateTime Created, bool Unread)
{
    /// <summary>One-line summary of the notification.</summary>
    public string Message => Type switch
    {
        "tag" => $"{From?.Name ?? "Someone"} tagged you in \"{Title}\"",
        "comment" => $"{From?.Name ?? "Someone"} commented on \"{Title}\": {Text}",
        _ => Title
    };
}
