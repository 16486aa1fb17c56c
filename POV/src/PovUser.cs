using System.Text.Json.Serialization;

namespace POV;

/// <summary>
/// A person as the web service knows them: the signed-in account, a tagged viewer, a commenter or
/// a friend who sent a clip. The fields default to empty so a reply that leaves one out still
/// draws (the avatar falls back to the initial, the name to "?").
/// </summary>
public sealed record PovUser(string Id, string Username = "", string Name = "", string Avatar = "")
{
    /// <summary>The person's public page on the service; worked out, so it is never saved.</summary>
    [JsonIgnore]
    public string ProfileUrl => ShareClient.Base + "/u/" + Uri.EscapeDataString(Id);
}
