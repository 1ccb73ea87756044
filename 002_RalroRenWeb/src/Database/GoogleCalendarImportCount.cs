/*
 * Holds the added, updated and conflicting entry counts from one Google Calendar import.
 */
namespace RalroRen.Web.Database;

internal sealed record GoogleCalendarImportCount(int Added, int Updated, int Conflicts);
