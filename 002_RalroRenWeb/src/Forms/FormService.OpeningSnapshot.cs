/*
 * Validates that a form-opening request still matches the current data and access rules, then
 * returns a fingerprint of everything the opened form depends on. Checks run in a fixed order: the
 * opening context and its freshness, then license and program access, record scope, optional
 * calendar, Gantt and resource-planner bindings, additional fields and the stored record. Next,
 * the table columns, related parent values and the layout (resolved against navigation permissions
 * when _licenses is set) are gathered. All of these are serialized to JSON and hashed with
 * SHA-256, so any change in schema, record, rules or visible layout yields a different string.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Every check runs on the caller's connection and transaction, so they all see one consistent
    /// state; any failure throws ApiException instead of returning a value.
    /// </summary>
    private async Task<string> OpeningSnapshot(
        XmlForm form,
        string key,
        string module,
        string id,
        SourceOpeningReference? opening,
        RelatedFormBinding? parentBinding,
        FormSessions.Lease? parentLease,
        LegacyCreatorRecordSource? generated,
        NavigationItem? originItem,
        SourceFormDraft? openingFormDraft,
        SourceCalendarFormBinding? sourceCalendar,
        SourceGanttFormBinding? sourceGantt,
        SourceResourcePlannerFormBinding? sourceResourcePlanner,
        bool readOnly,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken token
    )
    {
        // Without an opening reference there is no plan, scope or context to check against, so the
        // request is rejected with 409 before any database work.
        if (opening is null)
            throw new ApiException(409, "form_open_reference_state", "Brakuje kontekstu otwierania.");
        // Rejects with 409 when the parent, the generated source or the origin item no longer
        // match what the opening was built from.
        if (!OpeningStillCurrent(opening, parentLease, generated, form, module, key, originItem))
            throw new ApiException(
                409,
                "form_open_reference_source",
                "Zmieniono źródła lub zamknięto rodzica otwieranego formularza."
            );
        // The license status fetched here is reused below for the related parent and for layout
        // resolution, so it is read only once per call.
        LicenseStatus license = await RequireLicense(token);
        RequireProgramAccess(opening.Plan.Form, license);
        await _database.RequireFormScopeAsync(
            connection,
            transaction,
            info,
            module,
            key,
            id,
            opening.Scope,
            token
        );
        // Each source binding is checked only when present; the lambda lets the check read the
        // binding's current state, and !readOnly marks the opening as one that may write.
        if (sourceCalendar is not null)
            await _database.RequireSourceCalendarFormAsync(
                connection,
                transaction,
                info,
                () => CurrentSourceCalendar(sourceCalendar),
                sourceCalendar,
                form.Table,
                id,
                token,
                true,
                !readOnly
            );
        if (sourceGantt is not null)
            await _database.RequireSourceGanttFormAsync(
                connection,
                transaction,
                info,
                () => CurrentSourceGantt(sourceGantt),
                sourceGantt,
                form.Table,
                id,
                token,
                true,
                !readOnly
            );
        if (sourceResourcePlanner is not null)
            await _database.RequireResourcePlannerFormAsync(
                connection,
                transaction,
                info,
                () => CurrentResourcePlanner(sourceResourcePlanner),
                sourceResourcePlanner,
                form.Table,
                id,
                token,
                !readOnly,
                true
            );
        // Checks the form's additional fields against the database before the record is read.
        await SourceAdditionalFields.VerifyAsync(
            opening.Plan.Form,
            connection,
            transaction,
            info,
            token
        );
        // An id of "0" marks a new record: nothing is read and stored stays null, which later
        // makes the fingerprint hash a null record.
        Dictionary<string, string>? stored =
            id == "0"
                ? null
                : await ReadRecord(
                    connection,
                    transaction,
                    info.Database,
                    form.Table,
                    id,
                    false,
                    token,
                    PhysicalKeyName(opening.Context)
                );
        // An existing id whose row has vanished gives 404 rather than opening an empty form.
        if (id != "0" && stored is null)
            throw new ApiException(404, "record_missing", "Otwierany rekord już nie istnieje.");
        if (opening.Plan.NativeSetup)
        {
            // The creation context may be absent; the scope check then runs only inside
            // RequireSetupFormTargetAsync and ValidateRow, which receive null.
            SourceCompanyCreation? setupFreshnessOnly = SourceCompanyCreation.Get(opening.Context);
            setupFreshnessOnly?.RequireScope(opening.Scope!);
            await RequireSetupFormTargetAsync(
                form,
                connection,
                transaction,
                info,
                token,
                setupFreshnessOnly
            );
            SourceSetupForms.ValidateRow(form, id, stored!, setupFreshnessOnly);
        }

        await RequireSourceViewContextAsync(
            opening.Context,
            opening.Plan.Form,
            connection,
            transaction,
            info,
            token,
            !readOnly
        );
        // These columns feed both the layout field values and the fingerprint, so a schema change
        // on the form table changes the version.
        IReadOnlyList<Column> columns = await Columns(
            connection,
            transaction,
            info.Database,
            form.Table,
            token
        );
        // Only RecordId and Values of the result enter the fingerprint; with no related parent,
        // both hash as null.
        PascalExecutionContext? nativeParent = await PrepareRelatedParentAsync(
            parentBinding,
            parentLease,
            opening.Plan.Form,
            id,
            connection,
            transaction,
            info,
            license,
            token,
            false,
            true
        );
        LegacyFormLayout source = opening.Plan.Layout;
        // Layout resolution by navigation permissions happens only when _licenses is set; otherwise the
        // plan's layout is used as it stands and feeds the fingerprint unchanged.
        if (_licenses is not null)
        {
            NavigationPermissionContext contextNavigation =
                await _database.GetNavigationPermissionContextAsync(
                    connection,
                    transaction,
                    info,
                    token,
                    LegacyFormLayoutService.RequiredConditions(source),
                    form.Table
                );
            // Field values come from the stored row when WireValues yields a map, otherwise from
            // each field's default; null values become "" and keys match case-insensitively, so
            // "Name" and "name" hit the same entry.
            LegacyFormLayoutService layouts = new(new LegacyFormLayoutCatalog(_catalog), _database, _licenses);
            source = layouts.Resolve(
                source,
                license,
                contextNavigation with
                {
                    FieldValues = (
                        FormService.WireValues(form, columns, stored)
                        ?? form.Fields.ToDictionary(f => f.Name, f => f.Default)
                    ).ToDictionary(
                        p => p.Key,
                        p => p.Value ?? "",
                        StringComparer.OrdinalIgnoreCase
                    )
                }
            );
        }

        // Keys are child table names compared ordinally; a table listed twice in the draft is read
        // again and overwrites its earlier entry.
        Dictionary<string, object> revision = new(StringComparer.Ordinal);
        if (openingFormDraft is not null)
            foreach (SourceDocumentDraft draft in openingFormDraft.Tables)
            {
                revision[draft.ChildTable] = await Columns(
                    connection,
                    transaction,
                    info.Database,
                    draft.ChildTable,
                    token
                );
            }

        // The relation table's columns are included only when the draft carries relations, so
        // drafts without relations do not depend on that table's schema.
        if (openingFormDraft?.Relations is not null)
            revision["dk_rel_dokumenty"] = await Columns(
                connection,
                transaction,
                info.Database,
                "dk_rel_dokumenty",
                token
            );
        // The property names and order of the anonymous object shape the JSON and therefore the
        // hash; renaming, adding or reordering a member changes every fingerprint issued before.
        string version = Convert.ToHexString(
            SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        columns,
                        stored,
                        revision,
                        uiRules = opening.Plan.Form.Fields,
                        opening.Plan.Form.AdditionalFieldsVersion,
                        nativeParentRecordId = nativeParent?.RecordId,
                        nativeParentValues = nativeParent?.Values,
                        uiFields = source.Fields.Select(f => new
                        {
                            f.Name,
                            f.Hidden,
                            f.EditorSupported,
                        }),
                        uiSections = source.Sections.Select(x => new
                        {
                            x.Name,
                            x.Hidden,
                            pages = x.Pages.Select(p => new { p.Name, p.Hidden }),
                        }),
                        uiActions = source.Actions.Select(x => new
                        {
                            x.Name,
                            x.Hidden,
                            x.Supported,
                        }),
                    }
                )
            )
        );
        // The result is always 64 uppercase hex characters, because SHA-256 yields 32 bytes and
        // Convert.ToHexString writes two characters per byte.
        return version;
    }
}
