/*
 * Checks that a field-settings session may go ahead and finds which dictionary form, or which
 * invoice numbering row, supplies a form field's values. It first checks form scope,
 * administration identity, source view context and write access. It then resolves the layout again
 * using the lease's field values. Sources starting with "#symbols#" return a null navigation item
 * together with the id of the single matching numbering row. Other sources must name the same
 * table in the lease plan and in freshly parsed options, and the dictionary menu entry is then
 * checked for program access, bookmark, conditions and the add or edit action.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Claims;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task<(NavigationItem Resolved, string? RequestedEditId)> RequireFieldSettingsSessionAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, string module, FormFieldSettingsRequest request,
        IReadOnlyList<LegacyFormLayoutField> currentLayout, IReadOnlyList<LegacyFormLayoutField> originalFields,
        string source, LicenseStatus license, NavigationCatalog menus, FormSessions.Lease lease, CancellationToken token)
    {
        await _database.RequireFormScopeAsync(c, tx, info, module, request.Key, request.Id,
            lease.Scope, token);
        await _database.RequireAdministrationIdentityAsync(c, tx, info, token, true);
        await RequireSourceViewContextAsync(lease.Context, request.Form, c, tx, info, token, false);
        if (WriteBlockReason(info) is { } reason) throw new ApiException(403, "field_settings_read_only", reason) { IsUserNotice = true };
        var authorization = await _database.GetNavigationPermissionContextAsync(c, tx, info, token,
            LegacyFormLayoutService.RequiredConditions(currentLayout), request.Form.Table);
        LegacyFormLayout layout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses).Resolve(
            currentLayout, license, authorization with { FieldValues = lease.Context.Values });
        // Take(2) is enough to tell exactly one match from none or several. A field hidden by the
        // resolved layout, or one whose host value "Visible" is "false", counts as missing.
        LegacyFormLayoutField[] targets = layout.Fields.Where(field => field.Name == request.Field && !field.Hidden).Take(2).ToArray();
        if (targets.Length != 1 || lease.Context.HostValues.GetValueOrDefault($"field:{request.Field}:Visible") == "false")
            throw FieldSettingsMissing();
        string valueSource = targets[0].Attributes.GetValueOrDefault("mtype") ?? "";
        // The value source must still equal that of originalFields[0], so originalFields must hold
        // at least one entry.
        if (valueSource != (originalFields[0].Attributes.GetValueOrDefault("mtype") ?? "")) throw FieldSettingsMissing();
        if (valueSource.StartsWith("#symbols#", StringComparison.OrdinalIgnoreCase))
        {
            // Skips the 9 characters of "#symbols#" and keeps the text up to the next '#'. For
            // example, "#symbols#FV#x" gives the series "FV".
            string invoiceSeries = valueSource[9..].Split('#', 2)[0];
            // The series branch rejects any edit id.
            if (!InvoiceNumbering.ValidSeries(invoiceSeries) || request.EditId != null) throw FieldSettingsMissing();
            await _database.RequireTableAllowedAsync("dk_symbols", token, true);
            string numbering = DatabaseSession.Identifier(info.Database) + ".`dk_symbols`";
            // LIMIT 2, read at most twice, separates three cases: a missing series (404), exactly
            // one row, and a duplicate (409). Rows with id 0 or below are skipped, and so are rows
            // whose row_status or idm is not 0; null counts as 0.
            await using (var participants = DatabaseSession.Command(c, tx,
                $"SELECT id FROM {numbering} WHERE id>0 AND nazwa=@name AND COALESCE(row_status,0)=0 AND COALESCE(idm,0)=0 ORDER BY id LIMIT 2"))
            {
                participants.Parameters.AddWithValue("@name", invoiceSeries);
                await using var rows = await participants.ExecuteReaderAsync(token);
                if (!await rows.ReadAsync(token)) throw new ApiException(404, "field_settings_series_missing",
                    $"W numeracji dokumentów brakuje aktywnej serii „{invoiceSeries}”.") { IsUserNotice = true };
                string symbolId = Convert.ToString(rows.GetValue(0), CultureInfo.InvariantCulture)!;
                if (await rows.ReadAsync(token)) throw new ApiException(409, "field_settings_series_ambiguous",
                    $"Seria „{invoiceSeries}” występuje w numeracji więcej niż raz.") { IsUserNotice = true };
                // In this branch Resolved is null and the second value is the numbering row id,
                // not the request's EditId.
                return (null!, symbolId);
            }
        }
        var option = lease.Plan.Options.FirstOrDefault(option => option.Field == request.Field && option.Supported);
        // The table comes from the last source that names one.
        string? table = option?.Sources.LastOrDefault(option => option.Table != null)?.Table;
        if (table == null) throw FieldSettingsMissing();

        LegacyFieldOptionsDefinition target = LegacyFieldOptionsService.Parse(source, module, request.Form.Table, request.Form.Variant, request.Field);
        // The options are parsed again from the current source and must point at the same table as
        // the lease plan.
        if (!target.Supported || target.Sources.LastOrDefault(entry => entry.Table != null)?.Table != table)
            throw FieldSettingsMissing();
        await _database.RequireTableAllowedAsync(table, token, true);
        IEnumerable<NavigationItem> exactCandidates = menus.Menus()
            .Where(menu => menu.Caption.Equals("Słowniki", StringComparison.OrdinalIgnoreCase))
            .SelectMany(menu => NavigationCatalog.Descendants(menu.Items))
            .Where(item => item.Table == table && !item.NavigateOnly && item.Supported && item.FormKey != null);
        // Only entries under the "Słowniki" menus are candidates. Entries from the requested
        // module sort first because true orders before false when descending; otherwise menu order
        // decides.
        NavigationItem resolved = exactCandidates.OrderByDescending(item => item.Module == module).FirstOrDefault()
            ?? throw FieldSettingsMissing();
        // The current definition is read again by module, menu and name, and the same checks are
        // repeated on it.
        resolved = menus.GetCurrent(resolved.Module, resolved.Menu, resolved.Name);
        if (resolved.Table != table || resolved.NavigateOnly || !resolved.Supported || resolved.FormKey == null)
            throw FieldSettingsMissing();
        SourceFormProgramAccess.Require(_configuration, sourceSigner, license, resolved.Module, [resolved.Table]);
        sourceSigner?.RequireBookmark(resolved.Bookmark, license);
        string? denial = NavigationConditions.Rejection(resolved.Conditions, license, await _database.GetNavigationPermissionContextAsync(c, tx, info, token,
            NavigationReadRequirements.Conditions(resolved), table));
        if (denial != null) throw new ApiException(403, "field_settings_dictionary_denied", denial) { IsUserNotice = true };
        // EditId "0" means adding a record and needs the "add" action; any other id needs "edit".
        if (request.EditId != null && !resolved.Actions.Contains(request.EditId == "0" ? "add" : "edit")) throw FieldSettingsMissing();
        return (resolved, request.EditId);
    }
}
