/*
 * Registers the column catalog and settings as singletons and maps HTTP endpoints under
 * /api/columns/{table}. The endpoints read, save, reset and restore the default column layout of a
 * table through ColumnSettings, and return a paged preview of its rows through DatabaseSession.
 * The records below describe a table's caption, its fields keyed by name, and its
 * additional-fields page.
 */
using System.Text.Json;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database;

namespace RalroRen.Web.Columns;

public static class ColumnEndpoints
{
    /// <summary>
    /// Call AddColumnSettings before MapColumnSettings so the handlers can resolve ColumnSettings,
    /// one instance shared by every request.
    /// </summary>
    public static IServiceCollection AddColumnSettings(this IServiceCollection services) => services.AddSingleton<ColumnCatalog>().AddSingleton<ColumnSettings>(); public static void MapColumnSettings(this WebApplication app)
    {
        app.MapGet("/api/columns/{table}", async (string table, string? key, string? module, string? menu, string? item, string? settingsKind, ColumnSettings settings, CancellationToken ct) =>
        {
            // The source menu position must be given whole or not at all, so this counts how many
            // of its three parts are present.
            var origin = new[] { module, menu, item }.Count(value => value is not null);
            // Passing only module gives a count of 1 and a 400 error. With all three parts, each
            // must be non-blank, at most 200 characters, and free of control characters.
            if (origin is not 0 and not 3 || origin == 3 && new[] { module, menu, item }.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.Any(char.IsControl)))
                throw new ApiException(400, "columns_origin_invalid", "Podaj pełną pozycję menu źródłowego.");
            // A count of 0 passes a null origin, so the layout is read with no source menu item.
            return Results.Json(await settings.GetAsync(table, key, ct, origin == 0 ? null : new(module!, menu!, item!), settingsKind));
        });
        app.MapPut("/api/columns/{table}", async (string table, SaveColumnLayout value, ColumnSettings settings, CancellationToken ct) =>
            Results.Json(await settings.SaveAsync(table, value, ct)));
        app.MapPost("/api/columns/{table}/reset", async (string table, SaveColumnLayout value, ColumnSettings settings, CancellationToken ct) =>
            Results.Json(await settings.ResetAsync(table, value, ct)));
        app.MapPost("/api/columns/{table}/defaults", async (string table, SaveColumnLayout value, ColumnSettings settings, CancellationToken ct) =>
            Results.Json(await settings.RestoreDefaultsAsync(table, value, ct)));
        // Without query values, the preview shows 50 rows from offset 0 in ascending order.
        app.MapGet("/api/columns/{table}/rows", async (string table, int? limit, int? offset, string? sortColumn, bool? descending, DatabaseSession database, CancellationToken ct) =>
            Results.Json(await database.PreviewConfiguredAsync(table, limit ?? 50, offset ?? 0, sortColumn, descending ?? false, ct)));
    }
}

internal sealed record ColumnFieldMetadata(string Caption, string PageCaption, bool Hidden)
{
    internal bool IncludeInColumnSettings { get; init; }
    /// <summary>
    /// A hidden field stays selectable only when IncludeInColumnSettings is set; Hidden true with
    /// the flag false makes it unselectable.
    /// </summary>
    internal bool Selectable => !Hidden || IncludeInColumnSettings;

    /// <summary>
    /// Configurable and Searchable start as true, and the lists start empty, so unset lists are
    /// never null.
    /// </summary>
    internal bool Configurable { get; init; } = true;
    internal IReadOnlyList<NavigationCondition> ColumnSettingsConditions { get; init; } = [];
    internal string? Type { get; init; }
    internal bool Searchable { get; init; } = true;
    internal SourceRelationSearch? RelationSearch { get; init; }
    internal IReadOnlyList<NavigationFieldOption> Options { get; init; } = [];
}

internal sealed record ColumnAdditionalFields(string PageCaption, IReadOnlyList<NavigationCondition> Conditions);

internal sealed record ColumnTableMetadata(string Caption, IReadOnlyDictionary<string, ColumnFieldMetadata> Fields, ColumnAdditionalFields AdditionalFields);
