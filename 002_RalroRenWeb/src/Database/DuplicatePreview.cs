/*
 * Holds plain data records for a duplicate preview: options with a table, fingerprint and two
 * column lists, a request of three strings, and results made of groups with a newest id and count
 * plus a more flag; two internal records carry legacy field choices and a definition with
 * navigation conditions.
 */
using System.Collections.Concurrent;
using System.Data.Odbc;
using System.Text.Json;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

/// <summary>Არჩეული სვეტი.</summary>
public sealed record DuplicateColumnOption(string Name, string Caption);
/// <summary>კონფიგურაცია.</summary>
public sealed record DuplicatePreviewOptions(
    string Table,
    string Caption,
    string Fingerprint,
    IReadOnlyList<DuplicateColumnOption> First,
    IReadOnlyList<DuplicateColumnOption> Second)
{
    /// <summary>
    /// CanApply is outside the positional parameters, so it stays false unless an object
    /// initializer or with-expression sets it.
    /// </summary>
    public bool CanApply { get; init; }
}
/// <summary>მოთხოვნა.</summary>
public sealed record DuplicatePreviewRequest(string Fingerprint, string First, string Second);
/// <summary>ჯგუფი.</summary>
public sealed record DuplicatePreviewGroup(string First, string Second, string NewestId, long Count);
/// <summary>შედეგი.</summary>
public sealed record DuplicatePreviewResult(IReadOnlyList<DuplicatePreviewGroup> Groups, bool HasMore);
internal sealed record LegacyFieldOptionSnapshot(
    IReadOnlyList<LegacyFieldChoice> Options,
    bool HasMore);
internal sealed record LegacyFieldOptionRead(
    LegacyFieldOptionsDefinition Definition,
    IReadOnlyList<NavigationCondition> Conditions);
