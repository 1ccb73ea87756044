using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AngleSharp;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;
using MimeKit;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

// Another version's bodies of ExportRecordXmlAsync (a ZIP of pointer files over a legacy field
// catalog) and LoadRelatedCoreAsync (linked-child open over browser services), moved whole from
// FormService.EventsAndRelatedValues.cs; this version's bodies are FormService.RecordXmlExport SourceRecordXmlAsync and
// FormService.RelatedOpen OpenRelatedAsync. Kept out of the build.
namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    internal async Task<(byte[] Body, string FileName)> ExportRecordXmlAsync(string module, string key, string id, RecordXmlExportRequest request, CancellationToken ct)
    {
        ValidateId(id, false);
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        _modalFlows.RequireIdle(lease.Id);
        var form = lease.Plan.Form;
        RequireProgramAccess(form, license);
        return await _database.QueryAsync<(byte[] Body, string FileName)>(async (c, tx, info, ct) =>
        {
            await RequirePhysicalKeyCurrentAsync(lease.Context, form, c, tx, info, ct);
            var parent = await PrepareRelatedParentAsync(lease.Parent, lease, form, id, c, tx, info, license, ct);
            var fields = await LegacyTableDefinitionCatalog.FieldsAsync(c, tx, info, form.Table, ct);
            var parentContext = form.Source is { Kind: LegacyFormSourceKind.Query } ? lease.Context : (parent ?? lease.Context);
            var rows = await QueryLegacyFormSource(c, tx, form, fields, parentContext, id, ct);
            // Rejects before building any files if there are more than 10,000 rows or the
            // estimated size is over 8 MiB (8,388,608 bytes). Each row counts its UTF-8 value
            // bytes, plus its name length, plus 96. For example, 1,000 rows of 8,000 value bytes
            // with 10-character names come to 8,106,000 bytes, which passes.
            if (rows.Count > 10_000 || rows.Sum(row => row.Values.Sum(value => UTF8Encoding.UTF8.GetByteCount(value ?? "")) + row.Name.Length + 96L) > 8_388_608L)
            {
                throw RecordXmlLimit();
            }
            // Export pointers are parsed against the fields the form file actually lists, so a
            // pointer naming an unlisted field cannot reach the export.
            var available = (await LegacyFormFieldCatalog.Read(_catalog.Paths, [form], null).ListFields(form.Path, ct)).Select(field => field.Name).ToArray();
            var exportPointers = LegacyFormFieldCatalog.Parse(LegacyFormFieldCatalog.Serialize(request.Pointers), available).ToArray();
            // Each pointer becomes one text file named after its field. The files-list pointer
            // always maps to "pliki.txt", so two files-list pointers count as a duplicate.
            var names = exportPointers.Select(pointer => pointer.IsFilesList ? "pliki.txt" : pointer.FieldName + ".txt").ToArray();
            // Allows at most 8 names, compared case-insensitively, because "Cena.txt" and
            // "cena.txt" would collide in one archive.
            if (names.Length > 8 || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            {
                throw new ApiException(422, "record_xml_names_invalid", "Wskaźniki eksportu muszą mieć dokładnie 8 unikalnych nazw plików XML.");
            }
            // Preview only returns a loader. The file contents are read later, after the saved
            // list sources pass validation below.
            var source = await _files.PreviewList(exportPointers, info.StorageAlias, id, ct);
            var saved = LegacyFormFieldCatalog.Parse(form.Fields, available);
            var savedTypes = new Dictionary<string, LegacyChildFieldKind>(StringComparer.OrdinalIgnoreCase);
            // Validates every saved list source up front, so an unmapped or oversized list fails
            // before any child rows are read.
            foreach (var pointer in saved.Where(pointer => pointer.List))
            {
                var sourceName = pointer.ChildNavigationTarget?.ListField ?? pointer.ChildListName!;
                savedTypes[sourceName] = sourceName == "koncepcje_firma" ? LegacyChildFieldKind.Text : fields.TryGetValue(pointer.FieldName, out var definition) ? definition.ChildKind : LegacyChildFieldKind.Unsupported;
                // The concept list has no child kind of its own. Its limit is the encoded
                // checkpoint size, which must stay under 9 MiB (9,437,184 bytes). Other lists are
                // rejected only when their field definition is missing or unsupported.
                if (sourceName == "koncepcje_firma" ? LegacyChildFieldCheckpointCodec.Encode(sourceName, parentContext, LegacyChildFieldKind.Unsupported, 0, []).Length >= 9 * 1024 * 1024 : savedTypes[sourceName] == LegacyChildFieldKind.Unsupported)
                {
                    throw new ApiException(503, "legacy_list_unavailable", "Zapisane źródło listowe nie ma jeszcze jednego mapowania metadata/restore XML.");
                }
            }
            // Starts from the file contents and is then overwritten per pointer, so a pointer
            // value replaces a same-named file entry.
            var related = (await source()).ToDictionary(item => item.Name, item => item.Content, StringComparer.OrdinalIgnoreCase);
            var pending = lease.Context.PendingChildRowsJson is not null;
            // Produces the text exported for one pointer. Plain fields come from the table
            // definitions, and list fields become an encoded checkpoint of their child rows.
            async Task<string> Saved(LegacyFormFieldPointer pointer)
            {
                if (!pointer.List)
                {
                    return fields.TryGetValue(pointer.FieldName, out var value) ? value : "";
                }
                var sourceName = pointer.ChildNavigationTarget?.ListField ?? pointer.ChildListName!;
                if (sourceName == "koncepcje_firma")
                {
                    var checkpoint = LegacyChildFieldCheckpointCodec.Encode(sourceName, parentContext, LegacyChildFieldKind.Unsupported, 0, []);
                    // An oversized concept checkpoint is still returned when child rows are
                    // pending in the session, since those rows are not part of the saved size
                    // check.
                    return checkpoint.Length < 9 * 1024 * 1024 || lease.Context.PendingChildRowsJson is not null ? checkpoint : throw new ApiException(413, "child_text_too_large", "Lista koncepcji przekracza bezpieczny limit eksportu");
                }
                // The list must still exist in the current form layout. A saved record pointing at
                // a removed table is reported as stale rather than exported empty.
                var table = form.ShowTables.SingleOrDefault(known => known.SourceIdentity == sourceName)
                    ?? throw new ApiException(503, "child_list_stale", "Zapisany rekord zawiera źródło listowe, którego nie ma już w XML");
                var kind = savedTypes[sourceName];
                // With pending child rows or in add mode, the saved-row cap passed to the codec is
                // 0 and the read is bounded by the table's own maximum. Otherwise both use the
                // table maximum or the saved-row default.
                return kind == LegacyChildFieldKind.Unsupported
                    ? throw new ApiException(503, "legacy_list_unavailable", "Zapisane źródło listowe nie ma jeszcze jednego mapowania metadata/restore XML.")
                    : LegacyChildFieldCheckpointCodec.Encode(sourceName, parentContext, kind,
                        pending || parentContext.Mode == FormState.Add ? 0 : table.MaxRecords ?? LegacyChildFieldLimits.SavedChildRows,
                        await LegacyChildTableService.ReadChildren(lease.Plan.Form, table, parentContext, c, tx, info, ct, pending || parentContext.Mode == FormState.Add ? table.MaxRecords : LegacyChildFieldLimits.SavedChildRows, childScopeConfirmed: true));
            }
            foreach (var pointer in exportPointers)
            {
                // List pointers use the checkpoint, host-value pointers read from the session
                // context, and anything else falls back to the field value or "".
                related[pointer.Pointer] = pointer.IsList ? await Saved(pointer) : pointer.IsHostValue ? HostValue(lease.Context, pointer.FieldName) : fields.TryGetValue(pointer.FieldName, out var value) ? value : "";
            }
            // Rechecks the 8 MiB total after list checkpoints are added, because those can be much
            // larger than the row estimate above.
            if (related.Values.Sum(value => UTF8Encoding.UTF8.GetByteCount(value ?? "")) > 8_388_608L)
            {
                throw RecordXmlLimit();
            }
            // Entries keep pointer order, so file i in the archive always belongs to pointer i.
            var items = exportPointers
                .Select((pointer, index) => (FileName: names[index], Content: related[pointer.Pointer]))
                .ToArray();
            // The archive name is built from module, key and id, for example
            // "sales-invoice-15.zip".
            var fileName = form.Module + "-" + form.Key + "-" + id + ".zip";
            // Only the first entry is checked: 42 bytes of fixed overhead plus its UTF-8 name and
            // content must fit in 32 bits. items is non-empty only if at least one pointer was
            // requested.
            var first = items[0].FileName; var firstBytes = UTF8Encoding.UTF8.GetBytes(items[0].Content);
            if (42UL + (ulong)UTF8Encoding.UTF8.GetByteCount(first) + (ulong)firstBytes.LongLength > uint.MaxValue)
            {
                throw RecordXmlLimit();
            }
            var body = Zip(items);
            return (body, fileName);
        }, ct);
    }
    private async Task<FormRecord> LoadRelatedCoreAsync(string module, string key, string parentId, RelatedFormRequest request, CancellationToken ct, IReadOnlyDictionary<string, string>? sourceDefaults, SourceOpeningDialogs.Job job)
    {
        ValidateId(parentId, false);
        LicenseStatus license;
        DatabaseStatus status;
        FormSessionScope requestedScope;
        FormSessions.Lease lease;
        // Retries the acquire while the lease belongs to a rejected opening job. The job is
        // cleaned up first, and the loop fails if a newer job has replaced it.
        while (true)
        {
            license = await RequireLicense(ct);
            status = await _database.GetStatusAsync(ct);
            requestedScope = FormSessionScope.From(status, module, key, parentId);
            lease = await _sessions.AcquireAsync(request.SessionId, requestedScope, ct);
            var rejectedJob = _openingDialogs.Unwraps(job, lease.Id);
            if (rejectedJob is null)
            {
                break;
            }
            lease.Dispose();
            // Cleanup must not be cut short by this request's cancellation.
            var cleanedJob = await _openingDialogs.CompleteRejectedOpenAsync(rejectedJob, status, CancellationToken.None);
            if (cleanedJob.Id != job.Id && _openingDialogs.RunningJobSupersedes(cleanedJob.Id))
            {
                throw new ApiException(409, "source_open_job_stale", "Obsługa otwierania dokumentu została zastąpiona nowszą operacją");
            }
        }
        using (lease)
        {
            lease.BindReopenContext(_modalFlows.ReopenContextOrOriginal(lease.Id, request.ReopenToken));
            FormSessions.Lease? relatedParent = await AcquireRelatedParentAsync(lease.Parent, ct);
            try
            {
                _modalFlows.RequireIdle(lease.Id);
                var child = lease.Plan.Form;
                if (!child.AllowAdd)
                {
                    throw new ApiException(403, "query_add_not_allowed", "Źródłowy skrypt tego formularza nie pozwala dodawać rekordów");
                }
                RequireProgramAccess(child, license);
                // Adding from a source form works only on a new record (id "0") in exactly the
                // requested form and scope.
                if (lease.Scope.FormKey != requestedScope.FormKey || lease.Scope.Module != requestedScope.Module || lease.Scope.RecordId != "0")
                {
                    throw new ApiException(403, "query_add_unsupported_target", "Dodawanie z formularza źródłowego jest dostępne tylko dla rekordu nowego");
                }
                var values = PrepareRelatedValues(lease, request.Values);
                // A profit-awaiting document id is produced only when the values create a linked
                // add.
                var childDocumentOpenId = LegacyChildService.AddLinked(child, values) ? LegacyChildService.LinkedDocumentAwaitingProfit(child, values) : null;
                var plan = lease.Plan;
                var childEnvironment = FormSourceEnvironment.Create(plan.Form, status, license, _configuration, feesForCalculation: false);
                async Task<string> LoadChild(IServiceProvider browserServices, CancellationToken cancellation)
                {
                    await using var sourceServices = _database.CreateScope();
                    return await LegacyChildService.LoadLinkedAsync(child, values, id => LoadRecord(sourceServices, child.Module, child.Key, id, null, license), status,
                        async (language, c, tx, info, lockCurrent, ownerTransaction) => await lease.Services.RequiredInCurrentAsync<ISqlParameterPreparation>(language).PrepareAsync(c, tx, info, lockCurrent, cancellation).ConfigureAwait(false),
                        c => c.ForScriptContextAsync(plan.Form.Module, plan.Form.Key),
                        credentials => credentials.UsePurpose(childEnvironment.Credentials, ServerCredentialPurpose.OnlineDocuments),
                        passwordState => InvoiceFormPascalHost.ApplyLivePasswordStateAsync(passwordState,
                            () => UsersService.RequirePasswordCurrentAsync(_database, passwordState.Actor, cancellation)),
                        browserServices,
                        cancellation,
                        calculationSynchronizer: sourceServices.GetRequiredService<ISqlCalculationSynchronizer>());
                }
                var form = await LoadTargetForm(plan.Form, lease.Scope.RecordId, values, status, lease, null, LoadChild, () => AttachNativeHostForSourceForm(plan, lease.Context, lease.Scope.RecordId, ct, license), _catalog, new LegacyFormLayoutCatalog(_catalog), _database, ct);
                LegacyChildService.ShowLinkedCalculationPicker(lease.Context, plan.Form, values);
                var relatedBinding = LegacyChildService.BindRelated(lease, child, values, relatedParent, childDocumentOpenId);
                // The profit question is asked only for a linked document. This expects the lease
                // to have a parent.
                var relatedMessages = childDocumentOpenId is not null && LegacyChildService.ShouldAskProfit(lease.Context, plan.Form, lease.Parent!.Context)
                    ? form.Messages.Append(LegacyChildService.ProfitQuestion()).ToArray()
                    : form.Messages.ToArray();
                // When open-event services are requested, the cached initial state is returned and
                // the owner restore below is skipped.
                var openingSessionId = request.OpenEventServices is { } eventServices ? _sessions.RegisterReady(lease, request) : null;
                if (openingSessionId is not null)
                {
                    var reopenToken = _modalFlows.ProjectInitialToken(lease);
                    var cached = await form.WithReopenInitialAsync(openingSessionId, reopenToken, status.Origin + "/api/form-event-services/");
                    ApplySourceHttpMode(openingSessionId);
                    return new FormRecord(openingSessionId, cached.Values, relatedMessages, cached.HookRuns, cached.MenuItems, cached.PlanHash, cached.PhysicalKey, cached.PhysicalKeyName, cached.Content, cached.BackImageUrl, cached.WebScriptEvent, cached.WebScriptMethod, cached.CommandActions, cached.ReopenInitial, relatedBinding);
                }
                using var ownerMutex = lease.OwnerMutex;
                await using var sourceScope = _database.CreateScope();
                var owner = new FormSourceEventOwner(sourceScope.GetRequiredService<ServiceSourceCookies>(), status, lease.Id);
                await owner.RestoreIfApplicableAsync(ct);
                // The reopen context is consumed only after the owner state is restored.
                lease.ConsumeReopenContext();
                lease.PreserveModalFlow();
                var ready = form with
                {
                    SessionId = _sessions.RegisterReady(lease, request),
                    Messages = new[] { "Założono nowy rekord powiązany z formularzem źródłowym" }.Concat(relatedMessages).ToArray(),
                    ExternalUrls = form.ExternalUrls.Concat(owner.External()).ToArray(),
                    Modal = owner.Modal(),
                    RelatedRecordBinding = relatedBinding,
                };
                var finalized = ready with { ReopenInitial = await _modalFlows.ProjectExplicitInitialAsync(lease.Id, ready, status.Origin + "/api/form-event-services/") };
                owner.MarkBodyServed(ready);
                return finalized;
            }
            finally
            {
                // The related parent lease is released even when opening fails.
                if (relatedParent is not null)
                {
                    relatedParent.Dispose();
                }
            }
        }
    }
}
