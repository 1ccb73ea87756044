using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

/// <summary>
/// Body of the /api/exports requests: the chosen export definition (Id and Fingerprint), the
/// form session that offered it, and the selection of tables, columns or filters for its kind.
/// </summary>
public sealed record SourceExportRequest(
    string? Id,
    string? Fingerprint,
    FormSessionScope? Scope,
    IReadOnlyList<string>? Tables = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? Columns = null,
    IReadOnlyDictionary<string, string?>? ContactFilters = null,
    string? ContactFileName = null,
    SmsExportFilter? SmsFilter = null);
