using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using System.Data.Common;
using Microsoft.AspNetCore.Mvc;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    // Edytory 2.9 i 3.x są jednobiegunowym opcjonalnym dłuższym surowym poddrzewem r_n.
    // Pole z innym layoutem albo zdjęciem nie dostaje fałszywego przycisku.
    public async Task<FieldSettingsResult> FieldSettingsAsync(
        string module,
        string key,
        string id,
        FieldSettingsRequest request,
        CancellationToken ct)
    {
        ValidateId(id);
        string? editId = request.EditId;
        if (editId is not null)
        {
            ValidateId(editId);
        }
        if (!FormCatalog.ValidIdentifier(request.Field))
        {
            throw FieldSettingsMissing();
        }
        LicenseStatus license = await RequireLicense(ct) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        if (license.ReadOnly)
        {
            throw LicenseService.ReadOnlyFailure(license);
        }
        FormSessionScope scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        FormSessions.Lease lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using (lease)
        {
            XmlForm current = _catalog.Get(module, key);
            RequireProgramAccess(current, license);
            XDocument source = _catalog.ReadFormConfig(current);
            // The field must match exactly one visible layout entry; with zero or two matches
            // FieldSettingsMissing is thrown, so no editor button is opened for another layout.
            LegacyFormLayoutField[] originalFields = [.. lease.Plan.Layout.Fields
            .Where(value =>
                string.Equals(value.Name, request.Field, StringComparison.OrdinalIgnoreCase) && !value.Hidden)
            .Take(2)];
            if (originalFields.Length != 1)
            {
                throw FieldSettingsMissing();
            }
            // The lease's layout is reused only while the stored form config is unchanged;
            // otherwise the current config is parsed again.
            LegacyFormLayout currentLayout = XNode.DeepEquals(source, lease.Plan.Source)
                ? lease.Plan.Layout : LegacyFormLayoutCatalog.Parse(source, module, current.Table, current.Variant);
            NavigationCatalog menus = _navigation ?? new NavigationCatalog(_configuration, null, null);
            (NavigationItem? origin, string? targetId) = await _database.QueryAsync(
                (c, tx, info, token) => FieldSettingsTargetAsync(menus, lease, c, tx, info, module, key, currentLayout, request.Field, request.EditId, license, token),
                ct);
            if (targetId == null)
            {
                return new FieldSettingsResult(origin, null);
            }
            // Without a navigation origin the target falls back to the system numbering dictionary
            // form.
            string subject = origin?.Table ?? "dk_symbols";
            string requestedKey = origin?.FormKey ?? subject + ":default";
            XmlForm target = origin != null
                ? _catalog.ResolveNavigationForm(origin.Module, subject, requestedKey, value => origin.Table.Equals(value.Table, StringComparison.OrdinalIgnoreCase) && (origin.FormKey == null || origin.FormKey.Equals(value.Key, StringComparison.OrdinalIgnoreCase))) ?? throw FieldSettingsMissing()
                : _catalog.Get("00_system", requestedKey);
            FormNavigationOrigin? originController = origin == null ? null : new FormNavigationOrigin(origin.Menu, origin.Name, origin.Module);
            FormSessionScope targetScope = scope with { Module = target.Module, FormKey = target.Key, RecordId = targetId };
            FormRecord record = await _openingDialogs.Begin(async job =>
            {
                // The license and program access are checked again inside the dialog continuation,
                // because it opens a different form than the one checked above.
                LicenseStatus targetLicense = await RequireLicense(job.Cancellation) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
                RequireProgramAccess(target, targetLicense);
                if (targetLicense.ReadOnly)
                {
                    throw LicenseService.ReadOnlyFailure(targetLicense);
                }
                return await LoadCoreAsync(target.Module, target.Key, targetId, originController, null,
                    job.Cancellation, recordScope: targetScope, job: job);
            }, _database.SourceContinuationCancellation, ct);
            return new FieldSettingsResult(null, record);
        }
    }
}
