/*
 * Describes one message with a kind, text and optional title, color and duration, and joins the
 * user-facing texts of several messages into one string.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Pascal;

public sealed record PascalMessage(
    string Kind,
    string Text,
    string? Title = null,
    string? Color = null,
    int? DurationMs = null)
{
    /// <summary>
    /// Written to JSON only when true, so a false flag is left out of the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Notice { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DeveloperOnly { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeveloperDetail { get; init; }

    internal static string UserText(IEnumerable<PascalMessage> messages, string fallback)
    {
        var text = string.Join(" ", messages
            .Where(message => !message.DeveloperOnly && !string.IsNullOrWhiteSpace(message.Text))
            .Select(message => message.Text));

        // Developer-only and blank texts are dropped, so texts "A", "" and "B" give "A B"; if
        // nothing remains, the fallback is returned.
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }
}
