using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>Definicja pola kategorii.</summary>
public sealed record CategoryField(string Name, string Caption, string Editor, int MaximumLength);

/// <summary>Aktywny zakres przypisania kategorii.</summary>
public sealed record CategoryScope(string Table, string Caption);

/// <summary>Węzeł drzewa z dokładnymi wartościami źródłowymi.</summary>
public sealed record CategoryNode(
    string Id,
    string ParentId,
    string Name,
    string Path,
    IReadOnlyDictionary<string, string> Values,
    long Assignments);

/// <summary>Stan odpowiadający dzisiejszemu lewemu panelowi Kategoria.</summary>
public sealed record CategoryState(
    string Table,
    string Mode,
    string Category,
    string Version,
    bool CanWrite,
    IReadOnlyList<CategoryField> Fields,
    IReadOnlyList<CategoryNode> Groups,
    string SelectedId = null);

/// <summary>Akcja edge pilnująca wersji danego koszyka i typu kategorii.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CategoryMutation(
    string Operation,
    string Version,
    string Id,
    string ParentId,
    IReadOnlyDictionary<string, string> Values = null,
    bool DeleteDescendants = false);
