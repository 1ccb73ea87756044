/*
 * Decides whether navigation items, their fields and field options apply in the current license,
 * session and database context. Known checks that a condition name is recognised and that its
 * value parses the way Rejection reads it. Rejection walks a condition list in order and stops at
 * the first condition that fails, returning a message for it. ResolveFields runs that check on
 * each field and option of an item. A separate class turns the configured server list into panel
 * options.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Navigation;

public static partial class NavigationConditions
{
    /// <summary>
    /// The attribute "modulenameexists" is the only one that gets the "if" prefix added. Every
    /// other attribute is returned unchanged.
    /// </summary>
    internal static string SourceConditionName(string attribute)
        => attribute == "modulenameexists" ? "ifmodulenameexists" : attribute;
    /// <summary>
    /// The "if" prefix is matched ordinally, so the check is case-sensitive and "IFcloud" does not
    /// count.
    /// </summary>
    internal static bool IsSourceCondition(string attribute)
        => attribute == "modulenameexists" || attribute.StartsWith("if", StringComparison.Ordinal);
    /// <summary>
    /// Only a developer condition whose value is true requires a developer. For example, "ifdebug"
    /// with the value "false" returns false.
    /// </summary>
    internal static bool RequiresDeveloper(NavigationCondition condition)
        => condition.Name is "ifdebug" or "ifdevelopermode" && True(condition.Value);

    /// <summary>
    /// Only the exact string "1" counts as enabled. "true" and "01" are treated as disabled.
    /// </summary>
    public static bool PermissionOptionEnabled(string value) => value == "1";

    /// <summary>
    /// A condition has an adapter when Rejection evaluates its name and its value has the form
    /// that name reads, e.g. "ifseries" needs a number and "iftableexists" 1 to 32 table names.
    /// </summary>
    public static bool Known(NavigationCondition condition) => condition.Name switch
    {
        "iflicense" or "iflicens" or "iflicenseonly" or "ifallegrolicense" => Edition(condition.Value) is not null,
        "ifshoplicense" => condition.Value == "cms" || Edition(condition.Value) is not null,
        "ifseries" => int.TryParse(condition.Value, NumberStyles.None, CultureInfo.InvariantCulture, out _),
        "iftableexists" or "iftableexist" or "iffieldexists" => TableAlternatives(condition.Value) is not null,
        "iftablenotexist" or "iftablenotexists" => FormCatalog.ValidIdentifier(condition.Value),
        "ifuserstatus" => Statuses(condition.Value) is not null,
        "ifprogramid" or "ifnotprogramid" => ProgramIds(condition.Value) is not null,
        "ifpermvalue" => OptionComparison(condition.Value) is not null,
        "ifperm" => OptionName(condition.Value),
        "ifdebug" or "ifdevelopermode" or "ifwieleoddzialow" or "ifcloudid" or "ifcloud" or "ifnotcloud"
            or "ifvisiblemobile" or "ifemailonly" or "ifintegrationsms" or "ifintegrationscanye" or "ifczk"
            or "ifuseropc_tsr" or "iffileexists" or "iffilenotexists" or "ifmoduleexists" or "ifmodulenameexists"
            or "ifmodule" or "ifmeteoryt" or "ifoddzialy" or "ifgetvariable" or "ifidexist" or "ifeditor" => true,
        _ => false
    };

    /// <summary>
    /// Returns a copy of the item and leaves the original unchanged. A field's own Visible flag is
    /// ANDed with the condition result, so conditions can hide a field but never show one that is
    /// hidden by definition. NativePresent keeps the condition result alone.
    /// </summary>
    public static NavigationItem ResolveFields(
        NavigationItem item, LicenseStatus license, NavigationPermissionContext context)
    {
        // The with expression produces a new context whose CurrentTable is this item's table, and
        // FieldsExist uses that table as a fallback. The caller's context keeps its previous
        // CurrentTable.
        context = context with { CurrentTable = item.Table };
        return item with
        {
            PrintTemplates = NavigationPrintTemplates.Resolve(item, license, context),
            Buttons = SourceListButtons.Context(item.SourceButtons, license, context),
            Fields = item.Fields.Select(field =>
            {
                // The field's conditions are evaluated once here, and the result drives both
                // Visible and NativePresent.
                var visible = Rejection(field.Conditions, license, context) is null;
                return field with
                {
                    Visible = field.Visible && visible,
                    NativePresent = visible,
                    Options = field.Options.Where(option =>
                        Rejection(option.Conditions, license, context) is null).ToArray()
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// Parses a pipe-separated list of trimmed names, for example "dk_a | dk_b" becomes ["dk_a",
    /// "dk_b"]. It returns null when there are more than 32 names or when any name fails
    /// FormCatalog.ValidIdentifier.
    /// </summary>
    public static IReadOnlyList<string>? TableAlternatives(string value)
    {
        var names = value.Split('|', StringSplitOptions.TrimEntries);
        return names.Length is > 0 and <= 32 && names.All(FormCatalog.ValidIdentifier) ? names : null;
    }

    /// <summary>
    /// Table names containing "view" (case-sensitive) are always allowed. Other names go to the
    /// context callback, and if no callback is set the table is allowed.
    /// </summary>
    internal static bool TableAllowedByProgram(string name, NavigationPermissionContext context)
        => name.Contains("view", StringComparison.Ordinal)
        || (context.TableRegisteredInVisibleModule?.Invoke(name) ?? true);

    /// <summary>
    /// Convenience overload that builds a context from separate flags. userStatus defaults to 0,
    /// not null, so "ifuserstatus" values that include 0 can match when the user is logged in.
    /// </summary>
    public static string? Rejection(IReadOnlyList<NavigationCondition> conditions, LicenseStatus license,
        bool loggedIn, bool? hidePurchasePrices = null,
        IReadOnlySet<string>? existingTables = null,
        bool? multipleBranches = null, int? userStatus = 0)
        => Rejection(conditions, license, new NavigationPermissionContext(loggedIn, hidePurchasePrices,
            existingTables, multipleBranches) { UserStatus = userStatus });
    /// <summary>
    /// Discards the excluded flag for callers that only need the message.
    /// </summary>
    public static string? Rejection(IReadOnlyList<NavigationCondition> conditions, LicenseStatus license,
        NavigationPermissionContext context) => Rejection(conditions, license, context, out _);
    /// <summary>True when no condition rejects the entry in this context.</summary>
    public static bool Matches(IReadOnlyList<NavigationCondition> conditions, LicenseStatus license,
        NavigationPermissionContext context) => Rejection(conditions, license, context) is null;
    /// <summary>
    /// A cloud condition excludes the desktop when it fails against
    /// NavigationPermissionContext.Unbound. Non-cloud conditions never exclude it.
    /// </summary>
    internal static bool ExcludesDesktop(NavigationCondition condition)
        => condition.Name is "ifcloud" or "ifnotcloud" or "ifcloudid"
        && !CloudCondition(condition, NavigationPermissionContext.Unbound);
    /// <summary>
    /// For "ifcloud" inside the cloud, any value except exactly "false" passes. Outside the cloud,
    /// any value except "true" (case-insensitive) passes. "ifnotcloud" passes only outside the
    /// cloud with the value "true". "ifcloudid" requires the cloud and an ordinal match on CloudId.
    /// </summary>
    private static bool CloudCondition(NavigationCondition condition, NavigationPermissionContext context)
        => condition.Name switch
        {
            "ifcloud" => context.Cloud
                ? condition.Value != "false"
                : !condition.Value.Equals("true", StringComparison.OrdinalIgnoreCase),
            "ifnotcloud" => !context.Cloud && condition.Value.Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => context.Cloud && context.CloudId == condition.Value
        };
    /// <summary>
    /// Returns null when every condition passes; an empty list therefore returns null. excluded
    /// becomes true only when a known condition with all its required data is evaluated and fails.
    /// Unknown conditions and missing session data return a message with excluded left false.
    /// </summary>
    internal static string? Rejection(IReadOnlyList<NavigationCondition> conditions, LicenseStatus license,
        NavigationPermissionContext context, out bool excluded)
    {
        excluded = false;
        var loggedIn = context.LoggedIn;
        var hidePurchasePrices = context.HidePurchasePrices;
        var existingTables = context.ExistingTables;
        var multipleBranches = context.MultipleBranches;
        var userStatus = context.UserStatus;
        foreach (var condition in conditions)
        {
            // Returning here before evaluation is what makes the later int.Parse, the
            // null-forgiving TableAlternatives calls and Statuses(...).Contains safe, because
            // Known has already accepted the value's format.
            if (!Known(condition))
                return $"Brak adaptera warunku {condition.Name}.";
            if (condition.Name == "ifczk" && (!loggedIn || hidePurchasePrices is null))
                return "Warunek ifczk wymaga bieżącej sesji i odczytu opcji użytkownika.";
            if (condition.Name == "ifwieleoddzialow" && (!loggedIn || multipleBranches is null))
                return "Warunek ifwieleoddzialow wymaga bieżącej sesji i liczby oddziałów.";
            // HidePurchasePrices is enough when UserOptions is missing, because Option can derive
            // opc_czk from it. The same message is used for all three names.
            if (condition.Name is "ifperm" or "ifpermvalue" or "ifuseropc_tsr"
                && (!loggedIn || context.UserOptions is null && hidePurchasePrices is null))
                return "Warunek ifpermvalue wymaga bieżącej sesji i odczytu opcji użytkownika.";
            // Both table conditions and both module conditions read existingTables, so they are
            // rejected here rather than dereferencing null in the switch below.
            if (condition.Name is "iftableexist" or "iftableexists" or "iftablenotexist"
                or "iftablenotexists" or "ifmodule" or "ifmeteoryt"
                && (!loggedIn || existingTables is null))
                return $"Warunek {condition.Name} wymaga bieżącej sesji i odczytu struktury bazy.";
            // Some branches read inverted or permissive. "ifperm" passes when the option is NOT
            // "1". "ifczk" passes unless the value is "true" and purchase prices are not
            // explicitly false. "ifmodule" passes for any value other than "shop" or "allegro".
            // DebugMode bypasses the module and shop/allegro license checks. For "iflicense" with
            // "pro", edition 2 is compared, so an effective edition of 3 passes.
            var met = condition.Name switch
            {
                "iflicense" or "iflicens" => license.EffectiveEdition >= Edition(condition.Value),
                "iflicenseonly" => license.EffectiveEdition == Edition(condition.Value),
                "ifseries" => license.Series >= int.Parse(condition.Value, CultureInfo.InvariantCulture),
                "ifdebug" or "ifdevelopermode" => license.Developer == True(condition.Value),
                "ifwieleoddzialow" => multipleBranches == True(condition.Value),
                "ifcloudid" or "ifcloud" or "ifnotcloud" => CloudCondition(condition, context),
                "ifvisiblemobile" => context.MobileClient is not null
                    && condition.Value.Split(',').Contains(context.MobileClient),
                "ifemailonly" => context.OnlyMail == True(condition.Value),
                "ifintegrationsms" => context.SmsIntegration == True(condition.Value),
                "ifintegrationscanye" => context.GalvenoIntegration == True(condition.Value),
                "ifuserstatus" => loggedIn && userStatus is not null
                    && Statuses(condition.Value).Contains(userStatus.Value),
                "ifczk" => condition.Value != "true" || hidePurchasePrices == false,
                "ifperm" => !PermissionOptionEnabled(Option(context, condition.Value)),
                "ifpermvalue" => OptionComparison(condition.Value) is { } comparison
                    && Option(context, comparison.Option) == comparison.Value,
                "ifuseropc_tsr" => Option(context, "opc_tsr") == condition.Value,
                "ifprogramid" => ProgramIds(condition.Value).Contains(license.Product),
                "ifnotprogramid" => !ProgramIds(condition.Value).Contains(license.Product),
                "iftableexists" or "iftableexist" =>
                    TableAlternatives(condition.Value)!.Any(candidate =>
                        existingTables!.Contains(candidate, StringComparer.OrdinalIgnoreCase)
                        && TableAllowedByProgram(candidate, context)),
                "iftablenotexist" or "iftablenotexists" => !existingTables!.Any(name =>
                    name.Equals(condition.Value, StringComparison.OrdinalIgnoreCase)),
                "iffieldexists" => FieldsExist(condition.Value, conditions, context),
                "iffileexists" => FileConditionPath(condition.Value, context.ApplicationPath) is { } path
                    && File.Exists(path),
                "iffilenotexists" => FileConditionPath(condition.Value, context.ApplicationPath) is { } path
                    && !File.Exists(path),
                "ifmoduleexists" => license.DebugMode
                    || context.EnabledModules?.Contains(condition.Value) == true,
                "ifmodulenameexists" => context.EnabledModules?.Contains(condition.Value) ?? false,
                "ifmodule" => license.DebugMode || condition.Value switch
                {
                    "shop" => context.ShopEdition >= 0 && existingTables!.Contains("dk_sklepy"),
                    "allegro" => context.AllegroEdition >= 0 && existingTables!.Contains("dk_allegro"),
                    _ => true
                },
                "ifmeteoryt" => context.MeteorytInstalled,
                "ifoddzialy" => multipleBranches is true,
                "ifshoplicense" => license.DebugMode || (condition.Value == "cms"
                    ? context.ShopEdition >= 1 && context.OnlyCms
                    : context.ShopEdition >= Edition(condition.Value)),
                "ifallegrolicense" => license.DebugMode || context.AllegroEdition >= Edition(condition.Value),
                "ifgetvariable" => context.Variables is not null
                    && (VariableComparison(condition.Value) is { } variable
                        ? context.Variables.GetValueOrDefault(variable.Name, "").Equals(
                            variable.Value, StringComparison.OrdinalIgnoreCase)
                        : context.Variables.GetValueOrDefault(condition.Value, "")
                            .Equals("true", StringComparison.OrdinalIgnoreCase)),
                "ifidexist" => context.FieldValues?.GetValueOrDefault(condition.Value) is { Length: > 0 } value
                    && value != "0",
                "ifeditor" => context.Editor is { } value && value == True(condition.Value),
                _ => false
            };
            if (!met)
            {
                excluded = true;
                // The table message tells two cases apart. For "dk_a|dk_b", if dk_a exists but
                // TableAllowedByProgram rejects it, the message says the table is not available in
                // this program's visible modules. If neither table exists, it says the database is
                // missing the table.
                if (condition.Name is "iftableexist" or "iftableexists")
                {
                    // The value has already been validated by Known, so the parse cannot return
                    // null here.
                    var alternatives = TableAlternatives(condition.Value)!;
                    var names = string.Join(" lub ", alternatives);
                    return alternatives.Any(name => existingTables!.Contains(name, StringComparer.OrdinalIgnoreCase))
                        ? $"Wymagana tabela nie jest dostępna w widocznych modułach tego programu ({names})."
                        : $"W bazie brakuje wymaganej tabeli. Sprawdź dostępność {names}.";
                }
                // Every other failed condition gets this generic message naming the condition.
                return $"Pozycja nie jest dostępna w bieżącym kontekście: {condition.Name}.";
            }
        }
        return null;
    }
    /// <summary>
    /// Lower-cases the value first, so matching ignores case. Aliases, including misspellings, map
    /// to levels 0 to 5. Any other value yields null, which makes Known reject the condition.
    /// </summary>
    private static int? Edition(string value) => value.ToLowerInvariant() switch
    {
        "free" => 0,
        "standard" or "start" => 1,
        "professional" or "pro" => 2,
        "business" or "bussines" or "biznes" => 3,
        "maks" or "max" or "mex" or "enterprise" or "mx" => 4,
        "ultra" => 5,
        _ => default
    };
    /// <summary>
    /// Case-sensitive: "True" and "yes" count as false.
    /// </summary>
    private static bool True(string value) => value is "true" or "1";
    /// <summary>
    /// An option name must start with "opc_" and also be a valid identifier.
    /// </summary>
    private static bool OptionName(string value)
        => value.StartsWith("opc_", StringComparison.Ordinal)
            && FormCatalog.ValidIdentifier(value);
    /// <summary>
    /// Splits at the first '=' only, so "opc_x=1" becomes ("opc_x", "1"). The value may be empty,
    /// must be at most 128 characters and may not contain another '='.
    /// </summary>
    private static (string Option, string Value)? OptionComparison(string value)
    {
        var separator = value.Split('=', 2);
        return separator.Length != 2 || !OptionName(separator[0])
             || separator[1].Length > 128 || separator[1].Contains('=')
            ? null : (separator[0], separator[1]);
    }
    /// <summary>
    /// Splits at the first '|', so the value part may itself contain '|'. The name must be a valid
    /// identifier, and the value is limited to 128 characters.
    /// </summary>
    private static (string Name, string Value)? VariableComparison(string value)
    {
        var separator = value.Split('|', 2);
        return separator.Length != 2 || !FormCatalog.ValidIdentifier(separator[0])
             || separator[1].Length > 128 ? null : (separator[0], separator[1]);
    }
    /// <summary>
    /// When UserOptions exists, it is the only source, and a missing key yields "". Only without
    /// UserOptions is opc_czk derived from HidePurchasePrices: "1" when true, "0" when false or
    /// null. Other names fall back to "".
    /// </summary>
    private static string Option(NavigationPermissionContext context, string name)
    {
        var value = context.UserOptions?.GetValueOrDefault(name, "")
            ?? (name != "opc_czk" ? "" : context.HidePurchasePrices == true ? "1" : "0");
        return value;
    }
    /// <summary>
    /// "1;3;;5" becomes [1, 3, 5]. Each code must be a single value from 0 to 9 with no sign or
    /// spaces. Between one and ten entries are required, duplicates included, so an empty value
    /// returns null.
    /// </summary>
    private static int[]? Statuses(string value)
    {
        var result = new List<int>();
        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
                || code is < 0 or > 9)
                return null;
            result.Add(code);
        }
        return result.Count is > 0 and <= 10 ? result.ToArray() : null;
    }
    /// <summary>
    /// The value is a pipe-separated list of fields. The candidate tables are those named by
    /// sibling "iftableexist(s)" conditions, plus the current table. For example, fields "a|b" with
    /// "iftableexists" "t1|t2" pass if t1, t2 or the current table has both a and b. With no
    /// Columns data the result is false.
    /// </summary>
    public static bool FieldsExist(string value, IReadOnlyList<NavigationCondition> conditions,
        NavigationPermissionContext context)
    {
        if (TableAlternatives(value) is not { } fields || context.Columns is null)
            return false;
        var tables = conditions.Where(c => c.Name is "iftableexist" or "iftableexists")
            .SelectMany(c => TableAlternatives(c.Value) ?? [])
            .ToList();
        // CurrentTable is set by ResolveFields, which lets field conditions check the item's own
        // table without a table condition.
        if (context.CurrentTable is not null) tables.Add(context.CurrentTable);
        return tables.Any(table => context.Columns.TryGetValue(table, out var available)
            && fields.All(available.Contains));
    }
    /// <summary>
    /// Resolves a condition path under the application root, or returns null. Values that are
    /// blank, longer than 1024 characters, or parse as absolute URIs without starting with "%path%"
    /// are refused.
    /// </summary>
    private static string? FileConditionPath(string value, string root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 1024
                || (Uri.TryCreate(value, UriKind.Absolute, out _)
                    && !value.StartsWith("%path%", StringComparison.Ordinal)))
                return null;
            // Normalising the root to end in exactly one separator stops the prefix check below
            // from accepting a sibling directory. For example, with root "/app", the path
            // "/app2/x" does not start with "/app/".
            var expanded = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Every "%path%" is removed and backslashes become the platform separator. For
            // example, "%path%cfg\a.ini" becomes "cfg/a.ini" on Unix.
            var relative = value.Replace("%path%", "", StringComparison.Ordinal)
                .Replace('\\', Path.DirectorySeparatorChar);
            // GetFullPath collapses ".." segments, so "..\x" resolves outside the root and then
            // fails the prefix check.
            var full = Path.GetFullPath(Path.Combine(expanded, relative));
            return full.StartsWith(expanded, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path yields null, which makes both "iffileexists" and "iffilenotexists"
            // fail.
            return null;
        }
    }
    /// <summary>
    /// "12;;7" becomes [12, 7]. A zero, a negative, a non-digit or an overflowing part returns
    /// null, and so does a value with no entries.
    /// </summary>
    private static int[]? ProgramIds(string value)
    {
        var parts = value.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var ids = new List<int>();
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
                return null;
            ids.Add(id);
        }
        return ids.Count == 0 ? null : ids.ToArray();
    }
}

internal static class NavigationConfiguredServers
{
    /// <summary>
    /// Each child of "Servers" supplies a display name from its key and a host from "Host". Entries
    /// with an invalid host or name are skipped rather than rejected. A later section with the same
    /// host replaces the earlier one.
    /// </summary>
    internal static IReadOnlyList<NavigationPanelOption> Read(IConfiguration? configuration)
    {
        if (configuration is null) return [];
        // Taking 401 is enough to detect that the 400-server limit is exceeded without reading the
        // entire list.
        var sections = configuration.GetSection("Servers").GetChildren().Take(401).ToArray();
        if (sections.Length > 400)
            throw new ApiException(422, "navigation_panel_options_limit",
                "Katalog konfiguracji zawiera ponad 400 serwerów.");
        var hosts = new Dictionary<string, NavigationPanelOption>(StringComparer.Ordinal);
        foreach (var section in sections)
        {
            // The host is trimmed before the length and Uri.CheckHostName checks, and a missing
            // Host is skipped.
            var host = section["Host"]?.Trim();
            if (host is null || host.Length > 255
                || Uri.CheckHostName(host) == UriHostNameType.Unknown)
                continue;
            var name = section.Key;
            if (name.Length > 512 || name.Any(char.IsControl)) continue;
            // The label shows the host only when it differs from the name. For example, key "Main"
            // with host "db.local" becomes "Main (db.local)".
            hosts[host] = new NavigationPanelOption(host,
                name == host ? name : $"{name} ({host})");
        }
        return [.. hosts.Values];
    }
}
