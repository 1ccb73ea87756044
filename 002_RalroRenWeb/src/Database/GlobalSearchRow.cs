namespace RalroRen.Web.Database;

using RalroRen.Web.Forms;

/// <summary>One match; Id/Title/Detail/Date mirror <c>dba.row</c> back-channel columns.</summary>
internal sealed record GlobalSearchRow(
    GlobalSearchTable Source,
    XmlForm Form,
    string Id,
    string Title,
    string Detail,
    string Date);

/// <summary>One loaded page plus enough metadata to distinguish "table has more" from "a panel failed".</summary>
internal sealed record GlobalSearchBatch(IReadOnlyList<GlobalSearchRow> Rows, bool Truncated);
