using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Finds what a field's settings button edits: a "#symbols#" numbering series gives no list
    /// and the series id, any other dictionary field gives the dictionary list of its last option
    /// table and the requested edit id (null opens the list alone).
    /// </summary>
    private async Task<(NavigationItem? Origin, string? TargetId)> FieldSettingsTargetAsync(
        NavigationCatalog menus, FormSessions.Lease lease, DbConnection c, DbTransaction tx, ConnectionInfo info,
        string module, string key, LegacyFormLayout layout, string field, string? editId, LicenseStatus license,
        CancellationToken token)
    {
        await _database.RequireFormScopeAsync(c, tx, info, module, key, lease.Scope.RecordId, lease.Scope, token);
        await _database.RequireAdministrationIdentityAsync(c, tx, info, token, true);
        var form = lease.Plan.Form;
        var authorization = await _database.GetNavigationPermissionContextAsync(c, tx, info, token,
            LegacyFormLayoutService.RequiredConditions(layout), form.Table);
        var resolvedLayout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses).Resolve(
            layout, license, authorization with { FieldValues = lease.Context.Values });
        // The field must be visible exactly once, and a field the host hid is refused.
        var targets = resolvedLayout.Fields.Where(value => value.Name == field && !value.Hidden).Take(2).ToArray();
        if (targets.Length != 1 || lease.Context.HostValues.GetValueOrDefault($"field:{field}:Visible") == "false")
            throw FieldSettingsMissing();
        var valueSource = targets[0].Attributes.GetValueOrDefault("mtype") ?? "";
        // A changed layout cannot point the field at another series or dictionary than the session's.
        if (valueSource != (lease.Plan.Layout.Fields.FirstOrDefault(value => value.Name == field)?
                .Attributes.GetValueOrDefault("mtype") ?? "")) throw FieldSettingsMissing();
        if (valueSource.StartsWith("#symbols#", StringComparison.OrdinalIgnoreCase))
        {
            // "#symbols#FV#x" and "#symbols#FV" both name the series "FV"; a series has no record
            // to edit.
            var series = valueSource[9..].Split('#', 2)[0];
            if (!InvoiceNumbering.ValidSeries(series) || editId != null) throw FieldSettingsMissing();
            await _database.RequireTableAllowedAsync("dk_symbols", token, true);
            await using var command = DatabaseSession.Command(c, tx,
                "SELECT id FROM " + DatabaseSession.Identifier(info.Database) + ".`dk_symbols` WHERE id>0 AND nazwa=@name " +
                "AND COALESCE(row_status,0)=0 AND COALESCE(idm,0)=0 ORDER BY id LIMIT 2");
            BusinessDb.AddWithValue(command.Parameters, "@name", series);
            await using var rows = await command.ExecuteReaderAsync(token);
            if (!await rows.ReadAsync(token)) throw new ApiException(404, "field_settings_series_missing",
                $"W numeracji dokumentów brakuje aktywnej serii „{series}”.") { IsUserNotice = true };
            var symbolId = Convert.ToString(rows.GetValue(0), CultureInfo.InvariantCulture)!;
            if (await rows.ReadAsync(token)) throw new ApiException(409, "field_settings_series_ambiguous",
                $"Seria „{series}” występuje w numeracji więcej niż raz.") { IsUserNotice = true };
            return (null, symbolId);
        }
        var options = LegacyFieldOptionsService.Parse(_catalog.ReadFormConfig(form), module, form.Table, form.Variant, field);
        var table = options.Supported ? options.Sources.LastOrDefault(entry => entry.Table != null)?.Table : null;
        if (table == null) throw FieldSettingsMissing();
        await _database.RequireTableAllowedAsync(table, token, true);
        // Dictionaries of the requesting module come first, then the first in menu order.
        var resolved = menus.Menus()
            .Where(menu => menu.Caption.Equals("Słowniki", StringComparison.OrdinalIgnoreCase))
            .SelectMany(menu => NavigationCatalog.Descendants(menu.Items))
            .Where(item => item.Table == table && !item.NavigateOnly && item.Supported && item.FormKey != null)
            .OrderByDescending(item => item.Module == module).FirstOrDefault() ?? throw FieldSettingsMissing();
        resolved = menus.GetCurrent(resolved.Module, resolved.Menu, resolved.Name);
        if (resolved.Table != table || resolved.NavigateOnly || !resolved.Supported || resolved.FormKey == null)
            throw FieldSettingsMissing();
        SourceFormProgramAccess.Require(_configuration, _programs, license, resolved.Module, resolved.Table);
        _programs?.RequireBookmark(resolved.Bookmark, license);
        var denial = NavigationConditions.Rejection(resolved.Conditions, license, await _database.GetNavigationPermissionContextAsync(
            c, tx, info, token, NavigationReadRequirements.Conditions(resolved), table));
        if (denial != null) throw new ApiException(403, "field_settings_dictionary_denied", denial) { IsUserNotice = true };
        // Edit id "0" is a new record and needs "add"; any other id needs "edit".
        if (editId != null && !resolved.Actions.Contains(editId == "0" ? "add" : "edit")) throw FieldSettingsMissing();
        return (resolved, editId);
    }
}
