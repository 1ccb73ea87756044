/*
 * Holds Google Calendar client credentials; ToString shows neither value.
 */
namespace RalroRen.Web.Integrations;

internal sealed record GoogleCalendarCredentials(string ClientId, string ClientSecret)
{
    public override string ToString() => "Google Calendar credentials (private)";
}
