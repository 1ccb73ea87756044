/*
 * Records a request to refresh named lists as a JSON SourceNoModalRefreshCommand in the context's
 * host values. Each Emit reads any command already stored, adds the new table name, removes
 * case-insensitive duplicates, enforces a 32-name cap and then overwrites the entry with a fresh
 * token.
 */
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Named list refresh effect. The table is a semantic parameter validated as an identifier, not a browser selector
/// or SQL fragment.
/// </summary>
internal static class SourceNamedListRefresh
{
    internal const string Effect = "ui:RefreshLists";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static void Emit(Pascal.PascalExecutionContext context, string? table)
    {
        // A blank or whitespace table name is silently ignored instead of rejected.
        if (string.IsNullOrWhiteSpace(table))
            return;
        if (!FormCatalog.ValidIdentifier(table))
            throw new ApiException(
                422,
                "refresh_list_table",
                "RefreshList wymaga nazwy tabeli, bez SQL ani selektora CSS: " + table);

        // For example, stored ["Orders"] plus "orders" stays ["Orders"]: Distinct ignores case and
        // keeps the first spelling.
        var targets = (Read(context)?.TargetTables ?? [])
            .Append(table)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (targets.Length > 32)
            throw new ApiException(422, "refresh_list_limit",
                "Jedna operacja może odświeżyć do 32 różnych list.");
        // Table is null and Forms is empty, so TargetTables alone carries the list names.
        context.HostValues[Effect] = JsonSerializer.Serialize(
            new SourceNoModalRefreshCommand(
                Guid.NewGuid().ToString("N"),
                null,
                [])
            {
                TargetTables = targets
            },
            Json);
    }

    internal static SourceNoModalRefreshCommand? Read(Pascal.PascalExecutionContext context) =>
        context.HostValues.TryGetValue(Effect, out var json)
            ? JsonSerializer.Deserialize<SourceNoModalRefreshCommand>(json, Json)
            : null;
}
