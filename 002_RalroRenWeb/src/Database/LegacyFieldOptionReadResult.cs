/*
 * Pairs a field-option snapshot, which may be null, with a diagnostic message string.
 */
namespace RalroRen.Web.Database;

internal sealed record LegacyFieldOptionReadResult(LegacyFieldOptionSnapshot? Snapshot, string Diagnostic);
