using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Schema;

/// <summary>Dosłowna identyfikacja wstawienia startowego historycznego edytora.</summary>
public sealed record SourceOnCreateRow(
    string Table,
    string Name,
    IReadOnlyDictionary<string, string> Values);

/// <summary>Jedno źródłowe porównanie unikalnego pola z kluczem rekordu lub relacji.</summary>
public sealed record SourceOnCreateGroup(
    string Owner,
    string PrimaryKey,
    string UniqueField,
    int SourceOrder,
    IReadOnlyList<SourceOnCreateRow> Rows);
