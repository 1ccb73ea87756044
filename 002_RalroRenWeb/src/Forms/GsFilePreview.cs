/*
 * Carries one file's preview: target table, record count and sample rows.
 */
namespace RalroRen.Web.Forms;

/// <summary>
/// Existing defaults to 0 and Status to "preview" when omitted.
/// </summary>
public sealed record GsFilePreview(string Name, string Table, int Records,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Sample, int Existing = 0, string Status = "preview");
