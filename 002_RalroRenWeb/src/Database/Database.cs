/*
 * Builds a preview of a database connection profile's database field and checks whether the
 * license allows another connection to be added. Rename runs the `fonchange_doname` function from
 * the module's `00_system/db_connections.pas` with the requested name and database. It takes the
 * database value from the execution context afterwards. RequireCapacity compares the current
 * connection count against the limit rules for `db_connections` and reports each refusal as an
 * ApiException with its own status code.
 */
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

public sealed record ProfileNamePreview(string Database, bool HookExecuted, string? Notice = null);

public static class DatabaseProfileDrafts
{
    public static ProfileNamePreview Rename(
        PascalRuntime runtime,
        string moduleRoot,
        ProfileNamePreviewRequest request,
        CancellationToken cancellation = default)
    {
        var source = Path.Combine(moduleRoot, "00_system", "db_connections.pas");
        // A missing script is not an error: the request's database comes back unchanged, with
        // HookExecuted false and a notice.
        if (!ModuleFiles.Exists(source))
            return new ProfileNamePreview(request.Database, false, "Brak pliku: 00_system/db_connections.pas");

        var variables = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["database"] = request.Database
        };
        // The add or edit mode comes from ProfileId alone; a null ProfileId gives "0" and "Add",
        // and any value gives "1" and "Edit". The run is limited to three seconds and honours the
        // caller's cancellation.
        var ambient = new PascalExecutionContext(
            variables,
            request.ProfileId.HasValue ? "1" : "0",
            "db_connections",
            request.ProfileId.HasValue ? "Edit" : "Add")
        {
            Cancellation = cancellation,
            ExecutionDeadline = DateTimeOffset.UtcNow.AddSeconds(3)
        };
        var result = runtime.WithHostCapabilities(Capabilities)
            .Execute(source, "fonchange_doname", ambient, new object[] { "name", "", "" });
        // Unlike a missing file, a script present without the function is treated as invalid data
        // and throws.
        if (!result.HookFound)
            throw new InvalidDataException("Brak funkcji db_connections.fonchange_doname w źródle profilu.");
        // The preview's database is read back from the context after the function ran, so it may
        // differ from the request.
        return new ProfileNamePreview(ambient.Values["database"], true);
    }

    private static readonly PascalHostCapabilities Capabilities = new();
}

public static class DatabaseProfileLimit
{
    public static void RequireCapacity(LegacyRestrictions restrictions, LicenseStatus license, int currentCount)
    {
        // Developer licenses return before the CanUse check, so they skip every limit.
        if (license.Developer) return;
        if (!license.CanUse)
            throw new ApiException(403, "license_required", "Aktywuj licencję przed dodaniem połączenia.");
        // With no rules the call passes. For each rule, a set Interval gives 422, and a missing or
        // negative Limit gives 422. A count at or above the limit gives 409. For example, with a
        // limit of 3, a count of 2 passes and a count of 3 is refused; a limit of 0 refuses any
        // add.
        foreach (var rule in restrictions.Limits("db_connections", license))
        {
            if (!string.IsNullOrEmpty(rule.Interval))
                throw new ApiException(422, "profile_limit_interval_unsupported", "Nieobsługiwany okres limitu połączeń w pliku ograniczeń.");
            if (rule.Limit is not { } limit || limit < 0)
                throw new ApiException(422, "profile_limit_invalid", "Niepoprawny limit połączeń w pliku ograniczeń.");
            if (currentCount >= limit)
                throw new ApiException(409, "license_profiles_limit", $"Edycja {license.EditionName} pozwala zapisać {limit} połączeń. Usuń nieużywany własny profil albo użyj wyższej edycji.");
        }
    }
}
